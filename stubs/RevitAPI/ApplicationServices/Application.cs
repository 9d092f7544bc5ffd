// Stand-in for Revit's Application and ControlledApplication: the version the host gives, the
// open documents, and opening model files (JSON, see ModelFile).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal readonly Application application;
        internal ControlledApplication(Application application) { this.application = application; }
        public string VersionNumber => application.VersionNumber;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs> DocumentClosing { add => application.DocumentClosing += value; remove => application.DocumentClosing -= value; }
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged { add => application.DocumentChanged += value; remove => application.DocumentChanged -= value; }
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed { add => application.DocumentClosed += value; remove => application.DocumentClosed -= value; }
    }

    public class Application
    {
        internal readonly List<Document> documents = new List<Document>();

        /// <summary>Stand-in only: the host makes one application of the Revit year it is told.</summary>
        public Application(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }
        public string VersionBuild => VersionNumber + " stand-in";
        /// <summary>The Revit user name (Options > General); the stand-in starts from the system's user.</summary>
        public string Username { get; set; } = Environment.UserName;
        /// <summary>Stand-in only: the journal is kept in memory (Journal), not in a file.</summary>
        public string RecordingJournalFilename => "";
        /// <summary>The shortest curve Revit draws, in feet (about 0.8 mm).</summary>
        public double ShortCurveTolerance => 0.00256;
        public string SharedParametersFilename { get; set; } = "";
        /// <summary>The folder of family templates (set by the host stand-in: --family-templates).</summary>
        public string FamilyTemplatePath { get; set; } = "";
        private int newFamilies;

        /// <summary>A new family document from a template (a family file in the model file form), named Family1, Family2...</summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            if (string.IsNullOrEmpty(templateFileName) || !System.IO.File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The family template does not exist: " + templateFileName);
            Document doc = ModelFile.Read<Document>(System.IO.File.ReadAllText(templateFileName));
            if (!doc.isFamilyDocument || !(doc.elements.FirstOrDefault(e => e.id == doc.ownerFamilyId) is Family owner)) throw new Autodesk.Revit.Exceptions.ArgumentException("The file is not a family template: " + templateFileName);
            doc.title = "Family" + ++newFamilies;
            owner.name = doc.title;
            doc.Reindex();
            return Adopt(doc);
        }
        public DocumentSet Documents => new DocumentSet(documents);
        public ControlledApplication ControlledApplication => new ControlledApplication(this);

        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed;
        internal void RaiseDocumentClosed() => DocumentClosed?.Invoke(this, new Autodesk.Revit.DB.Events.DocumentClosedEventArgs());
        /// <summary>Tells what changed since the state saved in a snapshot (Document.Snapshot).</summary>
        internal void RaiseDocumentChanged(Document doc, string before)
        {
            if (DocumentChanged == null) return;
            Dictionary<long, string> old = ModelFile.Read<Document>(before).elements.ToDictionary(e => e.id, e => ModelFile.Write(e));
            Dictionary<long, string> now = doc.elements.ToDictionary(e => e.id, e => ModelFile.Write(e));
            Func<IEnumerable<long>, ICollection<ElementId>> ids = list => list.OrderBy(i => i).Select(i => new ElementId(i)).ToList();
            DocumentChanged(this, new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(doc, ids(now.Keys.Where(i => !old.ContainsKey(i))),
                ids(now.Keys.Where(i => old.ContainsKey(i) && old[i] != now[i])), ids(old.Keys.Where(i => !now.ContainsKey(i)))));
        }
        /// <summary>False when a handler cancelled the closing.</summary>
        internal bool RaiseDocumentClosing(Document doc)
        {
            Autodesk.Revit.DB.Events.DocumentClosingEventArgs args = new Autodesk.Revit.DB.Events.DocumentClosingEventArgs(doc);
            DocumentClosing?.Invoke(this, args);
            return !args.IsCancelled;
        }
        /// <summary>Stand-in only: the comments written to the journal, oldest first.</summary>
        public List<string> Journal { get; } = new List<string>();
        public void WriteJournalComment(string comment, bool timeStamp) => Journal.Add(comment);

        public Document OpenDocumentFile(string path)
        {
            Document doc = Document.Load(path);
            doc.application = this;
            documents.Add(doc);
            return doc;
        }

        /// <summary>Reads the shared parameter file SharedParametersFilename names; null when none is set, it is missing or it is not one.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename)) return null;
            try { return DefinitionFile.Read(SharedParametersFilename); }
            catch (FormatException) { return null; }
            catch (System.IO.IOException) { return null; }
        }

        /// <summary>A new empty project, open in this application.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => Adopt(new Document { title = "Project" + (documents.Count + 1) });

        /// <summary>Stand-in only: makes a document built in memory one of the application's open documents.</summary>
        public Document Adopt(Document doc)
        {
            doc.application = this;
            if (!documents.Contains(doc)) documents.Add(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial, Metric }

    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> items;
        internal DocumentSet(IEnumerable<Document> items) { this.items = new List<Document>(items); }
        public IEnumerator<Document> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new List<Element>();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>The categories of the selected elements, as a command's availability class is handed them.</summary>
    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> items = new List<Category>();
        public int Size => items.Count;
        public bool Insert(Category category) { if (items.Exists(c => c.Id == category.Id)) return false; items.Add(category); return true; }
        public IEnumerator<Category> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
