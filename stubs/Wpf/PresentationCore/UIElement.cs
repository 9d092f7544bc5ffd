// Stand-in for WPF's UIElement (PresentationCore): the base of the elements code hands to hosts, with
// the input events an element offers (kept as plain events; nothing raises them without a display).
using System.Windows.Input;

namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
        // WPF's DispatcherObject takes the creating thread's dispatcher; Mono's finds only one already
        // made for the thread, so the element makes it (Dispatcher.CurrentDispatcher), as WPF does.
        protected Visual() { Threading.Dispatcher.CurrentDispatcher.GetType(); }
    }
}

namespace System.Windows
{
    public class UIElement : Media.Visual
    {
        public bool IsEnabled { get; set; } = true;
        public bool AllowDrop { get; set; }
        public bool Focusable { get; set; } = true;
        public bool SnapsToDevicePixels { get; set; }
        public event MouseButtonEventHandler PreviewMouseLeftButtonDown;
        public event MouseButtonEventHandler PreviewMouseRightButtonDown;
        public event MouseEventHandler PreviewMouseMove;
        public event DragEventHandler DragOver;
        public event DragEventHandler Drop;
        public event DependencyPropertyChangedEventHandler IsVisibleChanged;
        public event KeyboardFocusChangedEventHandler GotKeyboardFocus;
    }

    public class RoutedEventArgs : EventArgs
    {
        public RoutedEventArgs() { }
        public bool Handled { get; set; }
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public sealed class DragEventArgs : RoutedEventArgs { private DragEventArgs() { } }
    public delegate void DragEventHandler(object sender, DragEventArgs e);
}

namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs { internal MouseEventArgs() { } }
    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public class MouseButtonEventArgs : MouseEventArgs { internal MouseButtonEventArgs() { } }
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public class KeyboardFocusChangedEventArgs : RoutedEventArgs { internal KeyboardFocusChangedEventArgs() { } }
    public delegate void KeyboardFocusChangedEventHandler(object sender, KeyboardFocusChangedEventArgs e);
}
