/*
 * Runs elevation and section tagging in Revit from a modeless window. The command checks the
 * project and view, builds the settings form, and wires it to an external event whose handler does
 * all model work inside Revit's API context. The handler reads and clears its Request and Config
 * fields, then refreshes the form's context, straightens the selected tags, or runs a full pass. A
 * full pass collects the scene and writes it, with exported geometry, into a new per-run folder.
 * It then starts an external analysis executable against that folder and places tags from the
 * placements it returns. Each handler call is wrapped in BeginWork/EndWork on the shared lifecycle
 * state, and a full pass tries to save last_run.json and delete its folder before it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal sealed class ElevationEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Expected SHA-256 hex digest handed to ElevationEngine.Run together with the engine
        /// executable's path.
        /// </summary>
        private const string EngineSha256 = "a259c1faca4badedf45e924dbd83b72146b82c6f533f1fd9b759fdd64eb70d99";

        /// <summary>
        /// The form to report to, plus the pending request ("refresh", "repair" or "run") and the
        /// settings snapshot for a run. Execute consumes these fields on each call.
        /// </summary>
        internal ElevationSettingsForm Window;
        internal string Request;
        internal ElevationConfig Config;

        public string GetName()
        {
            return "ZENTANOR Elevation Tags - modeless actions";
        }

        /// <summary>
        /// Copies the pending fields into locals and clears Request and Config before doing any
        /// work, so a later raise with nothing new set finds a null request and returns at once
        /// instead of replaying the last one.
        /// </summary>
        public void Execute(UIApplication application)
        {
            ElevationSettingsForm window = Window;
            string request = Request;
            ElevationConfig config = Config;
            Request = null;
            Config = null;

            // Pairs with EndWork in the innermost finally, so the lifecycle state counts this call
            // as active work even when it returns early or throws.
            ElevationRuntimeLifecycle.State.BeginWork();
            try
            {
                if (window == null || window.IsDisposed || request == null || ElevationRuntimeLifecycle.State.StopRequested)
                {
                    return;
                }

                UIDocument ui = application.ActiveUIDocument;
                if (ui == null)
                {
                    throw new InvalidOperationException("Open a Revit project and an elevation or section.");
                }
                Document document = ui.Document;
                ElevationTagCommand.ValidateProject(document);
                View view = ElevationTagCommand.ResolveView(document, ui);
                // A refresh only reloads the form for the current document and view, so it skips
                // the document-match and busy checks below.
                if (request == "refresh")
                {
                    window.LoadContext(document, view);
                    return;
                }
                if (!window.MatchesDocument(document))
                {
                    throw new InvalidOperationException("The active project changed. Reload tag types before continuing.");
                }
                // IsModifiable is true while a transaction is already open, so either flag means
                // no new changes can be started here.
                if (document.IsReadOnly || document.IsModifiable)
                {
                    throw new InvalidOperationException("The project is busy or read-only. Finish the active Revit command and retry.");
                }

                if (request == "repair")
                {
                    ElevationStraightenResult result = ElevationStraighten.Selected(document, ui, view, window.Cancelled);
                    window.SetStatus("Straightened " + result.Updated + " tags. " + result.Notes.Count + " left unchanged.");
                    SaveDiagnostics(view, new List<JObject>(), result.Notes, null, null, "straighten_selected");
                    return;
                }
                if (request != "run")
                {
                    return;
                }

                if (config == null)
                {
                    throw new InvalidOperationException("Tag settings are unavailable.");
                }
                // Each chosen tag type must still exist and keep the UniqueId recorded when the
                // settings were built, because an ElementId alone may now point at a different
                // element.
                foreach (KeyValuePair<string, ElementId> selected in config.Types)
                {
                    Element live = document.GetElement(selected.Value);
                    if (live == null || live.UniqueId != config.TypeUids[selected.Key])
                    {
                        throw new InvalidOperationException("A selected tag type changed. Reload tag types and retry.");
                    }
                }
                Run(document, view, config, window);
            }
            catch (OperationCanceledException)
            {
                window.SetStatus("Cancelled. No new tags were kept.");
            }
            catch (Exception exception)
            {
                window.SetStatus(exception.Message);
                try
                {
                    File.WriteAllText(Path.Combine(ElevationSettingsStore.StateDirectory(), "last_error.txt"), exception.ToString(), new UTF8Encoding(false));
                }
                catch (Exception) { }
            }
            finally
            {
                // The nested finally makes EndWork run even if SetBusy throws.
                try
                {
                    if (window != null && !window.IsDisposed)
                    {
                        window.SetBusy(false);
                    }
                }
                finally
                {
                    ElevationRuntimeLifecycle.State.EndWork();
                }
            }
        }

        /// <summary>
        /// Writes a snapshot of one operation to last_run.json in the state directory: the created
        /// tag records (deep-cloned into a new array), each note's id and reason, the error text,
        /// and, when engine output exists, only its triangles, cells, step and seconds entries. All
        /// exceptions are swallowed, so saving diagnostics never replaces the status or error the
        /// caller reports.
        /// </summary>
        private static void SaveDiagnostics(View view, IEnumerable<JObject> created, IEnumerable<ElevationNote> notes, JObject result, string error, string operation)
        {
            try
            {
                JArray placedCopy = new JArray();
                foreach (JObject item in created)
                {
                    placedCopy.Add(item.DeepClone());
                }
                JArray noteCopy = new JArray();
                foreach (ElevationNote note in notes)
                {
                    noteCopy.Add(new JObject { new JProperty("id", note.Id), new JProperty("reason", note.Reason) });
                }
                JObject diagnostics = new JObject
                {
                    new JProperty("version", "0.1.9"),
                    new JProperty("operation", operation),
                    new JProperty("view_id", ElevationRevit.Id(view.Id)),
                    new JProperty("created", placedCopy),
                    new JProperty("notes", noteCopy),
                    new JProperty("error", error)
                };
                if (result != null)
                {
                    diagnostics["analysis"] = new JObject
                    {
                        new JProperty("triangles", result["triangles"]),
                        new JProperty("cells", result["cells"]),
                        new JProperty("step", result["step"]),
                        new JProperty("seconds", result["seconds"])
                    };
                }
                File.WriteAllText(Path.Combine(ElevationSettingsStore.StateDirectory(), "last_run.json"), diagnostics.ToString(Formatting.Indented), new UTF8Encoding(false));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Performs the full tagging pass in this order: project the view, make the run folder,
        /// collect the scene, write scene.json, triangles.bin and rooms.bin, run the engine on that
        /// folder, fold its skipped entries into notes, then place tags. Cancellation and errors
        /// are shown in the form rather than rethrown, and the finally block always records
        /// diagnostics, disposes room solids and deletes the run folder.
        /// </summary>
        private static void Run(Document document, View view, ElevationConfig config, ElevationSettingsForm window)
        {
            List<ElevationNote> notes = new List<ElevationNote>();
            List<JObject> created = new List<JObject>();
            ElevationSceneState scene = null;
            JObject result = null;
            string error = null;
            string directory = null;
            try
            {
                window.SetStatus("Creating tags...");
                ElevationProjection projection = new ElevationProjection(view);
                // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own folder
                // under the state directory. The prefix is what the cleanup check below requires
                // before it deletes anything.
                directory = Path.Combine(ElevationSettingsStore.StateDirectory(), "ZENTANOR_Elevation_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                scene = ElevationScene.Collect(document, view, config, projection, window.Cancelled, notes);
                File.WriteAllText(Path.Combine(directory, "scene.json"), scene.Scene.ToString(Formatting.Indented), new UTF8Encoding(false));
                ElevationEngine.ExportGeometry(document, view, projection, scene.Candidates, scene.Remap, Path.Combine(directory, "triangles.bin"), window.Cancelled, notes);
                ElevationEngine.ExportRooms(document, view, projection, scene.Rooms, Path.Combine(directory, "rooms.bin"), window.Cancelled, notes);
                // The engine is expected under a fixed subfolder path beside the assembly that
                // holds ElevationTagCommand.
                string executable = Path.Combine(Path.GetDirectoryName(typeof(ElevationTagCommand).Assembly.Location), "JalveLioNative", "ElevationTags", "native", "ZENTANOR_Elevation_Engine.exe");
                result = ElevationEngine.Run(executable, EngineSha256, directory, window.Cancelled);

                JArray skipped = result["skipped"] as JArray;
                if (skipped != null)
                {
                    foreach (JObject note in skipped)
                    {
                        // A skipped entry without an "id" is recorded with Id 0.
                        notes.Add(new ElevationNote
                        {
                            Id = note["id"] == null ? 0 : (long)note["id"],
                            Reason = (string)note["reason"]
                        });
                    }
                }
                JArray placements = result["placements"] as JArray;
                if (placements == null)
                {
                    throw new InvalidOperationException("The analysis engine returned no placements list.");
                }
                // An empty list is a normal result, not an error. The finally block still saves
                // diagnostics and removes the run folder.
                if (placements.Count == 0)
                {
                    window.SetStatus("No new tags to add.");
                    return;
                }
                ElevationPlacementResult placed = ElevationPlacement.Place(document, view, config, projection, scene, placements, window.Cancelled, notes);
                created.AddRange(placed.Created);
                int availableNow = 0;
                int rooms = 0;
                // Placements with no existing_tag_id, or one that is zero or negative, are the
                // ones expected to produce a new tag. For example, 5 placements of which 2 carry
                // positive existing ids give availableNow = 3. If only 2 tags were created, the
                // summary adds " 1 could not be placed."
                foreach (JObject placement in placements)
                {
                    if (placement["existing_tag_id"] == null || (long?)placement["existing_tag_id"] <= 0)
                    {
                        availableNow++;
                    }
                }
                foreach (JObject tag in created)
                {
                    if ((string)tag["kind"] == "room")
                    {
                        rooms++;
                    }
                }
                string summary = "Created " + created.Count + " tags.";
                if (rooms > 0)
                {
                    summary += " Rooms: " + rooms + ".";
                }
                if (placed.MovedRooms.Count > 0)
                {
                    summary += " Moved " + placed.MovedRooms.Count + " room tags.";
                }
                if (availableNow > created.Count)
                {
                    summary += " " + (availableNow - created.Count) + " could not be placed.";
                }
                window.SetStatus(summary);
            }
            catch (OperationCanceledException)
            {
                window.SetStatus("Cancelled. No new tags were kept.");
            }
            catch (Exception exception)
            {
                error = exception.ToString();
                window.SetStatus(exception.Message);
            }
            finally
            {
                SaveDiagnostics(view, created, notes, result, error, "create");
                if (scene != null)
                {
                    foreach (ElevationRoomContext context in scene.Rooms.Values)
                    {
                        if (context.Solid != null)
                        {
                            try
                            {
                                context.Solid.Dispose();
                            }
                            catch
                            {
                                ElevationRuntimeLifecycle.State.RecordCleanupFailure();
                                throw;
                            }
                        }
                    }
                }
                if (directory != null && Directory.Exists(directory))
                {
                    // Deletion is limited to folders inside the state directory whose name carries
                    // the run prefix. For example, with root "C:\state\" a candidate
                    // "C:\state\ZENTANOR_Elevation_ab12…" passes, while a path elsewhere or with
                    // another name is left alone. The trailing separator stops a sibling such as
                    // "C:\state2" from matching.
                    string root = ElevationSettingsStore.StateDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string candidate = Path.GetFullPath(directory);
                    if (candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(candidate).StartsWith("ZENTANOR_Elevation_", StringComparison.Ordinal))
                    {
                        try
                        {
                            Directory.Delete(candidate, true);
                        }
                        catch (Exception) { }
                    }
                }
            }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ElevationTagCommand : IExternalCommand
    {
        /// <summary>
        /// The single open settings form, shared by every invocation of the command. A second run
        /// activates this form instead of creating another.
        /// </summary>
        private static ElevationSettingsForm window;

        public static bool IsQuiescent()
        {
            return ElevationRuntimeLifecycle.CanQuiesce();
        }

        public static bool StopInApiContext()
        {
            return ElevationRuntimeLifecycle.StopInApiContext();
        }

        /// <summary>
        /// Clears the shared form only if it is still the given instance, so a stale form being
        /// torn down cannot clear a newer one.
        /// </summary>
        internal static void ReleaseWindow(ElevationSettingsForm previous)
        {
            if (window == previous)
            {
                window = null;
            }
        }

        internal static void ValidateProject(Document document)
        {
            if (document == null || document.IsFamilyDocument)
            {
                throw new InvalidOperationException("Open a Revit project first.");
            }
            int version;
            // Rejects family documents and any host whose VersionNumber does not parse as an
            // integer from 2019 to 2026. For example, "2024" passes, while "2018" or a non-numeric
            // value fails.
            if (!int.TryParse(document.Application.VersionNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out version)
                || version < 2019 || version > 2026)
            {
                throw new InvalidOperationException("This build supports Revit 2019-2026.");
            }
        }

        internal static View ResolveView(Document document, UIDocument ui)
        {
            // On a sheet, the target becomes the view of the selected viewport only when exactly
            // one viewport is selected. Otherwise the sheet stays the active view and fails the
            // type check below.
            View view = document.ActiveView;
            if (view.ViewType == ViewType.DrawingSheet)
            {
                List<Viewport> viewports = new List<Viewport>();
                foreach (ElementId id in ui.Selection.GetElementIds())
                {
                    Viewport viewport = document.GetElement(id) as Viewport;
                    if (viewport != null)
                    {
                        viewports.Add(viewport);
                    }
                }
                if (viewports.Count == 1)
                {
                    view = document.GetElement(viewports[0].ViewId) as View;
                }
            }
            if (view == null || view.IsTemplate
                || (view.ViewType != ViewType.Elevation && view.ViewType != ViewType.Section))
            {
                throw new InvalidOperationException("Open an elevation/section, or select one elevation viewport on its sheet.");
            }
            if (!view.CropBoxActive)
            {
                throw new InvalidOperationException("Enable Crop View first, so the analysis has a definite working area.");
            }
            if (view.DisplayStyle == DisplayStyle.Wireframe)
            {
                throw new InvalidOperationException("Use Hidden Line or another opaque display style, not Wireframe.");
            }
            if (view.GetCropRegionShapeManager().NumberOfSplitRegions > 1)
            {
                throw new InvalidOperationException("Split crops are not supported in this build.");
            }
            return view;
        }

        /// <summary>
        /// If a live form exists, the command restores and focuses it, or returns Cancelled while a
        /// stop is pending. Otherwise it starts a new session only if the lifecycle grants a start.
        /// EndStart runs in finally on every path after that grant, including the early Cancelled
        /// return when no document is open.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            if (window != null && !window.IsDisposed)
            {
                if (ElevationRuntimeLifecycle.State.StopRequested)
                {
                    return Result.Cancelled;
                }
                window.WindowState = FormWindowState.Normal;
                window.Activate();
                return Result.Succeeded;
            }
            if (!ElevationRuntimeLifecycle.TryBeginStart(data.Application))
            {
                return Result.Cancelled;
            }

            ElevationSettingsForm localWindow = null;
            try
            {
                UIDocument ui = data.Application.ActiveUIDocument;
                if (ui == null)
                {
                    return Result.Cancelled;
                }
                Document document = ui.Document;
                ValidateProject(document);
                View view = ResolveView(document, ui);
                localWindow = new ElevationSettingsForm(document, view);
                // The handler and form are linked both ways before the form becomes the shared
                // instance and is registered, so any event raised from the form reaches a handler
                // that already knows its window.
                ElevationEventHandler handler = new ElevationEventHandler { Window = localWindow };
                ExternalEvent externalEvent = ExternalEvent.Create(handler);
                localWindow.Handler = handler;
                localWindow.ExternalEvent = externalEvent;
                window = localWindow;
                ElevationRuntimeLifecycle.Register(data.Application, localWindow);
                localWindow.Show();
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                if (localWindow != null)
                {
                    // Once the lifecycle has registered the form, teardown goes through TryStop.
                    // Before registration, the form is disposed, its runtime resources are
                    // released and the shared reference is cleared here.
                    if (ElevationRuntimeLifecycle.Owns(localWindow))
                    {
                        ElevationRuntimeLifecycle.TryStop(data.Application);
                    }
                    else
                    {
                        localWindow.Dispose();
                        localWindow.ReleaseRuntimeResources();
                        ReleaseWindow(localWindow);
                    }
                }
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(null, "Elevation Tags | 0.1.10", "Elevation Tags", exception.Message, MessageBoxIcon.Error);
                return Result.Failed;
            }
            finally
            {
                ElevationRuntimeLifecycle.State.EndStart();
            }
        }
    }

    /// <summary>
    /// Exposes, at internal scope, a SHA-256 hex digest constant with the same value as the
    /// handler's private engine digest.
    /// </summary>
    internal static class ElevationCandidateIdentity
    {
        internal const string EngineSha256 = "a259c1faca4badedf45e924dbd83b72146b82c6f533f1fd9b759fdd64eb70d99";
    }
}
