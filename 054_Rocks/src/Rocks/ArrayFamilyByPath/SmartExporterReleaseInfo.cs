/*
 * Holds the exporter's release identity as one value: a tool name, a current version string, and
 * release entries listed from newest to oldest. Each entry pairs a version string and a DateTime
 * with one or more plain-text notes about that release.
 */
namespace Rocks.ArrayFamilyByPath
{
	using System;

	/// <summary>
	/// A static class with one public member, so the release data is reached only through Current.
	/// </summary>
	internal static class SmartExporterReleaseInfo
	{
		/// <summary>
		/// Built once by the type initializer before it is first read, and readonly, so the field
		/// always refers to the same instance. The current version passed second matches the
		/// version of the first, newest entry, 1.9.13. Entries run in descending version order from
		/// 1.9.13 down to 1.0.0. The number of notes per entry varies from two to twelve.
		/// </summary>
		public static readonly ToolReleaseInfo Current =
			new ToolReleaseInfo(
				"BRIVOTO Exporter",
				"1.9.13",
				new ToolRelease(
					"1.9.13",
					new DateTime(
						2026,
						09,
						24
					),
					"Renamed the visible tool identity to BRIVOTO Exporter and corrected the themed workflow tab surface.",
					"Added project-saved parameter filtering, configurable Sheet-parameter columns, sortable headers, and highlighted-row checking.",
					"Custom filename previews now show only the filename, while parameter metadata is collected incrementally after the Sheet list appears.",
					"Page transitions reuse the existing PDF controls instead of rebuilding them on every navigation."
				),
				new ToolRelease(
					"1.9.12",
					new DateTime(
						2026,
						09,
						22
					),
					"Aligned the signed module and visible tool version for the ZENTANOR 0.20.75 review candidate.",
					"Export selection, settings, and output behavior are unchanged."
				),
				new ToolRelease(
					"1.9.10",
					new DateTime(
						2026,
						9,
						15
					),
					"DWG setup management now opens Revit's complete native project editor and confirms that saved setups belong to the current project.",
					"The selected native setup remains part of project settings and portable BRIVOTO Exporter profiles, then is read again immediately before export.",
					"Revit PCP plot companions are removed only after a successful DWG result by default; Keep Revit .PCP plot files preserves them when required.",
					"Local and Together execution use the same saved cleanup choice and the same BRIVOTO Exporter core.",
					"The exporter and BRIVOTO PDF Pro consume the shared Calibri body/note standard while keeping Sansation headings and actions; workflow text remains pure black or white by active Revit theme."
				),
				new ToolRelease(
					"1.9.9",
					new DateTime(
						2026,
						9,
						11
					),
					"Exporter workflow text is white in Revit Dark and black in Revit Light, including disabled PDF captions, labels, values and actions.",
					"Text colors are captured when the theme is applied; cell formatting and disabled-text rendering reuse them without repeated theme discovery or background polling.",
					"Disabled settings stay disabled. Selection, naming, PDF/DWG settings, export processing and output quality are unchanged."
				),
				new ToolRelease(
					"1.9.8",
					new DateTime(
						2026,
						9,
						11
					),
					"Edit DWG Setup on the Format page opens Revit's native CAD setup editor, retaining all native layer, line, color, unit and file-version settings.",
					"Returns to the exporter and refreshes project DWG setups after the native editor closes. The selected named setup is read again at export time.",
					"Saving or updating a native Sheet list now selects the required local print range before accessing ViewSheetSetting, then restores the previous range and in-session selection.",
					"A deleted named DWG setup is reported instead of silently using defaults. PDF production and quality settings are unchanged."
				),
				new ToolRelease(
					"1.9.7",
					new DateTime(
						2026,
						9,
						10
					),
					"Lightweight Sheet loading no longer reads view outlines. Display metadata is deferred to visible rows, and unchanged projects reuse the Sheet list after reopening in the same session.",
					"Search, preview and draft persistence are coalesced; initial filename previews do not inspect output files or network folders. Final export validation remains unchanged.",
					"Fixed clipped profile actions, persistent dropdown text and native page repainting after minimize/restore, retaining the active Revit theme.",
					"Save List and Update are directly accessible in Selection and use native Revit sheet sets. Save or Sync the RVT to retain saved lists.",
					"One completion screen shows output counts with Open output folder and optional error details. Multiple error messages for one failed output count only once.",
					"Large-project Revit timing and restored-window acceptance remain to be verified on the HARBOR project; PDF production and drawing quality are unchanged."
				),
				new ToolRelease(
					"1.9.6",
					new DateTime(
						2026,
						9,
						10
					),
					"Three-page Selection, Format and Create workflow with automatic batched Sheet loading after the window opens.",
					"Naming Apply and Cancel remain visible in a fixed footer; Cancel also closes the modeless exporter.",
					"Preserves profiles, selected Sheets, glyph-only checks, inclusive Shift checking and the existing local PDF/DWG export paths.",
					"Corrected Revit DWFx resource resolution, very small transforms and relative path geometry; missing character maps use only verified matching installed fonts."
				),
				new ToolRelease(
					"1.9.5",
					new DateTime(
						2026,
						9,
						10
					),
					"Resolves linked XPS resource dictionaries before vector conversion; original source files and vector geometry are preserved.",
					"Failed and cancelled exports no longer show green completion bars or a 100-percent success label.",
					"Actual shadowed Revit Sheet fidelity still requires project acceptance; no whole-page image fallback was added."
				),
				new ToolRelease(
					"1.9.4",
					new DateTime(
						2026,
						9,
						10
					),
					"Fixed the legacy DWFx modifiable-document error using an owned temporary transaction or subtransaction, rolled back before PDF conversion.",
					"Added regression checks for transaction start, success, exception, false export, failed rollback, and preserving an existing caller transaction.",
					"Together's exporter button is absent when its optional receiver is unavailable; local export remains independent."
				),
				new ToolRelease(
					"1.9.3",
					new DateTime(
						2026,
						9,
						10
					),
					"Legacy PDF now converts Revit DWFx vector content through the bundled BRIVOTO PDF Pro component instead of taking a full-Sheet image.",
					"Native PDF explicitly preserves vectors wherever Revit supports them, even when an old preset requests full raster processing.",
					"Automatic Sheet dimensions and combined order are verified after conversion. Embedded images remain at Revit's supplied resolution.",
					"PDF Setup offers supported color and image controls without a full-Sheet raster action.",
					"Converter tests passed; real Revit Sheet fidelity and shadowed-view acceptance remain pending."
				),
				new ToolRelease(
					"1.9.2",
					new DateTime(
						2026,
						9,
						6
					),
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
					"PDF Setup now includes balanced-vector and maximum-raster trial actions plus a repeatable model-edge versus annotation-line comparison protocol."
				),
				new ToolRelease(
					"1.9.1",
					new DateTime(
						2026,
						8,
						31
					),
					"Corrected the naming-field tree surface so text remains readable in both active Revit themes.",
					"Set Naming System now opens before Sheet collection and discovers available project fields directly in a valid Revit context.",
					"Added a two-line product and tool version identity sourced from the live ZENTANOR and Smart Exporter version records and rendered with the shared ZENTANOR brand font."
				),
				new ToolRelease(
					"1.9.0",
					new DateTime(2026, 8, 30),
					"Returned Smart Exporter to one fully standalone local export path with no distributed-mode UI or runtime dependency.",
					"Made versioned Revit project storage authoritative, followed by the active explicit profile, local recovery, and defaults.",
					"Project state now includes unfinished checked-sheet input and search text while excluding window, device, trust, and machine-capability data.",
					"Active local or network profiles use verified optimistic updates and are never overwritten after an external change.",
					"Kept the planning and execution domain as a documented build-time source boundary without sharing windows, runtime registration, or session state."
				),
				new ToolRelease(
					"1.8.0",
					new DateTime(
						2026,
						8,
						30
					),
					"The modeless window now opens with an empty Sheet table and collects Sheets only after the explicit Collect Sheets action.",
					"Sheet discovery runs in short Revit external-event batches, prevents duplicate collection, restores saved checks, and previews only selected visible rows.",
					"Moved saved-settings state, filename, full path, tooltip, and clickable file location directly beside Import in the same header group.",
					"Added a real minimize control beside Close while preserving the same form, inputs, collection state, size, and scroll position across restore.",
					"Locked the settings/Sheets modular boundary and expanded DPI, scroll, maximize, eight-edge resize, and lifecycle verification without changing the window or table size."
				),
				new ToolRelease(
					"1.7.0",
					new DateTime(
						2026,
						8,
						30
					),
					"Added a live saved-settings status showing the saved name and whether the current setup is unsaved, local, network-based, or stored in the Revit project.",
					"Added a full-path tooltip and direct Explorer navigation for filesystem profiles while truthfully reporting modifications made after the last save."
				),
				new ToolRelease(
					"1.6.2",
					new DateTime(
						2026,
						8,
						30
					),
					"Kept the modeless Smart Exporter window bound to the same valid Revit document even when Revit returns a different managed wrapper for it.",
					"Uses a stable saved-path identity, with a bounded unsaved-document identity, while still closing safely for a genuinely different or closed document."
				),
				new ToolRelease(
					"1.6.1",
					new DateTime(
						2026,
						8,
						30
					),
					"Automatically preserves the latest unfinished inputs in a durable per-document local draft.",
					"Restores checked sheets, including an intentionally empty selection, plus the current search and every export option.",
					"Saves after edits and again before the window closes, so execution is not required to keep the setup."
				),
				new ToolRelease(
					"1.6.0",
					new DateTime(
						2026,
						8,
						30
					),
					"Changed Smart Exporter to one modeless, minimizable, document-bound window so Revit remains accessible without losing the current setup.",
					"Moved every model-sensitive UI action and local export through a validated Revit external-event boundary.",
					"Added safe document-close/change handling, duplicate-window prevention, clean shutdown, and focused lifecycle tests."
				),
				new ToolRelease(
					"1.5.0",
					new DateTime(
						2026,
						8,
						29
					),
					"Added optional PDF and CAD output subfolders with exact final-path previews and shared conflict planning.",
					"Added separate-per-sheet and single combined PDF modes, including required combined naming and native or legacy Revit execution.",
					"Reorganized PDF Setup into a Revit-familiar ZENTANOR Master Grid for paper, scale, quality, visibility, and output behavior.",
					"Added a responsive local export progress window driven by core export events, with safe-boundary cancellation and a final summary.",
					"Persisted the new options in session, project, and portable profiles."
				),
				new ToolRelease(
					"1.4.0",
					new DateTime(
						2026,
						8,
						29
					),
					"Added direct loading of saved Revit Sheet Sets, including clear counts and safe handling of non-sheet views.",
					"Custom checked-sheet selections can now be saved as a new Revit set or used to update an existing manual set.",
					"Added Rename and Delete management, while automatic Revit sets remain load-only and can be copied with Save As.",
					"The selected Sheet Set is remembered in the per-project session, embedded project settings, and portable Smart Exporter profiles.",
					"Added Revit 2019-2026 Sheet Set API verification and ZENTANOR Master Grid QA."
				),
					new ToolRelease(
						"1.3.0",
						new DateTime(
							2026,
							8,
							29
						),
						"Added a visual Set Naming System window with project-aware field groups, drag-free ordering controls, per-item separators, Prefix, Suffix, and Live Preview.",
						"Added an Edit PDF Setup window whose overrides are shared by native Revit PDF and the Microsoft Print to PDF fallback where the APIs overlap.",
						"The output folder and current options are remembered independently for each open project session.",
						"Added Save to Project using Revit Extensible Storage so the complete Smart Exporter setup travels with the RVT model."
					),
					new ToolRelease(
						"1.1.0",
						new DateTime(2026, 8, 27),
						"Added project-aware pickers for Sheet, Project Information, and Title Block parameters.",
						"Added explicit PDF only, DWG only, and paired PDF + DWG modes with independent previews.",
						"Made Skip, numbered-copy, and Replace atomic across each PDF/DWG pair.",
						"Added Microsoft Print to PDF fallback for Revit versions without native PDF support.",
						"Uses centralized ZENTANOR edge/corner resizing, DPI scaling, responsive previews, and minimum-size scrollbars."
					),
					new ToolRelease(
						"1.0.0",
						new DateTime(2026, 8, 27),
						"Added batch Sheet export to PDF, DWG, or both with exact per-sheet names.",
						"Added naming tokens, live filename preview, and duplicate or missing-value validation.",
						"Added safe Skip, numbered-copy, and rollback-protected Replace policies.",
						"Added Revit 2019-2026 compatibility handling with native PDF discovery.",
						"Added ZENTANOR interface styling, session settings, and PDF/DWG preset selection."
				)
			);
	}
}
