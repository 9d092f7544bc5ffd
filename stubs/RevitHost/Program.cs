// Stand-in for Revit itself (the host program). It does Revit's part and no more:
//   RevitHost [--year 2024] [--addin FILE.addin]... [--model MODEL.json]
//             [--module ASSEMBLY.dll TYPE]... [--run ASSEMBLY.dll TYPE[::METHOD[(N,...)]] | --view ID]... [--main PROGRAM.exe [ARG]...] [--pick ANSWER]...
//             [--form STEPS]... [--save OUT.json] [--family-templates DIR]
// --addin loads a manifest and calls OnStartup (OnShutdown at the end) and prints the ribbon built,
// then the manifest's commands as Revit's External Tools menu lists them; --module starts a ZENTANOR tool
// module with the services of ModuleHost, prints the ribbon after the runs and stops the module at the end;
// --model opens a JSON model as the active document; --run runs an external command class, or a
// public static method taking UIApplication (and the numbers given) or, as a wrapper starts its runtime,
// UIControlledApplication (repeated: one after the other in the same session); --view activates a view
// as a user does, in its place among the runs, each activation printed; --main
// runs a program's entry point with the arguments that follow it (up to the next --option); --pick
// answers selection picks in order (see PickAnswers); --task-dialog Yes answers the next task dialog; --form answers the next window that opens (see
// FormScript); while a modeless window is open, raised external events, a command they posted and Idling run between window
// messages, and the host ends when the last window closes; --save writes the document back to JSON;
// --family-templates is the folder of family templates Revit's options name (FamilyTemplatePath). IronPython and
// Dynamo (DynamoRevitDS) are loaded in its session at start, as pyRevit and Dynamo load them in Revit's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace RevitHost
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            LoadEngines();
            string year = "2024", model = null, save = null, mainProgram = null, templates = null;
            List<KeyValuePair<string, string>> runs = new List<KeyValuePair<string, string>>(), modules = new List<KeyValuePair<string, string>>();
            List<string> addins = new List<string>(), forms = new List<string>(), mainArgs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--year": year = value; i++; break;
                    case "--addin": addins.Add(value); i++; break;
                    case "--model": model = value; i++; break;
                    case "--save": save = value; i++; break;
                    case "--family-templates": templates = value; i++; break;
                    case "--pick": PickAnswers.Enqueue(value); i++; break;
                    case "--task-dialog": TaskDialog.Answers.Enqueue((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), value)); i++; break;
                    case "--form": forms.Add(value); i++; break;
                    case "--module": modules.Add(new KeyValuePair<string, string>(value, args[i + 2])); i += 2; break;
                    case "--run": runs.Add(new KeyValuePair<string, string>(value, args[i + 2])); i += 2; break;
                    case "--view": runs.Add(new KeyValuePair<string, string>(null, value)); i++; break;
                    case "--main":
                        mainProgram = value; i++;
                        while (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) mainArgs.Add(args[++i]);
                        break;
                    default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
                }
            }

            Application.EnableVisualStyles();
            PickAnswers.Waiting = prompt => Console.WriteLine("[Pick] " + prompt);
            Autodesk.Revit.ApplicationServices.Application app = new Autodesk.Revit.ApplicationServices.Application(year);
            if (templates != null) app.FamilyTemplatePath = System.IO.Path.GetFullPath(templates);
            UIApplication ui = new UIApplication(app);
            if (model != null) ui.OpenAndActivateDocument(model);
            ui.ViewActivated += (sender, e) => Console.WriteLine("[View] " + e.CurrentActiveView.Name + " [" + e.CurrentActiveView.Id + "]");

            FormScript script = new FormScript();
            foreach (string steps in forms) script.Then(steps);

            List<KeyValuePair<IExternalApplication, UIControlledApplication>> started = new List<KeyValuePair<IExternalApplication, UIControlledApplication>>();
            int code = 0;
            List<string> tools = new List<string>();
            foreach (string manifest in addins) started.AddRange(StartAddins(manifest, ui, tools));
            if (started.Count > 0) Console.WriteLine("Ribbon:\n" + ui.Ribbon.Describe());
            if (tools.Count > 0) Console.WriteLine("External Tools:\n" + string.Join("\n", tools));
            ModuleHost services = modules.Count > 0 ? new ModuleHost(ui) : null;
            List<Zalnetra.QuasaLin.Modules.IZentanorModuleV1> moduleList = modules.Select(m => ModuleHost.Start(services, m.Key, m.Value)).ToList();

            foreach (KeyValuePair<string, string> run in runs)
            {
                if (run.Key == null) { ui.ActiveUIDocument.ActiveView = (Autodesk.Revit.DB.View)ui.ActiveUIDocument.Document.GetElement(new ElementId(long.Parse(run.Value))); continue; }
                code = Math.Max(code, Run(ui, run.Key, run.Value));
                PumpWhileWindowsOpen(ui);
            }
            if (mainProgram != null) code = RunMain(mainProgram, mainArgs.ToArray());
            if (runs.Count == 0) PumpWhileWindowsOpen(ui);
            if (moduleList.Count > 0) Console.WriteLine("Ribbon:\n" + ui.Ribbon.Describe());
            foreach (Zalnetra.QuasaLin.Modules.IZentanorModuleV1 module in moduleList)
            {
                try { module.Stop(new Zalnetra.QuasaLin.Modules.ZentanorModuleStopContext(Zalnetra.QuasaLin.Modules.ZentanorModuleStopReason.RevitShutdown, DateTime.UtcNow)); Console.WriteLine("Stopped module " + module.Descriptor.ModuleId); }
                catch (Exception ex) { Console.WriteLine("Stop module " + module.Descriptor.ModuleId + ": " + ex.Message); }
            }

            foreach (KeyValuePair<IExternalApplication, UIControlledApplication> addin in started)
                Console.WriteLine("OnShutdown " + addin.Key.GetType().FullName + ": " + addin.Key.OnShutdown(addin.Value));
            script.Dispose();
            if (save != null && ui.ActiveUIDocument != null)
            {
                ui.ActiveUIDocument.Document.SaveAs(save);
                Console.WriteLine("Saved " + save);
            }
            return code;
        }

        private static IEnumerable<KeyValuePair<IExternalApplication, UIControlledApplication>> StartAddins(string manifest, UIApplication ui, List<string> tools)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(manifest));
            foreach (XElement addin in XDocument.Load(manifest).Root.Elements("AddIn"))
            {
                string path = (string)addin.Element("Assembly");
                string type = (string)addin.Element("FullClassName");
                if (!Path.IsPathRooted(path)) path = Path.Combine(folder, path);
                if ((string)addin.Attribute("Type") != "Application")
                {
                    tools.Add("  " + ((string)addin.Element("Text") ?? (string)addin.Element("Name")) + ": " + type + " (" + (string)addin.Element("Assembly") + ")");
                    continue;
                }
                IExternalApplication application = (IExternalApplication)Assembly.LoadFrom(path).GetType(type, true).GetConstructor(Type.EmptyTypes).Invoke(null);
                UIControlledApplication controlled = new UIControlledApplication(ui);
                Result result = application.OnStartup(controlled);
                Console.WriteLine("OnStartup " + type + ": " + result);
                yield return new KeyValuePair<IExternalApplication, UIControlledApplication>(application, controlled);
            }
        }

        /// <summary>Loads the engines tools find in Revit's session by reflection: IronPython (pyRevit's) and Dynamo's.</summary>
        public static void LoadEngines() { Assembly.Load("IronPython"); Assembly.Load("DynamoRevitDS"); }

        /// <summary>
        /// Runs an external command class, or TYPE::METHOD, a public static method taking UIApplication
        /// (then the numbers in TYPE::METHOD(N,...)) or UIControlledApplication.
        /// </summary>
        public static int Run(UIApplication ui, string assemblyPath, string target)
        {
            int split = target.IndexOf("::", StringComparison.Ordinal);
            Type type = Assembly.LoadFrom(assemblyPath).GetType(split < 0 ? target : target.Substring(0, split), true);
            if (split >= 0)
            {
                string[] call = target.Substring(split + 2).TrimEnd(')').Split('(');
                List<object> values = call.Length > 1 ? call[1].Split(',').Select(n => (object)int.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToList() : new List<object>();
                MethodInfo method = type.GetMethod(call[0], BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(UIApplication) }.Concat(values.Select(v => typeof(int))).ToArray(), null);
                if (method != null) values.Insert(0, ui);
                else if ((method = type.GetMethod(call[0], BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(UIControlledApplication) }, null)) != null) values.Insert(0, new UIControlledApplication(ui));
                else throw new MissingMethodException(type.FullName, call[0]);
                method.Invoke(null, values.ToArray());
                Console.WriteLine("Ran " + target);
                return 0;
            }
            IExternalCommand command = (IExternalCommand)Activator.CreateInstance(type);
            string message = "";
            Result result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Console.WriteLine("Result " + result + (string.IsNullOrEmpty(message) ? "" : ": " + message));
            return result == Result.Failed ? 1 : 0;
        }

        /// <summary>
        /// Runs a program's entry point (Main) with the given arguments; prints and returns its exit code. An
        /// exception in the program's window messages is printed and the program goes on, as after Continue in
        /// the exception dialog Windows shows (Mono would end the message loop instead).
        /// </summary>
        public static int RunMain(string programPath, string[] programArgs)
        {
            Application.ThreadException += (sender, e) => Console.WriteLine("[Exception] " + e.Exception.Message);
            MethodInfo entry = Assembly.LoadFrom(programPath).EntryPoint;
            object exit = entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { programArgs });
            int code = exit is int value ? value : 0;
            Console.WriteLine("Exit code " + code);
            return code;
        }

        /// <summary>Revit's idle loop: while a modeless window is open, run raised external events and Idling between messages.</summary>
        public static void PumpWhileWindowsOpen(UIApplication ui)
        {
            EventHandler idle = delegate
            {
                ExternalEvent.RunPending(ui);
                ui.RunPostedCommand();
                ui.RaiseIdling();
            };
            idle(null, EventArgs.Empty);
            if (Application.OpenForms.Count == 0) return;
            // The tick also runs them inside nested message loops (a modal window, a form step's wait).
            using (Timer tick = new Timer { Interval = 50 })
            {
                tick.Tick += idle;
                tick.Start();
                // Pumped here rather than by Application.Run: Mono's ExitThread ends the loop only on the
                // first thread that ran windows, and tests run the host on a thread each.
                while (Application.OpenForms.Count > 0)
                {
                    Application.DoEvents();
                    idle(null, EventArgs.Empty);
                    System.Threading.Thread.Sleep(10);
                }
            }
            // Revit goes on idling after the last window closed; tools finish their cleanup there.
            idle(null, EventArgs.Empty);
        }
    }
}
