/*
 * Defines the shared types: the Action and TelemetryServer enums, and the COM-visible PluginStats
 * struct that callers fill in and hand to JalvoTor.
 */
using System;
using System.Runtime.InteropServices;

namespace JalvoTor
{
    public enum Action
    {
        Insert,
        Manual_update,
        Replace_update,
        Auto_update
    }


    /// <summary>
    /// The values run from 0 to 3 in declared order, and the cast in Initialize relies on these
    /// numbers.
    /// </summary>
    public enum TelemetryServer
    {
        Production,
        QA,
        Development,
        Local
    }

    [ComVisible(true), Guid("FEB7A8AF-D87C-4549-99D0-0B97E71C9EC2")]
    public struct PluginStats
    {
        /// <summary>
        /// Each string field is marshalled as a BSTR for COM callers.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)]
        public string PluginName;

        [MarshalAs(UnmanagedType.BStr)]
        public string PluginVersion;

        [MarshalAs(UnmanagedType.BStr)]
        public string ManufacturerName;

        [MarshalAs(UnmanagedType.BStr)]
        public string ProductCode;

        [MarshalAs(UnmanagedType.BStr)]
        public string VariantCode;

        [MarshalAs(UnmanagedType.BStr)]
        public string Platform;

        [MarshalAs(UnmanagedType.BStr)]
        public string PlatformVersion;

        /// <summary>
        /// Marshalled as a 4-byte integer, so COM callers pass 0 to 3 in the declared order of
        /// Action.
        /// </summary>
        [MarshalAs(UnmanagedType.I4)]
        public Action Action;
    }
}
