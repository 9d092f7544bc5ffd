/*
 * Holds a parsed naming-pattern token and the value looked up for it, turning null inputs into
 * empty strings.
 */
namespace Rocks.ArrayFamilyByPath
{
    internal sealed class NamingToken
    {
        public NamingToken(string sourceText, NamingTokenKind kind, string parameterName)
        {
            SourceText = sourceText ?? string.Empty;
            Kind = kind;
            ParameterName = parameterName ?? string.Empty;
        }

        public string SourceText { get; private set; }
        public NamingTokenKind Kind { get; private set; }
        public string ParameterName { get; private set; }
        /// <summary>
        /// Shows the token in braces, so source text "Sheet Number" displays as "{Sheet Number}".
        /// </summary>
        public string DisplayText { get { return "{" + SourceText + "}"; } }
    }

    internal sealed class NamingTokenValue
    {
        /// <summary>
        /// WasFound separates a missing value from a found empty one: Found(null) gives WasFound
        /// true with an empty Value, while Missing gives false.
        /// </summary>
        public NamingTokenValue(bool wasFound, string value)
        {
            WasFound = wasFound;
            Value = value ?? string.Empty;
        }

        public bool WasFound { get; private set; }
        public string Value { get; private set; }

        public static NamingTokenValue Found(string value) { return new NamingTokenValue(true, value); }
        public static NamingTokenValue Missing() { return new NamingTokenValue(false, string.Empty); }
    }
}
