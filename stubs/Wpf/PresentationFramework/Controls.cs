// Stand-in for WPF's controls (PresentationFramework): the controls, panels, items and menus a pane
// builds, with their properties, children, items and events in memory; setting a selection, text or
// expansion raises the control's event as WPF does.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Data
{
    public class CollectionView : IEnumerable
    {
        internal readonly List<object> items = new List<object>();
        public virtual int Count => items.Count;
        IEnumerator IEnumerable.GetEnumerator() => items.ToList().GetEnumerator();
    }
}

namespace System.Windows.Controls
{
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
    public enum VirtualizationMode { Standard, Recycling }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(Control));
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(Control));
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Control));
        /// <summary>
        /// Background is a plain property here, apart from BackgroundProperty, so
        /// GetValue(BackgroundProperty) does not see what it is set to; in WPF the two are the same
        /// value.
        /// </summary>
        public Brush Background { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 12;
        public FontWeight FontWeight { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public event MouseButtonEventHandler MouseDoubleClick;
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl { }

    public class UIElementCollection : IEnumerable
    {
        private readonly List<UIElement> items = new List<UIElement>();
        /// <summary>
        /// This stub takes any element, unlike WPF, which throws for a null element or for one that
        /// already has a logical parent.
        /// </summary>
        public int Add(UIElement element) { items.Add(element); return items.Count - 1; }
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public abstract class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
    }

    public class RowDefinition { public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star); }
    public class ColumnDefinition { public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star); }
    public sealed class RowDefinitionCollection : List<RowDefinition> { internal RowDefinitionCollection() { } }
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { internal ColumnDefinitionCollection() { } }

    public class Grid : Panel
    {
        private static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid));
        private static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid));
        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();
        /// <summary>
        /// Any row or column number is kept here; WPF rejects a negative one.
        /// </summary>
        public static void SetRow(UIElement element, int value) => element.SetValue(RowProperty, value);
        public static void SetColumn(UIElement element, int value) => element.SetValue(ColumnProperty, value);
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public TextTrimming TextTrimming { get; set; }
        public FontWeight FontWeight { get; set; }
        public double FontSize { get; set; } = 12;
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public static class ScrollViewer
    {
        private static readonly DependencyProperty CanContentScrollProperty = DependencyProperty.RegisterAttached("CanContentScroll", typeof(bool), typeof(ScrollViewer));
        private static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = DependencyProperty.RegisterAttached("HorizontalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ScrollViewer));
        private static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DependencyProperty.RegisterAttached("VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ScrollViewer));
        public static void SetCanContentScroll(DependencyObject element, bool value) => element.SetValue(CanContentScrollProperty, value);
        public static void SetHorizontalScrollBarVisibility(DependencyObject element, ScrollBarVisibility value) => element.SetValue(HorizontalScrollBarVisibilityProperty, value);
        public static void SetVerticalScrollBarVisibility(DependencyObject element, ScrollBarVisibility value) => element.SetValue(VerticalScrollBarVisibilityProperty, value);
    }

    public static class VirtualizingPanel
    {
        private static readonly DependencyProperty IsVirtualizingProperty = DependencyProperty.RegisterAttached("IsVirtualizing", typeof(bool), typeof(VirtualizingPanel));
        private static readonly DependencyProperty VirtualizationModeProperty = DependencyProperty.RegisterAttached("VirtualizationMode", typeof(VirtualizationMode), typeof(VirtualizingPanel));
        public static void SetIsVirtualizing(DependencyObject element, bool value) => element.SetValue(IsVirtualizingProperty, value);
        public static void SetVirtualizationMode(DependencyObject element, VirtualizationMode value) => element.SetValue(VirtualizationModeProperty, value);
    }

    public sealed class ItemCollection : Data.CollectionView
    {
        internal ItemCollection() { }
        public int Add(object newItem) { items.Add(newItem); return items.Count - 1; }
        public void Clear() => items.Clear();
        public void Insert(int insertIndex, object insertItem) => items.Insert(insertIndex, insertItem);
        public void Remove(object removeItem) => items.Remove(removeItem);
        public object this[int index] => items[index];
    }

    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        public ItemCollection Items { get; } = new ItemCollection();
        /// <summary>As in WPF, the items then are the source's.</summary>
        public IEnumerable ItemsSource
        {
            get => itemsSource;
            // Copies a snapshot of the source into Items and drops what Items held; WPF instead
            // throws if Items already holds items, makes Items read-only while a source is set,
            // and follows later changes of a source that raises collection notifications.
            set { itemsSource = value; Items.Clear(); if (value != null) foreach (object item in value) Items.Add(item); }
        }
    }

    public class HeaderedItemsControl : ItemsControl
    {
        public object Header { get; set; }
    }

    public class TreeView : ItemsControl { }

    public class TreeViewItem : HeaderedItemsControl
    {
        private bool expanded;
        public event RoutedEventHandler Expanded;
        /// <summary>Opening the item raises Expanded, as in WPF.</summary>
        public bool IsExpanded
        {
            get => expanded;
            // Setting it to false raises nothing in this stub, which has no Collapsed event; WPF
            // raises Collapsed.
            set { if (expanded == value) return; expanded = value; if (value) Expanded?.Invoke(this, new RoutedEventArgs()); }
        }
    }

    public class ContextMenu : ItemsControl { }

    public class MenuItem : HeaderedItemsControl
    {
        public event RoutedEventHandler Click;
    }

    public class TextChangedEventArgs : RoutedEventArgs { internal TextChangedEventArgs() { } }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);
    public class SelectionChangedEventArgs : RoutedEventArgs { internal SelectionChangedEventArgs() { } }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class TextBox : Primitives.TextBoxBase
    {
        private string text = "";
        /// <summary>A change of text raises TextChanged.</summary>
        public string Text { get => text; set { value = value ?? ""; if (text == value) return; text = value; OnTextChanged(new TextChangedEventArgs()); } }
    }

    public class ComboBox : Primitives.Selector { }

    public class Button : Primitives.ButtonBase { }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class TextBoxBase : Control
    {
        public event TextChangedEventHandler TextChanged;
        protected virtual void OnTextChanged(TextChangedEventArgs e) => TextChanged?.Invoke(this, e);
    }

    public abstract class Selector : ItemsControl
    {
        private int selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;
        /// <summary>A change of selection raises SelectionChanged.</summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            // A value below -1 becomes -1 here; WPF throws an ArgumentException for it.
            set { if (value < -1 || value >= Items.Count) value = -1; if (selectedIndex == value) return; selectedIndex = value; SelectionChanged?.Invoke(this, new SelectionChangedEventArgs()); }
        }
        public object SelectedItem => selectedIndex < 0 ? null : Items[selectedIndex];
    }

    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
    }
}
