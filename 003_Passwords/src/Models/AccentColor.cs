/*
 * Named colours exposed both as shared static arrays and as instance properties, so a binding on
 * any instance can list the palettes: ten accent colours plus opaque black and white backgrounds.
 */
using System.Windows;
using System.Windows.Media;

namespace Passwords.Models
{
    public class AccentColor
    {
        public static readonly AccentColor[] SysForegroundColors = new AccentColor[] {
            new AccentColor("Blue", 0x1BA1E2),
            new AccentColor("Teal", 0x00aba9),
            new AccentColor("Red", 0xe51e00),
            new AccentColor("Magenta", 0xff0097),
            new AccentColor("Orange", Color.FromArgb(0xff, 0xfe, 0x58, 0x15)),
            new AccentColor("Brown", 0x996600),
            new AccentColor("Pink", 0xe671b5),
            new AccentColor("Purple", 0xa200ff),
            new AccentColor("Lime", 0x8cbf26),
            new AccentColor("Green", 0x339933)            
        };

        // Phone supported only to dark or light backgrounds.
        public static readonly AccentColor[] SysBackgroundColors = new[] 
        {
            new AccentColor("dark", Color.FromArgb(0xff, 0, 0, 0)),
            new AccentColor("light", Color.FromArgb(0xff, 0xff, 0xff, 0xff))
        };

        /// <summary>
        /// Each instance returns the same shared static array, not a copy.
        /// </summary>
        public AccentColor[] BackgroundColors
        {
            get { return AccentColor.SysBackgroundColors; }
        }

        public AccentColor[] AccentColors
        {
            get { return AccentColor.SysForegroundColors; }
        }

        public string Name { get; private set; }

        public Color Color { get; private set; }

        /// <summary>
        /// Leaves Name null and Color at its default value.
        /// </summary>
        public AccentColor()
        {
        }

        /// <summary>
        /// Splits a 0xRRGGBB integer into channels with full alpha. For example, 0x1BA1E2 gives
        /// r=0x1B, g=0xA1 and b=0xE2.
        /// </summary>
        private AccentColor(string name, int color)
        {
            Name = name;
            
            // No mask is applied here, because the byte cast below keeps only the low eight bits.
            int r = (color >> 16);
            int g = (color >> 8) & 0xff;
            int b = (color) & 0xff;

            Color = Color.FromArgb(0xff, (byte)r, (byte)g, (byte)b);
        }

        private AccentColor(string name, Color color)
        {
            Name = name;
            Color = color;
        }
    }
}
