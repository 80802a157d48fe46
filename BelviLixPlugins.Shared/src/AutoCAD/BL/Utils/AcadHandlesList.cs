using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelviLix.Plugins.AutoCAD.BL.Utils
{
    /// <summary>
    /// AutoCAD handles as hexadecimal text, e.g. a BelviLix part list "2A0 2A1".
    /// </summary>
    public class AcadHandlesList : List<string>
    {
        public AcadHandlesList()
        {
        }

        /// <summary>
        /// One handle or several separated by white space.
        /// </summary>
        public AcadHandlesList(string handles)
        {
            if (!string.IsNullOrEmpty(handles))
            {
                AddRange(handles.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        public IEnumerable<string> GetHandlesList()
        {
            return this;
        }

        /// <summary>
        /// The handles separated by single spaces.
        /// </summary>
        public string GetAcadHandlesString()
        {
            return string.Join(" ", this);
        }

        /// <summary>
        /// True for hexadecimal text other than 0.
        /// </summary>
        public static bool IsRealAcadHandle(string handle)
        {
            long value;
            return !string.IsNullOrEmpty(handle)
                && long.TryParse(handle, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)
                && value != 0;
        }

        public static long GetStringAsLong(string handle)
        {
            return Convert.ToInt64(handle, 16);
        }
    }
}
