// Stand-in for WPF's framework elements (PresentationFramework): the Border code hands to hosts and the
// elements a pane builds itself of, kept in memory as plain properties, children and events. Nothing is
// laid out or drawn; a resource reference is kept by its key.
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        private readonly Dictionary<DependencyProperty, object> resourceReferences = new Dictionary<DependencyProperty, object>();
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public Thickness Margin { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public bool UseLayoutRounding { get; set; }
        public object Tag { get; set; }
        public object ToolTip { get; set; }
        public Controls.ContextMenu ContextMenu { get; set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        /// <summary>
        /// Nothing here raises Loaded, so handlers never run; WPF raises it once the element is
        /// laid out in a loaded tree.
        /// </summary>
        public event RoutedEventHandler Loaded;
        public void SetResourceReference(DependencyProperty dp, object name) => resourceReferences[dp] = name;
    }

    public class ResourceDictionary
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();
        public object this[object key] { get => values.TryGetValue(key, out object value) ? value : null; set => values[key] = value; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
    }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    /// <summary>The system's message font (Windows' message box font; here the machine's).</summary>
    public static class SystemFonts
    {
        public static FontFamily MessageFontFamily => new FontFamily(System.Drawing.SystemFonts.MessageBoxFont.FontFamily.Name);
        public static double MessageFontSize => System.Drawing.SystemFonts.MessageBoxFont.SizeInPoints * 96.0 / 72.0;
    }
}

namespace System.Windows.Controls
{
    public class Decorator : FrameworkElement
    {
        public UIElement Child { get; set; }
    }

    public class Border : Decorator
    {
        /// <summary>
        /// The brush can be given only through SetResourceReference with this property, since there
        /// is no BorderBrush property here as WPF's Border has.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Border));
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
    }
}
