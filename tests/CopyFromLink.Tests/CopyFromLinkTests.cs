/*
 * Runs the Copy from Link command against a host model whose link instance 41 points at a linked
 * model file written for each test, with windows and picks answered by scripted steps. The command
 * picks a link or takes the selected one, and LinkCollector scans it into categories and a report.
 * The chosen categories are copied into the host through the link's transform as one undo entry.
 * ModelCopyVerification, called directly, pairs each source with its copy. Cases check placed
 * copies, hosted elements bringing their hosts, refused nested or unloaded links, cancelling,
 * rollback after an injected failure or a probe, and the log written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using ZENTANOR.CopyFromLink;

namespace CopyFromLink.Tests
{
    public class CopyFromLinkTests
    {
        // The host places link 41 at (100, 50), turned 90 degrees; its type names the linked model file.
        private const string HostModel = @"{ ""Title"": ""Architecture"", ""ActiveViewId"": 1, ""Selection"": [SELECTION], ""Elements"": [
 { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
 { ""$type"": ""Phase"", ""Id"": 5, ""Name"": ""Existing"" },
 { ""$type"": ""Phase"", ""Id"": 6, ""Name"": ""New Construction"" },
 { ""$type"": ""Level"", ""Id"": 7, ""Name"": ""Level 1"" },
 { ""$type"": ""RevitLinkType"", ""Id"": 40, ""Name"": ""Structure"", ""Path"": ""LINK"", ""IsNestedLink"": NESTED },
 { ""$type"": ""RevitLinkInstance"", ""Id"": 41, ""Name"": ""Structure : 1"", ""TypeId"": 40, ""Origin"": [100, 50, 0], ""Rotation"": 1.5707963267948966 } ] }";

        // Wall 20 hosts door 22; chairs 21 and 23 (23 mirrored and turned); chair 24 is grouped; 31 is a detail line.
        private const string LinkModel = @"{ ""Title"": ""Structure"", ""Elements"": [
 { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
 { ""$type"": ""Phase"", ""Id"": 3, ""Name"": ""Existing"" },
 { ""$type"": ""Phase"", ""Id"": 4, ""Name"": ""New Construction"" },
 { ""$type"": ""Level"", ""Id"": 2, ""Name"": ""Level 1"" },
 { ""$type"": ""Material"", ""Id"": 8, ""Name"": ""Oak"" },
 { ""$type"": ""Family"", ""Id"": 9, ""Name"": ""Chair-Breuer"", ""Category"": ""OST_Furniture"" },
 { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""Chair"", ""FamilyName"": ""Chair-Breuer"", ""FamilyId"": 9, ""Category"": ""OST_Furniture"" },
 { ""$type"": ""Family"", ""Id"": 11, ""Name"": ""Single-Flush"", ""Category"": ""OST_Doors"" },
 { ""$type"": ""FamilySymbol"", ""Id"": 12, ""Name"": ""0915 x 2134mm"", ""FamilyName"": ""Single-Flush"", ""FamilyId"": 11, ""Category"": ""OST_Doors"" },
 { ""$type"": ""Element"", ""Id"": 20, ""Name"": ""Basic Wall"", ""Category"": ""OST_Walls"", ""LevelId"": 2, ""CreatedPhaseId"": 3,
   ""Location"": { ""$type"": ""LocationCurve"", ""Curve"": { ""$type"": ""Line"", ""Origin"": [0, 0, 0], ""Direction"": [1, 0, 0], ""Length"": 20 } } },
 { ""$type"": ""FamilyInstance"", ""Id"": 21, ""Name"": ""Chair"", ""Category"": ""OST_Furniture"", ""TypeId"": 10, ""LevelId"": 2, ""CreatedPhaseId"": 4, ""MaterialIds"": [8],
   ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 5, 0] }, ""Parameters"": [ { ""Name"": ""Comments"", ""Value"": ""Window seat"" } ] },
 { ""$type"": ""FamilyInstance"", ""Id"": 22, ""Name"": ""Door"", ""Category"": ""OST_Doors"", ""TypeId"": 12, ""HostId"": 20, ""LevelId"": 2, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 0, 0] } },
 { ""$type"": ""FamilyInstance"", ""Id"": 23, ""Name"": ""Chair"", ""Category"": ""OST_Furniture"", ""TypeId"": 10, ""LevelId"": 2, ""Mirrored"": true, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [8, 5, 0], ""Rotation"": 0.5 } },
 { ""$type"": ""FamilyInstance"", ""Id"": 24, ""Name"": ""Chair"", ""Category"": ""OST_Furniture"", ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [15, 5, 0] } },
 { ""$type"": ""Group"", ""Id"": 30, ""Name"": ""Lounge"", ""Category"": ""OST_IOSModelGroups"", ""MemberIds"": [24], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [15, 5, 0] } },
 { ""$type"": ""DetailLine"", ""Id"": 31, ""Category"": ""OST_Lines"", ""OwnerViewId"": 1, ""Start"": [0, 0, 0], ""End"": [5, 0, 0] } ] }";

        /// <summary>
        /// Runs leave their logs here, and tests read the newest file by write time.
        /// </summary>
        private static string Logs => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORTHWIND", "ZENTANOR", "CopyFromLink", "Logs");

        private static UIApplication Open(string selection = "", bool nested = false, bool loaded = true)
        {
            // A unique file name keeps each test's link apart; when loaded is false the file is
            // never written, so the link path points at nothing.
            string link = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + "-link.json");
            if (loaded) File.WriteAllText(link, LinkModel);
            // Backslashes in the path are doubled so it stays a valid JSON string inside the host
            // model.
            return Host.Open(HostModel.Replace("SELECTION", selection).Replace("LINK", link.Replace("\\", "\\\\")).Replace("NESTED", nested ? "true" : "false"));
        }
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static RevitLinkInstance Link(UIApplication ui) => (RevitLinkInstance)Doc(ui).GetElement(new ElementId(41));
        private static IEnumerable<FamilyInstance> Instances(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();

        /// <summary>Runs the command (or the flow it hands on to) with its windows answered; returns its result and message.</summary>
        private static Tuple<Result, string> Run(UIApplication ui, Func<ExternalCommandData, string[], Result> flow, params object[] steps)
        {
            // Stays Failed unless the flow runs and returns a result.
            Result result = Result.Failed;
            // A lambda cannot capture a ref parameter, so the message travels in a one-slot array
            // that the flow writes through ref message[0].
            string[] message = { "" };
            Host.Run(() => result = flow(new ExternalCommandData(ui), message), steps);
            return Tuple.Create(result, message[0]);
        }
        /// <summary>
        /// Calls the command's Execute with an empty element set and writes its message into
        /// message[0].
        /// </summary>
        private static Result Command(ExternalCommandData data, string[] message) => new CopyFromLinkCommand().Execute(data, ref message[0], new ElementSet());

        [Fact]
        public void PickedLinkIsScannedAndTheTickedCategoryCopiedWithTheLinksPlacement()
        {
            UIApplication ui = Open();
            // Nothing is preselected, so the queued element pick chooses link 41.
            PickAnswers.Enqueue("e:41");
            // Logs already present are counted so the test can check that the run adds exactly
            // one.
            int logs = Directory.Exists(Logs) ? Directory.GetFiles(Logs).Length : 0;
            Assert.Equal(Result.Succeeded, Run(ui, Command, "categories=Furniture (2);click=Copy", "close").Item1);

            FamilyInstance[] chairs = Instances(ui).OrderBy(i => i.Id.Value).ToArray();
            Assert.Equal(2, chairs.Length);
            // The link turns 90 degrees and moves to (100, 50), mapping (x, y) to (100 - y, 50 +
            // x): chair 21 at (5, 5) lands at (95, 55) and chair 23 at (8, 5) at (95, 58).
            Assert.True(((LocationPoint)chairs[0].Location).Point.IsAlmostEqualTo(new XYZ(95, 55, 0), 1e-9));
            Assert.True(((LocationPoint)chairs[1].Location).Point.IsAlmostEqualTo(new XYZ(95, 58, 0), 1e-9));
            // The copy's rotation is its own 0.5 plus the link's quarter turn, and its mirroring
            // is kept.
            Assert.Equal(0.5 + Math.PI / 2, ((LocationPoint)chairs[1].Location).Rotation, 9);
            Assert.True(chairs[1].Mirrored);
            Assert.Equal("Window seat", chairs[0].LookupParameter("Comments").AsString());
            // The link's level 2 and phase 4 end up as host level 7 and phase 6, the ones with the
            // same names.
            Assert.Equal(new[] { 7L, 6L }, new[] { chairs[0].LevelId.Value, chairs[0].CreatedPhaseId.Value });
            Assert.Equal("Chair-Breuer", chairs[0].Symbol.Family.Name);
            Assert.Contains("Copied: 2", Host.Closed.Last());
            Assert.Equal(new[] { "ZENTANOR | Copy from Link" }, Doc(ui).UndoHistory);

            string log = File.ReadAllText(Directory.GetFiles(Logs).OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Equal(logs + 1, Directory.GetFiles(Logs).Length);
            // Two selected elements lead to five new elements in all once their dependencies are
            // counted; grouped chair 24 is logged as excluded in tab-separated columns.
            Assert.Contains("2 selected elements copied. Revit created 5 elements including required dependencies.", log);
            Assert.Contains("Excluded\t24\t", log);
        }

        [Fact]
        public void ASelectedLinkIsUsedAndAHostedElementBringsItsHost()
        {
            // Link 41 is already selected, so no pick is queued.
            UIApplication ui = Open("41");
            Assert.Equal(Result.Succeeded, Run(ui, Command, "categories=Doors (1);click=Copy", "close").Item1);

            FamilyInstance door = Instances(ui).Single();
            // Door 22 is hosted by wall 20, so copying only the Doors category brings the wall as
            // well.
            Assert.Equal("Basic Wall", door.Host.Name);
            // The wall runs from (0, 0) to (20, 0) in the link, so its end maps to (100 - 0, 50 +
            // 20) = (100, 70).
            Assert.True(((LocationCurve)door.Host.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(100, 70, 0), 1e-9));
        }

        [Fact]
        public void CollectionGroupsStandaloneModelElementsByCategoryAndReportsTheRest()
        {
            UIApplication ui = Open();
            LinkScan scan = LinkCollector.Collect(Doc(ui), Link(ui));

            Assert.Equal(new[] { "Doors (1)", "Furniture (2)", "Walls (1)" }, scan.Categories.Select(c => c.ToString()));
            Assert.Equal(new[] { "Excluded 24", "Excluded 30" }, scan.Report.Rows.Select(r => r.Status + " " + r.SourceId));
            // scan.Total is the link's full transform, taking chair 21's (5, 5, 0) to (95, 55, 0).
            Assert.True(Api.Frame(scan.Total).OfPoint(new Vector(5, 5, 0)).Near(new Vector(95, 55, 0), 1e-9));
        }

        [Theory]
        [InlineData(true, true, "Select a top-level link. Nested link containers are not copied.")]
        [InlineData(false, false, "The selected link is unloaded or unavailable.")]
        public void NestedOrUnloadedLinksAreRefused(bool nested, bool loaded, string refusal)
        {
            // Nested marks the link type as nested, and loaded false leaves the link file
            // unwritten.
            UIApplication ui = Open("41", nested, loaded);
            Tuple<Result, string> run = Run(ui, Command, "close");

            // The refusal comes back as a Failed result carrying the message, and the only window
            // shown contains Copy unavailable.
            Assert.Equal(Tuple.Create(Result.Failed, refusal), run);
            Assert.Contains("Copy unavailable", Host.Closed.Single());
        }

        [Fact]
        public void CancellingThePickOrTheWindowCopiesNothing()
        {
            UIApplication ui = Open();
            // Without a queued pick the command returns Cancelled; after picking 41, cancelling
            // the category window does the same.
            Assert.Equal(Result.Cancelled, Run(ui, Command).Item1);
            PickAnswers.Enqueue("e:41");
            Assert.Equal(Result.Cancelled, Run(ui, Command, "categories=Walls (1);click=Cancel").Item1);
            // Neither path leaves a transaction in the undo history.
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Theory]
        [InlineData(false, 1, "Copy Failed", "No copies kept. Revit native CopyElements: System.InvalidOperationException")]
        [InlineData(true, 0, "Copy Failed", "Direct native copy completed; the test rolled back all changes.")]
        public void AFailureAfterTheCopyOrAProbeRollsEverythingBack(bool probe, int injectFailureAfter, string title, string summary)
        {
            UIApplication ui = Open("41");
            // CommandFlow.Execute is called directly so that the probe flag and the failure
            // injection count can be set.
            Tuple<Result, string> run = Run(ui, (data, message) => CommandFlow.Execute(data, ref message[0], probe, injectFailureAfter), "categories=Furniture (2);click=copy", "close");

            // A failure injected after the copy, or a probe that completes the copy, is rolled
            // back, so both end Cancelled with no copies and an empty undo history, and the log
            // says which of the two happened.
            Assert.Equal(Result.Cancelled, run.Item1);
            Assert.Contains(title, Host.Closed.Last());
            Assert.Empty(Instances(ui));
            Assert.Empty(Doc(ui).UndoHistory);
            string log = File.ReadAllText(Directory.GetFiles(Logs).OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Contains(summary, log);
        }

        [Fact]
        public void VerificationPairsEachSourceWithItsCopyAndRefusesAChangedOne()
        {
            UIApplication ui = Open("41");
            Run(ui, Command, "categories=Furniture (2);click=Copy", "close");
            LinkScan scan = LinkCollector.Collect(Doc(ui), Link(ui));
            // The sources come out as 21 and 23, matching the two furniture copies.
            List<Element> sources = scan.Candidates.Select(c => c.Element).Where(e => e is FamilyInstance && e.Category.Name == "Furniture").ToList();
            List<ElementId> copies = Instances(ui).Select(i => i.Id).ToList();

            Dictionary<ElementId, ElementId> pairs = ModelCopyVerification.Match(sources, Doc(ui), copies, scan.Total);
            // Pairs are keyed by source id in source order, so 21 meets the first copy and 23 the
            // second.
            Assert.Equal(new[] { "21>" + copies[0], "23>" + copies[1] }, pairs.Select(p => p.Key + ">" + p.Value));

            // Without the link transform the sources do not line up with the copies, and Match
            // throws.
            Assert.Throws<InvalidOperationException>(() => ModelCopyVerification.Match(sources, Doc(ui), copies, Transform.Identity));
            // The parameter edit needs its own transaction to commit.
            using (Transaction t = new Transaction(Doc(ui), "Edit"))
            {
                t.Start();
                Doc(ui).GetElement(copies[0]).LookupParameter("Comments").Set("Moved");
                t.Commit();
            }
            // A copy whose Comments no longer match its source is refused, with a message naming
            // the category and the source id.
            Exception refused = Assert.Throws<InvalidOperationException>(() => ModelCopyVerification.Match(sources, Doc(ui), copies, scan.Total));
            Assert.StartsWith("Copy verification failed for Furniture 21", refused.Message);
        }
    }
}
