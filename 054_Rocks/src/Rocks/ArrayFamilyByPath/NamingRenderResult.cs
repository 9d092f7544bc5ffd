/*
 * Holds the outcome of rendering one naming template: the rendered text, the sanitized file name,
 * whether sanitizing changed it, and three problem lists that start empty and are only added to.
 */
using System.Collections.Generic;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class NamingRenderResult
    {
        public NamingRenderResult()
        {
            MissingTokens = new List<string>();
            UnknownTokens = new List<string>();
            TemplateErrors = new List<string>();
        }

        public string RawValue { get; set; }
        public string FileName { get; set; }
        public bool WasSanitized { get; set; }
        public List<string> MissingTokens { get; private set; }
        public List<string> UnknownTokens { get; private set; }
        public List<string> TemplateErrors { get; private set; }

        /// <summary>
        /// True only when no token was missing or unknown and the template had no brace error; a
        /// name that needed sanitizing can still be valid.
        /// </summary>
        public bool IsValid
        {
            get { return MissingTokens.Count == 0 && UnknownTokens.Count == 0 && TemplateErrors.Count == 0; }
        }
    }
}
