/*
 * Data types for what was captured from the model: per-element records, the captured values
 * themselves, category counts and parameter descriptors. ElementRecord.Values is keyed by the same
 * StableKey that a ParameterDescriptor carries. That key is how the catalog and filters find an
 * element's value for a parameter.
 */
using System;
using System.Collections.Generic;

namespace ZENTANOR.FilterSelectionPlus.Core
{
    public sealed class CategoryDescriptor
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public override string ToString() { return Name + " (" + Count + ")"; }
    }

    public sealed class ParameterDescriptor
    {
        public string StableKey { get; set; }
        public string Label { get; set; }
        public string DisplayLabel { get; set; }
        public ParameterScope Scope { get; set; }
        public FilterValueKind ValueKind { get; set; }
        public string DataTypeToken { get; set; }
        public double NumericToleranceInternal { get; set; }
        public int AvailableCount { get; set; }
        public int CandidateCount { get; set; }
        public ISet<long> CategoryIds { get; set; }

        /// <summary>
        /// True only when at least one candidate exists and every candidate has the parameter; 4 of
        /// 4 is common, while 3 of 4 or 0 of 0 is not.
        /// </summary>
        public bool IsCommon
        {
            get { return CandidateCount > 0 && AvailableCount == CandidateCount; }
        }

        public override string ToString()
        {
            // Falls back from display label to label to key, taking the first that is not null.
            return DisplayLabel ?? Label ?? StableKey;
        }

        /// <summary>
        /// Copies every descriptive field but takes the counts and the category set from the
        /// arguments; the set is stored as the same object passed in.
        /// </summary>
        public ParameterDescriptor CopyForCatalog(
            int available,
            int candidates,
            ISet<long> categories)
        {
            return new ParameterDescriptor
            {
                StableKey = StableKey,
                Label = Label,
                DisplayLabel = DisplayLabel,
                Scope = Scope,
                ValueKind = ValueKind,
                DataTypeToken = DataTypeToken,
                NumericToleranceInternal = NumericToleranceInternal,
                AvailableCount = available,
                CandidateCount = candidates,
                CategoryIds = categories
            };
        }
    }

    public sealed class CapturedValue
    {
        public FilterValueKind Kind { get; set; }
        public bool Available { get; set; }
        public string Text { get; set; }
        public double Number { get; set; }
        public int Integer { get; set; }
        public string StableReference { get; set; }
        public string DisplayValue { get; set; }
        /// <summary>
        /// Factory for a value the element does not have; only Kind is set.
        /// </summary>
        public static CapturedValue Unavailable(FilterValueKind kind)
        {
            return new CapturedValue { Kind = kind, Available = false };
        }
    }

    public sealed class ElementRecord
    {
        public long ElementId { get; set; }
        public string UniqueId { get; set; }
        public long CategoryId { get; set; }
        public string CategoryName { get; set; }
        public IDictionary<string, CapturedValue> Values { get; set; }

        public ElementRecord()
        {
            // Keys are matched ordinally, so case matters.
            Values = new Dictionary<string, CapturedValue>(StringComparer.Ordinal);
        }
    }
}
