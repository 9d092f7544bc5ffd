/*
 * Yes/no rules for the nested-sample conversion. Each method takes facts the caller has already
 * gathered as plain values and combines them with AND, so every fact must be collected before
 * asking. The constants are fixed identifiers and name parts; Original and ParentPrefix are also
 * matched in NestedVolume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Zalnetra.InPlaceFamilies
{
    internal static class NestedSamplePolicy
    {
        public const string Original = "c71787a5-bdd1-4746-8c8a-8bae011fd92d-0018538b";
        public const string ImportType = "c71787a5-bdd1-4746-8c8a-8bae011fd92d-001853ae";
        public const string ParentPrefix = "ZENTANOR_Nested_Sample_";
        public const string SourcePath = "ZENTANOR_Nested_Source_Path";
        public const string DefinitionKey = "ZENTANOR_Nested_Definition_Key";
        /// <summary>
        /// True only for a single text field whose value equals a non-empty expected value exactly
        /// (ordinal ==). An empty expected value never matches, not even an empty actual.
        /// </summary>
        public static bool PathMatches(int fieldCount, bool isText, string expected, string actual) { return fieldCount == 1 && isText && !string.IsNullOrEmpty(expected) && expected == actual; }
        public static bool CanNameLoaded(bool loaded, bool existedBefore, string expectedKey,
            string actualKey, bool correctCategory, bool requiresShared, Nullable<bool> shared)
        {
            // A null shared flag counts as not shared, so when requiresShared is true only an
            // explicit true passes. existedBefore must also be false.
            return loaded && !existedBefore && !string.IsNullOrEmpty(expectedKey) && expectedKey == actualKey &&
                correctCategory && (!requiresShared || shared.GetValueOrDefault());
        }
        public static bool Approved(string original, int solids, int importedSolids, bool complete, bool hasNativeChildren)
        {
            return original == Original && solids == 5 && importedSolids == 1 && complete && !hasNativeChildren;
        }
        public static bool CompleteMapping(IEnumerable<string> expected, IEnumerable<string> actual)
        {
            if (expected == null || actual == null) return false;
            var e = expected.ToArray(); var a = actual.ToArray();
            // Both sides must hold exactly five non-empty, distinct strings that form the same
            // set, and order is ignored. For example a,b,c,d,e against e,d,c,b,a passes, but a
            // repeated or missing entry fails.
            if (e.Length != 5 || a.Length != e.Length || !e.All(x => !string.IsNullOrEmpty(x)) ||
                !a.All(x => !string.IsNullOrEmpty(x)) || e.Distinct().Count() != e.Length ||
                a.Distinct().Count() != a.Length) return false;
            return new HashSet<string>(e).SetEquals(a);
        }
        public static bool CanRetain(bool confirmed, bool geometry, bool data, bool sharedChildren, bool originalUnchanged, bool view, bool duplicate) { return confirmed && geometry && data && sharedChildren && originalUnchanged && view && !duplicate; }
    }
}
