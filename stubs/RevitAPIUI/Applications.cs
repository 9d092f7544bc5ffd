// Stand-in for Revit's UI applications and command plumbing.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>Whether a command's button is enabled (its PushButtonData.AvailabilityClassName).</summary>
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class ExternalCommandData
    {
        /// <summary>Stand-in only: the host hands the running application to a command.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        private UIDocument active;

        /// <summary>Stand-in only: the host's application, shared by commands and add-ins.</summary>
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; Current = this; }

        internal static UIApplication Current;

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument => active;
        public Ribbon Ribbon { get; } = new Ribbon();
        /// <summary>
        /// Revit's main window: a hidden control of the calling thread, so that Mono's Show(owner), which
        /// looks the owner up as a control, finds one (and no owning form, as with a foreign window).
        /// </summary>
        public IntPtr MainWindowHandle => (mainWindow ?? (mainWindow = new System.Windows.Forms.Control())).Handle;
        [ThreadStatic] private static System.Windows.Forms.Control mainWindow;

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<ThemeChangedEventArgs> ThemeChanged;

        public UIDocument OpenAndActivateDocument(string path)
        {
            Document doc = Application.OpenDocumentFile(path);
            return Activate(doc);
        }

        /// <summary>Stand-in only: makes a document the active one.</summary>
        public UIDocument Activate(Document doc)
        {
            Application.Adopt(doc);
            active = new UIDocument(doc);
            return active;
        }

        /// <summary>Stand-in only: the host raises Idling between window messages.</summary>
        public void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());
        internal void RaiseViewActivated(View previous, View current) => ViewActivated?.Invoke(this, new ViewActivatedEventArgs(previous, current));

        /// <summary>Posted commands: one add-in binding per command, for the whole session.</summary>
        private static readonly Dictionary<PostableCommand, AddInCommandBinding> bindings = new Dictionary<PostableCommand, AddInCommandBinding>();
        public AddInCommandBinding CreateAddInCommandBinding(RevitCommandId id)
        {
            if (bindings.ContainsKey(id.Command)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The command is already bound.");
            return bindings[id.Command] = new AddInCommandBinding(id);
        }
        public void RemoveAddInCommandBinding(RevitCommandId id) { bindings.Remove(id.Command); }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => Ribbon.CreatePanel(tabName, panelName);
        public void CreateRibbonTab(string tabName) => Ribbon.CreateTab(tabName);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => Ribbon.Panels(tabName);
        public List<RibbonPanel> GetRibbonPanels() => Ribbon.Panels(null);
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => Ribbon.RegisterDockablePane(id, title, provider);
        public DockablePane GetDockablePane(DockablePaneId id) => new DockablePane(Ribbon.FindDockablePane(id) ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No dockable pane is registered with this id."));
    }

    public class UIControlledApplication
    {
        /// <summary>Stand-in only: what an add-in's OnStartup receives.</summary>
        public UIControlledApplication(UIApplication application) { UIApplication = application; }

        internal UIApplication UIApplication { get; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication => UIApplication.Application.ControlledApplication;

        public event EventHandler<ThemeChangedEventArgs> ThemeChanged { add => UIApplication.ThemeChanged += value; remove => UIApplication.ThemeChanged -= value; }
        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => UIApplication.ViewActivated += value; remove => UIApplication.ViewActivated -= value; }
        /// <summary>As in Revit, the sender is the UIApplication.</summary>
        public event EventHandler<IdlingEventArgs> Idling { add => UIApplication.Idling += value; remove => UIApplication.Idling -= value; }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => UIApplication.CreateRibbonPanel(tabName, panelName);
        public void CreateRibbonTab(string tabName) => UIApplication.CreateRibbonTab(tabName);
        public List<RibbonPanel> GetRibbonPanels(string tabName) => UIApplication.GetRibbonPanels(tabName);
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => UIApplication.RegisterDockablePane(id, title, provider);
        public void RegisterContextMenu(string applicationName, IContextMenuCreator creator) => UIApplication.Ribbon.RegisterContextMenu(applicationName, creator);
    }

    public class UIDocument
    {
        /// <summary>Stand-in only: the UI side of an open document.</summary>
        public UIDocument(Document document) { Document = document; Selection = new Autodesk.Revit.UI.Selection.Selection(document); }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; }
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not in this document.");
                View previous = Document.ActiveView;
                Document.activeViewId = value.Id.Value;
                UIApplication.Current?.RaiseViewActivated(previous, value);
            }
        }
        /// <summary>The active view when it shows graphics (not a schedule, report or browser).</summary>
        public View ActiveGraphicalView => Document.ActiveView != null && Document.ActiveView.AreGraphicsOverridesAllowed() ? Document.ActiveView : null;
        public void RefreshActiveView() { }

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });
        /// <summary>Zooms the active view to the elements it shows of these (the box around them).</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No elements to show.");
            View view = ActiveView;
            if (view == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("No good view could be found to show the elements.");
            view.zoomCorners = UIView.Around(elementIds.Select(Document.GetElement).Where(e => e != null && FilteredElementCollector.IsVisibleIn(e, view)), view)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No good view could be found to show the elements.");
        }

        /// <summary>The open views: the active one.</summary>
        public IList<UIView> GetOpenUIViews() => ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(ActiveView) };
    }

    public class UIView
    {
        private readonly View view;
        internal UIView(View view) { this.view = view; }
        public ElementId ViewId => view.Id;
        /// <summary>Shows all the view holds (forgets where it was zoomed to).</summary>
        public void ZoomToFit() => view.zoomCorners = null;
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { view.zoomCorners = new[] { viewCorner1, viewCorner2 }; }
        /// <summary>The corners of what the view shows: where it was zoomed to, else around all it shows.</summary>
        public IList<XYZ> GetZoomCorners()
            => view.zoomCorners ?? Around(view.Document.elements.Where(e => FilteredElementCollector.IsVisibleIn(e, view)), view) ?? new[] { view.Origin, view.Origin };

        internal static XYZ[] Around(IEnumerable<Element> elements, View view)
        {
            List<BoundingBoxXYZ> boxes = elements.Select(e => e.get_BoundingBox(view)).Where(b => b != null).ToList();
            if (boxes.Count == 0) return null;
            return new[]
            {
                new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z))
            };
        }
    }
}
