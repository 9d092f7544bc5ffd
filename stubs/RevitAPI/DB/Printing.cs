// Stand-in for Revit's printing: print settings and view/sheet sets are named elements; the
// PrintManager's current setting, current set and print range live in the document for the session.
using System;

namespace Autodesk.Revit.DB
{
    public enum PrintRange { Current, Select }

    public interface IPrintSetting { string Name { get; } }
    public interface IViewSheetSet { string Name { get; } }

    public class PrintSetting : Element, IPrintSetting
    {
        internal override string NameScope => "print-setting";
    }

    public class InSessionPrintSetting : IPrintSetting
    {
        public string Name => "<In-Session>";
    }

    public class ViewSheetSet : Element, IViewSheetSet
    {
        internal override string NameScope => "view-sheet-set";
    }

    public class InSessionViewSheetSet : IViewSheetSet
    {
        public string Name => "<In-Session>";
    }

    public class PrintManager : IDisposable
    {
        private readonly Document doc;
        internal PrintManager(Document doc) { this.doc = doc; }
        public PrintSetup PrintSetup => new PrintSetup(doc);
        public PrintRange PrintRange { get => doc.printRange; set => doc.printRange = value; }
        /// <summary>Like Revit, only there while the print range is Select.</summary>
        public ViewSheetSetting ViewSheetSetting => doc.printRange == PrintRange.Select ? new ViewSheetSetting(doc) : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The print range is not Select.");
        public void Dispose() { }
    }

    public class PrintSetup
    {
        private readonly Document doc;
        internal PrintSetup(Document doc) { this.doc = doc; }
        public IPrintSetting CurrentPrintSetting
        {
            get => (IPrintSetting)(doc.GetElement(new ElementId(doc.currentPrintSetting)) as PrintSetting) ?? new InSessionPrintSetting();
            set => doc.currentPrintSetting = value is PrintSetting p && p.Document == doc ? p.id : value is InSessionPrintSetting ? -1 : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a print setting of this document.");
        }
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
            get => (IViewSheetSet)(doc.GetElement(new ElementId(doc.currentViewSheetSet)) as ViewSheetSet) ?? new InSessionViewSheetSet();
            set => doc.currentViewSheetSet = value is ViewSheetSet s && s.Document == doc ? s.id : value is InSessionViewSheetSet ? -1 : throw new Autodesk.Revit.Exceptions.ArgumentException("Not a view/sheet set of this document.");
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
