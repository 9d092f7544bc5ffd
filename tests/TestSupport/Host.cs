using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitHost;

namespace TestSupport
{
    /// <summary>
    /// Runs a tool as the host stand-in does: a model built from JSON text (the host's model format)
    /// is the active document, and the windows the tool shows are answered in order, each by a
    /// FormScript step ("name=value;click=Button") or an action of the test's own.
    /// </summary>
    public static class Host
    {
        private static readonly string root = Path.Combine(Path.GetTempPath(), "program-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        static Host()
        {
            // Settings files go to a folder of this run, not the user's own.
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            // Mono reads HOME once at start; LocalApplicationData follows XDG_DATA_HOME when it is set.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            Environment.SetEnvironmentVariable("HOME", root);
            Program.LoadEngines();
        }

        public static string Folder => root;

        /// <summary>Texts of the windows the last run closed, each as it closed.</summary>
        public static List<string> Closed { get; private set; } = new List<string>();

        /// <summary>Opens a model written as JSON text and makes it the active document.</summary>
        public static UIApplication Open(string json, string year = "2024")
        {
            string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            PickAnswers.Clear();
            UIApplication ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application(year));
            ui.OpenAndActivateDocument(path);
            return ui;
        }

        /// <summary>
        /// Runs the tool on a thread of its own with its windows answered; returns every window's
        /// texts. Fails when the tool throws, a step is left unused, or a window is left waiting.
        /// </summary>
        public static List<string> Run(Action tool, params object[] steps)
        {
            List<string> shown = null;
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                // Mono only starts a timer on a thread that already has its message queue; making it
                // here lets the script's timer run on a later thread whose window is never activated.
                Application.DoEvents();
                using (FormScript script = new FormScript())
                using (System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer { Interval = 30000 })
                {
                    foreach (object step in steps)
                    {
                        if (step is string text) script.Then(text); else script.Then((Action<Form>)step);
                    }
                    watchdog.Tick += delegate
                    {
                        failure = new TimeoutException("A window was left waiting: " + string.Join(" / ", script.Shown));
                        foreach (Form form in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms))) form.Close();
                    };
                    watchdog.Start();
                    try { tool(); }
                    catch (Exception ex) { failure = failure ?? ex; }
                    shown = script.Shown;
                    Closed = script.Closed;
                    if (failure == null && script.Pending > 0) failure = new InvalidOperationException(script.Pending + " window step(s) were not used; shown: " + string.Join(" / ", shown));
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(120000)) throw new TimeoutException("The tool did not finish.");
            if (failure != null) throw new Exception("Tool run failed", failure);
            return shown;
        }

        /// <summary>Lets Revit run (window messages) until the window shows the text, for at most the seconds given.</summary>
        public static void Until(Form form, string text, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!FormScript.Describe(form).Contains(text))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("The window never showed \"" + text + "\": " + FormScript.Describe(form));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs a tool that leaves a modeless window open: after it returns, its thread runs window
        /// messages, raised external events and Idling as the host does, until the last window
        /// closes (by hand: under Mono, Application.Run ends on the first such thread only).
        /// </summary>
        public static List<string> RunModeless(UIApplication ui, Action tool, params object[] steps)
            => Run(() => { tool(); Program.PumpWhileWindowsOpen(ui); }, steps);
    }
}
