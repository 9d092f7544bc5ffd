/*
 * Holds references to the controls of an export workflow screen, plus four actions for sheet set
 * operations, as plain public fields with no behaviour. Whoever fills it decides which fields are
 * set; the rest stay null.
 */
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterWorkflowControls
    {
        public Control ProfileActions;
        public Control SheetSet;
        public Control SheetSetStatus;
        public Control Collect;
        public Control UpdateSet;
        public Control SaveSet;
        public Control RenameSet;
        public Control DeleteSet;
        public Control Search;
        public Control SelectVisible;
        public Control Clear;
        public Control Naming;
        public Control EditNaming;
        public Control SheetGrid;
        public Control FilterParameter;
        public Control FilterOperator;
        public Control FilterValue;
        public Control ClearFilters;
        public Control Formats;
        public Control PdfPreset;
        public Control EditPdf;
        public Control DwgPreset;
        public Control EditDwg;
        public Control PdfSupport;
        public Control PdfMode;
        public Control CombinedName;
        public Control KeepDwgPcp;
        public Control Folder;
        public Control Browse;
        public Control Subfolders;
        public Control ExistingFiles;
        public Control Status;
        public Control Preview;
        public Control Export;
        public Control Together;
        public Control Cancel;
        /// <summary>
        /// These actions sit beside the UpdateSet, SaveSet, RenameSet and DeleteSet controls, but
        /// nothing here links them or calls them.
        /// </summary>
        public System.Action UpdateSetAction;
        public System.Action SaveSetAction;
        public System.Action RenameSetAction;
        public System.Action DeleteSetAction;
    }
}
