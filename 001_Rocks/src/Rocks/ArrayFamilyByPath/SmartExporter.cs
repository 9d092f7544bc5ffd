/*
 * Turns a validated Revit Sheet export plan into a frozen handoff request and later checks and
 * runs that request against a document. Freeze copies the request's choices into a cloned session
 * state and records the model identity, the Revit version, and each Sheet's planned name and
 * paths. Serialize and Deserialize move the request through UTF-8 JSON and validate it in both
 * directions. Before any export, the Execute and Validate paths rebuild an execution request from
 * the frozen settings alone and check the model, the output folders and the approved Sheet subset.
 * They then compare the plan that the core builds with the frozen plan, item by item. A separate
 * static module keeps the handoff receiver that the host configures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Static holder for the tool's visible identity and its release notes.
    /// </summary>
    internal static class SmartExporterReleaseInfo
    {
        /// <summary>
        /// Built once at type initialisation; the release entries are written from newest to
        /// oldest, each with a version string, a date and one or more note lines.
        /// </summary>
        public static readonly ToolReleaseInfo Current = new ToolReleaseInfo(
            "BRIVOTO Exporter",
            "1.9.21",
            new ToolRelease(
                "1.9.14",
                new DateTime(2026, 9, 26),
                "Equals and Does not equal now offer the actual Sheet parameter values in a sorted list.",
                "Exact-value choices retain project settings and refresh with Sheet metadata; text operators remain editable.",
                "Filter fields share the available width so the value list remains usable in compact windows."),
            new ToolRelease(
                "1.9.13",
                new DateTime(2026, 9, 24),
                "Renamed the visible tool identity to BRIVOTO Exporter and corrected the themed workflow tab surface.",
                "Added project-saved parameter filtering, configurable Sheet-parameter columns, sortable headers, and highlighted-row checking.",
                "Custom filename previews now show only the filename, while parameter metadata is collected incrementally after the Sheet list appears.",
                "Page transitions reuse the existing PDF controls instead of rebuilding them on every navigation."),
            new ToolRelease(
                "1.9.12",
                new DateTime(2026, 9, 22),
                "Aligned the signed module and visible tool version for the ZENTANOR 0.20.75 review candidate.",
                "Export selection, settings, and output behavior are unchanged."),
            new ToolRelease(
                "1.9.10",
                new DateTime(2026, 9, 15),
                "DWG setup management now opens Revit's complete native project editor and confirms that saved setups belong to the current project.",
                "The selected native setup remains part of project settings and portable BRIVOTO Exporter profiles, then is read again immediately before export.",
                "Revit PCP plot companions are removed only after a successful DWG result by default; Keep Revit .PCP plot files preserves them when required.",
                "Local and Together execution use the same saved cleanup choice and the same BRIVOTO Exporter core.",
                "The exporter and BRIVOTO PDF Pro consume the shared Calibri body/note standard while keeping Sansation headings and actions; workflow text remains pure black or white by active Revit theme."),
            new ToolRelease(
                "1.9.9",
                new DateTime(2026, 9, 11),
                "Exporter workflow text is white in Revit Dark and black in Revit Light, including disabled PDF captions, labels, values and actions.",
                "Text colors are captured when the theme is applied; cell formatting and disabled-text rendering reuse them without repeated theme discovery or background polling.",
                "Disabled settings stay disabled. Selection, naming, PDF/DWG settings, export processing and output quality are unchanged."),
            new ToolRelease(
                "1.9.8",
                new DateTime(2026, 9, 11),
                "Edit DWG Setup on the Format page opens Revit's native CAD setup editor, retaining all native layer, line, color, unit and file-version settings.",
                "Returns to the exporter and refreshes project DWG setups after the native editor closes. The selected named setup is read again at export time.",
                "Saving or updating a native Sheet list now selects the required local print range before accessing ViewSheetSetting, then restores the previous range and in-session selection.",
                "A deleted named DWG setup is reported instead of silently using defaults. PDF production and quality settings are unchanged."),
            new ToolRelease(
                "1.9.7",
                new DateTime(2026, 9, 10),
                "Lightweight Sheet loading no longer reads view outlines. Display metadata is deferred to visible rows, and unchanged projects reuse the Sheet list after reopening in the same session.",
                "Search, preview and draft persistence are coalesced; initial filename previews do not inspect output files or network folders. Final export validation remains unchanged.",
                "Fixed clipped profile actions, persistent dropdown text and native page repainting after minimize/restore, retaining the active Revit theme.",
                "Save List and Update are directly accessible in Selection and use native Revit sheet sets. Save or Sync the RVT to retain saved lists.",
                "One completion screen shows output counts with Open output folder and optional error details. Multiple error messages for one failed output count only once.",
                "Large-project Revit timing and restored-window acceptance remain to be verified on the Harbor Court project; PDF production and drawing quality are unchanged."),
            new ToolRelease(
                "1.9.6",
                new DateTime(2026, 9, 10),
                "Three-page Selection, Format and Create workflow with automatic batched Sheet loading after the window opens.",
                "Naming Apply and Cancel remain visible in a fixed footer; Cancel also closes the modeless exporter.",
                "Preserves profiles, selected Sheets, glyph-only checks, inclusive Shift checking and the existing local PDF/DWG export paths.",
                "Corrected Revit DWFx resource resolution, very small transforms and relative path geometry; missing character maps use only verified matching installed fonts."),
            new ToolRelease(
                "1.9.5",
                new DateTime(2026, 9, 10),
                "Resolves linked XPS resource dictionaries before vector conversion; original source files and vector geometry are preserved.",
                "Failed and cancelled exports no longer show green completion bars or a 100-percent success label.",
                "Actual shadowed Revit Sheet fidelity still requires project acceptance; no whole-page image fallback was added."),
            new ToolRelease(
                "1.9.4",
                new DateTime(2026, 9, 10),
                "Fixed the legacy DWFx modifiable-document error using an owned temporary transaction or subtransaction, rolled back before PDF conversion.",
                "Added regression checks for transaction start, success, exception, false export, failed rollback, and preserving an existing caller transaction.",
                "Together's exporter button is absent when its optional receiver is unavailable; local export remains independent."),
            new ToolRelease(
                "1.9.3",
                new DateTime(2026, 9, 10),
                "Legacy PDF now converts Revit DWFx vector content through the bundled BRIVOTO PDF Pro component instead of taking a full-Sheet image.",
                "Native PDF explicitly preserves vectors wherever Revit supports them, even when an old preset requests full raster processing.",
                "Automatic Sheet dimensions and combined order are verified after conversion. Embedded images remain at Revit's supplied resolution.",
                "PDF Setup offers supported color and image controls without a full-Sheet raster action.",
                "Converter tests passed; real Revit Sheet fidelity and shadowed-view acceptance remain pending."),
            new ToolRelease(
                "1.9.2",
                new DateTime(2026, 9, 6),
                "Restored the visible Add, Move, and Remove naming commands in a deterministic responsive grid.",
                "Added inclusive Shift-click range selection for Sheets, including visible check marks for every Sheet in the range.",
                "Changed the red validation status from an issue counter to the first actionable reason, with a remaining-issue count when needed.",
                "Removing the last naming component now removes its joining separator instead of leaving an extra separator before the Suffix.",
                "Browse now opens the Windows Explorer folder picker with This PC, Network, and address-bar navigation while retaining the current folder as its starting location.",
                "The Revit 2019–2021 PDF fallback now copies settings into the printer-compatible in-session setup, preventing a mismatched named printer setup warning for every Sheet.",
                "Expanded and rebalanced PDF Setup so Scale and quality and View visibility remain complete, with scrolling at the minimum window size.",
                "Introduced the first BRIVOTO PDF Engine gate so all local and Together PDF production follows one geometry-validated export path.",
                "Added exact-output PDF preview for the current Sheet with target paper size, orientation, and a Shadows line-weight quality warning.",
                "Legacy automatic paper matching now uses the actual Sheet bounds and fails closed instead of silently choosing the wrong paper or scale-to-fit.",
                "Shadows remain advisory and never block export; affected Sheets receive a cloned Presentation-quality floor and native DPI600 without changing the model or named setup.",
                "PDF Setup now includes balanced-vector and maximum-raster trial actions plus a repeatable model-edge versus annotation-line comparison protocol."),
            new ToolRelease(
                "1.9.1",
                new DateTime(2026, 8, 31),
                "Corrected the naming-field tree surface so text remains readable in both active Revit themes.",
                "Set Naming System now opens before Sheet collection and discovers available project fields directly in a valid Revit context.",
                "Added a two-line product and tool version identity sourced from the live ZENTANOR and Smart Exporter version records and rendered with the shared ZENTANOR brand font."),
            new ToolRelease(
                "1.9.0",
                new DateTime(2026, 8, 30),
                "Returned Smart Exporter to one fully standalone local export path with no distributed-mode UI or runtime dependency.",
                "Made versioned Revit project storage authoritative, followed by the active explicit profile, local recovery, and defaults.",
                "Project state now includes unfinished checked-sheet input and search text while excluding window, device, trust, and machine-capability data.",
                "Active local or network profiles use verified optimistic updates and are never overwritten after an external change.",
                "Kept the planning and execution domain as a documented build-time source boundary without sharing windows, runtime registration, or session state."),
            new ToolRelease(
                "1.8.0",
                new DateTime(2026, 8, 30),
                "The modeless window now opens with an empty Sheet table and collects Sheets only after the explicit Collect Sheets action.",
                "Sheet discovery runs in short Revit external-event batches, prevents duplicate collection, restores saved checks, and previews only selected visible rows.",
                "Moved saved-settings state, filename, full path, tooltip, and clickable file location directly beside Import in the same header group.",
                "Added a real minimize control beside Close while preserving the same form, inputs, collection state, size, and scroll position across restore.",
                "Locked the settings/Sheets modular boundary and expanded DPI, scroll, maximize, eight-edge resize, and lifecycle verification without changing the window or table size."),
            new ToolRelease(
                "1.7.0",
                new DateTime(2026, 8, 30),
                "Added a live saved-settings status showing the saved name and whether the current setup is unsaved, local, network-based, or stored in the Revit project.",
                "Added a full-path tooltip and direct Explorer navigation for filesystem profiles while truthfully reporting modifications made after the last save."),
            new ToolRelease(
                "1.6.2",
                new DateTime(2026, 8, 30),
                "Kept the modeless Smart Exporter window bound to the same valid Revit document even when Revit returns a different managed wrapper for it.",
                "Uses a stable saved-path identity, with a bounded unsaved-document identity, while still closing safely for a genuinely different or closed document."),
            new ToolRelease(
                "1.6.1",
                new DateTime(2026, 8, 30),
                "Automatically preserves the latest unfinished inputs in a durable per-document local draft.",
                "Restores checked sheets, including an intentionally empty selection, plus the current search and every export option.",
                "Saves after edits and again before the window closes, so execution is not required to keep the setup."),
            new ToolRelease(
                "1.6.0",
                new DateTime(2026, 8, 30),
                "Changed Smart Exporter to one modeless, minimizable, document-bound window so Revit remains accessible without losing the current setup.",
                "Moved every model-sensitive UI action and local export through a validated Revit external-event boundary.",
                "Added safe document-close/change handling, duplicate-window prevention, clean shutdown, and focused lifecycle tests."),
            new ToolRelease(
                "1.5.0",
                new DateTime(2026, 8, 29),
                "Added optional PDF and CAD output subfolders with exact final-path previews and shared conflict planning.",
                "Added separate-per-sheet and single combined PDF modes, including required combined naming and native or legacy Revit execution.",
                "Reorganized PDF Setup into a Revit-familiar ZENTANOR Master Grid for paper, scale, quality, visibility, and output behavior.",
                "Added a responsive local export progress window driven by core export events, with safe-boundary cancellation and a final summary.",
                "Persisted the new options in session, project, and portable profiles."),
            new ToolRelease(
                "1.4.0",
                new DateTime(2026, 8, 29),
                "Added direct loading of saved Revit Sheet Sets, including clear counts and safe handling of non-sheet views.",
                "Custom checked-sheet selections can now be saved as a new Revit set or used to update an existing manual set.",
                "Added Rename and Delete management, while automatic Revit sets remain load-only and can be copied with Save As.",
                "The selected Sheet Set is remembered in the per-project session, embedded project settings, and portable Smart Exporter profiles.",
                "Added Revit 2019-2026 Sheet Set API verification and ZALNETRA OCD Master Grid QA."),
            new ToolRelease(
                "1.3.0",
                new DateTime(2026, 8, 29),
                "Added a visual Set Naming System window with project-aware field groups, drag-free ordering controls, per-item separators, Prefix, Suffix, and Live Preview.",
                "Added an Edit PDF Setup window whose overrides are shared by native Revit PDF and the Microsoft Print to PDF fallback where the APIs overlap.",
                "The output folder and current options are remembered independently for each open project session.",
                "Added Save to Project using Revit Extensible Storage so the complete Smart Exporter setup travels with the RVT model."),
            new ToolRelease(
                "1.1.0",
                new DateTime(2026, 8, 27),
                "Added project-aware pickers for Sheet, Project Information, and Title Block parameters.",
                "Added explicit PDF only, DWG only, and paired PDF + DWG modes with independent previews.",
                "Made Skip, numbered-copy, and Replace atomic across each PDF/DWG pair.",
                "Added Microsoft Print to PDF fallback for Revit versions without native PDF support.",
                "Uses centralized ZENTANOR edge/corner resizing, DPI scaling, responsive previews, and minimum-size scrollbars."),
            new ToolRelease(
                "1.0.0",
                new DateTime(2026, 8, 27),
                "Added batch Sheet export to PDF, DWG, or both with exact per-sheet names.",
                "Added naming tokens, live filename preview, and duplicate or missing-value validation.",
                "Added safe Skip, numbered-copy, and rollback-protected Replace policies.",
                "Added Revit 2019-2026 compatibility handling with native PDF discovery.",
                "Added ZENTANOR interface styling, session settings, and PDF/DWG preset selection."));
    }

    /// <summary>
    /// Handoff boundary: it produces frozen requests, reads them back, and is the only route in
    /// this class from a frozen request to an export.
    /// </summary>
    internal static class SmartExporterHandoffAdapter
    {
        /// <summary>
        /// Captures everything needed to repeat the export elsewhere. Settings come from the
        /// request, Sheet identities and paths come from the plan, and the caller's state object is
        /// left unchanged.
        /// </summary>
        internal static ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest Freeze(
            Document document,
            SmartExportRequest request,
            SmartExportPlan plan,
            SmartExporterSessionState state)
        {
            // The plan must be error-free and cover every requested Sheet; for example, a request
            // for 12 Sheets whose plan holds 11 items is refused, so a partial plan can never be
            // frozen.
            if (plan == null || plan.HasErrors || request == null || plan.Items.Count != request.SheetIds.Count)
            {
                throw new InvalidOperationException(
                    "A validated complete export plan is required for handoff.");
            }
            // Works on a clone so that overwriting the fields below does not change the live
            // session state passed in by the caller.
            SmartExporterSessionState runtimeState = state.Clone();
            runtimeState.OutputFolder = request.OutputFolder;
            runtimeState.NamingTemplate = request.NamingTemplate;
            runtimeState.ExportPdf = request.ExportPdf;
            runtimeState.ExportDwg = request.ExportDwg;
            runtimeState.PdfPresetName = request.PdfPresetName;
            runtimeState.DwgPresetName = request.DwgPresetName;
            runtimeState.KeepDwgPcpFiles = request.KeepDwgPcpFiles;
            runtimeState.OverwritePolicy = request.OverwritePolicy;
            // The PDF setup is cloned as well, so later edits to the request's setup object cannot
            // reach the frozen settings.
            runtimeState.PdfSetup = request.PdfSetup == null ? null : request.PdfSetup.Clone();
            runtimeState.UseFormatSubfolders = request.UseFormatSubfolders;
            runtimeState.PdfOutputMode = request.PdfOutputMode;
            runtimeState.CombinedPdfFileName = request.CombinedPdfFileName;
            // Sheet identities are stored in plan order; ValidateOutputPaths later requires this
            // list to match the frozen Sheet records in exactly the same order.
            runtimeState.SelectedSheetUniqueIds = plan.Items
                .Select(delegate(SmartExportPlanItem p) { return p.Sheet.UniqueId; }).ToList();
            // A fresh GUID in "D" format (hyphenated 36-character form) is generated on every
            // freeze, so two freezes of the same plan never share an identifier.
            return new ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest(
                1,
                Guid.NewGuid().ToString("D"), document.Application.VersionNumber,
                SmartExporterModelReference.Capture(document),
                SmartExporterSettingsCodec.SerializeProjectState(runtimeState),
                plan.Items.Select(delegate(SmartExportPlanItem p)
                {
                    // One record per plan item, carrying the planned base name and the PDF and DWG
                    // paths that ValidatePlan checks again at execution time.
                    return new ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet(
                        p.Sheet.UniqueId, p.Sheet.SheetNumber, p.Sheet.Name,
                        p.PlannedBaseName, p.PdfPath, p.DwgPath);
                }), plan.CombinedPdfPath);
        }

        /// <summary>
        /// Validates before writing, so an inconsistent request is never turned into JSON.
        /// </summary>
        internal static string Serialize(ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest request)
        {
            request.Validate();
            using (MemoryStream stream = new MemoryStream())
            {
                // DataContractJsonSerializer writes UTF-8 to the stream, which is why the bytes
                // are decoded with UTF8 below.
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                    typeof(ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest)).WriteObject(stream, request);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Inverse of Serialize: it decodes the text as UTF-8, reads the request, and validates it
        /// before returning.
        /// </summary>
        internal static ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest Deserialize(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var request = (ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest)
                    new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                        typeof(ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest)).ReadObject(stream);
                // A JSON literal null reads back as a null object; it is rejected here rather than
                // passed on to callers.
                if (request == null) { throw new InvalidOperationException("Missing export handoff."); }
                request.Validate();
                return request;
            }
        }

        /// <summary>
        /// Distributed form: the output folder must be a UNC share (see ValidateOutputPaths).
        /// </summary>
        internal static SmartExportSummary Execute(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds,
            SmartExportExecutionOptions options)
        {
            return ExecuteCore(document, frozen, approvedSheetUniqueIds, options, true);
        }

        /// <summary>
        /// Local form: a rooted drive path is also accepted as the output folder.
        /// </summary>
        internal static SmartExportSummary ExecuteLocal(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds,
            SmartExportExecutionOptions options)
        {
            return ExecuteCore(document, frozen, approvedSheetUniqueIds, options, false);
        }

        /// <summary>
        /// Rebuilds the execution request, which throws on any mismatch. It then hands the core a
        /// callback that compares the plan the core builds with the frozen items before the export
        /// result is returned.
        /// </summary>
        private static SmartExportSummary ExecuteCore(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds,
            SmartExportExecutionOptions options,
            bool requireSharedOutput)
        {
            SmartExportRequest execution = BuildExecutionRequest(
                document, frozen, approvedSheetUniqueIds, requireSharedOutput);
            // The approved subset is computed again here because BuildExecutionRequest checks it
            // but returns only Element ids; the callback needs the frozen records themselves.
            IList<ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet> selected =
                SelectApprovedSheets(frozen, approvedSheetUniqueIds);
            return new SmartExporterCore().ExecuteValidated(
                document, execution, options,
                delegate(SmartExportPlan plan) { ValidatePlan(frozen, selected, plan); });
        }

        /// <summary>
        /// Dry run for the distributed form; it throws instead of exporting when anything differs.
        /// </summary>
        internal static void Validate(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds)
        {
            ValidateCore(document, frozen, approvedSheetUniqueIds, true);
        }

        /// <summary>
        /// Dry run for the local form; it accepts drive-letter output folders.
        /// </summary>
        internal static void ValidateLocal(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds)
        {
            ValidateCore(document, frozen, approvedSheetUniqueIds, false);
        }

        /// <summary>
        /// Builds the same execution request as ExecuteCore and plans without exporting, so any
        /// problem is found before work is sent out.
        /// </summary>
        private static void ValidateCore(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds,
            bool requireSharedOutput)
        {
            SmartExportRequest execution = BuildExecutionRequest(
                document, frozen, approvedSheetUniqueIds, requireSharedOutput);
            SmartExportPlan plan = new SmartExporterCore().BuildPlan(document, execution, true);
            // Only Error-severity issues count; their messages are joined one per line into a
            // single exception, and warnings are dropped.
            if (plan.HasErrors)
            {
                throw new InvalidOperationException(string.Join(
                    Environment.NewLine,
                    plan.AllIssues().Where(delegate(ExportValidationIssue issue)
                    {
                        return issue.Severity == ExportIssueSeverity.Error;
                    }).Select(delegate(ExportValidationIssue issue) { return issue.Message; }).ToArray()));
            }
            // A plan without errors can still differ from the frozen names or paths, for example
            // after a Sheet parameter was edited, so the item comparison runs as well.
            ValidatePlan(frozen,
                SelectApprovedSheets(frozen, approvedSheetUniqueIds), plan);
        }

        /// <summary>
        /// Turns a frozen request back into a core request. Every export option comes from the
        /// frozen settings JSON, never from current UI state, and the approved Sheets are resolved
        /// to live Element ids.
        /// </summary>
        private static SmartExportRequest BuildExecutionRequest(
            Document document,
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> approvedSheetUniqueIds,
            bool requireSharedOutput)
        {
            // ValidateOutputPaths validates the request again; the repeat is harmless and keeps
            // this method usable on its own.
            frozen.Validate();
            ValidateOutputPaths(frozen, requireSharedOutput);
            // The document must still be open, run under the same Revit major version, and match
            // the captured stable model identity; otherwise the frozen paths and Sheet ids may
            // refer to a different model.
            if (document == null || !document.IsValidObject ||
                document.Application.VersionNumber != frozen.RevitMajorVersion ||
                SmartExporterModelReference.Capture(document).StableIdentity !=
                    frozen.Model.StableIdentity)
            {
                throw new InvalidOperationException("Export handoff model or Revit version mismatch.");
            }
            IList<ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet> selected =
                SelectApprovedSheets(frozen, approvedSheetUniqueIds);
            SmartExporterSessionState state = SmartExporterSettingsCodec.DeserializeState(frozen.SettingsJson);
            // The combined-PDF flag derived from the settings must agree with RequiresSingleTask:
            // PDF output in CombinedFile mode means one indivisible task.
            if ((state.ExportPdf && state.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile) !=
                frozen.RequiresSingleTask)
            {
                throw new InvalidOperationException(
                    "Combined output grouping does not match the frozen request.");
            }
            SmartExportRequest execution = new SmartExportRequest
            {
                OutputFolder = state.OutputFolder, NamingTemplate = state.NamingTemplate,
                ExportPdf = state.ExportPdf, ExportDwg = state.ExportDwg,
                PdfPresetName = state.PdfPresetName, DwgPresetName = state.DwgPresetName,
                KeepDwgPcpFiles = state.KeepDwgPcpFiles,
                OverwritePolicy = state.OverwritePolicy, PdfSetup = state.PdfSetup,
                UseFormatSubfolders = state.UseFormatSubfolders,
                PdfOutputMode = state.PdfOutputMode,
                CombinedPdfFileName = state.CombinedPdfFileName
            };
            // Ids are added in frozen Sheet order, because ValidatePlan pairs plan items and
            // frozen records by index.
            foreach (ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet frozenSheet in selected)
            {
                Element element = document.GetElement(frozenSheet.UniqueId);
                ViewSheet sheet = element as ViewSheet;
                // A Sheet deleted since the freeze resolves to null, and one that can no longer be
                // printed is refused; either case aborts the whole run.
                if (sheet == null || !sheet.CanBePrinted)
                {
                    throw new InvalidOperationException(
                        "An approved sheet is no longer printable: " + frozenSheet.SheetNumber);
                }
                execution.SheetIds.Add(sheet.Id);
            }
            return execution;
        }

        /// <summary>
        /// Returns the distinct PDF and DWG folders that a distributed worker must be able to write
        /// to, after running the full UNC validation.
        /// </summary>
        internal static IList<string> GetRequiredSharedPaths(
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen)
        {
            return ValidateOutputPaths(frozen, true);
        }

        /// <summary>
        /// Same checks as the distributed form, except that a drive-letter root is also allowed.
        /// </summary>
        internal static void ValidateLocalOutputPaths(ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen)
        {
            ValidateOutputPaths(frozen, false);
        }

        // Workers may write only to the sibling folders selected in Smart
        // Exporter. The frozen per-sheet paths must match those folders and the
        // optional subfolder setting exactly; this also prevents arbitrary server
        // paths from being named by a stale or crafted handoff request.
        private static IList<string> ValidateOutputPaths(
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            bool requireSharedOutput)
        {
            // The checks below read only the frozen settings JSON and the frozen Sheet records, so
            // the request is tested for internal consistency and not against any live document.
            frozen.Validate();
            SmartExporterSessionState state = SmartExporterSettingsCodec.DeserializeState(frozen.SettingsJson);
            // A request that selects neither format would produce no files, so it is refused
            // outright.
            if (!state.ExportPdf && !state.ExportDwg)
            {
                throw new InvalidOperationException("No export format is selected.");
            }
            // Compared with ordinal, order-sensitive equality, so the same Sheets in a different
            // order, or with different letter case, count as a mismatch.
            if (state.SelectedSheetUniqueIds == null ||
                !state.SelectedSheetUniqueIds.SequenceEqual(frozen.Sheets.Select(
                    delegate(ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet s) { return s.UniqueId; }),
                    StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    "Frozen sheet identities and settings do not match.");
            }
            // The same combined-grouping consistency is checked in BuildExecutionRequest; here it
            // also protects GetRequiredSharedPaths, which does not go through that method.
            if ((state.ExportPdf && state.PdfOutputMode == SmartExporterPdfOutputMode.CombinedFile) !=
                frozen.RequiresSingleTask)
            {
                throw new InvalidOperationException(
                    "Frozen combined output grouping is inconsistent.");
            }
            // Accepts only `\\server\...` or `X:\`-style roots. For example, `D:\Out` passes,
            // `D:Out` (drive-relative) and `/Out` fail, and `\\?\` and `\\.\` device prefixes are
            // rejected even though they begin with two backslashes.
            string root = state.OutputFolder ?? string.Empty;
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root) ||
                (!root.StartsWith(@"\\", StringComparison.Ordinal) &&
                 (root.Length < 3 || !char.IsLetter(root[0]) || root[1] != ':')) ||
                root.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                root.StartsWith(@"\\.\", StringComparison.Ordinal) ||
                (root.Length > 1 && root[1] == ':' &&
                 (root.Length < 3 || (root[2] != '\\' && root[2] != '/'))))
            {
                throw new InvalidOperationException(
                    "An absolute local or shared output folder is required; device paths are not supported.");
            }
            // After the shape check, GetFullPath only normalises; for example, `D:/Out/./x`
            // becomes `D:\Out\x`, so the folder comparisons below see one spelling.
            string normalizedRoot = Path.GetFullPath(root);
            if (requireSharedOutput)
            {
                // A UNC root needs at least a server and a share: `\\srv\share` trims and splits
                // into two parts and passes, while `\\srv` gives one part and is refused.
                if (!normalizedRoot.StartsWith(@"\\", StringComparison.Ordinal) ||
                    normalizedRoot.Trim('\\').Split('\\').Length < 2)
                {
                    throw new InvalidOperationException(
                        "Distributed execution requires a shared UNC output folder (\\\\server\\share). " +
                        "Choose one before preparing remote devices.");
                }
            }
            // With subfolders on, PDFs go to `<root>\PDF` and DWGs to `<root>\CAD`; with
            // subfolders off, both go straight into the root.
            string pdfFolder = state.UseFormatSubfolders ? Path.Combine(normalizedRoot, "PDF") : normalizedRoot;
            string dwgFolder = state.UseFormatSubfolders ? Path.Combine(normalizedRoot, "CAD") : normalizedRoot;
            foreach (ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet sheet in frozen.Sheets)
            {
                // Each format is checked independently, so a PDF-only request must carry no DWG
                // path at all, and the reverse.
                CheckFrozenPath(sheet.PdfPath, state.ExportPdf, pdfFolder, ".pdf");
                CheckFrozenPath(sheet.DwgPath, state.ExportDwg, dwgFolder, ".dwg");
                // In combined mode, every Sheet record must point at the single combined PDF
                // rather than at a per-Sheet file.
                if (frozen.RequiresSingleTask && !SamePath(sheet.PdfPath, frozen.CombinedPdfPath))
                {
                    throw new InvalidOperationException("Frozen combined PDF paths differ.");
                }
            }
            // Folders are de-duplicated case-insensitively; without subfolders, PDF and DWG share
            // the root and only one entry is returned. PDF comes first when both are present.
            List<string> roots = new List<string>();
            if (state.ExportPdf) { roots.Add(pdfFolder); }
            if (state.ExportDwg && !roots.Contains(dwgFolder, StringComparer.OrdinalIgnoreCase))
            {
                roots.Add(dwgFolder);
            }
            return roots.AsReadOnly();
        }

        /// <summary>
        /// An unselected format must have a blank path. A selected format needs a rooted path with
        /// the given extension (compared case-insensitively) whose immediate directory is exactly
        /// the approved folder.
        /// </summary>
        private static void CheckFrozenPath(string path, bool required, string folder, string extension)
        {
            if (!required)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    throw new InvalidOperationException(
                        "An unselected format has a frozen output path.");
                }
                return;
            }
            // The parent directory must equal the folder, so nesting is refused: for a folder
            // `\\srv\share\PDF`, the path `...\PDF\A101.pdf` passes but `...\PDF\old\A101.pdf`
            // fails.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                !string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase) ||
                !SamePath(Path.GetDirectoryName(path), folder))
            {
                throw new InvalidOperationException(
                    "Frozen output path does not match the approved format/folder.");
            }
        }

        /// <summary>
        /// Maps the approved ids to frozen Sheet records, keeping frozen order rather than the
        /// order of the ids passed in.
        /// </summary>
        internal static IList<ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet> SelectApprovedSheets(
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<string> ids)
        {
            frozen.Validate();
            // Null, empty or duplicated ids are refused; duplicates are detected with ordinal
            // comparison, so ids differing only in case count as distinct.
            if (ids == null || ids.Count == 0 ||
                ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            {
                throw new InvalidOperationException(
                    "Worker requires a distinct, nonempty approved sheet set.");
            }
            // A hash set gives constant-time membership tests while the frozen Sheet list is
            // filtered.
            HashSet<string> wanted = new HashSet<string>(ids, StringComparer.Ordinal);
            List<ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet> selected = frozen.Sheets.Where(
                delegate(ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet s)
                {
                    return wanted.Contains(s.UniqueId);
                }).ToList();
            // Because the ids are distinct, a smaller count means that some id is not in the
            // handoff. A combined-PDF request may only be approved as a whole; for example, 3 of 5
            // Sheets is refused.
            if (selected.Count != ids.Count || (frozen.RequiresSingleTask && selected.Count != frozen.SheetCount))
            {
                throw new InvalidOperationException(
                    "Worker selection is outside the handoff or splits a combined PDF task.");
            }
            return selected;
        }

        /// <summary>
        /// Compares the plan built now with the frozen records position by position, so both lists
        /// must be in the same order; any drift in name or path aborts the run.
        /// </summary>
        private static void ValidatePlan(
            ZENTANOR.Contracts.ExportHandoff.ExportHandoffRequest frozen,
            IList<ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet> selected,
            SmartExportPlan plan)
        {
            // The combined path is compared with SamePath, so two blank combined paths, as in
            // separate-file mode, count as equal.
            if (plan.Items.Count != selected.Count ||
                !SamePath(plan.CombinedPdfPath, frozen.CombinedPdfPath))
            {
                throw new InvalidOperationException(
                    "Worker plan does not match the frozen output grouping.");
            }
            for (int i = 0; i < selected.Count; i++)
            {
                SmartExportPlanItem item = plan.Items[i];
                ZENTANOR.Contracts.ExportHandoff.ExportHandoffSheet expected = selected[i];
                // Sheet ids and base names are compared exactly, including case; only the file
                // paths get the case-insensitive, normalised comparison.
                if (item.Sheet.UniqueId != expected.UniqueId ||
                    item.PlannedBaseName != expected.PlannedBaseName ||
                    !SamePath(item.PdfPath, expected.PdfPath) ||
                    !SamePath(item.DwgPath, expected.DwgPath))
                {
                    throw new InvalidOperationException(
                        "Worker output changed after approval: " + expected.SheetNumber);
                }
            }
        }

        /// <summary>
        /// Two blank values are equal and one blank value is never equal to a non-blank one.
        /// Otherwise the full paths are compared ignoring case, so `C:/Out/a.pdf` equals
        /// `c:\out\A.PDF`.
        /// </summary>
        private static bool SamePath(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(second);
            }
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second),
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Process-wide slot for the handoff receiver; it stays null until the host calls Configure,
    /// and a later call replaces the earlier receiver.
    /// </summary>
    public static class SmartExporterHandoffModule
    {
        public static void Configure(ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver receiver)
        {
            Receiver = receiver;
        }
        internal static ZENTANOR.Contracts.ExportHandoff.IExportHandoffReceiver Receiver { get; private set; }
    }
}
