/*
 * Runs a modeless Revit window for production batches. Each form action is queued as one delegate
 * and run inside Revit's API context through an external event, and long model reads are stepped
 * forward on the Idling event. The batch register is read from and saved to the document. A live
 * map from batch number to scanned pieces is marked stale when another change touches the
 * document, and it is shared with a per-session cache that a reopened window can reuse. An epoch
 * counter rises on outside model changes and after codes are written, so deferred writes refuse
 * work previewed against an older model. At most one queued action or running scan exists at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Zalnetra.JalveLio.ProductionBatches
{
    /// <summary>
    /// Acts as Revit's external-event handler, so Execute runs queued work in a valid API context.
    /// The same instance owns the form and listens to document-change and idle events.
    /// </summary>
    internal sealed class BatchSession : IExternalEventHandler
    {
        /// <summary>
        /// Shared by the export and import dialogs so both offer only .prcbatch files.
        /// </summary>
        private const string BatchInfoFilter = "Production Batches data (*.prcbatch)|*.prcbatch";
        private readonly UIApplication app;
        private readonly Document document;
        private readonly BatchForm form;
        private readonly ExternalEvent receiver;
        private readonly string preferencesFile;
        private readonly BatchPreferences preferences;
        /// <summary>
        /// Current batch register. Commit, UpdateIssuedInfo and ApplyCodes replace it with a
        /// freshly saved copy rather than editing it in place, and Refresh replaces it when the
        /// stored revision differs.
        /// </summary>
        private BatchRegister register;
        /// <summary>
        /// Coding output fields that the current live scan read. SetIssued compares them with
        /// CodingFields() to decide whether it must scan again before recording an issue.
        /// </summary>
        private BatchField[] liveCodingFields = new BatchField[0];
        /// <summary>
        /// True until a live scan completes, and set again by outside model changes, saved batches
        /// and membership-changing settings. While it is true, PublishRegister hides the live
        /// pieces.
        /// </summary>
        private bool stale = true;
        /// <summary>
        /// The read in progress, stepped by OnIdling. While it is non-null, Submit ignores new
        /// requests.
        /// </summary>
        private IBatchScan scan;
        /// <summary>
        /// The single delegate waiting for Execute. Submit refuses to queue another while it is
        /// set.
        /// </summary>
        private Action next;
        /// <summary>
        /// Continuation that runs once the scan reports completion.
        /// </summary>
        private Action scanned;
        /// <summary>
        /// Scanned pieces keyed by batch number, compared ordinally when created here.
        /// </summary>
        private Dictionary<string, List<BatchPiece>> live;
        private bool closing;
        private bool executing;
        /// <summary>
        /// Set around this session's own saves so OnDocumentChanged does not treat them as outside
        /// edits.
        /// </summary>
        private bool writing;
        /// <summary>
        /// Counts model changes; work captures it and compares it again before writing.
        /// </summary>
        private long epoch;

        internal BatchSession(UIApplication app, Document document)
        {
            this.app = app;
            this.document = document;
            // Per-user preference settings, when present, override the settings stored in the
            // project register.
            register = RevitBatchStore.Read(document);
            preferencesFile = RevitBatchStore.PreferencesFile(document);
            preferences = BatchPreferences.Load(preferencesFile);

            if (preferences.Settings != null)
                register.Settings = preferences.Settings;

            BatchLiveSnapshot remembered = RevitBatchLiveCache.Find(document);

            // A cached snapshot is used only when CanReuse accepts the register just read, which
            // avoids a fresh scan on reopen.
            if (remembered != null && remembered.CanReuse(register))
            {
                // Reuse the scan this Revit session already holds for the project.
                live = remembered.Pieces;
                liveCodingFields = remembered.CodingFields;
                stale = false;
            }

            form = new BatchForm(this, BatchScan.Categories(document));
            try
            {
                // If the event cannot be created, the form is disposed before rethrowing, so a
                // failed construction leaves no window behind. The subscriptions below are made
                // only after this succeeds.
                receiver = ExternalEvent.Create(this);
            }
            catch
            {
                form.Dispose();
                throw;
            }

            // Closing from the form's own close button sets the flag that makes OnIdling release
            // the session.
            form.FormClosed += delegate { closing = true; };
            app.Application.DocumentChanged += OnDocumentChanged;
            app.Idling += OnIdling;
        }

        internal bool Matches(Document candidate)
        {
            // Checks validity first so a document that has been closed never matches.
            return document.IsValidObject && document.Equals(candidate);
        }

        internal bool Closed { get { return closing; } }

        internal void Show()
        {
            // A second Show on an open window restores and focuses it instead of reinitialising
            // it.
            if (form.Visible)
            {
                if (form.WindowState == FormWindowState.Minimized)
                    form.WindowState = FormWindowState.Normal;

                form.Activate();
                return;
            }

            form.ProjectTitle = document.Title;
            // Owned by Revit's main window so the form stays above it.
            form.Show(new RevitOwner(app.MainWindowHandle));

            // A configured register shows the cached results at once and rescans only when they
            // are stale. An unconfigured one opens Settings instead.
            if (register.Settings.Configured)
            {
                PublishRegister(stale ? null : "Using the current batch results from this Revit session.");
                if (stale)
                    Refresh();
            }
            else
            {
                PublishRegister();
                form.OpenSettings(register.Settings);
            }
        }

        internal void Close()
        {
            // Set before the form closes so the FormClosed handler and OnIdling both see the
            // session as ending.
            closing = true;
            if (!form.IsDisposed) form.Close();
        }

        /// <summary>
        /// Runs on Revit's thread. If another save changed the stored revision, it adopts that
        /// register, reapplies the preference settings, drops the live map, and then starts a live
        /// scan.
        /// </summary>
        internal void Refresh()
        {
            Submit(delegate
            {
                BatchRegister stored = RevitBatchStore.Read(document);
                if (stored.Revision != register.Revision)
                {
                    register = stored;
                    if (preferences.Settings != null)
                        register.Settings = preferences.Settings;
                    live = null;
                }

                if (!register.Settings.Configured)
                {
                    PublishRegister("Choose the batch and grouping parameters in Settings.");
                    return;
                }

                BeginLiveScan(null);
            });
        }

        /// <summary>
        /// A remembered field catalog is shown without touching the model unless refresh is
        /// requested. Otherwise a discovery scan runs with only the category and no batches, and
        /// its fields are stored for that category.
        /// </summary>
        internal void Discover(string category, bool refresh)
        {
            BatchField[] remembered;
            if (!refresh && preferences.Catalogs.TryGetValue(category, out remembered))
            {
                form.ShowFields(remembered, true);
                return;
            }

            Submit(delegate
            {
                var settings = new BatchSettings { Category = category };
                var work = new BatchScan(document, settings, Enumerable.Empty<ProductionBatch>(), true);
                Begin(work, delegate
                {
                    BatchField[] discovered = work.Fields();
                    form.ShowFields(discovered, false);
                    preferences.StoreCatalog(preferencesFile, category, discovered);
                });
            });
        }

        internal void OpenSettings()
        {
            form.OpenSettings(register.Settings);
        }

        internal void SaveSettings(BatchSettings settings)
        {
            Submit(delegate
            {
                // The cached live state remains valid while the membership is the
                // same and no field has to be read that the last scan did not read.
                bool sameMembership = live != null && !stale && register.Settings.SameMembership(settings)
                    && !settings.Fields().Where(field => field.Key != BatchField.RevitUniqueId.Key)
                        .Select(field => field.Key)
                        .Except(register.Settings.Fields().Select(field => field.Key)).Any();
                // Preferences are written before the register settings change, so the choice
                // persists per user even when no rescan follows.
                preferences.StoreSettings(preferencesFile, settings);
                register.Settings = settings;
                form.CloseSettings();
                // When the membership is unchanged and every field key was already read, the live
                // map is kept and no scan starts. For example, reordering existing columns keeps
                // it, while adding an unread column discards it and rescans.
                if (!sameMembership)
                {
                    live = null;
                    stale = true;
                }

                // Publishing before the scan shows the new settings immediately, with live pieces
                // hidden if they were discarded.
                PublishRegister();
                RememberLive();
                if (!sameMembership)
                    BeginLiveScan(null);
            });
        }

        internal void SaveBatch(int sequence, string number, DateTime date)
        {
            Submit(delegate
            {
                // Commit saves first. The new or edited batch then needs a live scan, so the
                // results are marked stale.
                Commit(book => book.AddOrEdit(sequence, number, date));
                stale = true;
                // Single throws if no batch, or more than one, carries the trimmed number. Execute
                // turns that into a status message.
                ProductionBatch saved = register.Batches.Single(b => b.Number == number.Trim());
                string extra = saved.Issued ? "Batch saved. This issued row still shows its recorded number and date." : "Batch saved in the project.";
                PublishRegister(extra);
                if (register.Settings.Configured) BeginLiveScan(null);
            });
        }

        /// <summary>
        /// Both dialogs run on the UI thread before anything is queued. Cancelling either returns
        /// without contacting Revit.
        /// </summary>
        internal void ExportBatchInfo(ProductionBatch selected)
        {
            string number;
            DateTime date;
            using (var editor = new BatchEditor(selected, true))
            {
                if (editor.ShowDialog(form) != DialogResult.OK) return;
                number = editor.BatchNumber.Trim();
                date = editor.BatchDate;
            }

            string path;
            // The default file name is the batch number with invalid file-name characters removed.
            // For example, "B/12" becomes "B12.prcbatch".
            using (var dialog = new SaveFileDialog
            {
                Title = "Export Batch Info",
                Filter = BatchInfoFilter,
                AddExtension = true,
                DefaultExt = "prcbatch",
                OverwritePrompt = true,
                FileName = new string(number.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()) +
                    ".prcbatch"
            })
            {
                if (dialog.ShowDialog(form) != DialogResult.OK) return;
                path = dialog.FileName;
            }

            Submit(delegate
            {
                // The field catalog must be known before the export columns can be built, so it is
                // fetched or discovered first.
                WithBatchInfoFields(catalog => BuildBatchInfo(number, date, path, catalog));
            });
        }

        /// <summary>
        /// Builds the field list for one batch, scans that batch's pieces, and writes the Batch
        /// Info file after the scan.
        /// </summary>
        private void BuildBatchInfo(string number, DateTime date, string path, BatchField[] catalog)
        {
            BatchSettings settings = register.Settings;
            CodingTemplate saved;
            CodingTemplate migrated = CodingTemplate.FromDynamo(catalog);
            // A template saved in preferences for the category wins. Otherwise the template
            // migrated from the catalog is used.
            CodingTemplate template = preferences.Coding.TryGetValue(settings.Category, out saved) ? saved : migrated;
            // Outputs of both templates are included, so the file carries codes written by either
            // one.
            BatchField[] templateOutputs = template.Outputs().Concat(migrated.Outputs()).ToArray();
            // Keys that are coding outputs, the membership field or the unique id are kept out of
            // the comparison spec.
            var codeFields = new HashSet<string>(templateOutputs.Select(field => field.Key).Concat(
                new[] { settings.Membership.Key, BatchField.RevitUniqueId.Key }), StringComparer.Ordinal);
            // Each part contributes its source, or the material-model field for material-model
            // parts, and its zero-when-off field. Nulls and code fields are dropped, and
            // duplicates keep the first field with a key.
            BatchField[] spec = template.Parts.SelectMany(part => new[]
            {
                part.Value == CodeValue.MaterialModel ? BatchInfo.MaterialModel(part.Source) : part.Source,
                part.ZeroWhenOff
            }).Where(field => field != null && !codeFields.Contains(field.Key)).GroupBy(field => field.Key)
                .Select(group => group.First()).ToArray();
            // The scan covers a single batch identified only by its number, reading both the spec
            // fields and the template outputs.
            var scan = new BatchScan(document, settings, new[] { new ProductionBatch { Number = number } },
                false, spec.Concat(templateOutputs));
            // The file carries the configured columns together with the coding outputs.
            var exportSettings = new BatchSettings
            {
                Category = settings.Category,
                Membership = settings.Membership,
                Group = settings.Group,
                Columns = settings.Columns.Concat(templateOutputs).GroupBy(field => field.Key)
                    .Select(group => group.First()).ToArray(),
                Sort = settings.Sort
            };
            Begin(scan, delegate
            {
                List<BatchPiece> compared;
                var issue = new BatchIssue
                {
                    Number = number,
                    Name = number,
                    Date = date,
                    Settings = exportSettings,
                    Pieces = scan.Pieces.TryGetValue(number, out compared) ? compared.ToArray() : BatchRegister.EmptyPieces
                };
                var file = new BatchInfo(document.Title, document.ProjectInformation.UniqueId, issue, spec,
                    template.TypeCode ?? migrated.TypeCode);
                // The file is written on a later UI pass, where the status line also reports the
                // piece count.
                ShowAfterScan(delegate
            {
                file.Save(path);
                form.Status("Exported batch " + number + " · " + issue.Pieces.Length.ToString("N0") + " pieces.");
            });
            });
        }

        internal void ImportBatchInfo()
        {
            BatchInfo file;
            using (var dialog = new OpenFileDialog
            {
                Title = "Import Batch Info",
                Filter = BatchInfoFilter,
                CheckFileExists = true
            })
            {
                if (dialog.ShowDialog(form) != DialogResult.OK) return;
                // Read or decode errors end the import with a status message, and nothing is
                // queued.
                try { file = BatchInfo.Decode(File.ReadAllText(dialog.FileName)); }
                catch (Exception error) { form.Status("Could not read Batch Info: " + error.Message); return; }
            }

            Submit(delegate
            {
                WithBatchInfoFields(catalog => CompareBatchInfo(file, catalog));
            });
        }

        private void WithBatchInfoFields(Action<BatchField[]> nextStep)
        {
            // Runs inside Execute, so this exception reaches the form as a status message.
            if (!register.Settings.Configured)
                throw new InvalidOperationException("Choose the category and batch parameters in Settings first.");

            BatchField[] fields;
            string category = register.Settings.Category;
            if (preferences.Catalogs.TryGetValue(category, out fields))
            { nextStep(fields); return; }

            // Without a cached catalog, a discovery scan runs first. Its result is stored so the
            // next export or import skips it.
            var discover = new BatchScan(document, new BatchSettings { Category = category },
                Enumerable.Empty<ProductionBatch>(), true);
            Begin(discover, delegate
            {
                fields = discover.Fields();
                preferences.StoreCatalog(preferencesFile, category, fields);
                nextStep(fields);
            });
        }

        private void CompareBatchInfo(BatchInfo file, BatchField[] catalog)
        {
            // Conflict detection uses persisted issue provenance, not the volatile
            // live preview. Read it on the Revit thread for the current revision.
            BatchRegister stored = RevitBatchStore.Read(document);
            // SingleOrDefault gives null when the number is not in the stored register, so the
            // report has no previous issue.
            ProductionBatch previous = stored.Batches.SingleOrDefault(batch => batch.Number == file.Issue.Number);
            string identity = document.ProjectInformation.UniqueId;
            string title = document.Title;
            // Captured before the scan so the later update can refuse to run if the model changed
            // in between.
            long expectedEpoch = epoch;
            HashSet<string> keys = new HashSet<string>(catalog.Select(field => field.Key), StringComparer.Ordinal);
            // Only compare fields whose physical key exists in the category catalog start as
            // available.
            HashSet<string> available = new HashSet<string>(file.CompareFields
                .Where(field => keys.Contains(BatchInfo.PhysicalKey(field.Key))).Select(field => field.Key),
                StringComparer.Ordinal);
            var work = new ImportBatchScan(document, register.Settings, file, CodingFields());
            Begin(work, delegate
            {
                // Any value key read from the current pieces is also treated as available.
                available.UnionWith(work.Current.SelectMany(piece => piece.Values.Keys));
                var report = new BatchInfoReport(file, identity, work.Current, work.OutsideBatch, available,
                    previous == null ? null : previous.Issue);
                ShowAfterScan(delegate
                {
                // Confirming the report queues the update as a separate Submit. It carries the
                // stored revision and epoch captured before the scan.
                using (var dialog = new BatchInfoDialog(title, report))
                    if (dialog.ShowDialog(form) == DialogResult.OK)
                        Submit(delegate { UpdateIssuedInfo(file, stored.Revision, expectedEpoch, title, identity, work.Current); });
                });
            });
        }

        private void UpdateIssuedInfo(BatchInfo file, string expectedRevision, long expectedEpoch, string title, string identity,
            BatchPiece[] compared)
        {
            if (expectedEpoch != epoch)
                throw new InvalidOperationException("The model changed. Compare the Batch Info file again before updating the register.");

            // Starts from the register data for the revision captured at comparison time, with the
            // current settings.
            BatchRegister save = BatchRegisterData.Read(expectedRevision);
            save.Settings = register.Settings;
            // Apply returns the issue it replaces so the history entry can record both.
            BatchIssue previous = file.Apply(save);
            writing = true;
            try
            {
                // The history record is written in the same save as the register.
                RevitBatchStore.Save(document, save, store =>
                {
                    BatchInfoHistory.Record(store, file, previous, title, identity);
                });
            }
            finally { writing = false; }

            // The reviewed import compared the imported membership against the
            // pre-import model. Keep that exact evidence when it is still current.
            if (!stale && live != null && register.Revision == expectedRevision)
                live[file.Issue.Number] = compared.ToList();
            else stale = true;
            // Replaced only after the save succeeds, so a failed save leaves the in-memory
            // register unchanged.
            register = save;
            PublishRegister("Issued batch " + file.Issue.Number + " updated from the reviewed file.");
            RememberLive();
        }

        /// <summary>
        /// The coding editor needs the category's field catalog. A cached one opens the editor at
        /// once, and otherwise discovery runs first.
        /// </summary>
        internal void OpenCoding(int sequence)
        {
            if (!register.Settings.Configured)
            {
                form.Status("Choose the batch category and membership parameter in Settings.");
                return;
            }

            string category = register.Settings.Category;
            BatchField[] fields;
            if (preferences.Catalogs.TryGetValue(category, out fields))
            {
                ShowCodingEditor(sequence, category, fields);
                return;
            }

            Submit(delegate
            {
                var discover = new BatchScan(document, new BatchSettings { Category = category },
                    Enumerable.Empty<ProductionBatch>(), true);
                Begin(discover, delegate
                {
                    BatchField[] discovered = discover.Fields();
                    preferences.StoreCatalog(preferencesFile, category, discovered);
                    // Deferred so the modal editor opens outside the idle handler that finished
                    // the scan.
                    ShowAfterScan(delegate { ShowCodingEditor(sequence, category, discovered); });
                });
            });
        }

        private void ShowCodingEditor(int sequence, string category, BatchField[] fields)
        {
            // Single throws if no batch has this sequence.
            ProductionBatch batch = register.Batches.Single(item => item.Sequence == sequence);
            CodingTemplate migrated = CodingTemplate.FromDynamo(fields);
            CodingTemplate saved;
            if (!preferences.Coding.TryGetValue(category, out saved)) saved = migrated;

            using (var dialog = new BatchCodingTemplateDialog(batch.Number, fields, register.Settings.Membership, saved))
            {
                if (dialog.ShowDialog(form) != DialogResult.OK) return;
                CodingTemplate template = dialog.Template;
                CodeRecord[] imported = dialog.Imported;
                Submit(delegate
                {
                    // The template is stored only if no other save moved the register since the
                    // editor opened.
                    if (RevitBatchStore.Read(document).Revision != register.Revision)
                        throw new InvalidOperationException("The batch register changed. Refresh and open the coding preview again.");

                    preferences.StoreCoding(preferencesFile, category, template);
                    Action preview = delegate { BeginCodeScan(sequence, template, migrated, imported); };
                    // The preview needs current live membership, so it runs after a new live scan
                    // when the map is missing or stale.
                    if (live == null || stale) BeginLiveScan(preview);
                    else preview();
                });
            }
        }

        private void BeginCodeScan(int sequence, CodingTemplate template, CodingTemplate legacy, CodeRecord[] imported)
        {
            ProductionBatch batch = register.Batches.Single(item => item.Sequence == sequence);
            List<BatchPiece> batchPieces;
            // Unique ids of the pieces now in the batch. A batch with no live entry gives an empty
            // list.
            string[] ids = live.TryGetValue(batch.Number, out batchPieces)
                ? batchPieces.Select(piece => piece.UniqueId).ToArray() : new string[0];
            // Unique ids of pieces held by any recorded issue, across all batches.
            var savedIssues = new HashSet<string>(register.Batches.Where(item => item.Issue != null)
                .SelectMany(item => item.Issue.Pieces).Select(piece => piece.UniqueId), StringComparer.Ordinal);
            string revision = RevitBatchCoding.Revision(RevitBatchStore.FindRegister(document));
            // History combines codes remembered in the project, codes implied by issued batches,
            // and records imported in the editor.
            CodeRecord[] history = RevitBatchCoding.Read(revision).Concat(RevitBatchCoding.Issued(register, template, legacy))
                .Concat(imported).ToArray();
            long expectedEpoch = epoch;
            var work = new CodeScan(template, ids, savedIssues);
            Begin(work, delegate
            {
                var preview = new CodingPreview(template.Digits, history, work.Rows);
                form.Status("Coding preview ready for " + batch.Number + ".");
                ShowAfterScan(delegate
                {
                using (var dialog = new BatchCodePreviewDialog(batch.Number, preview, imported.Length))
                {
                    if (dialog.ShowDialog(form) != DialogResult.OK) return;
                    // Only rows marked ready are written. Other rows stay visible in the preview
                    // but are skipped.
                    CodeProposal[] ready = preview.Rows.Where(row => row.Ready).ToArray();
                    Submit(delegate { ApplyCodes(template, ready, imported, revision, expectedEpoch); });
                }
                });
            });
        }

        /// <summary>
        /// Showing a modal dialog from an inner message-loop frame is unreliable
        /// inside Revit, which stalled the preview scan. Defer it to the next pass.
        /// </summary>
        private void ShowAfterScan(Action show)
        {
            // BeginInvoke posts the call to the form's message loop, so it runs after the current
            // handler returns. It is dropped if the window closed meanwhile, and any error goes to
            // the status line.
            form.BeginInvoke((Action)delegate
            {
                if (closing) return;
                try { show(); }
                catch (Exception error) { Report(error); }
            });
        }

        private void ApplyCodes(CodingTemplate template, CodeProposal[] ready, CodeRecord[] imported, string revision,
            long expectedEpoch)
        {
            // Writing is refused when any outside change occurred after the preview was built.
            if (epoch != expectedEpoch)
                throw new InvalidOperationException("The model changed. Preview the codes again.");

            // A registry edit in Revit may increment the document version after the
            // preview without changing piece codes. Use the current revision for this
            // Save, while the epoch proves that the model itself is unchanged.
            BatchRegister save = BatchRegisterData.Read(register.Revision);
            save.Settings = register.Settings;
            // Suppresses the epoch bump that this save's own DocumentChanged would otherwise
            // cause.
            writing = true;
            try
            {
                var records = ready.Select(row => new CodeRecord(row.Spec.Data, row.Type, row.Spec.Fingerprint, row.Spec.Edges))
                    .Concat(imported);
                // The remembered records and the per-piece parameter writes share one save.
                RevitBatchStore.Save(document, save, store =>
                {
                    RevitBatchCoding.Remember(store, revision, records);
                    foreach (CodeProposal row in ready)
                        foreach (string id in row.PieceIds)
                            RevitBatchCoding.WritePiece(document.GetElement(id), template, row);
                });
            }
            finally { writing = false; }

            register = save;
            // Raised manually because the suppressed change event did not raise it. Any other
            // preview captured earlier now fails its epoch check.
            epoch++;
            // ToDictionary throws if one piece id appears in two ready rows.
            var byPiece = ready.SelectMany(row => row.PieceIds.Select(id => new { id, row }))
                .ToDictionary(item => item.id, item => item.row, StringComparer.Ordinal);
            // Updates the cached pieces in place so the grid shows the new codes without another
            // scan.
            foreach (BatchPiece piece in live.Values.SelectMany(batch => batch))
            {
                CodeProposal row;
                if (!byPiece.TryGetValue(piece.UniqueId, out row)) continue;
                RecordValue(piece, template.DataCode, row.Spec.Data);
                RecordValue(piece, template.TypeCode, row.Type);
                // The fingerprint field is written only when the template defines one.
                if (template.Fingerprint != null)
                    RecordValue(piece, template.Fingerprint, row.Spec.Fingerprint);
            }
            PublishRegister("Codes written to " + byPiece.Count.ToString("N0") + " pieces · "
                + imported.Length.ToString("N0") + " issued entries recorded.");
            RememberLive();
        }

        private static void RecordValue(BatchPiece piece, BatchField field, string value)
        {
            // Stores the text with an "s:" prefixed companion value. For example, "A12" is stored
            // with "s:A12".
            piece.Values[field.Key] = new BatchValue(value, "s:" + value);
        }

        internal void SelectPieces(string[] pieceIds)
        {
            Submit(delegate
            {
                // Ids that no longer resolve to an element are skipped rather than failing the
                // selection.
                List<ElementId> ids = new List<ElementId>(pieceIds.Length);
                foreach (var id in pieceIds)
                {
                    Element element = document.GetElement(id);
                    if (element != null) ids.Add(element.Id);
                }

                // The Revit selection is left unchanged when none of the pieces exist.
                if (ids.Count > 0) app.ActiveUIDocument.Selection.SetElementIds(ids);
                // For example, with five ids and three found the status reads "3 selected in Revit
                // · 2 no longer in the model".
                form.Status(ids.Count == pieceIds.Length
                    ? ids.Count.ToString("N0") + " selected in Revit"
                    : ids.Count.ToString("N0") + " selected in Revit · " + (pieceIds.Length - ids.Count).ToString("N0")
                    + " no longer in the model");
            });
        }

        internal void SetIssued(int sequence, bool issued)
        {
            Submit(delegate
            {
                ProductionBatch batch = register.Batches.Single(item => item.Sequence == sequence);
                // Clearing an issue, or re-marking a batch that already has one, needs no fresh
                // membership and is committed directly.
                if (!issued || batch.Issue != null)
                {
                    ChangeIssue(sequence, issued);
                    return;
                }

                if (!register.Settings.Configured)
                    throw new InvalidOperationException("Choose the batch and grouping parameters in Settings before recording an issue.");

                // Refresh when this session has not scanned the complete live
                // membership, rather than issuing an older zero-count snapshot.
                BatchField[] required = CodingFields();
                // The live map is usable only when fresh and when it already read every coding
                // field now required.
                bool liveCodesKnown = !stale && live != null && required.Select(field => field.Key)
                    .Except(liveCodingFields.Select(field => field.Key)).Count() == 0;
                if (!liveCodesKnown)
                {
                    BeginLiveScan(delegate { ChangeIssue(sequence, true); });
                }
                else
                {
                    ChangeIssue(sequence, true);
                }
            });
        }

        /// <summary>
        /// Records the issue from the live pieces of the batch, or from an empty list when none are
        /// known.
        /// </summary>
        private void ChangeIssue(int sequence, bool issued)
        {
            Commit(delegate(BatchRegister book)
            {
                ProductionBatch batch = book.Batches.Single(b => b.Sequence == sequence);
                List<BatchPiece> pieces;
                BatchPiece[] current = live != null && live.TryGetValue(batch.Number, out pieces)
                    ? pieces.ToArray() : BatchRegister.EmptyPieces;
                book.SetIssued(batch, issued, current);
            });
            PublishRegister(issued ? "Issued list recorded in the project." : "Current model list shown. The recorded issue is retained.");
            RememberLive();
        }

        /// <summary>
        /// The edit is applied to a new register built from the current revision. The in-memory
        /// register changes only after the save returns.
        /// </summary>
        private void Commit(Action<BatchRegister> edit)
        {
            BatchRegister save = BatchRegisterData.Read(register.Revision);
            save.Settings = register.Settings;
            edit(save);
            writing = true;
            try { RevitBatchStore.Save(document, save); }
            finally { writing = false; }
            register = save;
        }

        /// <summary>
        /// Stale live data is never shown; the form receives null instead.
        /// </summary>
        private void PublishRegister(string status = null)
        {
            form.ShowRegister(register, stale ? null : live, status);
        }

        private void BeginLiveScan(Action after)
        {
            // With no batches there is nothing to read, so an empty fresh map is set and the
            // continuation runs at once.
            if (register.Batches.Count == 0)
            {
                live = new Dictionary<string, List<BatchPiece>>(StringComparer.Ordinal);
                stale = false;
                PublishRegister();
                RememberLive();
                if (after != null) after();
                return;
            }

            BatchField[] fields = CodingFields();
            // Reads every batch along with the coding output fields, so later coding and issue
            // checks can reuse this scan.
            var work = new BatchScan(document, register.Settings, register.Batches, false, fields);
            Begin(work, delegate
            {
                live = work.Pieces;
                liveCodingFields = fields;
                stale = false;
                RememberLive();
                // A continuation takes over the follow-up display. Without one, the register is
                // published here.
                if (after != null) after();
                else PublishRegister();
            });
        }

        private void RememberLive()
        {
            // Only a fresh map is shared with the per-session cache, so a reopened window never
            // reuses stale pieces.
            if (live != null && !stale)
                RevitBatchLiveCache.Remember(app.Application, document,
                    new BatchLiveSnapshot(register, live, liveCodingFields));
        }

        private BatchField[] CodingFields()
        {
            CodingTemplate template;
            BatchField[] fields;
            // Combines saved-template outputs with outputs migrated from the catalog, keeping the
            // first field for each key.
            IEnumerable<BatchField> names = preferences.Coding.TryGetValue(register.Settings.Category, out template)
                ? template.Outputs() : Enumerable.Empty<BatchField>();
            if (preferences.Catalogs.TryGetValue(register.Settings.Category, out fields))
                names = names.Concat(CodingTemplate.FromDynamo(fields).Outputs());
            return names.GroupBy(field => field.Key).Select(group => group.First()).ToArray();
        }

        /// <summary>
        /// Only registers the work. OnIdling does the stepping, and scanEpoch records the model
        /// state the scan began from.
        /// </summary>
        private void Begin(IBatchScan work, Action complete)
        {
            scan = work;
            scanned = complete;
            scanEpoch = epoch;
            form.Status(work.Status);
        }

        private long scanEpoch;

        private void Submit(Action action)
        {
            // Only one model operation may have a pending Revit envelope at a
            // time. A second click while a scan is running would otherwise wait
            // for the long read and replace its continuation.
            if (closing || next != null || executing || scan != null) return;
            form.Busy(true, "Waiting for Revit…");
            next = action;
            try
            {
                ExternalEventRequest request = receiver.Raise();
                // Accepted and Pending both mean the delegate will run. Any other result, or an
                // exception, clears it and reports the error.
                if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
                    throw new InvalidOperationException("Revit did not accept the request. Try again after the active command finishes.");
            }
            catch (Exception error)
            {
                next = null;
                Report(error);
            }
        }

        public string GetName()
        {
            return "Production Batches";
        }

        public void Execute(UIApplication application)
        {
            // Cleared before running so each queued delegate runs at most once.
            Action action = next;
            next = null;
            if (closing || action == null) return;

            executing = true;
            try
            {
                // Work runs only while the window's own project is the active document.
                RequireProject(application);
                action();
                // The busy state stays on when the action started a scan, and OnIdling clears it
                // later.
                if (scan == null) form.Busy(false, null);
            }
            catch (Exception error)
            {
                Report(error);
            }
            finally
            {
                executing = false;
            }
        }

        private void OnIdling(object sender, IdlingEventArgs args)
        {
            // A closed project closes its window, and release then proceeds on this and later idle
            // passes.
            if (!document.IsValidObject && !closing) Close();
            if (closing)
            {
                TryRelease();
                return;
            }
            if (scan == null) return;

            try
            {
                RequireProject(app);
                // A change during a multi-pass read aborts the scan rather than mixing old and new
                // model state.
                if (epoch != scanEpoch)
                    throw new InvalidOperationException("The model changed during the read. Refresh to read its current state.");

                // Step returns true once the scan has finished its work.
                if (scan.Step(document))
                {
                    Action done = scanned;
                    // The scan is cleared before the continuation runs, so the continuation can
                    // Begin a follow-up scan. If it does, Revit is asked to raise Idling again
                    // promptly.
                    scan = null;
                    scanned = null;
                    done();
                    if (scan == null) form.Busy(false, null);
                    else args.SetRaiseWithoutDelay();
                }
                else
                {
                    form.Status(scan.Status);
                    // Requests another Idling call without waiting, so the scan keeps advancing
                    // while Revit is idle.
                    args.SetRaiseWithoutDelay();
                }
            }
            catch (Exception error)
            {
                Report(error);
            }
        }

        internal void TryRelease()
        {
            // Dropping the scan stops further steps. Release waits while a request is queued or
            // executing, and a failed Dispose is retried on the next idle pass.
            scan = null;
            scanned = null;
            if (next != null || executing) return;

            try { receiver.Dispose(); }
            catch (InvalidOperationException) { return; }

            app.Idling -= OnIdling;
            app.Application.DocumentChanged -= OnDocumentChanged;
            form.Dispose();
            ProductionBatchesCommand.Released(this);
        }

        private void RequireProject(UIApplication application)
        {
            // Throws when no document is active or a different document is in front.
            if (application.ActiveUIDocument == null || !Matches(application.ActiveUIDocument.Document))
                throw new InvalidOperationException("Switch back to the project opened by this Production Batches window.");
        }

        private void OnDocumentChanged(object sender, DocumentChangedEventArgs args)
        {
            // Changes made by this session's own saves, or in other documents, do not affect the
            // epoch.
            if (closing || writing || !Matches(args.GetDocument())) return;
            epoch++;
            stale = true;
            // The hint appears only when no request or scan is under way.
            if (scan == null && next == null && !executing)
                form.Status("Model changed. Refresh to compare with the current pieces.");
        }

        private void Report(Exception error)
        {
            // Any failure abandons the current scan and its continuation. After closing, the form
            // is left untouched.
            scan = null;
            scanned = null;
            if (closing) return;
            form.Busy(false, null);
            form.Status(error.Message);
        }

        /// <summary>
        /// Wraps Revit's main window handle as a WinForms owner.
        /// </summary>
        private sealed class RevitOwner : IWin32Window
        {
            public IntPtr Handle { get; private set; }
            internal RevitOwner(IntPtr handle) { Handle = handle; }
        }
    }
}
