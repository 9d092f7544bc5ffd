/*
 * Holds the state of a Windows Forms dialog for exporting sheets from a Revit Document: the Revit
 * document, the sheet items, the controls for output, naming, format presets, sheet sets,
 * filtering and the sheet grid, plus flags, counters and timings kept between events. The two
 * constructors shown forward, in sequence, to a four-argument overload. Each one adds null for the
 * argument it does not take, so both end in the same overload, where the readonly fields must be
 * assigned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed partial class SmartExporterForm : Form
    {
        /// <summary>
        /// The collection constants are compile-time values that can be tuned here without touching
        /// any method.
        /// </summary>
        private const int SheetCollectionBatchSize = 512;
        private const int SheetCollectionTimeSliceMilliseconds = 40;
        /// <summary>
        /// The two layout positions are 330 and 340, so a 10-unit vertical gap separates the
        /// settings boundary from the top of the sheet area.
        /// </summary>
        private const int SettingsBoundaryY = 330;
        private const int SheetAreaTopY = 340;

        /// <summary>
        /// Readonly fields like these can be assigned only in a constructor, so chaining every
        /// overload into one constructor gives them a single place to be set.
        /// </summary>
        private readonly Document document;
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
        private readonly Timer previewTimer;
        private readonly Timer settingsTimer;
        private readonly SmartExporterDocumentCache documentCache;
        private readonly SmartExporterCore exportCore;
        private readonly SmartExporterSheetSetService sheetSetService;
        private readonly ISmartExporterRevitDispatcher revitDispatcher;
        private readonly string documentKey;
        private string namingTemplate;
        private SmartExporterPdfSetup currentPdfSetup;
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
        private bool updatingGrid;
        private bool executionInProgress;
        private bool embeddedSubmitPending;
        private bool handoffPending;
        private bool pdfPreviewInProgress;
        private bool requestReady;
        private bool lifecycleClosing;
        private bool closePersistencePending;
        private bool closeAfterPersistence;
        /// <summary>
        /// Plain int counters: they start at zero when the form is created, and nothing in this
        /// declaration bounds them.
        /// </summary>
        private int settingsGeneration;
        private int lastProjectSavedGeneration;
        private bool sheetsCollected;
        private bool sheetCollectionInProgress;
        private bool initialSheetCollectionScheduled;
        private int sheetSelectionAnchorRowIndex;
        private int sheetCollectionGeneration;
        /// <summary>
        /// Fully qualified even though System.Collections.Generic is imported above; it is the same
        /// IList type the using directive already brings in.
        /// </summary>
        private System.Collections.Generic.IList<ElementId> sheetCollectionIds;
        private int nextSheetCollectionIndex;
        /// <summary>
        /// The Stopwatch type comes from System.Diagnostics, which is not imported here, so it is
        /// named in full. The long fields that follow are separate accumulators and start at zero.
        /// </summary>
        private System.Diagnostics.Stopwatch basicCollectionTimer;
        private long basicCollectionMilliseconds;
        private long gridPopulationMilliseconds;
        private long namingCatalogMilliseconds;
        private long previewMilliseconds;
        private List<string> pendingSelectedSheetUniqueIds;
        private string pendingSheetSetName;
        private bool updatingSheetSetSelection;
        private bool sheetSetDirty;
        private string savedSettingsPath;
        private string savedSettingsName;
        private string savedSettingsBaseline;
        private string savedSettingsWarning;
        private string activeProfilePath;
        private SavedSettingsKind savedSettingsKind;
        /// <summary>
        /// A delegate field that takes a SmartExportRequest; it stays null until it is assigned.
        /// </summary>
        private Action<SmartExportRequest> requestCallback;
        private SmartExporterDwgSetupSession dwgSetupSession;
        private bool sheetDetailsPending;
        private bool previewRequestPending;
        private bool sheetSearchPending;
        private bool sheetListRefreshPending;
        private bool sheetListRefreshQueued;
        private long basicCollectionWorkMilliseconds;
        private readonly string performanceSession;
        private ComboBox sheetFilterParameterComboBox;
        private ComboBox sheetFilterOperatorComboBox;
        private TextBox sheetFilterValueTextBox;
        private Button clearSheetFiltersButton;
        private ContextMenuStrip sheetColumnMenu;
        private readonly List<string> visibleSheetParameterColumns;
        private string sheetSortColumn;
        private bool sheetSortAscending;
        private bool sheetParameterCollectionInProgress;
        private bool sheetParametersReady;
        private int nextSheetParameterIndex;
        private int sheetParameterGeneration;
        /// <summary>
        /// pendingCheckboxDestination is a nullable bool, so it has three states (null, true,
        /// false) rather than two.
        /// </summary>
        private List<int> pendingCheckboxTargets;
        private int pendingCheckboxRow;
        private bool? pendingCheckboxDestination;
        private SmartExporterWorkflowLayout workflow;
        private bool loadingWorkflowFields;
        private readonly List<Control> workflowPdfGroups;
        private string workflowPreset;
        private SmartExporterPdfSetup workflowSetup;
        private bool workflowFieldsBuilt;

        /// <summary>
        /// An auto-implemented Action property with public get and set; like any delegate
        /// reference, it is null until it is assigned.
        /// </summary>
        internal Action EmbeddedMinimizeRequested { get; set; }

        /// <summary>
        /// Forwards with a null dispatcher. The cast gives that null an explicit type, so the
        /// three-argument constructor below is the one called.
        /// </summary>
        public SmartExporterForm(Document document, SmartExporterSessionState savedState)
            : this(document, savedState, (ISmartExporterRevitDispatcher)null)
        {
        }

        /// <summary>
        /// Forwards to the four-argument overload with a null document cache. A call that starts at
        /// the two-argument constructor therefore passes a null dispatcher and a null cache.
        /// </summary>
        public SmartExporterForm(
            Document document,
            SmartExporterSessionState savedState,
            ISmartExporterRevitDispatcher revitDispatcher)
            : this(document, savedState, revitDispatcher, (SmartExporterDocumentCache)null)
        {
        }

    }
}
