/*
 * Holds the naming tokens offered for insertion into a template, each tagged with its source and
 * two counts, and returns them grouped by source in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Null texts become empty. ToString returns DisplayName, so the option appears under that name
    /// wherever it is shown through ToString.
    /// </summary>
    internal sealed class NamingTokenOption
    {
        public NamingTokenOption(NamingTokenSource source, string displayName, string insertText, int availableCount, int scopeCount)
        {
            this.Source = source;
            this.DisplayName = displayName ?? string.Empty;
            this.InsertText = insertText ?? string.Empty;
            this.AvailableCount = availableCount;
            this.ScopeCount = scopeCount;
        }

        public NamingTokenSource Source { get; private set; }
        public string DisplayName { get; private set; }
        public string InsertText { get; private set; }
        public int AvailableCount { get; private set; }
        public int ScopeCount { get; private set; }
        public override string ToString() { return this.DisplayName; }
    }

    internal sealed class NamingTokenCatalog
    {
        public NamingTokenCatalog() { this.Options = new List<NamingTokenOption>(); }
        public List<NamingTokenOption> Options { get; private set; }
        public int SheetScopeCount { get; set; }
        public bool UsesRepresentativeSheetBecauseNoneSelected { get; set; }

        /// <summary>
        /// Filters by source and sorts by display name case-insensitively under the current
        /// culture. It returns a new list on each call, so changing the result leaves Options
        /// untouched.
        /// </summary>
        public IList<NamingTokenOption> GetOptions(NamingTokenSource source)
        {
            return Options.Where(option => option.Source == source)
                .OrderBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}
