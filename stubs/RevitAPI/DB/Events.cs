// Stand-in for Revit's database events (Autodesk.Revit.DB.Events): the application raises
// DocumentChanged when a transaction commits and DocumentClosing when a document closes.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIPreDocEventArgs : EventArgs
    {
        internal RevitAPIPreDocEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs
    {
        internal DocumentClosingEventArgs(Document document) : base(document) { }
    }

    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly string transaction;
        internal DocumentChangedEventArgs(Document document, string transaction) { this.document = document; this.transaction = transaction; }
        public Document GetDocument() => document;
        public ICollection<string> GetTransactionNames() => new List<string> { transaction };
    }
}
