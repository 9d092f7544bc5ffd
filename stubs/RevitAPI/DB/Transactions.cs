// Stand-in for Revit's transactions: Start saves the model state, RollBack restores it, Commit
// keeps the change and names an undo step; a group merges its transactions into one undo step.
// At Commit the failures posted in the transaction go to the transaction's preprocessor: it may
// delete warnings or roll back; an error left over rolls the transaction back, warnings left over stay in the document
// (Document.GetWarnings) until their elements are no longer joined.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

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
            doc.posted.Clear();
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => Commit(options);
        public TransactionStatus Commit(FailureHandlingOptions failureOptions)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            FailuresAccessor failures = new FailuresAccessor(doc.PostedFailures());
            if (failures.messages.Count > 0 && ((failureOptions.Preprocessor != null && failureOptions.Preprocessor.PreprocessFailures(failures) == FailureProcessingResult.ProceedWithRollBack)
                || failures.messages.Any(m => m.severity != FailureSeverity.Warning)))
                return RollBack(failureOptions);
            doc.KeepWarnings(failures.messages.Select(m => m.message));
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
            doc.posted.Clear();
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
        /// <summary>
        /// Both of these setters ignore their value here; in Revit they decide whether failures are
        /// cleared after a rollback and whether failures get modal handling.
        /// </summary>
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
        internal readonly List<FailureMessageAccessor> messages = new List<FailureMessageAccessor>();
        public FailuresAccessor() { }
        internal FailuresAccessor(IEnumerable<FailureMessage> posted) { messages.AddRange(posted.Select(m => new FailureMessageAccessor(m))); }
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only a warning can be deleted.");
            messages.Remove(message);
        }
    }
    public class FailureMessageAccessor
    {
        internal FailureSeverity severity = FailureSeverity.Warning;
        internal string description = "";
        internal FailureDefinitionId definition = new FailureDefinitionId(Guid.Empty);
        internal FailureMessage message;
        public FailureMessageAccessor() { }
        internal FailureMessageAccessor(FailureMessage posted) { message = posted; severity = posted.severity; description = posted.description; definition = posted.GetFailureDefinitionId(); }
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => description;
        public FailureDefinitionId GetFailureDefinitionId() => definition;
        public ICollection<ElementId> GetFailingElementIds() => message?.GetFailingElements() ?? new List<ElementId>();
        public ICollection<ElementId> GetAdditionalElementIds() => message?.GetAdditionalElements() ?? new List<ElementId>();
    }

    /// <summary>A failure posted in a transaction, or a warning kept in the document ("Warnings": the failure by name, its elements).</summary>
    public class FailureMessage
    {
        [JsonProperty("Failure")] internal string failure = "";
        [JsonProperty("Severity")] internal FailureSeverity severity = FailureSeverity.Warning;
        [JsonProperty("Description")] internal string description = "";
        [JsonProperty("FailingIds")] internal List<long> failingIds = new List<long>();
        [JsonProperty("AdditionalIds")] internal List<long> additionalIds = new List<long>();
        [JsonConstructor] private FailureMessage() { }
        internal FailureMessage(FailureDefinitionId id, FailureSeverity severity, string description, IEnumerable<long> failing)
        {
            failure = BuiltInFailures.NameOf(id); this.severity = severity; this.description = description; failingIds = failing.ToList();
        }
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => description;
        public FailureDefinitionId GetFailureDefinitionId() => BuiltInFailures.ByName(failure);
        public ICollection<ElementId> GetFailingElements() => failingIds.Select(i => new ElementId(i)).ToList();
        public ICollection<ElementId> GetAdditionalElements() => additionalIds.Select(i => new ElementId(i)).ToList();
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        /// <summary>
        /// The constructor is internal here, whereas Revit's FailureDefinitionId(Guid) is public,
        /// so add-ins cannot make ids of their own with this stub.
        /// </summary>
        internal FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => other != null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    /// <summary>The failures the built code names, each by a number of the stand-in's own.</summary>
    public static class BuiltInFailures
    {
        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000001"));
        }
        public static class JoinElementsFailures
        {
            public static FailureDefinitionId CannotJoinDesignOptions => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000002"));
            public static FailureDefinitionId JoiningDisjoint => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000003"));
            public static FailureDefinitionId JoiningDisjointWarn => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000004"));
        }
        public static class DesignOptionFailures
        {
            public static FailureDefinitionId BadReferenceToSecondary => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000005"));
            public static FailureDefinitionId BadReferenceToSecondaryWarn => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000006"));
            public static FailureDefinitionId BadReferenceBetweenOptions => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000007"));
            public static FailureDefinitionId BadReferenceBetweenOptionsWarn => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000008"));
        }
        public static class AutoJoinFailures
        {
            public static FailureDefinitionId DesignOptionCannotReference => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-000000000009"));
            public static FailureDefinitionId DesignOptionAndWorksetViolation => new FailureDefinitionId(new Guid("5e1f0a3c-0000-4000-8000-00000000000a"));
        }

        /// <summary>Stand-in only: a failure by its member name (model files name kept warnings so), and back.</summary>
        internal static FailureDefinitionId ByName(string name)
            => Members().Where(m => m.Name == name).Select(m => (FailureDefinitionId)m.GetValue(null)).FirstOrDefault() ?? new FailureDefinitionId(Guid.Empty);
        internal static string NameOf(FailureDefinitionId id) => Members().FirstOrDefault(m => id.Equals(m.GetValue(null)))?.Name ?? "";
        private static IEnumerable<System.Reflection.PropertyInfo> Members() => typeof(BuiltInFailures).GetNestedTypes().SelectMany(t => t.GetProperties());
    }
}
