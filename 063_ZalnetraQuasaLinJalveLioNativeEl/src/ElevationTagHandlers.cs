/*
 * Runs the elevation-tag tool from a modeless settings window. The command checks the project and
 * view, shows the window and links it to an external event. When the window raises that event, the
 * handler takes its pending request and dispatches to refresh, straighten selected tags, or a full
 * run. A run collects the scene and writes it, with exported geometry, into a fresh folder under
 * the state directory. It then hands that folder to a native engine checked against a SHA-256
 * value, places the returned tags, saves diagnostics and deletes the folder. A shared lifecycle
 * state brackets each start and each piece of work.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags {
  /// <summary>
  /// Window is set once when the command creates the handler. Request and Config are filled for
  /// each request and consumed by Execute.
  /// </summary>
  sealed class ElevationEventHandler : IExternalEventHandler {
    /// <summary>
    /// Expected hash of the native executable, passed to ElevationEngine.Run together with the
    /// executable path.
    /// </summary>
    const string EngineSha256 =
      "a259c1faca4badedf45e924dbd83b72146b82c6f533f1fd9b759fdd64eb70d99";

    internal ElevationSettingsForm Window;
    internal string Request;
    internal ElevationConfig Config;

    public string GetName() {
      return "ZENTANOR Elevation Tags - modeless actions";
    }

    /// <summary>
    /// Copies the pending fields to locals and clears Request and Config before any work, so each
    /// raised request is handled once. BeginWork is paired with EndWork in the innermost finally,
    /// which also runs after the early returns below.
    /// </summary>
    public void Execute(UIApplication application) {
      var window = Window;
      var request = Request;
      var config = Config;
      Request = null; Config = null;
      ElevationRuntimeLifecycle.State.BeginWork();
      try {
        if (window == null || window.IsDisposed || request == null ||
            ElevationRuntimeLifecycle.State.StopRequested) return;
        var ui = application.ActiveUIDocument;
        if (ui == null) throw new InvalidOperationException(
          "Open a Revit project and an elevation or section.");
        var document = ui.Document;
        ElevationTagCommand.ValidateProject(document);
        View view = ElevationTagCommand.ResolveView(document, ui);
        // Refresh reloads the window for the current document and view, and it is allowed before
        // the document-match and busy checks that the other requests must pass.
        if (request == "refresh") {
          window.LoadContext(document, view); return;
        }
        if (!window.MatchesDocument(document))
          throw new InvalidOperationException(
            "The active project changed. Reload tag types before continuing.");
        // IsModifiable is true while another transaction is open, so a document in the middle of
        // an edit is refused just like a read-only one.
        if (document.IsReadOnly || document.IsModifiable)
          throw new InvalidOperationException(
            "The project is busy or read-only. Finish the active Revit command and retry.");
        if (request == "repair") {
          var fixedResult = ElevationStraighten.Selected(
            document, ui, view, window.Cancelled);
          window.SetStatus("Straightened " + fixedResult.Updated +
            " tags. " + fixedResult.Notes.Count + " left unchanged.");
          // Straightening saves an empty created list and no analysis, under the operation name
          // straighten_selected.
          SaveDiagnostics(view, new List<JObject>(), fixedResult.Notes,
            null, null, "straighten_selected");
          return;
        }
        if (request != "run") return;
        if (config == null) throw new InvalidOperationException(
          "Tag settings are unavailable.");
        // Each chosen tag type must still exist and still carry the UniqueId recorded for its key,
        // so an element id now pointing at a different element fails the comparison.
        foreach (var item in config.Types) {
          var current = document.GetElement(item.Value);
          if (current == null || current.UniqueId !=
              config.TypeUids[item.Key])
            throw new InvalidOperationException(
              "A selected tag type changed. Reload tag types and retry.");
        }
        Run(document, view, config, window);
      } catch (OperationCanceledException) {
        window.SetStatus("Cancelled. No new tags were kept.");
      } catch (Exception ex) {
        window.SetStatus(ex.Message);
        try {
          // A failure to write the error file is ignored, so the status message set above stays
          // the visible result.
          File.WriteAllText(Path.Combine(ElevationSettingsStore.StateDirectory(),
            "last_error.txt"), ex.ToString(), new System.Text.UTF8Encoding(false));
        } catch (Exception) { }
      } finally {
        try {
          // The nested finally makes EndWork run even if SetBusy throws.
          if (window != null && !window.IsDisposed) window.SetBusy(false);
        } finally { ElevationRuntimeLifecycle.State.EndWork(); }
      }
    }

    /// <summary>
    /// Writes last_run.json in the state directory, overwriting the previous run. Any failure while
    /// building or writing it is swallowed, so diagnostics never replace the caller's own outcome.
    /// </summary>
    static void SaveDiagnostics(View view, IEnumerable<JObject> created,
        IEnumerable<ElevationNote> notes, JObject result, string error,
        string operation) {
      try {
        var createdCopy = new JArray();
        // Deep clones keep the written array independent of the caller's objects.
        foreach (var item in created) createdCopy.Add(item.DeepClone());
        var notesCopy = new JArray();
        foreach (var note in notes) notesCopy.Add(new JObject {
          new JProperty("id", note.Id),
          new JProperty("reason", note.Reason) });
        JObject diagnostic = new JObject {
          new JProperty("version", "0.1.9"),
          new JProperty("operation", operation),
          new JProperty("view_id", ElevationRevit.Id(view.Id)),
          new JProperty("created", createdCopy),
          new JProperty("notes", notesCopy),
          new JProperty("error", error) };
        // The analysis block appears only when the engine returned a result; any of the four keys
        // it lacks is written as null.
        if (result != null) diagnostic["analysis"] = new JObject {
          new JProperty("triangles", result["triangles"]),
          new JProperty("cells", result["cells"]),
          new JProperty("step", result["step"]),
          new JProperty("seconds", result["seconds"]) };
        File.WriteAllText(Path.Combine(
          ElevationSettingsStore.StateDirectory(), "last_run.json"),
          diagnostic.ToString(Formatting.Indented),
          new System.Text.UTF8Encoding(false));
      } catch (Exception) { }
    }

    /// <summary>
    /// The steps run in a fixed order: collect the scene, write scene.json, export triangles.bin
    /// and rooms.bin, run the engine, then place tags. Each step receives the same cancellation
    /// callback and notes list. The finally block always saves diagnostics, disposes room solids
    /// and removes the work folder.
    /// </summary>
    static void Run(Document document, View view, ElevationConfig config,
        ElevationSettingsForm window) {
      var notes = new List<ElevationNote>();
      var created = new List<JObject>();
      ElevationSceneState scene = null;
      JObject result = null;
      string folder = null, persisterJson = null;
      try {
        window.SetStatus("Creating tags...");
        var projection = new ElevationProjection(view);
        folder = Path.Combine(ElevationSettingsStore.StateDirectory(),
          "ZENTANOR_Elevation_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        scene = ElevationScene.Collect(document, view, config, projection, () => window.Cancelled(), notes);
        File.WriteAllText(Path.Combine(folder, "scene.json"), scene.Scene.ToString(Formatting.Indented), new System.Text.UTF8Encoding(false));
        ElevationEngine.ExportGeometry(document, view, projection, scene.Candidates,
          scene.Remap, Path.Combine(folder, "triangles.bin"), () => window.Cancelled(), notes);
        ElevationEngine.ExportRooms(document, view, projection, scene.Rooms,
          Path.Combine(folder, "rooms.bin"), () => window.Cancelled(), notes);
        var nativeExe = Path.Combine(Path.GetDirectoryName(typeof(ElevationTagCommand).Assembly.Location),
          "JalveLioNative", "ElevationTags", "native", "ZENTANOR_Elevation_Engine.exe");
        result = ElevationEngine.Run(nativeExe, EngineSha256, folder, () => window.Cancelled());
        var skipped = result["skipped"] as JArray;
        // Each skipped entry becomes a note, and an entry without an id gets id 0.
        if (skipped != null) foreach (JObject item in skipped) notes.Add(new ElevationNote {
          Id = item["id"] == null ? 0 : (long)item["id"],
          Reason = (string)item["reason"] });
        var placements = result["placements"] as JArray;
        if (placements == null) throw new InvalidOperationException(
          "The analysis engine returned no placements list.");
        // An empty list returns early, but the finally block still saves diagnostics and cleans
        // up.
        if (placements.Count == 0) { window.SetStatus("No new tags to add."); return; }
        var placement = ElevationPlacement.Place(document, view, config, projection,
          scene, placements, () => window.Cancelled(), notes);
        created.AddRange(placement.Created);
        int existingOverflow = 0, roomCount = 0;
        // This counts placements with no positive existing tag id. For example, 5 such placements
        // with 3 tags created yields " 2 could not be placed."
        foreach (JObject item in placements)
          if ((long?)item["existing_tag_id"] <= 0 ||
            item["existing_tag_id"] == null) existingOverflow++;
        foreach (JObject item in created)
          if ((string)item["kind"] == "room") roomCount++;
        string status = "Created " + created.Count + " tags.";
        if (roomCount > 0) status += " Rooms: " + roomCount + ".";
        if (placement.MovedRooms.Count > 0) status += " Moved " + placement.MovedRooms.Count + " room tags.";
        if (existingOverflow > created.Count) status += " " + (existingOverflow - created.Count) + " could not be placed.";
        window.SetStatus(status);
      } catch (OperationCanceledException) {
        window.SetStatus("Cancelled. No new tags were kept.");
      } catch (Exception ex) {
        // The full exception text goes into the diagnostic's error field, while the window shows
        // only the message.
        persisterJson = ex.ToString();
        window.SetStatus(ex.Message);
      } finally {
        SaveDiagnostics(view, created, notes, result, persisterJson, "create");
        // Room solids are disposed after every outcome. A failed dispose is recorded and then
        // rethrown.
        if (scene != null) foreach (ElevationRoomContext room in scene.Rooms.Values)
          if (room.Solid != null) {
            try { room.Solid.Dispose(); }
            catch { ElevationRuntimeLifecycle.State.RecordCleanupFailure(); throw; }
          }
        if (folder != null && Directory.Exists(folder)) {
          // The root is forced to end in exactly one separator, so a sibling directory whose name
          // merely begins with the state directory's name does not pass the prefix test.
          string root = ElevationSettingsStore.StateDirectory().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
          string full = Path.GetFullPath(folder);
          // Deletion happens only for a folder inside the state directory whose name has the run
          // prefix.
          if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
              Path.GetFileName(full).StartsWith("ZENTANOR_Elevation_", StringComparison.Ordinal)) {
            try { Directory.Delete(full, true); } catch (Exception) { }
          }
        }
      }
    }
  }

  /// <summary>
  /// Starts the tool, or brings its single open window to the front.
  /// </summary>
  [Transaction(TransactionMode.Manual)]
  public sealed class ElevationTagCommand : IExternalCommand {
    /// <summary>
    /// Holds the one open window, shared across command invocations.
    /// </summary>
    static ElevationSettingsForm window;
    public static bool IsQuiescent() { return ElevationRuntimeLifecycle.CanQuiesce(); }
    public static bool StopInApiContext() { return ElevationRuntimeLifecycle.StopInApiContext(); }
    /// <summary>
    /// Clears the field only when it still refers to the given window, so releasing an older window
    /// cannot drop a newer one.
    /// </summary>
    internal static void ReleaseWindow(ElevationSettingsForm previous) {
      if (ReferenceEquals(window, previous)) window = null;
    }

    internal static void ValidateProject(Document document) {
      if (document == null || document.IsFamilyDocument) throw new InvalidOperationException("Open a Revit project first.");
      // The version must parse as an invariant integer between 2019 and 2026 inclusive.
      int version; if (!int.TryParse(document.Application.VersionNumber,
        NumberStyles.Integer, CultureInfo.InvariantCulture, out version) ||
        version < 2019 || version > 2026) throw new InvalidOperationException(
        "This build supports Revit 2019-2026.");
    }

    /// <summary>
    /// On a sheet, exactly one selected viewport switches to that viewport's view. With zero or
    /// several selected, the sheet itself stays and fails the type check below.
    /// </summary>
    internal static View ResolveView(Document document, UIDocument ui) {
      View view = document.ActiveView;
      if (view.ViewType == ViewType.DrawingSheet) {
        var viewports = new List<Viewport>();
        foreach (ElementId id in ui.Selection.GetElementIds()) {
          Viewport viewport = document.GetElement(id) as Viewport;
          if (viewport != null) viewports.Add(viewport);
        }
        if (viewports.Count == 1)
          view = document.GetElement(viewports[0].ViewId) as View;
      }
      if (view == null || view.IsTemplate ||
          (view.ViewType != ViewType.Elevation &&
           view.ViewType != ViewType.Section))
        throw new InvalidOperationException(
          "Open an elevation/section, or select one elevation viewport on its sheet.");
      if (!view.CropBoxActive) throw new InvalidOperationException(
        "Enable Crop View first, so the analysis has a definite working area.");
      if (view.DisplayStyle == DisplayStyle.Wireframe)
        throw new InvalidOperationException(
          "Use Hidden Line or another opaque display style, not Wireframe.");
      if (view.GetCropRegionShapeManager().NumberOfSplitRegions > 1)
        throw new InvalidOperationException("Split crops are not supported in this build.");
      return view;
    }

    public Result Execute(ExternalCommandData data, ref string message,
        ElementSet elements) {
      if (window != null && !window.IsDisposed) {
        if (ElevationRuntimeLifecycle.State.StopRequested)
          return Result.Cancelled;
        window.WindowState = FormWindowState.Normal;
        window.Activate();
        return Result.Succeeded;
      }
      // TryBeginStart is paired with EndStart in the finally, which also runs on the early return
      // when no document is active.
      if (!ElevationRuntimeLifecycle.TryBeginStart(data.Application))
        return Result.Cancelled;
      ElevationSettingsForm newWindow = null;
      try {
        UIDocument ui = data.Application.ActiveUIDocument;
        if (ui == null) return Result.Cancelled;
        Document document = ui.Document;
        ValidateProject(document);
        View initialView = ResolveView(document, ui);
        newWindow = new ElevationSettingsForm(document, initialView);
        // The handler exists before the external event is created, and the window receives both so
        // it can fill the handler's fields and raise the event.
        var handler = new ElevationEventHandler { Window = newWindow };
        ExternalEvent external = ExternalEvent.Create(handler);
        newWindow.Handler = handler;
        newWindow.ExternalEvent = external;
        window = newWindow;
        ElevationRuntimeLifecycle.Register(data.Application, newWindow);
        newWindow.Show();
        return Result.Succeeded;
      } catch (Exception ex) {
        // A window already registered is stopped through the lifecycle. An unregistered one is
        // disposed, its resources released and the static field cleared here.
        if (newWindow != null) {
          if (ElevationRuntimeLifecycle.Owns(newWindow))
            ElevationRuntimeLifecycle.TryStop(data.Application);
          else {
            newWindow.Dispose();
            newWindow.ReleaseRuntimeResources();
            ReleaseWindow(newWindow);
          }
        }
        ZalnetraUi.ShowMessage(null,
          "Elevation Tags | 0.1.10", "Elevation Tags",
          ex.Message, MessageBoxIcon.Error);
        return Result.Failed;
      } finally {
        ElevationRuntimeLifecycle.State.EndStart();
      }
    }
  }
}
