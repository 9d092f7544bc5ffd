// Stand-in for WPF's framework elements (PresentationFramework): a Border holds one child.
namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        public string Name { get; set; } = "";
        public object Tag { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class Decorator : FrameworkElement
    {
        public virtual UIElement Child { get; set; }
    }

    public class Border : Decorator { }
}
