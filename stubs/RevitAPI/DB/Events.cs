// Stand-in for Revit's document events (Autodesk.Revit.DB.Events): the application raises
// DocumentChanged after a transaction commits (or a group of committed ones is rolled back) and
// DocumentClosing before a document closes.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class RevitAPIPreEventArgs : RevitAPIEventArgs { }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        internal DocumentChangedEventArgs(Document document) { this.document = document; }
        public Document GetDocument() => document;
    }

    public class DocumentClosingEventArgs : RevitAPIPreEventArgs
    {
        internal DocumentClosingEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }
}
