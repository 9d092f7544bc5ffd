// Stand-in for Revit's database events (Autodesk.Revit.DB.Events).
using System;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIPreEventArgs : EventArgs { }

    public class DocumentChangedEventArgs : EventArgs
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
