using System.Drawing;

namespace HWInf
{
    /// <summary>
    /// The dark theme's colours, the same as the HTML report's dark palette.
    /// </summary>
    internal static class Palette
    {
        public static readonly Color Plane = Color.FromArgb(0x0d, 0x0d, 0x0d);      // the window
        public static readonly Color Dark = Color.FromArgb(0x1a, 0x1a, 0x19);       // list and log ground
        public static readonly Color Ink = Color.FromArgb(0xff, 0xff, 0xff);        // text
        public static readonly Color Ink2 = Color.FromArgb(0xc3, 0xc2, 0xb7);       // group headings
        public static readonly Color Muted = Color.FromArgb(0x89, 0x87, 0x81);      // secondary text
        public static readonly Color Grid = Color.FromArgb(0x2c, 0x2c, 0x2a);       // lines, column headers
        public static readonly Color Series = Color.FromArgb(0x39, 0x87, 0xe5);     // the selection
        public static readonly Color Critical = Color.FromArgb(0xd0, 0x3b, 0x3b);   // a value flagged as a problem
    }
}
