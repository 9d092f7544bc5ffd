// Stand-in for WPF's UIElement (PresentationCore): the base of the elements code hands to hosts.
namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; } = Visibility.Visible;
    }

    public enum Visibility : byte { Visible = 0, Hidden = 1, Collapsed = 2 }
}
