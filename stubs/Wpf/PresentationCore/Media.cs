// Stand-in for WPF's colours, brushes and fonts (PresentationCore): plain values an element keeps.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);
    }

    public abstract class Brush : Freezable
    {
        // As for images: Mono's Freezable cannot freeze.
        protected override bool FreezeCore(bool isChecking) => false;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        protected override Freezable CreateInstanceCore() => new SolidColorBrush();
    }

    public static class Brushes
    {
        /// <summary>
        /// Each read gives a new, unfrozen brush in this stub, unlike WPF, where
        /// Brushes.Transparent is one shared frozen brush.
        /// </summary>
        public static SolidColorBrush Transparent => new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }
}

namespace System.Windows
{
    public struct FontWeight
    {
        internal int weight;
    }

    public static class FontWeights
    {
        public static FontWeight Normal => new FontWeight { weight = 400 };
    }

    public enum TextTrimming { None, CharacterEllipsis, WordEllipsis }
}
