using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace ZENTANOR.SplitFloor
{
    /// <summary>
    /// The split's log and failure handling: each step's transaction runs with this preprocessor,
    /// which keeps Revit's messages in the log, drops warnings and rolls back on errors; a failed
    /// split is reported with the whole log and the undo group's final status.
    /// </summary>
    internal sealed class SplitFloorFailures : IFailuresPreprocessor
    {
        private readonly List<string> log = new List<string>();

        public SplitFloorFailures(Document document, Floor source)
        {
            Add("Document: " + document.Title + " | Floor: " + Id(source.Id));
        }

        /// <summary>The step whose failures come next (a transaction's name, or a sketch commit).</summary>
        public string Stage { get; set; }

        /// <summary>Set when Revit reported an error in the current stage.</summary>
        public bool HasErrors { get; private set; }

        public void Add(string line) => log.Add(line);

        public Transaction Start(Document document, string name)
        {
            var transaction = new Transaction(document, name);
            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetFailuresPreprocessor(this).SetClearAfterRollback(true));
            Stage = name;
            HasErrors = false;
            if (transaction.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Revit could not start: " + name + ".");
            return transaction;
        }

        public void Commit(Transaction transaction)
        {
            var status = transaction.Commit(transaction.GetFailureHandlingOptions());
            if (status != TransactionStatus.Committed || HasErrors)
                throw new InvalidOperationException("Revit rejected: " + Stage + " (" + status + ").");
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            foreach (var message in failuresAccessor.GetFailureMessages())
            {
                Add(Stage + " | " + message.GetSeverity() + " | " + message.GetDescriptionText());
                if (message.GetSeverity() == FailureSeverity.Warning) failuresAccessor.DeleteWarning(message);
                else HasErrors = true;
            }
            return HasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }

        public Exception Exception(Exception original, TransactionStatus status)
        {
            Add("Undo group: " + status);
            return new InvalidOperationException(original.Message + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, log), original);
        }

        public static string Id(ElementId id) => id == null ? "none" : id.Value.ToString(CultureInfo.InvariantCulture);
    }
}
