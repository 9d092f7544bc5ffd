// Stand-in for WPF's UIElement (PresentationCore): the base of the elements code hands to hosts.
namespace System.Windows
{
    public class UIElement : DependencyObject { }
}
