// Stand-in for WPF's framework elements (PresentationFramework): the Border code hands to hosts.
namespace System.Windows
{
    public class FrameworkElement : UIElement { }
}

namespace System.Windows.Controls
{
    public class Decorator : FrameworkElement { }

    public class Border : Decorator { }
}
