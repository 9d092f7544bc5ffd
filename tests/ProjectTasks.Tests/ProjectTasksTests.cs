/*
 * Tests the project-tasks module against a simulated Revit host. Each test opens the door model at
 * Revit "2020", seeds a project or personal task library through TaskStorage, and starts the
 * module. It then drives the manager command with scripted window steps and checks what was shown,
 * stored or approved. The tests cover the manager's list, add, rename, export and remove actions,
 * review and approval by digest, runs on both engines, version and graph-node checks, and ribbon
 * slot dispatch. They also cover package validation, revision-guarded changes, and the chunked
 * storage of the project library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.JalveLio.ProjectTasks;
using Zalnetra.QuasaLin.ModuleHost.Native;
using Zalnetra.QuasaLin.Modules;

namespace ProjectTasks.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose bracket each test
    /// with a fresh host and a cleared TaskStorage.Root.
    /// </summary>
    public class ProjectTasksTests : IDisposable
    {
        // Plan 1 is active; doors 20 and 21 are selected.
        private const string Model = @"{
  ""Title"": ""Tasks"", ""ActiveViewId"": 1, ""Selection"": [20, 21],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 20, ""Category"": ""OST_Doors"", ""Parameters"": [ { ""Name"": ""Comments"", ""Value"": """" } ], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 21, ""Category"": ""OST_Doors"", ""Parameters"": [ { ""Name"": ""Comments"", ""Value"": """" } ], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 0, 0] } }
  ] }";

        // A Dynamo graph: a Number node and a node of the type NODE names.
        private const string Graph = @"{ ""Nodes"": [ { ""ConcreteType"": ""CoreNodeModels.Input.DoubleInput, CoreNodeModels"", ""Id"": ""1"" }, { ""ConcreteType"": ""NODE"", ""Id"": ""2"" } ],
  ""View"": { ""NodeViews"": [ { ""Id"": ""1"", ""Name"": ""Number"" }, { ""Id"": ""2"", ""Name"": ""Door mark"" } ] } }";

        /// <summary>
        /// The same instance is started in Start and stopped in Dispose, so Dispose can only stop
        /// what this test started.
        /// </summary>
        private readonly ProjectTasksModule module = new ProjectTasksModule();
        /// <summary>
        /// Not readonly because a test can reopen a saved model and swap in the new application.
        /// </summary>
        private UIApplication ui;

        // Each test starts with no personal library, approvals or window settings.
        public ProjectTasksTests()
        {
            // The host is opened before the folder is removed, so every test starts from this
            // model whatever an earlier test left on disk.
            ui = Host.Open(Model, "2020");
            if (Directory.Exists(TaskStorage.Root)) Directory.Delete(TaskStorage.Root, true);
        }

        /// <summary>
        /// Stops the module only when ProjectTasksRuntime reports it started, because some tests
        /// never call Start; the stop is reported as a Revit shutdown.
        /// </summary>
        public void Dispose() { if (ProjectTasksRuntime.Started) module.Stop(new ZentanorModuleStopContext(ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow)); }

        /// <summary>
        /// Read through ui on each use, so it follows a reopened model.
        /// </summary>
        private Document Doc => ui.ActiveUIDocument.Document;

        /// <summary>Starts the module as the platform does, with the host's services (the Scripts menu among them).</summary>
        private ModuleHost Start()
        {
            // The same host object is returned, so a test can ask it for the Scripts menu service.
            ModuleHost services = new ModuleHost(ui);
            module.Start(services);
            return services;
        }

        /// <summary>
        /// Builds a one-file package whose entry is name plus ".py", or ".dyn" for Dynamo. By
        /// default it supports Revit 2019 through 2027, which covers the host's 2020. A Dynamo
        /// entry is Graph with NODE replaced by content or a Watch node. For IronPython, the
        /// default content is report('&lt;name&gt;') with a newline.
        /// </summary>
        private static TaskPackage Task(string name, string engine = "IronPython", int minimum = 2019, int maximum = 2027, string content = null)
        {
            string entry = name + (engine == "Dynamo" ? ".dyn" : ".py");
            return new TaskPackage
            {
                Id = Guid.NewGuid().ToString(), Name = name, Description = "", Version = "1.0.0", Engine = engine, Entry = entry, MinimumRevit = minimum, MaximumRevit = maximum,
                Files = new List<TaskFile> { new TaskFile { Path = entry, Content = Encoding.UTF8.GetBytes(engine == "Dynamo" ? Graph.Replace("NODE", content ?? "CoreNodeModels.Watch, CoreNodeModels") : content ?? "report('" + name + "')\n") } }
            };
        }

        /// <summary>
        /// Adds a task at the library's current revision and removes nothing, so it passes the
        /// revision check that the concurrency test breaks on purpose.
        /// </summary>
        private TaskLibrary Store(TaskPackage task, bool personal = false) => TaskStorage.Change(Doc, personal, TaskStorage.Read(Doc, personal).Revision, task, null);

        /// <summary>
        /// Names in stored order; comparisons below rely on that order.
        /// </summary>
        private List<string> Names(bool personal = false) => TaskStorage.Read(Doc, personal).Tasks.Select(t => t.Name).ToList();

        /// <summary>Opens the manager as its ribbon command does and lets Revit idle until the windows close.</summary>
        private List<string> Manage(params object[] steps)
        {
            // Starts at Failed so that an Execute that never ran fails the assertion below.
            Result result = Result.Failed;
            // The command runs inside the modeless loop, and each step string drives one window in
            // turn. The returned texts show what the manager displayed.
            List<string> shown = Host.RunModeless(ui, () => { string message = ""; result = new ProjectTasksCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            // The command must report success even when the user only closes the window.
            Assert.Equal(Result.Succeeded, result);
            return shown;
        }

        [Fact]
        public void TheManagerListsTheProjectLibraryStoredInTheModelAndThePersonalLibrary()
        {
            // The project task goes into the model, and the personal one goes outside it.
            Store(Task("Doors"));
            Store(Task("Mine"), true);
            string saved = Path.Combine(Host.Folder, "tasks-" + Guid.NewGuid().ToString("N") + ".json");
            Doc.SaveAs(saved);
            // Reopening the saved file shows that the project library travels inside the model.
            ui = Host.Open(File.ReadAllText(saved), "2020");
            Start();

            // The first window shows the project scope. The manager then switches to the local
            // scope and closes, so the closed window holds the personal list.
            List<string> shown = Manage("wait=Add script;scope=Keep it local;wait=Add script;close");

            Assert.Contains("| Doors / 1.0.0 / IronPython / 2019–2027 / 1 |", shown[0]);
            Assert.DoesNotContain("Mine", shown[0]);
            // Rows read name, version, engine, Revit range and file count.
            Assert.Contains("| Mine / 1.0.0 / IronPython / 2019–2027 / 1 |", Host.Closed.Single());
            Assert.DoesNotContain("Doors", Host.Closed.Single());
        }

        [Theory]
        [InlineData("doors.py", "doors", "IronPython")]
        [InlineData("graph.dyn", "graph", "Dynamo")]
        [InlineData("bundle.prctask", "Bundled", "IronPython")]
        public void AScriptFileOrBundleIsAddedToTheProjectLibrary(string file, string name, string engine)
        {
            // A fresh folder keeps the file name exact, so the derived task name is "doors" or
            // "graph".
            string path = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N"), file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only the bundle holds a real package, so its name comes from inside it. The plain
            // files hold "{}", and their name and engine come from the file name and extension.
            File.WriteAllBytes(path, file.EndsWith(".prctask") ? Codec.Write(Task("Bundled")) : Encoding.UTF8.GetBytes("{}"));
            Start();

            // The three step strings drive the manager, then the file dialog it opens, then the
            // script form where the description is entered.
            Manage("click=Add script;wait=Project tasks updated;close", "ComboBox[2]=" + path + ";click=Open", "Description=Added.;click=Save script");

            TaskPackage task = TaskStorage.Read(Doc, false).Tasks.Single();
            Assert.Equal(new[] { name, engine, "Added." }, new[] { task.Name, task.Engine, task.Description });
            // Adding the script leaves one undo entry, under the module's name.
            Assert.Equal(new[] { "ZENTANOR Project Tasks" }, Doc.UndoHistory);
        }

        [Fact]
        public void ATaskIsRenamedAndExportedAsABundle()
        {
            Store(Task("Doors"));
            string bundle = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".prctask");
            Start();

            // The rename is saved before the export, so the bundle carries the new name.
            Manage("grid=Doors;click=Edit name;wait=updated;click=Export script;wait=exported;close", "Script name=Door list;click=Save script", "ComboBox[2]=" + bundle + ";click=Save");

            TaskPackage stored = TaskStorage.Read(Doc, false).Tasks.Single();
            Assert.Equal("Door list", stored.Name);
            // Equal digests show the exported bundle holds the renamed package unchanged.
            Assert.Equal(stored.Digest, Codec.Read<TaskPackage>(File.ReadAllBytes(bundle)).Digest);
        }

        [Fact]
        public void CheckedTasksAreRemoved()
        {
            Store(Task("A"));
            Store(Task("B"));
            Start();

            // Space checks the selected row. The second step string answers the confirmation, and
            // unchecked B stays.
            Manage("grid=A;key=Space;click=Remove checked;wait=updated;close", "click=Remove checked");

            Assert.Equal(new[] { "B" }, Names());
        }

        [Fact]
        public void AFirstRunIsReviewedAndTrustedForItsExactContent()
        {
            TaskPackage task = Task("Doors");
            Store(task);
            Start();

            // Declined: nothing runs and nothing is trusted.
            Manage("grid=Doors;click=Run selected script;wait=Add script;close", "click=Close");
            // The review window is picked from the closed windows by its title text.
            string review = Host.Closed.Single(t => t.Contains("Review task before running"));
            Assert.Contains("SHA256: " + task.Digest, review);
            // Worked size: "report('Doors')" plus a newline is 16 bytes. Carriage returns are
            // stripped so the check does not depend on line endings.
            Assert.Contains("FILE: Doors.py (16 bytes)\nreport('Doors')", review.Replace("\r", ""));
            // Closing the review window leaves the digest unapproved.
            Assert.False(TaskStorage.IsApproved(task));

            // Trusted: the run goes on; the next run asks no more.
            Manage("grid=Doors;click=Run selected script;wait=Task completed;close", "click=Trust this version and run");
            Assert.True(TaskStorage.IsApproved(task));
            // No step is given for a review window, so the run must complete without one.
            Manage("grid=Doors;click=Run selected script;wait=Task completed;close");
        }

        [Theory]
        [InlineData("IronPython", "for e in elements: report('Door %s' % e.Id); e.LookupParameter('Comments').Set('Checked')\n", "Door 20\nDoor 21\nTask completed.", "Checked")]
        [InlineData("Dynamo", null, "Dynamo task completed.\nTask completed.", "")]
        public void ATaskRunsOnItsEngine(string engine, string content, string reports, string comments)
        {
            TaskPackage task = Task("Doors", engine, content: content);
            Store(task);
            // Approval up front lets the run skip the review.
            TaskStorage.Approve(task);
            Start();

            List<string> shown = Manage("grid=Doors;click=Run selected script;wait=Task completed;close");

            // The IronPython script reports each selected door, 20 and 21, and writes "Checked" to
            // their Comments. The Dynamo graph only reports and leaves Comments empty.
            Assert.Contains(reports, shown.Last().Replace("\r", ""));
            Assert.Equal(comments, Doc.GetElement(new ElementId(20L)).LookupParameter("Comments").AsString());
        }

        [Theory]
        [InlineData("IronPython", 2019, 2019, null, "This task does not support Revit 2020.")]
        [InlineData("Dynamo", 2020, 2020, "DoorTools.Doors.SetMark, DoorTools", "Dynamo node requires attention: Door mark (Warning). Check installed packages and graph inputs.")]
        public void ARunChecksTheTasksRevitVersionsAndItsGraphsNodes(string engine, int minimum, int maximum, string node, string report)
        {
            // Case one limits the task to 2019, which the host's 2020 falls outside. Case two
            // allows 2020 but puts a node of an unavailable type into the graph.
            TaskPackage task = Task("Graph", engine, minimum, maximum, node);
            Store(task);
            TaskStorage.Approve(task);
            Start();

            List<string> shown = Manage("grid=Graph;click=Run selected script;wait=" + report + ";close");

            Assert.Contains(report, shown.Last());
            // The history must still hold exactly the one named entry after the refused run.
            Assert.Equal(new[] { "ZENTANOR Project Tasks" }, Doc.UndoHistory);
        }

        [Fact]
        public void TheScriptButtonsDispatchTheirTaskBySlot()
        {
            Store(Task("Z project"));
            Store(Task("A mine"), true);
            Store(Task("Old", maximum: 2019));
            // The Scripts menu is asked for by service key and version 1.
            PulldownButton menu = (PulldownButton)Start().GetService("zentanor.ribbon.project-scripts.v1", 1);

            // Revit idles: the buttons follow the libraries, the project's first; a task this Revit cannot run gets none.
            for (DateTime end = DateTime.UtcNow.AddSeconds(10); menu.GetItems().Count == 0 && DateTime.UtcNow < end; Thread.Sleep(50)) ui.RaiseIdling();
            // The project task comes first although "Z" sorts after "A". "Old" ends at 2019 and so
            // gets no button, leaving two slots.
            Assert.Equal(new[] { "Z project TaskSlot0", "A mine TaskSlot1" }, menu.GetItems().Cast<PushButton>().Select(b => b.ItemText + " " + b.ClassName.Split('.').Last()));

            string message = "";
            // With two tasks, slot 2 has no task and cancels.
            Assert.Equal(Result.Cancelled, new TaskSlot2().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
            // The platform hands the click to the manager command, which runs the slot's task once reviewed.
            Result result = Result.Failed;
            // The second step string answers the review window, which appears because "A mine" was
            // never approved.
            Host.RunModeless(ui, () => result = new TaskSlot1().Execute(new ExternalCommandData(ui), ref message, new ElementSet()),
                "wait=Task completed;close", "click=Trust this version and run");
            Assert.Equal(Result.Succeeded, result);
            // The click went through the dispatcher stub with the project-scripts command id.
            Assert.Equal("project-scripts", ZentanorNativeRuntime.LastCommand);
            Assert.Contains("A mine | 1.0.0 | IronPython", Host.Closed.Single(t => t.Contains("Review task before running")));
        }

        [Theory]
        [InlineData("id", "The task id is invalid.")]
        [InlineData("name", "Enter a script name.")]
        [InlineData("version", "The task version is invalid.")]
        [InlineData("engine", "Unsupported task engine: Python.")]
        [InlineData("revit", "The task's Revit versions are invalid.")]
        [InlineData("files", "The task has no files.")]
        [InlineData("twice", "The task holds doors.PY twice.")]
        [InlineData("entry", "The task's entry file is missing.")]
        [InlineData("dynamo", "The entry file does not match the Dynamo engine.")]
        public void APackageIsRefusedWhenItIsIncomplete(string fault, string error)
        {
            TaskPackage task = Task("Doors");
            // The untouched task validates, so each throw below comes from the one fault
            // introduced.
            task.Validate();
            switch (fault)
            {
                // Not parseable as a GUID.
                case "id": task.Id = "doors"; break;
                case "name": task.Name = " "; break;
                case "version": task.Version = "one"; break;
                case "engine": task.Engine = "Python"; break;
                // The minimum lies above the maximum.
                case "revit": task.MinimumRevit = 2021; task.MaximumRevit = 2020; break;
                case "files": task.Files.Clear(); break;
                // The entry is "Doors.py"; "doors.PY" differs only in case and counts as the same
                // path, and the message quotes the added one.
                case "twice": task.Files.Add(new TaskFile { Path = "doors.PY", Content = new byte[0] }); break;
                case "entry": task.Entry = "main.py"; break;
                // The entry still ends in ".py".
                case "dynamo": task.Engine = "Dynamo"; break;
            }
            Assert.Equal(error, Assert.Throws<InvalidDataException>(() => task.Validate()).Message);
            // A stored library holding such a task, or one task twice, is refused as a whole.
            TaskLibrary library = new TaskLibrary { Revision = Guid.NewGuid().ToString(), Tasks = { task } };
            Assert.Throws<InvalidDataException>(() => library.Validate());
            TaskPackage valid = Task("Doors");
            // A copy keeps the Id, so the library holds one task twice.
            Assert.Throws<InvalidDataException>(() => new TaskLibrary { Revision = Guid.NewGuid().ToString(), Tasks = { valid, valid.Copy() } }.Validate());
        }

        [Fact]
        public void ApprovalFollowsTheDigestOfTheExactContent()
        {
            TaskPackage task = Task("Doors"), copy = task.Copy();
            Assert.Equal(task.Digest, copy.Digest);
            // 64 upper-case hex digits, matching the SHA256 value shown in review.
            Assert.Matches("^[0-9A-F]{64}$", task.Digest);
            TaskStorage.Approve(task);
            // Approval keys on the digest, so an identical copy is approved too.
            Assert.True(TaskStorage.IsApproved(copy));

            copy.Files[0].Content = Encoding.UTF8.GetBytes("report('changed')\n");
            Assert.NotEqual(task.Digest, copy.Digest);
            Assert.False(TaskStorage.IsApproved(copy));
            copy = task.Copy();
            copy.Name = "Doors 2";
            // Renaming also loses approval, though the file content is unchanged.
            Assert.False(TaskStorage.IsApproved(copy));
        }

        [Fact]
        public void ALibraryChangesOnlyFromTheRevisionItWasShownAt()
        {
            TaskPackage a = Task("A"), b = Task("B");
            TaskLibrary shown = Store(a);
            TaskLibrary current = Store(b);
            // Every change issues a new revision.
            Assert.NotEqual(shown.Revision, current.Revision);

            // A request made against the older library changes nothing.
            InvalidOperationException stale = Assert.Throws<InvalidOperationException>(() => TaskStorage.Change(Doc, false, shown.Revision, null, new[] { a.Id }));
            Assert.Equal("The task library changed since it was shown. Refresh and try again.", stale.Message);
            Assert.Equal(new[] { "A", "B" }, Names());

            // Removal and replacement in one change, by id.
            b.Name = "B 2";
            // b keeps its Id, so it replaces the stored B while a is removed, all in one change.
            TaskLibrary changed = TaskStorage.Change(Doc, false, current.Revision, b, new[] { a.Id });
            Assert.Equal(new[] { "B 2" }, Names());
            Assert.Equal(changed.Revision, TaskStorage.ReadRevision(Doc));

            // The personal library takes the same rule and stays apart from the project's.
            TaskLibrary personal = Store(Task("Mine"), true);
            // The personal library already has a revision, so EmptyRevision is stale there.
            Assert.Throws<InvalidOperationException>(() => TaskStorage.Change(null, true, TaskStorage.EmptyRevision, Task("Other"), null));
            Assert.Equal(new[] { "Mine" }, Names(true));
            Assert.Equal(personal.Revision, TaskStorage.Read(null, true).Revision);
        }

        [Fact]
        public void TheProjectLibraryIsStoredInChunksAndReadBackOnlyWhole()
        {
            TaskPackage big = Task("Big");
            // 1,500,000 bytes of the repeating pattern 0 to 255 make the encoded library span
            // several chunks.
            big.Files.Add(new TaskFile { Path = "data.bin", Content = Enumerable.Range(0, 1500000).Select(i => (byte)i).ToArray() });
            TaskLibrary stored = Store(big);

            Schema schema = Schema.Lookup(TaskStorage.SchemaId);
            DataStorage storage = new FilteredElementCollector(Doc).OfClass(typeof(DataStorage)).Cast<DataStorage>().Single();
            IList<string> chunks = storage.GetEntity(schema).Get<IList<string>>(schema.GetField("Chunks"));
            // Three chunks with the first two full means the encoded library is longer than two
            // chunk lengths but no longer than three.
            Assert.Equal(3, chunks.Count);
            Assert.All(chunks.Take(2), c => Assert.Equal(Codec.ChunkLength, c.Length));
            Assert.Equal(big.Digest, TaskStorage.Read(Doc, false).Tasks.Single().Digest);

            // A damaged chunk, or a revision field that differs from the chunks', is not read.
            Action<string, string> write = (field, value) =>
            {
                using (Transaction t = new Transaction(Doc, "Damage"))
                {
                    t.Start();
                    Entity entity = storage.GetEntity(schema);
                    // Only the last chunk is replaced; the first two stay as written.
                    if (field == "Chunks") entity.Set<IList<string>>(schema.GetField(field), chunks.Take(2).Concat(new[] { value }).ToList());
                    else entity.Set(schema.GetField(field), value);
                    storage.SetEntity(entity);
                    t.Commit();
                }
            };
            // A fresh GUID makes the revision field disagree with the revision inside the chunks.
            write("Revision", Guid.NewGuid().ToString());
            Assert.Equal("Project task revision is inconsistent.", Assert.Throws<InvalidDataException>(() => TaskStorage.Read(Doc, false)).Message);
            // The revision is restored so the next failure comes only from the damaged chunk.
            write("Revision", stored.Revision);
            // A leading "*" corrupts the last chunk's encoding.
            write("Chunks", "*" + chunks[2]);
            Assert.Equal("The stored project tasks are damaged.", Assert.Throws<InvalidDataException>(() => TaskStorage.Read(Doc, false)).Message);
        }
    }
}
