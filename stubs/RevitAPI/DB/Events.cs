// Stand-in for Revit's document events (Autodesk.Revit.DB.Events): the application raises
// DocumentChanged after a transaction commits (or a group of committed ones is rolled back) and
// DocumentClosing before a document closes, DocumentClosed after.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    /// <summary>A handler may cancel what is about to happen (a document closing stays open).</summary>
    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
        public void Cancel() => IsCancelled = true;
        internal bool IsCancelled { get; private set; }
    }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> added, modified, deleted;
        internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
        { this.document = document; this.added = added; this.modified = modified; this.deleted = deleted; }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
        public ICollection<ElementId> GetDeletedElementIds() => deleted;
    }

    public class DocumentClosingEventArgs : RevitAPIPreEventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    /// <summary>After a document closed (it is no longer valid).</summary>
    public class DocumentClosedEventArgs : RevitAPIEventArgs { }
}
