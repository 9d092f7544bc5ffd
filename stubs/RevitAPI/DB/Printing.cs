// Stand-in for Revit's printing: print settings and view/sheet sets are named elements; the
// PrintManager's current setting, current set, print range, the in-session set's views and the
// printer's choices live in the document for the session. SubmitPrint writes a plain file naming
// each view printed (one file, or one per view unless combined).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's PrintRange also has Visible, which this stub leaves out, so only the current view or
    /// a chosen view/sheet set can be printed here.
    /// </summary>
    public enum PrintRange { Current, Select }

    public interface IPrintSetting { string Name { get; } PrintParameters PrintParameters { get; } }
    public interface IViewSheetSet { string Name { get; } ViewSet Views { get; set; } }

    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PageOrientationType { Portrait, Landscape, Auto }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum ZoomType { FitToPage, Zoom }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum HiddenLineViewsType { VectorProcessing, RasterProcessing }

    public class PaperSize
    {
        internal PaperSize(string name) { Name = name; }
        public string Name { get; }
    }

    public class PrintParameters
    {
        [JsonProperty] public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        [JsonProperty] public PageOrientationType PageOrientation { get; set; } = PageOrientationType.Landscape;
        [JsonProperty] public PaperPlacementType PaperPlacement { get; set; } = PaperPlacementType.Center;
        [JsonProperty("PaperSize")] internal string paperSize;
        public PaperSize PaperSize { get => paperSize == null ? null : new PaperSize(paperSize); set => paperSize = value?.Name; }
        [JsonProperty] public ZoomType ZoomType { get; set; } = ZoomType.FitToPage;
        [JsonProperty] public int Zoom { get; set; } = 100;
        [JsonProperty] public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        [JsonProperty] public HiddenLineViewsType HiddenLineViews { get; set; }
        [JsonProperty] public bool HideCropBoundaries { get; set; }
        [JsonProperty] public bool HideScopeBoxes { get; set; }
        [JsonProperty] public bool HideReforWorkPlanes { get; set; }
        [JsonProperty] public bool HideUnreferencedViewTags { get; set; }
        [JsonProperty] public bool ReplaceHalftoneWithThinLines { get; set; }
        [JsonProperty] public bool MaskCoincidentLines { get; set; }
        [JsonProperty] public bool ViewLinksinBlue { get; set; }
    }

    public class PrintSetting : Element, IPrintSetting
    {
        [JsonProperty("PrintParameters")] internal PrintParameters parameters = new PrintParameters();
        internal override string NameScope => "print-setting";
        public PrintParameters PrintParameters => parameters;
    }

    public class InSessionPrintSetting : IPrintSetting
    {
        internal InSessionPrintSetting(Document doc) { PrintParameters = doc.printState.parameters; }
        public string Name => "<In-Session>";
        public PrintParameters PrintParameters { get; }
    }

    /// <summary>Stand-in only: the document's printing state for the session.</summary>
    internal class PrintState
    {
        internal readonly List<long> inSessionViews = new List<long>();
        internal readonly PrintParameters parameters = new PrintParameters();
        internal string printerName = "Microsoft Print to PDF";
        internal string printToFileName = "";
        internal bool printToFile, combinedFile;
    }

    /// <summary>A set of views, kept in the order inserted.</summary>
    public class ViewSet : IEnumerable
    {
        internal readonly List<View> items = new List<View>();
        public bool Insert(View view) { if (view == null || items.Contains(view)) return false; items.Add(view); return true; }
        public bool Contains(View view) => items.Contains(view);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ViewSheetSet : Element, IViewSheetSet
    {
        [JsonProperty("ViewIds")] internal List<long> viewIds = new List<long>();
        internal override string NameScope => "view-sheet-set";
        public ViewSet Views { get => Set(Document, viewIds); set { Document.EnsureModifiable(); viewIds = Ids(value); } }
        internal static ViewSet Set(Document doc, IEnumerable<long> ids)
        {
            ViewSet set = new ViewSet();
            foreach (long id in ids) set.Insert(doc.GetElement(new ElementId(id)) as View);
            return set;
        }
        internal static List<long> Ids(ViewSet views) => views.items.Select(v => v.id).ToList();
    }

    public class InSessionViewSheetSet : IViewSheetSet
    {
        private readonly Document doc;
        internal InSessionViewSheetSet(Document doc) { this.doc = doc; }
        public string Name => "<In-Session>";
        public ViewSet Views
        {
            get => ViewSheetSet.Set(doc, doc.printState.inSessionViews);
            set { doc.printState.inSessionViews.Clear(); doc.printState.inSessionViews.AddRange(ViewSheetSet.Ids(value)); }
        }
    }

    public class PrintManager : IDisposable
    {
        private readonly Document doc;
        internal PrintManager(Document doc) { this.doc = doc; }
        public PrintSetup PrintSetup => new PrintSetup(doc);
        public PrintRange PrintRange { get => doc.printRange; set => doc.printRange = value; }
        /// <summary>Like Revit, only there while the print range is Select.</summary>
        public ViewSheetSetting ViewSheetSetting => doc.printRange == PrintRange.Select ? new ViewSheetSetting(doc) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The print range is not Select.");
        public string PrinterName => doc.printState.printerName;
        /// <summary>
        /// Takes any name as the printer without checking it, where Revit requires a printer
        /// installed on the machine. PrinterName then reports the name as given.
        /// </summary>
        public void SelectNewPrintDriver(string printerName) { doc.printState.printerName = printerName; }
        public bool PrintToFile { get => doc.printState.printToFile; set => doc.printState.printToFile = value; }
        public string PrintToFileName { get => doc.printState.printToFileName; set => doc.printState.printToFileName = value; }
        public bool CombinedFile { get => doc.printState.combinedFile; set => doc.printState.combinedFile = value; }
        /// <summary>
        /// Gives the same fixed list whatever the printer, where Revit's paper sizes come from the
        /// selected printer driver.
        /// </summary>
        public IEnumerable<PaperSize> PaperSizes => new[] { "A0", "A1", "A2", "A3", "A4", "Letter", "Tabloid" }.Select(n => new PaperSize(n));
        /// <summary>
        /// Does nothing in this stub, where Revit's Apply applies the pending print settings.
        /// Settings made through PrintSetup or the properties here take effect at once, with or
        /// without calling Apply.
        /// </summary>
        public void Apply() { }
        /// <summary>Prints the current view (Current range) or the current set's views (Select range).</summary>
        public bool SubmitPrint() => Print(doc.printRange == PrintRange.Select ? new ViewSheetSetting(doc).CurrentViewSheetSet.Views.items : new List<View> { doc.ActiveView });
        public bool SubmitPrint(View view) => Print(new List<View> { view });
        private bool Print(List<View> views)
        {
            if (!PrintToFile || string.IsNullOrEmpty(PrintToFileName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in prints to files only.");
            if (views.Count == 0 || views.Any(v => v == null || !v.CanBePrinted)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A view to print is missing or cannot be printed.");
            if (CombinedFile || views.Count == 1) File.WriteAllLines(PrintToFileName, new[] { "Printed by " + PrinterName }.Concat(views.Select(v => v.ViewType + ": " + v.Name)));
            else foreach (View v in views) File.WriteAllLines(Path.Combine(Path.GetDirectoryName(PrintToFileName), Path.GetFileNameWithoutExtension(PrintToFileName) + " - " + v.Name + Path.GetExtension(PrintToFileName)), new[] { "Printed by " + PrinterName, v.ViewType + ": " + v.Name });
            return true;
        }
        /// <summary>
        /// Releases nothing, so calling Dispose has no effect and the manager stays usable
        /// afterwards.
        /// </summary>
        public void Dispose() { }
    }

    public class PrintSetup
    {
        private readonly Document doc;
        internal PrintSetup(Document doc) { this.doc = doc; }
        public IPrintSetting CurrentPrintSetting
        {
            get => (IPrintSetting)(doc.GetElement(new ElementId(doc.currentPrintSetting)) as PrintSetting) ?? InSession;
            set => doc.currentPrintSetting = value is PrintSetting p && p.Document == doc ? p.id : value is InSessionPrintSetting ? -1 : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a print setting of this document.");
        }
        public InSessionPrintSetting InSession => new InSessionPrintSetting(doc);
        /// <summary>Renames the current print setting; the in-session one has no name to change.</summary>
        public bool Rename(string newName)
        {
            PrintSetting current = doc.GetElement(new ElementId(doc.currentPrintSetting)) as PrintSetting;
            if (current == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session print setting cannot be renamed.");
            current.Name = newName;
            return true;
        }
    }

    public class ViewSheetSetting
    {
        private readonly Document doc;
        internal ViewSheetSetting(Document doc) { this.doc = doc; }
        public IViewSheetSet CurrentViewSheetSet
        {
            get => (IViewSheetSet)(doc.GetElement(new ElementId(doc.currentViewSheetSet)) as ViewSheetSet) ?? InSession;
            set => doc.currentViewSheetSet = value is ViewSheetSet s && s.Document == doc ? s.id : value is InSessionViewSheetSet ? -1 : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a view/sheet set of this document.");
        }
        public InSessionViewSheetSet InSession => new InSessionViewSheetSet(doc);
        /// <summary>Keeps the current set's views (they are stored as set).</summary>
        public bool Save() { if (!(CurrentViewSheetSet is ViewSheetSet)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session view/sheet set cannot be saved; use SaveAs."); return true; }
        /// <summary>Saves the current set's views as a new set and makes it current.</summary>
        public bool SaveAs(string newName)
        {
            doc.EnsureModifiable();
            if (string.IsNullOrWhiteSpace(newName) || doc.elements.OfType<ViewSheetSet>().Any(s => s.Name == newName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already used.");
            ViewSheetSet created = doc.AddElement(new ViewSheetSet { name = newName, viewIds = ViewSheetSet.Ids(CurrentViewSheetSet.Views) });
            doc.currentViewSheetSet = created.id;
            return true;
        }
        /// <summary>Deletes the current saved set; the in-session set becomes current.</summary>
        public bool Delete()
        {
            ViewSheetSet current = doc.GetElement(new ElementId(doc.currentViewSheetSet)) as ViewSheetSet;
            if (current == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session view/sheet set cannot be deleted.");
            doc.Delete(current.Id);
            doc.currentViewSheetSet = -1;
            return true;
        }
        public bool Rename(string newName)
        {
            ViewSheetSet current = doc.GetElement(new ElementId(doc.currentViewSheetSet)) as ViewSheetSet;
            if (current == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session view/sheet set cannot be renamed.");
            current.Name = newName;
            return true;
        }
    }
}
