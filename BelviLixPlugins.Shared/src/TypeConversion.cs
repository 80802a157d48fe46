using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;

namespace BelviLix.Plugins
{
    /// <summary>
    /// Conversions to the text BelviLix reads: numbers with a '.' decimal point whatever the
    /// locale, and points and vectors as "x y z".
    /// </summary>
    public static class TypeConversion
    {
        public static List<TOut> ConvertCollectionToCollectionOf<TIn, TOut>(IEnumerable<TIn> source) where TIn : TOut
        {
            return source.Select(item => (TOut)item).ToList();
        }

        public static string NPVtoString(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string NPVtoString(Point3D point)
        {
            return NPVtoString(point.X) + " " + NPVtoString(point.Y) + " " + NPVtoString(point.Z);
        }

        public static string NPVtoString(Point3D? point)
        {
            return point.HasValue ? NPVtoString(point.Value) : string.Empty;
        }

        public static string NPVtoString(Vector3D vector)
        {
            return NPVtoString(vector.X) + " " + NPVtoString(vector.Y) + " " + NPVtoString(vector.Z);
        }

        public static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Empty for null or no values.
        /// </summary>
        public static string GetSpaceDelimeteredString(IEnumerable<double> values)
        {
            if (values == null)
            {
                return string.Empty;
            }
            return string.Join(" ", values.Select(value => NPVtoString(value)));
        }
    }
}
