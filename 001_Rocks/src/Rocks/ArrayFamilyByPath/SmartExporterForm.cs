/*
 * Holds the fields for a Windows Forms dialog that works on a Revit `Document` and a list of
 * `SheetExportItem` entries. It also provides two shorter constructors. The fields cover controls,
 * two timers, many boolean state flags and several integer generation counters. Each shorter
 * constructor forwards to the overload with one more parameter and passes null for that parameter.
 * Every path therefore ends in the overload that takes a document, saved session state, a
 * dispatcher and one further argument.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Rocks.ArrayFamilyByPath;

internal sealed partial class SmartExporterForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Readonly, so the form stays tied to the one Revit document given at construction for its
    /// whole lifetime.
    /// </summary>
    private readonly Document document;
    /// <summary>
    /// Readonly reference, so the list object itself cannot be replaced, though its contents can
    /// still change.
    /// </summary>
    private readonly List<SheetExportItem> sheets;
    private readonly System.Windows.Forms.TextBox outputFolderTextBox;
    private readonly System.Windows.Forms.TextBox namingTemplateTextBox;
    private readonly System.Windows.Forms.ComboBox exportFormatComboBox;
    private readonly System.Windows.Forms.ComboBox pdfPresetComboBox;
    private readonly System.Windows.Forms.ComboBox dwgPresetComboBox;
    private readonly System.Windows.Forms.ComboBox overwritePolicyComboBox;
    private readonly System.Windows.Forms.Button editPdfSetupButton;
    private readonly System.Windows.Forms.Button editDwgSetupButton;
    private readonly System.Windows.Forms.CheckBox keepDwgPcpFilesCheckBox;
    private readonly System.Windows.Forms.CheckBox formatSubfoldersCheckBox;
    private readonly System.Windows.Forms.ComboBox pdfOutputModeComboBox;
    private readonly System.Windows.Forms.TextBox combinedPdfFileNameTextBox;
    private readonly System.Windows.Forms.ComboBox sheetSetComboBox;
    private readonly System.Windows.Forms.Button updateSheetSetButton;
    private readonly System.Windows.Forms.Button saveSheetSetAsButton;
    private readonly System.Windows.Forms.Button renameSheetSetButton;
    private readonly System.Windows.Forms.Button deleteSheetSetButton;
    private readonly System.Windows.Forms.Label sheetSetStatusLabel;
    private readonly System.Windows.Forms.TextBox searchTextBox;
    private readonly System.Windows.Forms.DataGridView sheetGrid;
    private readonly System.Windows.Forms.Label statusLabel;
    private readonly System.Windows.Forms.Label pdfSupportLabel;
    private readonly System.Windows.Forms.Button pdfPreviewButton;
    private readonly System.Windows.Forms.Button exportButton;
    private readonly System.Windows.Forms.Button togetherButton;
    private readonly System.Drawing.Image togetherButtonImage;
    private readonly System.Windows.Forms.Button collectSheetsButton;
    private readonly System.Windows.Forms.LinkLabel savedSettingsLink;
    private readonly System.Windows.Forms.ToolTip savedSettingsToolTip;
    private readonly System.Windows.Forms.Timer previewTimer;
    private readonly System.Windows.Forms.Timer settingsTimer;
    /// <summary>
    /// Can be null when the form is built through the two-argument constructor, which passes null
    /// here, so any code that reads it must allow for that.
    /// </summary>
    private readonly ISmartExporterRevitDispatcher revitDispatcher;
    private readonly string documentKey;
    private readonly SmartExporterDocumentCache documentCache;
    private bool restoredExportPdf;
    private bool restoredExportDwg;
    private string? restoredPdfPresetName;
    private string? restoredDwgPresetName;
    private bool exportFormatTouched;
    private bool pdfPresetTouched;
    private bool dwgPresetTouched;
    private bool applyingState;
    private readonly SmartExporterCore exportCore;
    private readonly SmartExporterSheetSetService sheetSetService;
    private bool insideRevitContext;
    private bool initializing;
    private bool executionInProgress;
    private bool embeddedSubmitPending;
    private bool handoffPending;
    private string namingTemplate;
    private SmartExporterPdfSetup currentPdfSetup;
    private bool pdfPreviewInProgress;
    private bool updatingGrid;
    private bool updatingSheetSetSelection;
    private bool sheetSetDirty;
    private bool requestReady;
    private bool lifecycleClosing;
    private bool closePersistencePending;
    private bool closeAfterPersistence;
    /// <summary>
    /// Generation counters such as this one are plain ints with no overflow check, so they wrap on
    /// overflow unless a checked context is used.
    /// </summary>
    private int settingsGeneration;
    private int lastProjectSavedGeneration;
    private bool sheetsCollected;
    private bool sheetCollectionInProgress;
    private bool initialSheetCollectionScheduled;
    /// <summary>
    /// Starts at -1, which no DataGridView row index can equal because rows are numbered from 0, so
    /// the initial state matches no row.
    /// </summary>
    private int sheetSelectionAnchorRowIndex = -1;
    /// <summary>
    /// Nullable list, so null and an empty list are distinct states for anyone reading it.
    /// </summary>
    private List<string>? pendingSelectedSheetUniqueIds;
    private string? pendingSheetSetName;
    private string? savedSettingsPath;
    private string? savedSettingsName;
    private string? savedSettingsBaseline;
    private string? savedSettingsWarning;
    private string? activeProfilePath;
    private SavedSettingsKind savedSettingsKind;
    /// <summary>
    /// Compile-time constant, so changing it requires recompiling anything that reads it.
    /// </summary>
    private const int SheetCollectionBatchSize = 512;
    private const int SheetCollectionTimeSliceMilliseconds = 40;
    /// <summary>
    /// Together with SheetAreaTopY, this leaves a 10-unit gap between the two Y values (340 − 330).
    /// </summary>
    private const int SettingsBoundaryY = 330;
    private const int SheetAreaTopY = 340;
    private SmartExporterDwgSetupSession dwgSetupSession;
    private string? mixedNamingTemplate;
    private int mixedNamingIndex;
    private int mixedNamingGeneration;
    private bool mixedNamingInProgress;
    private ExactExportSelection? browserSelection;
    private int browserSelectionIndex;
    private int browserSelectionGeneration;
    private int sheetCollectionGeneration;
    /// <summary>
    /// Nullable, so null and an empty list are distinct states, and code that reads it needs a null
    /// check.
    /// </summary>
    private IList<ElementId>? sheetCollectionIds;
    /// <summary>
    /// Plain int starting at 0; it is a valid index into sheetCollectionIds only while it is below
    /// that list's Count.
    /// </summary>
    private int nextSheetCollectionIndex;
    private bool browserCollecting;
    private bool legacyBrowserSheetCollection;
    private SmartExporterGlyphCheckBox mixedPng;
    private SmartExporterGlyphCheckBox mixedXlsx;
    private SmartExporterGlyphCheckBox mixedTsv;
    private Stopwatch? basicCollectionTimer;
    private long basicCollectionMilliseconds;
    private long gridPopulationMilliseconds;
    private long namingCatalogMilliseconds;
    private long previewMilliseconds;
    private bool sheetDetailsPending;
    private bool previewRequestPending;
    private bool sheetSearchPending;
    private bool sheetListRefreshPending;
    private bool sheetListRefreshQueued;
    private long basicCollectionWorkMilliseconds;
    private readonly string performanceSession;
    private System.Windows.Forms.ComboBox sheetFilterParameterComboBox;
    private System.Windows.Forms.ComboBox sheetFilterOperatorComboBox;
    private System.Windows.Forms.ComboBox sheetFilterValueComboBox;
    /// <summary>
    /// Declared as non-nullable string but with no initializer, so it is null until something
    /// assigns it.
    /// </summary>
    private string pendingSheetFilterValue;
    private bool populatingSheetFilterCatalog;
    private bool updatingSheetFilterValue;
    private System.Windows.Forms.Button clearSheetFiltersButton;
    private System.Windows.Forms.ContextMenuStrip? sheetColumnMenu;
    private readonly List<string> visibleSheetParameterColumns;
    private string? sheetSortColumn;
    private bool sheetSortAscending;
    private bool sheetParameterCollectionInProgress;
    private bool sheetParametersReady;
    private int nextSheetParameterIndex;
    private int sheetParameterGeneration;
    private List<int>? pendingCheckboxTargets;
    /// <summary>
    /// Starts at -1 like sheetSelectionAnchorRowIndex, so it matches no DataGridView row until it
    /// is set.
    /// </summary>
    private int pendingCheckboxRow = -1;
    /// <summary>
    /// Nullable bool, so it has three states: null, true and false, and code reading it must handle
    /// all three.
    /// </summary>
    private bool? pendingCheckboxDestination;
    private SmartExporterWorkflowLayout workflow;
    private bool loadingWorkflowFields;
    private readonly List<System.Windows.Forms.Control> workflowPdfGroups;
    private string workflowPreset;
    private SmartExporterPdfSetup workflowSetup;
    private bool workflowFieldsBuilt;

    /// <summary>
    /// Nullable Action that is settable from anywhere in the assembly, so it must be null-checked
    /// before it is invoked.
    /// </summary>
    internal Action? EmbeddedMinimizeRequested { get; set; }

    /// <summary>
    /// Passes null for revitDispatcher by chaining to the three-argument overload, which in turn
    /// passes null for the fourth argument.
    /// </summary>
    public SmartExporterForm(
        Document document,
        SmartExporterSessionState savedState)
        : this(document, savedState, null)
    {
    }

    /// <summary>
    /// Leaves the fourth argument of the next overload as null and forwards the other three
    /// arguments unchanged.
    /// </summary>
    public SmartExporterForm(
        Document document,
        SmartExporterSessionState savedState,
        ISmartExporterRevitDispatcher revitDispatcher)
        : this(document, savedState, revitDispatcher, null)
    {
    }
}
