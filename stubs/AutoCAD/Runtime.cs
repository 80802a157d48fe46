// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespaces Autodesk.AutoCAD.Runtime (what AutoCAD reads from a plug-in: the
// extension application and the command attributes), Autodesk.AutoCAD.Colors and
// Autodesk.AutoCAD.Windows.Data.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Names the class AutoCAD creates (without arguments) and initialises when it loads the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(System.Type type) { Type = type; }
        public System.Type Type { get; private set; }
    }

    /// <summary>Names a class that holds command methods.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(System.Type type) { Type = type; }
        public System.Type Type { get; private set; }
    }

    /// <summary>Marks a method as the command globalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByAci = 195,
    }

    /// <summary>A true colour or a colour index (1..255) with its RGB value.</summary>
    public sealed class Color
    {
        private readonly short colorIndex;
        private readonly byte red, green, blue;

        private Color(short colorIndex, byte red, byte green, byte blue)
        {
            this.colorIndex = colorIndex;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        /// <summary>A true colour; ColorIndex is the nearest index.</summary>
        public static Color FromColor(System.Drawing.Color color)
        {
            return new Color(NearestIndex(color.R, color.G, color.B), color.R, color.G, color.B);
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            int rgb = Rgb(colorIndex);
            return new Color(colorIndex, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        public short ColorIndex { get { return colorIndex; } }
        public byte Red { get { return red; } }
        public byte Green { get { return green; } }
        public byte Blue { get { return blue; } }

        // Index colours: 1..9 fixed; 10..249 in 24 hues of 10 shades (even: full colour, odd:
        // paler), darker as the last digit grows; 250..255 greys.
        private static int Rgb(int index)
        {
            switch (index)
            {
                case 1: return 0xFF0000;
                case 2: return 0xFFFF00;
                case 3: return 0x00FF00;
                case 4: return 0x00FFFF;
                case 5: return 0x0000FF;
                case 6: return 0xFF00FF;
                case 7: return 0xFFFFFF;
                case 8: return 0x808080;
                case 9: return 0xC0C0C0;
            }
            if (index >= 250 && index <= 255)
            {
                int g = 51 + (index - 250) * 204 / 5;
                return (g << 16) | (g << 8) | g;
            }
            if (index < 10 || index > 249) return 0;
            double hue = ((index - 10) / 10) * 15.0;
            int shade = (index % 10) / 2;
            double value = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[shade];
            double saturation = (index % 2 == 0) ? 1.0 : 0.5;
            double c = value * saturation;
            double h = hue / 60.0;
            double x = c * (1 - Math.Abs(h % 2 - 1));
            double r = 0, gr = 0, b = 0;
            if (h < 1) { r = c; gr = x; }
            else if (h < 2) { r = x; gr = c; }
            else if (h < 3) { gr = c; b = x; }
            else if (h < 4) { gr = x; b = c; }
            else if (h < 5) { r = x; b = c; }
            else { r = c; b = x; }
            double m = value - c;
            Func<double, int> to = v => (int)Math.Round((v + m) * 255);
            return (to(r) << 16) | (to(gr) << 8) | to(b);
        }

        private static short NearestIndex(int r, int g, int b)
        {
            short best = 1;
            long bestDistance = long.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                int rgb = Rgb(i);
                long dr = ((rgb >> 16) & 0xFF) - r, dg = ((rgb >> 8) & 0xFF) - g, db = (rgb & 0xFF) - b;
                long d = dr * dr + dg * dg + db * db;
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }
    }
}

namespace Autodesk.AutoCAD.Windows.Data
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of its types.</summary>
    public sealed class DataBindings
    {
        private DataBindings() { }
    }
}
