/*
 * Records one finding, or one failed check, together with display metadata and a review status.
 * ForElement sets severity from ElementImpactClassifier: Warning for model elements and Info
 * otherwise. It then fills type and worksharing details in separate guarded steps, so a failure in
 * either leaves the rest of the result intact. ForCheckFailure builds an Error result with no
 * element. IssueKey, built from CheckId and ElementIdValue, identifies a finding across runs,
 * while RefreshFrom and the Mark methods change Status and keep Ignored fixed.
 */
using System;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath.ModelCheck.Core
{
    internal sealed class CheckResult
    {
        private CheckResult()
        {
        }

        public string CheckId { get; private set; }

        public string CheckName { get; private set; }

        public CheckSeverity Severity { get; private set; }

        public ElementId ElementId { get; private set; }

        public long ElementIdValue { get; private set; }

        public string Category { get; private set; }

        public string ElementName { get; private set; }

        public string FamilyName { get; private set; }

        public string TypeName { get; private set; }

        public string Creator { get; private set; }

        public string LastChangedBy { get; private set; }

        public string CurrentOwner { get; private set; }

        public string Message { get; private set; }

        public string Details { get; private set; }

        public bool IsModelElement { get; private set; }

        public CheckResultStatus Status { get; private set; }

        /// <summary>
        /// Deliberately ignores the filterable severity, including Warning/Error downgraded to Info.
        /// </summary>
        public string IssueKey
        {
            // Example: check id "dims" on element 12345 gives "dims|12345". Failure results use
            // ElementIdValue -1, so failures of the same check share one key.
            get { return CheckId + "|" + ElementIdValue; }
        }

        public static CheckResult ForElement(
            IModelCheck check,
            CheckSeverity ignoredSeverity,
            Element element,
            string message)
        {
            return ForElement(check, ignoredSeverity, element, message, message);
        }

        public static CheckResult ForElement(
            IModelCheck check,
            CheckSeverity ignoredSeverity,
            Element element,
            string message,
            string details)
        {
            // A null element counts as a model element here. It therefore gets Warning severity,
            // an empty name and category, and ElementIdValue -1.
            bool isModelElement = ElementImpactClassifier.IsModelElement(element);
            CheckResult result = new CheckResult
            {
                CheckId = check == null ? string.Empty : check.Id,
                CheckName = check == null ? string.Empty : check.Name,
                Severity = isModelElement ? CheckSeverity.Warning : CheckSeverity.Info,
                ElementId = element == null ? null : element.Id,
                ElementIdValue = RevitApiCompat.GetElementIdValue(element == null ? null : element.Id),
                Category = GetCategoryName(element),
                ElementName = GetElementName(element),
                Message = message ?? string.Empty,
                Details = details ?? message ?? string.Empty,
                IsModelElement = isModelElement,
                Status = CheckResultStatus.Open,
                Creator = "Unavailable",
                LastChangedBy = "Unavailable",
                CurrentOwner = "Unavailable"
            };
            // Runs after the initializer, so FamilyName and TypeName are set even when the type
            // lookup fails. The worksharing step only overwrites the "Unavailable" placeholders
            // when metadata is found.
            result.LoadTypeMetadata(element);
            result.LoadWorksharingMetadata(element);
            return result;
        }

        public static CheckResult ForCheckFailure(IModelCheck check, Exception exception)
        {
            // Falls back to a fixed reason when the exception is null or its message is blank.
            string reason = exception == null || string.IsNullOrWhiteSpace(exception.Message)
                ? "The check could not complete."
                : exception.Message;
            return new CheckResult
            {
                CheckId = check == null ? "engine" : check.Id,
                CheckName = check == null ? "Zalnetra Check Engine" : check.Name,
                Severity = CheckSeverity.Error,
                ElementId = null,
                ElementIdValue = -1L,
                Category = "Check engine",
                ElementName = string.Empty,
                FamilyName = string.Empty,
                TypeName = string.Empty,
                Creator = "Unavailable",
                LastChangedBy = "Unavailable",
                CurrentOwner = "Unavailable",
                Message = "Check could not complete.",
                Details = reason,
                IsModelElement = false,
                Status = CheckResultStatus.Unavailable
            };
        }

        public void MarkResolved()
        {
            // Ignored is sticky: MarkResolved and MarkUnavailable leave an ignored result
            // unchanged, and only MarkIgnored sets it.
            if (Status != CheckResultStatus.Ignored)
            {
                Status = CheckResultStatus.Resolved;
            }
        }

        public void MarkUnavailable()
        {
            if (Status != CheckResultStatus.Ignored)
            {
                Status = CheckResultStatus.Unavailable;
            }
        }

        public void MarkIgnored()
        {
            Status = CheckResultStatus.Ignored;
        }

        /// <summary>
        /// Updates locations and severity from the current model while preserving manual ignore state.
        /// </summary>
        public void RefreshFrom(CheckResult current)
        {
            // Nothing is copied into an ignored result. CheckId and ElementIdValue are not copied,
            // so IssueKey stays the same while ElementId and the text follow the newer result.
            // Status returns to Open even if it was Resolved or Unavailable.
            if (current == null || Status == CheckResultStatus.Ignored)
            {
                return;
            }

            CheckName = current.CheckName;
            Severity = current.Severity;
            ElementId = current.ElementId;
            Category = current.Category;
            ElementName = current.ElementName;
            FamilyName = current.FamilyName;
            TypeName = current.TypeName;
            Creator = current.Creator;
            LastChangedBy = current.LastChangedBy;
            CurrentOwner = current.CurrentOwner;
            Message = current.Message;
            Details = current.Details;
            IsModelElement = current.IsModelElement;
            Status = CheckResultStatus.Open;
        }

        private void LoadTypeMetadata(Element element)
        {
            FamilyName = string.Empty;
            TypeName = string.Empty;

            try
            {
                // An element without a type has an invalid type id, so GetElement yields null and
                // both names stay empty.
                Autodesk.Revit.DB.ElementType elementType = element == null || element.Document == null
                    ? null
                    : element.Document.GetElement(element.GetTypeId()) as Autodesk.Revit.DB.ElementType;
                if (elementType == null)
                {
                    return;
                }

                TypeName = elementType.Name ?? string.Empty;
                FamilyName = elementType.FamilyName ?? string.Empty;
            }
            catch
            {
                // Type metadata is useful context, but detection must not stop on unsupported categories.
            }
        }

        private void LoadWorksharingMetadata(Element element)
        {
            try
            {
                // A local/non-workshared document has no per-element worksharing metadata to read.
                if (element == null || element.Document == null || !element.Document.IsWorkshared)
                {
                    return;
                }

                // Creator, last editor and current owner are each trimmed; a blank value becomes
                // "Unavailable" through NormalizeMetadata.
                WorksharingTooltipInfo info = WorksharingUtils.GetWorksharingTooltipInfo(element.Document, element.Id);
                if (info == null)
                {
                    return;
                }

                Creator = NormalizeMetadata(info.Creator);
                LastChangedBy = NormalizeMetadata(info.LastChangedBy);
                CurrentOwner = NormalizeMetadata(info.Owner);
            }
            catch
            {
                // Keep the existing "Unavailable" values. Message, details and location remain intact.
            }
        }

        private static string NormalizeMetadata(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return "Unavailable";
        }

        /// <summary>
        /// Reading Category or Name can throw for some elements; both helpers turn that into an
        /// empty string so the result can still be built.
        /// </summary>
        private static string GetCategoryName(Element element)
        {
            try
            {
                return element == null || element.Category == null ? string.Empty : element.Category.Name;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string GetElementName(Element element)
        {
            try
            {
                return element == null ? string.Empty : element.Name;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
