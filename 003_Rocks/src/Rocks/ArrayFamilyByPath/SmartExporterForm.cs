/*
 * Holds the state of a Windows Forms window that works over one Revit Document: its controls, two
 * UI timers, three helper service objects, and many flags, counters and pending values kept
 * between calls. The two constructors shown only chain on, filling the arguments they don't take
 * with null, so all construction runs through the four-parameter constructor. Most fields are
 * plain instance fields with no initializer, so they start as false, 0 or null until other members
 * of the class assign them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// Compile-time constants are copied into each place that uses them, so changing a value
        /// here changes every use.
        /// </summary>
        private const int SheetCollectionBatchSize = 512;
        private const int SheetCollectionTimeSliceMilliseconds = 40;
        /// <summary>
        /// This value is 10 less than SheetAreaTopY (330 against 340), which leaves a 10-unit gap
        /// between the two positions.
        /// </summary>
        private const int SettingsBoundaryY = 330;
        private const int SheetAreaTopY = 340;
        /// <summary>
        /// Auto-property with a setter, so code outside the class can replace the delegate at any
        /// time, and it is null until something assigns it.
        /// </summary>
        internal Action EmbeddedMinimizeRequested { get; set; }

        /// <summary>
        /// Readonly, so it can only be assigned during construction, which ties each form instance
        /// to a single Document for its lifetime.
        /// </summary>
        private readonly Document document;
        /// <summary>
        /// Only the reference is readonly, so items can still be added to or removed from the list
        /// after construction.
        /// </summary>
        private readonly List<SheetExportItem> sheets;
        private readonly TextBox outputFolderTextBox;
        private readonly TextBox namingTemplateTextBox;
        private readonly ComboBox exportFormatComboBox;
        private readonly ComboBox pdfPresetComboBox;
        private readonly ComboBox dwgPresetComboBox;
        private readonly ComboBox overwritePolicyComboBox;
        private readonly Button editPdfSetupButton;
        private readonly Button editDwgSetupButton;
        private readonly CheckBox keepDwgPcpFilesCheckBox;
        private readonly CheckBox formatSubfoldersCheckBox;
        private readonly ComboBox pdfOutputModeComboBox;
        private readonly TextBox combinedPdfFileNameTextBox;
        private readonly ComboBox sheetSetComboBox;
        private readonly Button updateSheetSetButton;
        private readonly Button saveSheetSetAsButton;
        private readonly Button renameSheetSetButton;
        private readonly Button deleteSheetSetButton;
        private readonly Label sheetSetStatusLabel;
        private readonly TextBox searchTextBox;
        private readonly DataGridView sheetGrid;
        private readonly Label statusLabel;
        private readonly Label pdfSupportLabel;
        private readonly Button pdfPreviewButton;
        private readonly Button exportButton;
        private readonly Button togetherButton;
        private readonly Image togetherButtonImage;
        private readonly Button collectSheetsButton;
        private readonly LinkLabel savedSettingsLink;
        private readonly ToolTip savedSettingsToolTip;
        /// <summary>
        /// Fully qualified as the Windows Forms timer, whose Tick event is raised on the UI thread
        /// that owns the form.
        /// </summary>
        private readonly System.Windows.Forms.Timer previewTimer;
        private readonly System.Windows.Forms.Timer settingsTimer;
        private readonly SmartExporterDocumentCache documentCache;
        private readonly SmartExporterCore exportCore;
        private readonly SmartExporterSheetSetService sheetSetService;
        private string namingTemplate;
        private SmartExporterPdfSetup currentPdfSetup;
        private bool updatingGrid;
        private bool updatingSheetSetSelection;
        private bool sheetSetDirty;
        private readonly ISmartExporterRevitDispatcher revitDispatcher;
        private readonly string documentKey;
        private bool restoredExportPdf;
        private bool restoredExportDwg;
        private string restoredPdfPresetName;
        private string restoredDwgPresetName;
        private bool exportFormatTouched;
        private bool pdfPresetTouched;
        private bool dwgPresetTouched;
        private bool applyingState;
        private bool insideRevitContext;
        private bool initializing;
        private bool executionInProgress;
        private bool embeddedSubmitPending;
        private bool handoffPending;
        private bool pdfPreviewInProgress;
        private bool requestReady;
        private bool lifecycleClosing;
        private bool closePersistencePending;
        private bool closeAfterPersistence;
        /// <summary>
        /// Both counters start at 0, so they are equal until one of them is changed.
        /// </summary>
        private int settingsGeneration;
        private int lastProjectSavedGeneration;
        private bool sheetsCollected;
        private bool sheetCollectionInProgress;
        private bool initialSheetCollectionScheduled;
        /// <summary>
        /// Defaults to 0, which is also a valid index for the first grid row, so a zero value looks
        /// the same as a real anchor on row 0.
        /// </summary>
        private int sheetSelectionAnchorRowIndex;
        private int sheetCollectionGeneration;
        /// <summary>
        /// Null until a list of sheet element ids is assigned.
        /// </summary>
        private IList<ElementId> sheetCollectionIds;
        /// <summary>
        /// Starts at 0, the first position in any list it is used to index.
        /// </summary>
        private int nextSheetCollectionIndex;
        /// <summary>
        /// Null until a Stopwatch is created and assigned, so any code that reads it has to create
        /// it first.
        /// </summary>
        private Stopwatch basicCollectionTimer;
        private long basicCollectionMilliseconds;
        private long gridPopulationMilliseconds;
        private long namingCatalogMilliseconds;
        private long previewMilliseconds;
        private List<string> pendingSelectedSheetUniqueIds;
        private string pendingSheetSetName;
        private string savedSettingsPath;
        private string savedSettingsName;
        private string savedSettingsBaseline;
        private string savedSettingsWarning;
        private string activeProfilePath;
        private SavedSettingsKind savedSettingsKind;
        private Action<SmartExportRequest> requestHandler;
        private SmartExporterDwgSetupSession dwgSetupSession;
        private string mixedNamingTemplate;
        private int mixedNamingIndex;
        private int mixedNamingGeneration;
        private bool mixedNamingInProgress;
        private ExactExportSelection browserSelection;
        private int browserSelectionIndex;
        private int browserSelectionGeneration;
        private bool browserCollecting;
        private bool legacyBrowserSheetCollection;
        private SmartExporterGlyphCheckBox mixedPng;
        private SmartExporterGlyphCheckBox mixedXlsx;
        private SmartExporterGlyphCheckBox mixedTsv;
        private bool sheetDetailsPending;
        private bool previewRequestPending;
        private bool sheetSearchPending;
        private bool sheetListRefreshPending;
        private bool sheetListRefreshQueued;
        private long basicCollectionWorkMilliseconds;
        /// <summary>
        /// Readonly, so this string can only be set during construction.
        /// </summary>
        private readonly string performanceSession;
        private ComboBox sheetFilterParameterComboBox;
        private ComboBox sheetFilterOperatorComboBox;
        private ComboBox sheetFilterValueComboBox;
        private string pendingSheetFilterValue;
        private bool populatingSheetFilterCatalog;
        private bool updatingSheetFilterValue;
        private Button clearSheetFiltersButton;
        private ContextMenuStrip sheetColumnMenu;
        /// <summary>
        /// The list reference is fixed at construction, but its entries can still be changed
        /// afterwards.
        /// </summary>
        private readonly List<string> visibleSheetParameterColumns;
        private string sheetSortColumn;
        private bool sheetSortAscending;
        private bool sheetParameterCollectionInProgress;
        private bool sheetParametersReady;
        private int nextSheetParameterIndex;
        private int sheetParameterGeneration;
        private List<int> pendingCheckboxTargets;
        private int pendingCheckboxRow;
        /// <summary>
        /// The nullable bool has three states: null, true and false, so null can be told apart from
        /// an explicit false.
        /// </summary>
        private bool? pendingCheckboxDestination;
        private SmartExporterWorkflowLayout workflow;
        private bool loadingWorkflowFields;
        private readonly List<Control> workflowPdfGroups;
        private string workflowPreset;
        private SmartExporterPdfSetup workflowSetup;
        private bool workflowFieldsBuilt;

        /// <summary>
        /// The cast gives the null argument the static type ISmartExporterRevitDispatcher, so the
        /// call binds to the three-parameter overload with that parameter type.
        /// </summary>
        public SmartExporterForm(Document document, SmartExporterSessionState savedState) : this(document, savedState, (ISmartExporterRevitDispatcher)null) { }
        /// <summary>
        /// Passes null as the fourth argument, so what a missing value means is decided by the
        /// four-parameter constructor.
        /// </summary>
        public SmartExporterForm(Document document, SmartExporterSessionState savedState, ISmartExporterRevitDispatcher revitDispatcher) : this(document, savedState, revitDispatcher, null) { }
    }
}
