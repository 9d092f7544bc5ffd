/*
 * Checks the rules under the window. LiteralReplacement decides how find text matches and is
 * replaced, FindJob decides which names become rows, and FindApply writes checked rows back to the
 * document. Jobs and applies are stepped in a loop until Step returns true. Results are read from
 * row reasons, the Applied and Failed counts and the document's undo history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.GlobalFindReplace;

namespace GlobalFindReplace.Tests
{
    public class RuleTests
    {
        private static Document Open(string json) => Host.Open(json).ActiveUIDocument.Document;

        /// <summary>
        /// Collects every row for the find text. Begin(null) gives the whole-model result that the
        /// 14-row test below relies on. Step is called until it returns true, which means the job
        /// is done.
        /// </summary>
        private static List<FindRow> Rows(Document doc, string find, string replacement = "Gate")
        {
            using (FindJob job = new FindJob(doc, new FindSettings { Find = find, Replacement = replacement }))
            {
                job.Begin(null);
                while (!job.Step()) { }
                return job.Rows;
            }
        }

        [Fact]
        public void MatchingFollowsTheCaseAndWholeWordOptionsAndTakesTheTextLiterally()
        {
            LiteralReplacement plain = new LiteralReplacement(new FindSettings { Find = "door" });
            LiteralReplacement cased = new LiteralReplacement(new FindSettings { Find = "door", MatchCase = true });
            LiteralReplacement whole = new LiteralReplacement(new FindSettings { Find = "Door", WholeWord = true });
            LiteralReplacement special = new LiteralReplacement(new FindSettings { Find = "(A)" });

            Assert.True(plain.Matches("DOOR 1"));
            // With match case on, Door 1 fails and Indoor passes, because Indoor holds a lowercase
            // door.
            Assert.Equal(new[] { false, true }, new[] { "Door 1", "Indoor" }.Select(cased.Matches));
            // With whole word on, a hyphen or a space ends the word, but an underscore or a
            // trailing s joins it, so Door_1 and Doors fail.
            Assert.Equal(new[] { true, true, false, false, false }, new[] { "Door-1", "main door", "Indoor", "Door_1", "Doors" }.Select(whole.Matches));
            // The parentheses are literal text, not a pattern group, so only Type (A) matches.
            Assert.Equal(new[] { true, false }, new[] { "Type (A)", "Type A" }.Select(special.Matches));
        }

        [Fact]
        public void TheReplacementReplacesEveryOccurrenceAsWrittenAndTheFindTextMustBeUsable()
        {
            LiteralReplacement dollar = new LiteralReplacement(new FindSettings { Find = "a.b", Replacement = "$1\\x" });
            // Case is ignored, so both a.b and A.B are replaced. The dot is literal, so axb stays.
            // The $1 and the backslash are written exactly as given.
            Assert.Equal("$1\\x-$1\\x-axb", dollar.Replace("a.b-A.B-axb"));
            Assert.Equal("Enter text to find.", Assert.Throws<InvalidOperationException>(() => new LiteralReplacement(new FindSettings())).Message);
            // The find text may be at most 4096 characters; 4097 is refused at construction.
            Assert.Equal("Search text exceeds 4096 characters.", Assert.Throws<InvalidOperationException>(() => new LiteralReplacement(new FindSettings { Find = new string('x', 4097) })).Message);
        }

        [Fact]
        public void ARefusedNameFailsAloneAndABatchWithNothingAppliedLeavesNoUndoStep()
        {
            Document doc = Open(GlobalFindReplaceTests.Model);
            List<FindRow> rows = Rows(doc, "Door");
            // Door 900 will collide with the existing Gate 900. Door Oak is renamed next, so its
            // row no longer matches the document.
            FindRow duplicate = rows.Single(r => r.Old == "Door 900"), changed = rows.Single(r => r.Old == "Door Oak");
            using (Transaction t = new Transaction(doc, "Rename"))
            {
                t.Start();
                doc.GetElement(new ElementId(97)).Name = "Door Oak 2";
                t.Commit();
            }

            FindApply apply = new FindApply(doc, new[] { duplicate, changed });
            while (!apply.Step()) { }

            // Neither row is applied, so the batch leaves no undo step and only the manual Rename
            // remains.
            Assert.Equal(new[] { 0, 2 }, new[] { apply.Applied, apply.Failed });
            Assert.Equal("The name \"Gate 900\" is already in use.", duplicate.Reason);
            Assert.Equal("Source name changed after preview. Search again.", changed.Reason);
            Assert.Equal(new[] { "Door 900", "Door Oak 2" }, new long[] { 21, 97 }.Select(i => doc.GetElement(new ElementId(i)).Name));
            Assert.Equal(new[] { "Rename" }, doc.UndoHistory);
        }

        [Fact]
        public void FamilyTypesAreRenamedEachInABatchOfItsOwnThroughTheCurrentTypeWhichIsThenRestored()
        {
            Document doc = Open(@"{ ""IsFamilyDocument"": true, ""OwnerFamilyId"": 1, ""CurrentFamilyType"": ""Door B"",
  ""FamilyTypes"": [ { ""Name"": ""Door A"" }, { ""Name"": ""Door B"" }, { ""Name"": ""Gate B"" } ],
  ""Elements"": [ { ""$type"": ""Family"", ""Id"": 1, ""Name"": ""Door Panel"", ""FamilyCategory"": ""OST_Doors"" },
                  { ""$type"": ""Family"", ""Id"": 2, ""Name"": ""Door Handle"", ""FamilyCategory"": ""OST_Doors"" } ] }");
            List<FindRow> rows = Rows(doc, "Door");
            // Door Panel is family 1, the owner of this family document, and gets no row. The two
            // type rows come from the family manager.
            Assert.Equal(new[] { "Door A", "Door B", "Door Handle" }, rows.Select(r => r.Old).OrderBy(n => n));

            FindApply apply = new FindApply(doc, rows);
            // There is one Step per row, and only the third returns done.
            Assert.Equal(new[] { false, false, true }, new[] { apply.Step(), apply.Step(), apply.Step() });

            // Door A becomes Gate A, and Door B fails because Gate B exists. The current type is
            // put back to Door B afterwards.
            Assert.Equal(new[] { "Gate A", "Door B", "Gate B" }, doc.FamilyManager.Types.Cast<FamilyType>().Select(t => t.Name));
            Assert.Equal("Door B", doc.FamilyManager.CurrentType.Name);
            Assert.Equal("Gate Handle", doc.GetElement(new ElementId(2)).Name);
            Assert.Equal(new[] { 2, 1 }, new[] { apply.Applied, apply.Failed });
            // The failed Door B batch adds no undo step, which leaves two.
            Assert.Equal(2, doc.UndoHistory.Count);
        }

        [Fact]
        public void NamesTheModelCannotRenameAreNeverOffered()
        {
            List<FindRow> rows = Rows(Open(GlobalFindReplaceTests.Model), "Door");
            // Fourteen rows, the same count the window test shows.
            Assert.Equal(14, rows.Count);
            // An instance, a type that cannot be renamed, a solid fill, a graphics style, a revision schedule, a view workset.
            Assert.DoesNotContain(rows, r => new long[] { 30, 41, 61, 82, 93 }.Contains(r.ElementId) || r.Old == "Door Views");
            // A read-only model offers no rows at all.
            Assert.Empty(Rows(Open(GlobalFindReplaceTests.Model.Replace(@"""Title""", @"""IsReadOnly"": true, ""Title""")), "Door"));
        }
    }
}
