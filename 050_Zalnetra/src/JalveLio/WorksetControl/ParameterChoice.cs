/*
 * Holds one parameter that a rule can pick, with its identity fields, value kind, reference domain
 * and double spec identity; ToString returns Display.
 */
namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class ParameterChoice
    {
        internal long Id;
        internal string Display;
        internal ParameterIdentityKind IdentityKind;
        internal string BuiltInName;
        internal string SharedGuid;
        internal string ProjectUniqueId;
        internal string ProjectName;
        internal RuleValueKind ValueKind;
        internal ReferenceValueDomain ReferenceDomain;
        internal int[] ReferenceCategoryIds;
        internal bool HasSample;
        internal string SpecLabel;
        /// <summary>
        /// NativeValueParser compares this value ordinally against the spec identity of the live
        /// definition, and refuses to convert when the two differ.
        /// </summary>
        internal string DoubleSpecIdentity;
        public override string ToString() { return Display; }
    }
}
