// Stand-in for Revit's dockable panes: registering a pane records it and asks its provider to set it
// up at once, as Revit does, so the host can print the panes an add-in registered; a registered pane
// is shown or hidden by its id.
using System;

namespace Autodesk.Revit.UI
{
    public enum DockPosition { Right = 60, Tabbed = 65 }

    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public bool Equals(DockablePaneId other) => other != null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public DockablePaneId TabBehind { get; set; }
    }

    public static class DockablePanes
    {
        public static class BuiltInDockablePanes
        {
            public static DockablePaneId ProjectBrowser { get; } = new DockablePaneId(new Guid("B59EE2AE-5A91-4E64-B6CF-C7A8B0E0D0E7"));
        }
    }

    /// <summary>A registered pane as the application finds it by id.</summary>
    public class DockablePane
    {
        private readonly RegisteredDockablePane pane;
        internal DockablePane(RegisteredDockablePane pane) { this.pane = pane; }
        /// <summary>Stand-in: printed as "[Pane] title shown".</summary>
        public void Show() { pane.Shown = true; Console.WriteLine("[Pane] " + pane.Title + " shown"); }
        public bool IsShown() => pane.Shown;
        public static bool PaneIsRegistered(DockablePaneId id) => UIApplication.Current != null && UIApplication.Current.Ribbon.FindDockablePane(id) != null;
    }

    public class DockablePaneProviderData
    {
        // Kept as object so the stand-in loads where WPF is absent (Mono); only a provider that sets an element needs WPF.
        internal object element;
        public System.Windows.FrameworkElement FrameworkElement { get => (System.Windows.FrameworkElement)element; set => element = value; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>Stand-in only: a pane an add-in registered, with what its provider set up.</summary>
    public class RegisteredDockablePane
    {
        internal RegisteredDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider, DockablePaneProviderData data) { Id = id; Title = title; Provider = provider; Data = data; }
        public DockablePaneId Id { get; }
        public string Title { get; }
        public IDockablePaneProvider Provider { get; }
        public DockablePaneProviderData Data { get; }
        public bool Shown { get; internal set; }
    }
}
