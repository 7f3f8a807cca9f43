/*
 * Stand-in for WPF's PresentationCore assembly, copied into the test output only, since Mono has no
 * WPF. It holds just the System.Windows.Media types that FoundItem names: ImageSource for
 * thumbnails, and Brush, SolidColorBrush and BrushConverter for the status colours, where
 * ConvertFrom parses "#RRGGBB" (or "#AARRGGBB") text into a solid brush. The program itself
 * compiles and runs against the real WPF.
 */
using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Media
{
    public abstract class ImageSource : Freezable { }

    public abstract class Brush : Freezable { }

    public sealed class SolidColorBrush : Brush
    {
        public uint Argb { get; private set; }
        public SolidColorBrush(uint argb) { Argb = argb; }
    }

    public sealed class BrushConverter : TypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string s = (value as string ?? "").Trim();
            if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9))
            {
                uint v = uint.Parse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return new SolidColorBrush(s.Length == 7 ? 0xFF000000u | v : v);
            }
            throw new FormatException("Unsupported brush text: " + s);
        }
    }
}
