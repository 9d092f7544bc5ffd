// Stand-in for Revit's transactions: Start saves the model state, RollBack restores it, Commit
// keeps the change and names an undo step; a group merges its transactions into one undo step.
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending }

    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private string name;
        private string snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions options = new FailureHandlingOptions();

        public Transaction(Document document, string name) { doc = document; this.name = name; }

        public TransactionStatus GetStatus() => status;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions value) => options = value;

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (doc.openTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in this document.");
            if (doc.isReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only.");
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
            snapshot = doc.Snapshot();
            doc.openTransaction = this;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => Commit(options);
        public TransactionStatus Commit(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            doc.openTransaction = null;
            doc.undoHistory.Add(name);
            status = TransactionStatus.Committed;
            doc.application?.RaiseDocumentChanged(doc, snapshot);
            return status;
        }
        public TransactionStatus RollBack() => RollBack(options);
        public TransactionStatus RollBack(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            doc.openTransaction = null;
            doc.Restore(snapshot);
            return status = TransactionStatus.RolledBack;
        }
        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        private string name;
        private string snapshot;
        private int undoMark;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document, string name) { doc = document; this.name = name; }

        public TransactionStatus GetStatus() => status;

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has already been started.");
            if (doc.openTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is open in this document.");
            snapshot = doc.Snapshot();
            undoMark = doc.undoHistory.Count;
            doc.openGroups++;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        private TransactionStatus End(TransactionStatus result)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            if (doc.openTransaction != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction inside the group is still open.");
            doc.openGroups--;
            if (result == TransactionStatus.RolledBack)
            {
                // Rolling back committed transactions changes the document again.
                bool undone = doc.undoHistory.Count > undoMark;
                string before = doc.Snapshot();
                doc.Restore(snapshot);
                status = result;
                if (undone) doc.application?.RaiseDocumentChanged(doc, before);
                return status;
            }
            if (doc.undoHistory.Count > undoMark)
            {
                doc.undoHistory.RemoveRange(undoMark, doc.undoHistory.Count - undoMark);
                doc.undoHistory.Add(name);
            }
            return status = result;
        }
        public void Dispose()
        {
            if (status == TransactionStatus.Started) End(TransactionStatus.RolledBack);
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document doc;
        private string snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { doc = document; }
        public TransactionStatus Start()
        {
            if (doc.openTransaction == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            snapshot = doc.Snapshot();
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => status = TransactionStatus.Committed;
        public TransactionStatus RollBack()
        {
            Transaction open = doc.openTransaction;
            doc.Restore(snapshot);
            doc.openTransaction = open;
            return status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => status;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }

    public class FailureHandlingOptions
    {
        public FailureHandlingOptions SetClearAfterRollback(bool value) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool value) => this;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        internal IFailuresPreprocessor Preprocessor;
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }
    public enum FailureProcessingResult { Continue, ProceedWithRollBack }
    public class FailuresAccessor
    {
        public System.Collections.Generic.IList<FailureMessageAccessor> GetFailureMessages() => new System.Collections.Generic.List<FailureMessageAccessor>();
        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
        }
    }
    public class FailureMessageAccessor
    {
        internal FailureSeverity severity = FailureSeverity.Warning;
        internal string description = "";
        internal FailureDefinitionId definition = new FailureDefinitionId(Guid.Empty);
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => description;
        public FailureDefinitionId GetFailureDefinitionId() => definition;
        internal System.Collections.Generic.List<ElementId> failing = new System.Collections.Generic.List<ElementId>(), additional = new System.Collections.Generic.List<ElementId>();
        public System.Collections.Generic.ICollection<ElementId> GetFailingElementIds() => failing;
        public System.Collections.Generic.ICollection<ElementId> GetAdditionalElementIds() => additional;
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        internal FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => other != null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    /// <summary>The failures the built code names, each by a number of the stand-in's own.</summary>
    public static class BuiltInFailures
    {
        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000001"));
        }
    }
}
