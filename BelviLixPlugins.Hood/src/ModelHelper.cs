/*
 * Converts the DXF file at a path into a GmModel in memory, returned as a rewound stream or as
 * Base64 text, with null when the file is missing.
 */
using Progman;
using System;
using System.Linq;

namespace BelviLix.Plugins
{
    public static class ModelHelper
    {
        public static System.IO.MemoryStream ToGmModel(string dxf)
        {
            if( !System.IO.File.Exists( dxf ) ) {
                return null;
            }

            System.IO.MemoryStream gmModel = new System.IO.MemoryStream();
            DxfConverter converter = new DxfConverter( dxf );
            converter.ConvertToGmModel( gmModel );
            // Rewinds so callers read from the first byte, not where the converter stopped.
            gmModel.Position = 0;
            return gmModel;
        }

        public static string ToGmModelString(string dxf)
        {
            if (!System.IO.File.Exists(dxf)) {
                return null;
            }

            System.IO.MemoryStream gmModel = ToGmModel( dxf );
            return System.Convert.ToBase64String( gmModel.ToArray() );

        }
    }
}
