/*
 * Builds export plans from the model in the JSON file and checks the planned base names, paths and
 * issues. Each plan is made in its own folder, created under the host folder and seeded with the
 * named files. The remaining tests call the naming template engine, the file-name sanitiser and
 * the duplicate finder directly with hand-made inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;

namespace SmartExporter.Tests
{
    public class SmartExporterRuleTests
    {
        /// <summary>
        /// The path climbs two folders up from the test binaries to the models folder; the text is
        /// read once and each Plan call passes it to Host.Open.
        /// </summary>
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "models", "SmartExporter.json"));

        /// <summary>
        /// Both PDF and DWG are requested, so a name must be free for both formats. With no ids,
        /// elements 11 and 13 are planned, and the tests read them as A101 then C201.
        /// </summary>
        private static SmartExportPlan Plan(string folder, SmartExporterOverwritePolicy policy, string template = "{SheetNumber} - {SheetName}", params long[] sheets)
        {
            Document document = Host.Open(Model).ActiveUIDocument.Document;
            SmartExportRequest request = new SmartExportRequest { OutputFolder = folder, NamingTemplate = template, ExportPdf = true, ExportDwg = true, OverwritePolicy = policy };
            // Ids that are passed replace the default pair rather than adding to it.
            request.SheetIds.AddRange((sheets.Length == 0 ? new long[] { 11, 13 } : sheets).Select(id => new ElementId(id)));
            return new SmartExportPlanBuilder().Build(document, request, false);
        }

        private static string ExistingFolder(params string[] files)
        {
            // The eight hex digits from a new GUID keep the folders of separate runs apart.
            string folder = Path.Combine(Host.Folder, "rules-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            foreach (string file in files) File.WriteAllText(Path.Combine(folder, file), "old");
            return folder;
        }

        [Fact]
        public void NumberedCopyTakesTheNextFreeNameForBothFormats()
        {
            // A101's PDF and its "(2)" DWG exist: the pair moves on to "(3)"; C201 keeps its name.
            string folder = ExistingFolder("A101 - Ground Plan.pdf", "A101 - Ground Plan (2).dwg");
            SmartExportPlan plan = Plan(folder, SmartExporterOverwritePolicy.CreateNumberedCopy);

            Assert.False(plan.HasErrors);
            // C201's sheet name has its colon replaced by an underscore, as in the sanitiser cases
            // below.
            Assert.Equal(new[] { "A101 - Ground Plan (3)", "C201 - Site_ Drainage" }, plan.Items.Select(i => i.PlannedBaseName));
            // The numbered name also reaches the DWG path, not only the base name.
            Assert.Equal(Path.Combine(folder, "A101 - Ground Plan (3).dwg"), plan.Items[0].DwgPath);
        }

        [Fact]
        public void SkipAndReplaceKeepTheNameOfAnExistingPair()
        {
            string folder = ExistingFolder("A101 - Ground Plan.pdf");
            // Both plans read the same folder, so the policy is the only difference between them.
            SmartExportPlan skip = Plan(folder, SmartExporterOverwritePolicy.SkipExisting);
            SmartExportPlan replace = Plan(folder, SmartExporterOverwritePolicy.ReplaceExisting);

            // Skip keeps the name but adds an issue that mentions skipping; replace keeps the name
            // with no such issue.
            Assert.Equal("A101 - Ground Plan", skip.Items[0].PlannedBaseName);
            Assert.Contains(skip.Items[0].Issues, i => i.Message.Contains("skipped"));
            Assert.Equal("A101 - Ground Plan", replace.Items[0].PlannedBaseName);
            Assert.DoesNotContain(replace.Items[0].Issues, i => i.Message.Contains("skipped"));
        }

        [Fact]
        public void SheetsNamedAlikeAreAnErrorNotRenumbered()
        {
            // Both sheets render to the project number alone.
            SmartExportPlan plan = Plan(ExistingFolder(), SmartExporterOverwritePolicy.CreateNumberedCopy, "{ProjectNumber}");

            // The clash is an error even under the numbered-copy policy, which renames only
            // against files already in the folder.
            Assert.True(plan.HasErrors);
            // Every item gets the issue, and the message starts with the shared rendered name.
            Assert.All(plan.Items, i => Assert.Contains(i.Issues, x => x.Message.StartsWith("Duplicate rendered filename 'HH-24'")));
        }

        [Fact]
        public void TemplatesRenderTokensAndReportMissingOnes()
        {
            // The revision is blank (missing), {Nope} is no token, "Site: Drainage" is sanitised.
            var values = new Dictionary<NamingTokenKind, string> { { NamingTokenKind.SheetNumber, "C201" }, { NamingTokenKind.SheetName, "Site: Drainage" }, { NamingTokenKind.CurrentRevision, " " } };
            // The callback looks up each token's kind in the dictionary and answers Missing for
            // any kind that is absent.
            NamingRenderResult result = new NamingTemplateEngine().Render("{SheetNumber}-{SheetName}_{CurrentRevision}{Nope}",
                token => values.TryGetValue(token.Kind, out string value) ? NamingTokenValue.Found(value) : NamingTokenValue.Missing());

            // The raw value is the text before sanitising: the blank revision adds nothing and the
            // unknown token leaves no literal text.
            Assert.Equal("C201-Site: Drainage_", result.RawValue);
            Assert.Equal("C201-Site_ Drainage_", result.FileName);
            Assert.True(result.WasSanitized);
            Assert.Equal(new[] { "{Nope}" }, result.UnknownTokens);
            Assert.Single(result.MissingTokens);
            // One missing token makes the result invalid even though a file name was produced.
            Assert.False(result.IsValid);
        }

        [Theory]
        [InlineData("Site: Drainage", "Site_ Drainage", true)]
        [InlineData("  Plans  for   A/B.  ", "Plans for A_B", true)]
        [InlineData("con.plans", "_con.plans", true)]
        [InlineData("???", "___", true)]
        [InlineData("", "UNNAMED", true)]
        [InlineData("A101 - Ground Plan", "A101 - Ground Plan", false)]
        public void FileNamesAreSanitised(string raw, string expected, bool changed)
        {
            // Traced cases: surrounding and repeated spaces collapse, the slash becomes an
            // underscore and the trailing dot goes; "con.plans" gets a leading underscore; an
            // empty input becomes "UNNAMED"; an already valid name comes back with Changed false.
            FileNameSanitizeResult result = FileNameSanitizer.Sanitize(raw);
            Assert.Equal(expected, result.Value);
            Assert.Equal(changed, result.Changed);
        }

        [Fact]
        public void ConflictsAreFoundIgnoringCase()
        {
            // "A101" and "a101" count as one name and are reported once; the result is lowercased
            // because either spelling may be the one returned.
            Assert.Equal(new[] { "a101" }, ExportNameConflictResolver.FindDuplicates(new[] { "A101", "a101", "A102" }).Select(n => n.ToLowerInvariant()));
        }
    }
}
