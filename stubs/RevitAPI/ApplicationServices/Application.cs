// Stand-in for Revit's Application and ControlledApplication: the version the host gives, the
// open documents, and opening model files (JSON, see ModelFile).
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal readonly Application application;
        internal ControlledApplication(Application application) { this.application = application; }
        public string VersionNumber => application.VersionNumber;
        public string VersionName => application.VersionName;
        public string VersionBuild => application.VersionBuild;
        public string SubVersionNumber => application.SubVersionNumber;
        public LanguageType Language => application.Language;
        public string CurrentUserAddinsLocation => application.CurrentUserAddinsLocation;
        public string AllUsersAddinsLocation => application.AllUsersAddinsLocation;
    }

    public enum LanguageType { Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB }

    public class Application
    {
        internal readonly List<Document> documents = new List<Document>();

        /// <summary>Stand-in only: the host makes one application of the Revit year it is told.</summary>
        public Application(string versionNumber) { VersionNumber = versionNumber; }

        public string VersionNumber { get; }
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string VersionBuild => VersionNumber + "0000_0000(x64)";
        public string SubVersionNumber => VersionNumber + ".0";
        public LanguageType Language => LanguageType.English_USA;
        public string Username { get; set; } = Environment.UserName;
        public string SharedParametersFilename { get; set; } = "";
        public string CurrentUserAddinsLocation => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", VersionNumber);
        public string AllUsersAddinsLocation => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins", VersionNumber);
        public DocumentSet Documents => new DocumentSet(documents);
        public ControlledApplication ControlledApplication => new ControlledApplication(this);

        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosingEventArgs> DocumentClosing;
        internal void RaiseDocumentChanged(Document doc, string transaction) => DocumentChanged?.Invoke(this, new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(doc, transaction));
        internal void RaiseDocumentClosing(Document doc) => DocumentClosing?.Invoke(this, new Autodesk.Revit.DB.Events.DocumentClosingEventArgs(doc));

        public Document OpenDocumentFile(string path)
        {
            Document doc = Document.Load(path);
            doc.application = this;
            documents.Add(doc);
            return doc;
        }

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
    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> items;
        internal DocumentSet(IEnumerable<Document> items) { this.items = new List<Document>(items); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator<Document> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> items = new List<Element>();
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public bool Insert(Element e) { if (items.Contains(e)) return false; items.Add(e); return true; }
        public bool Contains(Element e) => items.Contains(e);
        public void Clear() => items.Clear();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
