/*
 * Lays out door and window view sets on a Revit sheet inside one transaction, either as a plain
 * row of viewports or as framed groups in which each opening's elevation, section and plan are
 * cropped, annotated, aligned on shared datums and enclosed in a sized frame family. Prepare
 * resolves the sheet and viewport type and then calls PlaceRaw or PlaceEnhanced. The enhanced path
 * gives each opening its own SubTransaction, and it only runs dimensions, per-category
 * normalisation, common frame sizing, door and window rows and datum checks after every opening
 * has been handled. Every created element is tagged through RevitViewOwnership with a key made of
 * the bundle key and a role suffix, and later steps use those tags to delete earlier annotations
 * and to find labels and breaks again for measuring. Messages about skipped or failed items build
 * up in the report field, which Prepare returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Holds the target document and a report buffer that every step appends to; Prepare returns
    /// whatever that buffer contains once placement has finished.
    /// </summary>
    internal sealed class SheetPreparationService
    {
        /// <summary>
        /// LoadOrFind looks up these family names ignoring case, or loads them from an .rfa file of
        /// the same name in the assets folder beside the executing assembly.
        /// </summary>
        private const string BreakFamily = "BRIVOTO_D&W Break Line";
        private const string ZeroFamily = "BRIVOTO_D&W Zero Line";
        private const string ElevationCoverFamily = "BRIVOTO_D&W ELEV Cover";
        private const string FrameFamily = "BRIVOTO_D&W SHEET FRAME";

        private readonly Document document;
        /// <summary>
        /// Holds one line for each skipped group, rejected dimension or draw-order warning; when it
        /// is empty, Prepare returns a fixed message instead.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();

        /// <summary>
        /// One deferred dimension request. PrepareViewAnnotations fills these per opening, and
        /// PlaceEnhanced passes them to TryDimension only after every group has been placed and
        /// committed.
        /// </summary>
        private sealed class DimensionTask
        {
            /// <summary>
            /// The view that will own the dimension; its name appears in report lines when creation
            /// fails.
            /// </summary>
            internal View View;
            /// <summary>
            /// Alternative reference combinations; TryDimension tries them in order and keeps the
            /// first one Revit accepts.
            /// </summary>
            internal List<Reference[]> ReferenceSets;
            internal XYZ LinePoint;
            internal XYZ Direction;
            internal DimensionType Type;
            /// <summary>
            /// Ownership key plus role suffix, written onto the created dimension; Purpose only
            /// feeds report text.
            /// </summary>
            internal string Key;
            internal string Purpose;
        }

        /// <summary>
        /// Everything about one committed group that the post-loop passes need in order to realign,
        /// resize and move its three viewports and its frame together.
        /// </summary>
        private sealed class FrameLayout
        {
            /// <summary>
            /// Sheet-hosted frame instance; its location point and WIDTH/HEIGHT parameters define
            /// the group's boundary for row layout.
            /// </summary>
            internal FamilyInstance Frame;
            internal FamilyInstance Opening;
            internal Viewport Elevation;
            internal Viewport Section;
            internal Viewport Plan;
            internal View ElevationView;
            internal View SectionView;
            internal View PlanView;
            /// <summary>
            /// Model point on the wall centreline at the datum elevation; elevation and section of
            /// different groups are aligned vertically on it.
            /// </summary>
            internal XYZ ElevationDatum;
            /// <summary>
            /// Wall-centreline point at the opening's height, used to align the plans of different
            /// groups vertically.
            /// </summary>
            internal XYZ PlanDatum;
            internal string Key;
            internal string Mark;
            /// <summary>
            /// Splits layouts into the door row and the row of all other openings.
            /// </summary>
            internal bool Door;
        }

        internal SheetPreparationService(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// Runs the whole preparation in one named transaction. Any exception rolls everything
        /// back, including a sheet just created by ResolveSheet, and is rethrown to the caller.
        /// </summary>
        internal string Prepare(SheetPreparationCatalog catalog, SheetPreparationSettings settings,
            IList<SheetOpeningBundle> bundles, double cropOffsetMm, Action<int, int> progress = null)
        {
            // An empty selection throws before any transaction is opened, so nothing is written to
            // the document.
            if (bundles == null || bundles.Count == 0)
                throw new InvalidOperationException("Select at least one tool-created opening type.");
            // Progress is reported as zero of the total before the first bundle so callers can
            // show the count up front.
            if (progress != null)
                progress(0, bundles.Count);

            using (Transaction transaction = new Transaction(document, "ZENTANOR Prepare Doors Windows Sheet"))
            {
                // A transaction that fails to start throws before anything is touched, so the
                // catch below is never reached in that case.
                if (transaction.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Revit did not start sheet preparation.");
                // RevitTransactionPolicy.Configure is applied right after Start and before any
                // element is changed.
                RevitTransactionPolicy.Configure(transaction);

                try
                {
                    ViewSheet sheet = ResolveSheet(catalog, settings);
                    ElementType viewportType = ResolveViewportType(settings);

                    // Only the exact, case-sensitive string "Raw" selects the plain row; any other
                    // mode value takes the enhanced path.
                    if (settings.Mode == "Raw")
                        PlaceRaw(sheet, bundles, viewportType, progress);
                    else
                        PlaceEnhanced(sheet, catalog, settings, bundles, cropOffsetMm, viewportType, progress);

                    // A commit that does not end in Committed is turned into an exception, which
                    // takes the rollback path below.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Sheet preparation did not commit.");
                }
                catch
                {
                    // RollBack is only valid while the transaction is still started; after a
                    // failed Commit the status is no longer Started, so it is skipped.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    throw;
                }
            }

            // The report is returned even after a successful commit, so groups that were skipped
            // still reach the caller.
            return report.Length == 0 ? "No unexecuted or failed items." : report.ToString();
        }

        /// <summary>
        /// Returns the saved sheet when reuse is requested and that sheet still resolves; in every
        /// other case it creates a new sheet, and adds a note when reuse had been requested.
        /// </summary>
        private ViewSheet ResolveSheet(SheetPreparationCatalog catalog, SheetPreparationSettings settings)
        {
            if (!settings.CreateNewSheet)
            {
                // A unique id that is blank, missing or points to a non-sheet element gives null
                // here.
                ViewSheet existing = ElementByUniqueId(settings.SheetUniqueId) as ViewSheet;
                if (existing != null) return existing;
                report.AppendLine("The saved destination sheet is unavailable; a new sheet was created instead.");
            }

            // The title block is used only if its category is title blocks; any other element or a
            // missing id creates the sheet with InvalidElementId, which means no title block.
            FamilySymbol titleBlock = ElementByUniqueId(settings.TitleBlockUniqueId) as FamilySymbol;
            if (titleBlock != null && (titleBlock.Category == null || titleBlock.Category.Id.ValueCompat() !=
                (int)BuiltInCategory.OST_TitleBlocks)) titleBlock = null;
            ViewSheet sheet = ViewSheet.Create(document, titleBlock == null ? ElementId.InvalidElementId : titleBlock.Id);
            // Numbers are checked against the catalog's sheet list, ignoring case under the
            // current culture, so a lower-case entry of the same text also blocks a number.
            HashSet<string> existingNumbers = new HashSet<string>(catalog.Sheets.Select(item => item.Number),
                StringComparer.CurrentCultureIgnoreCase);
            // Picks the lowest free three-digit suffix: with D&W-001 and D&W-002 taken, the new
            // sheet gets D&W-003. Gaps are filled first, and past 999 the suffix grows to four
            // digits.
            int next = 1;
            while (existingNumbers.Contains("D&W-" + next.ToString("000"))) next++;
            sheet.SheetNumber = "D&W-" + next.ToString("000");
            sheet.Name = "DOORS & WINDOWS SHEET";
            return sheet;
        }

        /// <summary>
        /// Places every distinct view of the bundles in one horizontal row. Each viewport's
        /// lower-left corner goes to the running x at a fixed height of 120 mm, and x then moves to
        /// that viewport's right edge plus 20 mm.
        /// </summary>
        private void PlaceRaw(ViewSheet sheet, IList<SheetOpeningBundle> bundles,
            ElementType viewportType, Action<int,int> progress)
        {
            double x = Mm(25);
            double y = Mm(120);
            double gap = Mm(20);
            // Ids placed in this run. A view shared by several bundles is placed once and skipped
            // quietly afterwards, before the sheet check, so it is not reported.
            HashSet<long> placed = new HashSet<long>();
            for (int position = 0; position < bundles.Count; position++)
            {
                SheetOpeningBundle bundle = bundles[position];
                // Tags use the bundle's preparation key from OpeningMaintenanceService joined with
                // the VIEWPORT_E, VIEWPORT_S or VIEWPORT_P role.
                string key = OpeningMaintenanceService.PreparationKey(bundle);
                // The order elevation, section, plan fixes the left-to-right order inside each
                // bundle.
                foreach (KeyValuePair<View, string> item in new[] { new KeyValuePair<View, string>(bundle.Elevation,
                    "VIEWPORT_E"), new KeyValuePair<View, string>(bundle.Section, "VIEWPORT_S"),
                    new KeyValuePair<View, string>(bundle.Plan, "VIEWPORT_P") })
                {
                    View view = item.Key;
                    // Null views are skipped, as are views whose id is already in the placed set.
                    if (view == null || !placed.Add(view.Id.ValueCompat())) continue;
                    // Views that CanAddViewToSheet rejects are reported and skipped without
                    // advancing x, so the next view takes their slot.
                    if (!Viewport.CanAddViewToSheet(document, sheet.Id, view.Id))
                    {
                        report.AppendLine("Not placed — " + view.Name + ": already placed on a sheet or unsupported by Revit.");
                        continue;
                    }
                    // The viewport is first created with its centre at (x, y) and then corrected
                    // so that its lower-left corner lands there instead.
                    Viewport viewport = Viewport.Create(document, sheet.Id, view.Id, new XYZ(x, y, 0));
                    // Without a resolved viewport type, the viewport keeps the type Revit assigned
                    // it.
                    if (viewportType != null) viewport.ChangeTypeId(viewportType.Id);
                    RevitViewOwnership.Mark(viewport, key + "|" + item.Value);
                    // Regeneration lets the outline reflect the new type and position before the
                    // box is shifted.
                    document.Regenerate();
                    Outline outline = viewport.GetBoxOutline();
                    // Shifts the box by the gap between its current lower-left corner and (x, y):
                    // with x = 25 mm and an outline minimum at (10 mm, 5 mm), the box moves by (15
                    // mm, 115 mm).
                    viewport.SetBoxCenter(viewport.GetBoxCenter().Add(new XYZ(x - outline.MinimumPoint.X,
                        y - outline.MinimumPoint.Y, 0)));
                    // A second regeneration makes the moved outline readable, so the next x starts
                    // 20 mm beyond this viewport's actual right edge.
                    document.Regenerate();
                    outline = viewport.GetBoxOutline();
                    x = outline.MaximumPoint.X + gap;
                }
                if (progress != null) progress(position + 1, bundles.Count);
            }
        }

        /// <summary>
        /// Builds one framed elevation/section/plan group per usable bundle, left to right from x =
        /// 25 mm. It then runs the deferred passes in a fixed order: dimensions, per-category
        /// geometry normalisation, common frame sizing, category rows and datum verification. Each
        /// pass reads positions written by the one before it.
        /// </summary>
        private void PlaceEnhanced(ViewSheet sheet, SheetPreparationCatalog catalog, SheetPreparationSettings settings,
            IList<SheetOpeningBundle> bundles, double cropOffsetMm, ElementType viewportType, Action<int,int> progress)
        {
            // Doors come first, then natural type-mark order, so the first group of each category
            // becomes the alignment reference in the later passes.
            List<SheetOpeningBundle> ordered = OrderedBundles(bundles);
            // The break-line and frame families reuse a copy already loaded in the project; the
            // zero-line and elevation-cover families are reloaded from the assets folder on every
            // run because replaceLoaded is true.
            FamilySymbol breakSymbol = LoadOrFind(BreakFamily, false);
            FamilySymbol zeroSymbol = LoadOrFind(ZeroFamily, true);
            FamilySymbol elevationCoverSymbol = LoadOrFind(ElevationCoverFamily, true);
            FamilySymbol frameSymbol = LoadOrFind(FrameFamily);
            // A null text type is allowed; AddText then creates no labels, and ResolveTextType has
            // already written a note about it.
            TextNoteType textType = ResolveTextType(settings);
            DimensionType dimensionType = ResolveDimensionType(settings);
            // Symbols must be active before NewFamilyInstance can use them, and the regeneration
            // applies the activation.
            Activate(breakSymbol); Activate(zeroSymbol); Activate(elevationCoverSymbol); Activate(frameSymbol);
            document.Regenerate();

            // Running origin for the next group; y stays at 120 mm while x moves past each
            // committed frame.
            double x = Mm(25), y = Mm(120);
            // Dimension requests and datum checks from all groups are collected here and run only
            // after the loop.
            List<DimensionTask> dimensionTasks = new List<DimensionTask>();
            List<Action> verificationTasks = new List<Action>();
            List<FrameLayout> layouts = new List<FrameLayout>();
            // These hold the first successfully prepared group only. They are set while still null
            // and never replaced, so every later group aligns to that first group rather than to
            // the one just before it.
            Viewport previousElevationViewport = null;
            Viewport previousPlanViewport = null;
            View previousElevationView = null;
            View previousPlanView = null;
            XYZ previousElevationDatum = null;
            XYZ previousPlanDatum = null;

            for (int position = 0; position < ordered.Count; position++)
            {
                SheetOpeningBundle bundle = ordered[position];
                // Incomplete bundles are reported and counted in progress, but no SubTransaction
                // is opened for them.
                if (!bundle.Complete)
                {
                    report.AppendLine("Not prepared — " + bundle + ": the elevation, section and plan set is incomplete.");
                    if (progress != null) progress(position + 1, ordered.Count);
                    continue;
                }
                // If Revit refuses any of the three views, the whole set is skipped, so a group is
                // never placed partly.
                if (Views(bundle).Any(view => !Viewport.CanAddViewToSheet(document, sheet.Id, view.Id)))
                {
                    report.AppendLine("Not prepared — " + bundle + ": one or more views are already placed on a sheet or unsupported by Revit.");
                    if (progress != null) progress(position + 1, ordered.Count);
                    continue;
                }
                // The bundle stores only an id; if that id no longer resolves to a family
                // instance, the group is reported and skipped.
                FamilyInstance opening = document.GetElement(bundle.Opening.RepresentativeId) as FamilyInstance;
                if (opening == null)
                {
                    report.AppendLine("Not prepared — " + bundle + ": the representative opening no longer exists.");
                    if (progress != null) progress(position + 1, ordered.Count);
                    continue;
                }

                // This group's dimension requests stay local until its SubTransaction commits, so
                // a rolled-back group leaves no tasks pointing at deleted elements.
                List<DimensionTask> itemDimensionTasks = new List<DimensionTask>();
                // Each group runs in its own SubTransaction inside the outer transaction. A
                // failure rolls back only this group, and the loop goes on with the next bundle.
                SubTransaction item = new SubTransaction(document);
                try
                {
                    if (item.Start() != TransactionStatus.Started)
                    {
                        report.AppendLine("Not prepared — " + bundle + ": Revit did not start the item transaction.");
                        if (progress != null) progress(position + 1, ordered.Count);
                        // continue still runs the finally block, so the SubTransaction is disposed
                        // here as well.
                        continue;
                    }
                    // Every element of this group is tagged with this key plus a role suffix;
                    // RemovePriorAnnotations, the bounds helpers and the post-loop passes find
                    // their elements through it.
                    string key = "zentanor.doorwindowschedules.sheetprep|" + bundle.Key;
                    // Deletes annotations tagged with the same key by an earlier run before the
                    // crops change and new annotations are added.
                    RemovePriorAnnotations(bundle, key);

                    var orientedPlan = bundle.Plan as ViewPlan;
                    // The plan must be a ViewPlan because its crop is set by ApplyOrientedPlanCrop
                    // and its annotation crop parameter is plan-specific.
                    if (orientedPlan == null) throw new InvalidOperationException("The stored plan view is no longer a Revit plan view.");
                    // Crops are set before the viewports are created and measured, since a
                    // viewport's box follows its view's cropped extent.
                    RevitViewCreationService.ApplyOrientedPlanCrop(orientedPlan, opening, cropOffsetMm);
                    // Throws when annotation crop cannot be turned on, which rolls this group
                    // back.
                    EnsurePlanAnnotationCrop(orientedPlan);
                    // Elevation and section both get their upper crop limited with the same offset
                    // as the plan crop.
                    RevitViewCreationService.LimitUpperCrop(bundle.Elevation, opening, cropOffsetMm);
                    RevitViewCreationService.LimitUpperCrop(bundle.Section, opening, cropOffsetMm);
                    document.Regenerate();

                    // The viewports are created at the sheet origin and moved only after
                    // regeneration, once their outlines can be read.
                    Viewport elevation = Viewport.Create(document, sheet.Id, bundle.Elevation.Id, XYZ.Zero);
                    Viewport section = Viewport.Create(document, sheet.Id, bundle.Section.Id, XYZ.Zero);
                    Viewport plan = Viewport.Create(document, sheet.Id, bundle.Plan.Id, XYZ.Zero);
                    RevitViewOwnership.Mark(elevation, key + "|VIEWPORT_E");
                    RevitViewOwnership.Mark(section, key + "|VIEWPORT_S");
                    RevitViewOwnership.Mark(plan, key + "|VIEWPORT_P");
                    if (viewportType != null)
                    {
                        elevation.ChangeTypeId(viewportType.Id);
                        section.ChangeTypeId(viewportType.Id);
                        plan.ChangeTypeId(viewportType.Id);
                    }
                    // Regenerate so each outline reflects the assigned viewport type before
                    // PlaceMin measures it.
                    document.Regenerate();
                    // The elevation's lower-left corner goes 25 mm right and 80 mm up from the
                    // running origin, which is (50 mm, 200 mm) for the first group.
                    PlaceMin(elevation, x + Mm(25), y + Mm(80));
                    document.Regenerate();
                    var elevationOutline = elevation.GetBoxOutline();
                    // A rough first position for the section: left edge 30 mm past the elevation
                    // box, centred on it vertically. The geometry-based calls below replace it.
                    PlaceMinXCenterY(section, elevationOutline.MaximumPoint.X + Mm(30), elevation.GetBoxCenter().Y);
                    document.Regenerate();

                    // The host is resolved against panel walls; both an unresolved wall and an
                    // opening without model bounds throw and roll back the group.
                    OpeningHostInfo host = OpeningHostResolver.Resolve(opening, OpeningHostResolver.PanelWalls(document));
                    BoundingBoxXYZ openingBounds = opening.get_BoundingBox(null);
                    if (host.Wall == null || openingBounds == null)
                        throw new InvalidOperationException("Opening alignment anchors are unavailable.");
                    // Point on the wall centreline nearest the opening's bounding-box centre,
                    // keeping the centre's height.
                    XYZ wallCenter = WallCenterAt(host.Wall, (openingBounds.Min + openingBounds.Max) * 0.5);
                    // Datum height comes from the opening's level, or from the wall's base
                    // constraint when the opening has none.
                    double datum = LevelElevation(opening, host.Wall);
                    XYZ datumPoint = new XYZ(wallCenter.X, wallCenter.Y, datum);
                    // With horizontal false, SheetDatumAlignment moves the section so its datum
                    // point lies at the same sheet height as the elevation's.
                    AlignSheetAxis(section, bundle.Section, datumPoint, elevation, bundle.Elevation, datumPoint, false);
                    document.Regenerate();

                    // Sets a 30 mm horizontal gap between the right side of the elevation
                    // opening's geometry and the left side of the section's.
                    PlaceSectionRightOf(key, section, bundle.Section, opening, elevation, bundle.Elevation, opening, 30);
                    document.Regenerate();
                    // Puts the top of the plan crop 10 mm below the lower of the two
                    // opening-geometry bottoms on the sheet.
                    PlacePlanCropBelow(plan, bundle.Plan,
                        Math.Min(OpeningSheetBounds(elevation, bundle.Elevation, opening).Bottom,
                                 OpeningSheetBounds(section, bundle.Section, opening).Bottom) - Mm(10));
                    document.Regenerate();
                    // Moves the plan sideways only, so that the plan opening's centre sits under
                    // the elevation opening's centre.
                    AlignOpeningCenter(plan, bundle.Plan, opening, elevation, bundle.Elevation, opening);
                    document.Regenerate();
                    // Annotations are created in model space and do not depend on sheet positions,
                    // but their extents change what PlaceSectionRightOf measures next.
                    PrepareViewAnnotations(bundle, opening, breakSymbol, zeroSymbol, elevationCoverSymbol,
                        textType, dimensionType, key, itemDimensionTasks);
                    document.Regenerate();

                    // The alignment runs again because PlaceSectionRightOf now also measures the
                    // section break and the section label, which did not exist on the first pass.
                    AlignSheetAxis(section, bundle.Section, datumPoint, elevation, bundle.Elevation, datumPoint, false);
                    PlaceSectionRightOf(key, section, bundle.Section, opening, elevation, bundle.Elevation, opening, 30);
                    AlignOpeningCenter(plan, bundle.Plan, opening, elevation, bundle.Elevation, opening);
                    document.Regenerate();
                    // The first prepared group becomes the reference; later groups are aligned to
                    // it vertically and then realigned internally.
                    if (previousElevationViewport == null)
                    {
                        previousElevationViewport = elevation;
                        previousElevationView = bundle.Elevation;
                        previousElevationDatum = datumPoint;
                        previousPlanViewport = plan;
                        previousPlanView = bundle.Plan;
                        previousPlanDatum = wallCenter;
                    }
                    else
                    {
                        // Moves this elevation so its datum is at the first group's datum height,
                        // then brings the section and plan back in line with it.
                        AlignSheetAxis(elevation, bundle.Elevation, datumPoint, previousElevationViewport,
                            previousElevationView, previousElevationDatum, false);
                        AlignSheetAxis(section, bundle.Section, datumPoint, elevation, bundle.Elevation, datumPoint, false);
                        PlaceSectionRightOf(key, section, bundle.Section, opening, elevation, bundle.Elevation,
                            opening, 30);
                        // Plans are aligned on the first group's wall-centreline point rather than
                        // on the level datum.
                        AlignSheetAxis(plan, bundle.Plan, wallCenter, previousPlanViewport, previousPlanView,
                            previousPlanDatum, false);
                        AlignOpeningCenter(plan, bundle.Plan, opening, elevation, bundle.Elevation, opening);
                        document.Regenerate();
                    }
                    // Frame extents come from the plan crop plus plan labels, and from the
                    // elevation and section opening geometry plus their labels.
                    SheetGeometryBounds planLayout = PlanContentSheetBounds(key, plan, bundle.Plan,
                        "TXT_P", "TXT_IN_P", "TXT_OUT_P");
                    SheetGeometryBounds elevationLayout = ContentSheetBounds(key, elevation, bundle.Elevation, opening,
                        "TXT_E");
                    SheetGeometryBounds sectionLayout = ContentSheetBounds(key, section, bundle.Section, opening,
                        "TXT_S", "TXT_IN_S", "TXT_OUT_S");
                    // Adds 20 mm on the left, right and top and 25 mm below the plan: content
                    // spanning 40 mm to 300 mm becomes 20 mm to 320 mm before rounding.
                    double layoutLeft = Math.Min(Math.Min(elevationLayout.Left, sectionLayout.Left), planLayout.Left) - Mm(20);
                    double layoutRight = Math.Max(Math.Max(elevationLayout.Right, sectionLayout.Right), planLayout.Right) + Mm(20);
                    double layoutTop = Math.Max(elevationLayout.Top, sectionLayout.Top) + Mm(20);
                    double layoutBottom = planLayout.Bottom - Mm(25);
                    // The width is rounded through SheetLayoutCore, and frameX is chosen so that
                    // frameX plus the rounded width equals layoutRight.
                    double layoutWidth = RoundedFrameLength(layoutRight - layoutLeft);
                    double frameX = layoutRight - layoutWidth;
                    // The frame is a sheet-hosted instance at (frameX, layoutBottom); the
                    // parameters set below give it its size and labels.
                    FamilyInstance frame = document.Create.NewFamilyInstance(new XYZ(frameX, layoutBottom, 0),
                        frameSymbol, sheet);
                    // SetLength does nothing when no writable length parameter with either name
                    // exists.
                    SetLength(frame, new[] { "WIDTH", "Width" }, layoutWidth);
                    SetLength(frame, new[] { "HEIGHT", "Height" },
                        RoundedFrameLength(layoutTop - layoutBottom));
                    // The type mark and door flag are copied onto the frame; ArrangeCategoryRows
                    // later sorts and splits the rows by the same values.
                    SetText(frame, new[] { "TYPE MARK", "Type Mark" }, TypeMark(opening));
                    SetYesNo(frame, new[] { "DOOR FRAME", "DOOR_FRAME" }, IsDoor(opening));
                    RevitViewOwnership.Mark(frame, key + "|FRAME");
                    // Commit is checked before the layout is recorded, so only committed groups
                    // reach the post-loop passes.
                    if (item.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit did not commit the prepared view set.");
                    layouts.Add(new FrameLayout
                    {
                        Frame = frame, Opening = opening, Elevation = elevation, Section = section, Plan = plan,
                        ElevationView = bundle.Elevation, SectionView = bundle.Section, PlanView = bundle.Plan,
                        ElevationDatum = datumPoint, PlanDatum = wallCenter, Key = key, Door = IsDoor(opening),
                        Mark = TypeMark(opening)
                    });
                    // The next group starts 25 mm to the right of this frame's content;
                    // ArrangeCategoryRows repositions every group later in any case.
                    x = layoutRight + Mm(25);
                    dimensionTasks.AddRange(itemDimensionTasks);
                    // The closure captures this iteration's viewports and datum, and it runs only
                    // after the final rows have been arranged.
                    verificationTasks.Add(() => SheetDatumAlignment.Verify(section, bundle.Section, datumPoint, elevation, bundle.Elevation, datumPoint));
                }
                catch (Exception exception)
                {
                    if (item.GetStatus() == TransactionStatus.Started)
                        item.RollBack();
                    // The exception text goes straight into the report, so the messages thrown by
                    // the helpers are what the user sees.
                    report.AppendLine("Not prepared — " + bundle + ": " + exception.Message);
                }
                finally { item.Dispose(); }
                if (progress != null) progress(position + 1, ordered.Count);
            }

            // Regenerate before the deferred dimensions so references reflect every annotation
            // placed in the loop.
            document.Regenerate();
            // Each task writes its own failure to the report; none of them throws out of this
            // loop.
            foreach (DimensionTask task in dimensionTasks)
                TryDimension(task.View, task.ReferenceSets, task.LinePoint, task.Direction,
                    task.Type, task.Key, task.Purpose);
            document.Regenerate();
            // Doors and other openings are normalised separately, each against the first layout of
            // its own category.
            NormalizeGeometryLayout(layouts.Where(item => item.Door).ToList());
            NormalizeGeometryLayout(layouts.Where(item => !item.Door).ToList());
            document.Regenerate();
            // Frames are sized after normalisation because their extents are measured from the
            // final viewport positions.
            NormalizeFrames(layouts);
            document.Regenerate();
            // Rows move viewports and frames together; the datum checks run after this on the
            // final positions, and a failed check aborts the whole transaction.
            ArrangeCategoryRows(layouts);
            document.Regenerate();
            foreach (Action verify in verificationTasks)
                verify();
        }

        /// <summary>
        /// Creates the break lines, zero lines, elevation cover, labels and dimension requests for
        /// one opening, all placed in model space from the host-wall boundary. Any missing piece
        /// throws, which rolls back the caller's SubTransaction.
        /// </summary>
        private void PrepareViewAnnotations(SheetOpeningBundle bundle, FamilyInstance opening,
            FamilySymbol breakSymbol, FamilySymbol zeroSymbol, FamilySymbol elevationCoverSymbol,
            TextNoteType textType, DimensionType dimensionType, string key, List<DimensionTask> dimensionTasks)
        {
            BoundingBoxXYZ openingBounds = opening.get_BoundingBox(null);
            if (openingBounds == null) throw new InvalidOperationException("The representative opening has no model bounds.");
            OpeningHostInfo host = OpeningHostResolver.Resolve(opening, OpeningHostResolver.PanelWalls(document));
            // A host problem reported by the resolver is fatal even when a wall was found.
            if (host.Wall == null || !string.IsNullOrEmpty(host.Problem))
                throw new InvalidOperationException(host.Problem ?? "Enhanced preparation needs an unambiguous host wall.");
            XYZ openingCenter = (openingBounds.Min + openingBounds.Max) * 0.5;
            XYZ wallCenter = WallCenterAt(host.Wall, openingCenter);
            // The wall axis is flipped to agree with the opening's hand orientation, which fixes
            // which boundary side counts as left and right below.
            XYZ wallAxis = WallAxisAt(host.Wall, wallCenter, opening.HandOrientation);
            XYZ facing = OpeningHostResolver.OpeningFacing(opening);
            // For unit vectors the dot product is the cosine of their angle, so with a unit facing
            // vector the 0.25 limit allows about 14.5 degrees off perpendicular.
            if (Math.Abs(facing.DotProduct(wallAxis)) > 0.25) throw new InvalidOperationException("The opening facing direction is not perpendicular to its host wall.");
            double datum = LevelElevation(opening, host.Wall);
            // All offsets here are model lengths; in a 1:50 view, 250 mm becomes 5 mm on paper.
            double breakLength = Mm(250);
            // launch is the distance from the wall centre to each face, half the wall width, with
            // a minimum of 1 mm.
            double launch = Math.Max(Mm(1), host.Wall.Width / 2.0);
            double ownedViewExtension = Mm(250);
            // The boundary supplies the opening's extent along the wall and its bottom and top
            // heights; its datum replaces the one from LevelElevation.
            WallOpeningBoundary boundary = WallOpeningBoundary.Read(document, opening, host, wallCenter, wallAxis, facing, datum);
            datum = boundary.DatumElevation;
            double openingWidth = boundary.Width;
            double sill = boundary.Bottom;
            double head = boundary.Top;
            double middleLevel = (sill + head) / 2.0;
            // Sill height above the datum, clamped at zero; it decides below whether the height
            // dimensions are a chain plus a total or a single height.
            double planHeight = Math.Max(0, sill - datum);
            XYZ planMarkerCenter = new XYZ(wallCenter.X, wallCenter.Y, middleLevel);
            // The break markers sit 250 mm beyond each opening side along the wall, at mid opening
            // height.
            XYZ planMarkerLeft = boundary.Point(boundary.MinAlongWall - ownedViewExtension, middleLevel);
            XYZ planMarkerRight = boundary.Point(boundary.MaxAlongWall + ownedViewExtension, middleLevel);

            FamilyInstance leftBreak = NewViewFamily(bundle.Plan, planMarkerLeft, breakSymbol);
            FamilyInstance rightBreak = NewViewFamily(bundle.Plan, planMarkerRight, breakSymbol);
            // Both breaks are required; if either is missing, the whole group fails.
            if (leftBreak == null || rightBreak == null)
                throw new InvalidOperationException("Revit did not create both plan break lines.");
            ConfigureBreak(leftBreak); ConfigureBreak(rightBreak);
            // Each break is turned to mask away from the opening along the wall: the left one
            // towards the negative wall axis, the right one towards the positive.
            Rotate(leftBreak, BreakRotation(bundle.Plan, wallAxis.Negate()), bundle.Plan);
            Rotate(rightBreak, BreakRotation(bundle.Plan, wallAxis), bundle.Plan);
            document.Regenerate();
            // Rotation is about each instance's own point, but the position is checked again and
            // moved back if it drifted more than 0.1 mm in the view plane.
            StabilizeViewFamilyPosition(bundle.Plan, leftBreak, planMarkerLeft);
            StabilizeViewFamilyPosition(bundle.Plan, rightBreak, planMarkerRight);
            document.Regenerate();
            TryBringToFront(bundle.Plan, leftBreak);
            TryBringToFront(bundle.Plan, rightBreak);
            Mark(leftBreak, key + "|PLAN_BREAK_L"); Mark(rightBreak, key + "|PLAN_BREAK_R");
            document.Regenerate();
            // Throws unless two distinct, visible and separated breaks remain in the plan.
            RequirePlanBreakPlacement(bundle.Plan, leftBreak, rightBreak);

            // The section break goes 250 mm above the head at the wall centre and is turned to
            // mask upward along BasisZ.
            XYZ sectionMarker = new XYZ(wallCenter.X, wallCenter.Y, head + breakLength);
            FamilyInstance sectionBreak = NewViewFamily(bundle.Section, sectionMarker, breakSymbol);
            ConfigureBreak(sectionBreak);
            Rotate(sectionBreak, BreakRotation(bundle.Section, XYZ.BasisZ), bundle.Section);
            Mark(sectionBreak, key + "|SECTION_BREAK");

            // The opening's two sides at datum height; the zero line starts from whichever of them
            // lies further left in the elevation view.
            XYZ rightPoint = boundary.Point(boundary.MaxAlongWall, datum);
            XYZ leftPoint = boundary.Point(boundary.MinAlongWall, datum);
            XYZ zeroPoint = Coordinate(bundle.Elevation, rightPoint, true) <= Coordinate(bundle.Elevation, leftPoint, true)
                ? rightPoint : leftPoint;
            // The cover is centred along the wall between the two sides, at datum height.
            XYZ openingMarker = boundary.Point((boundary.MinAlongWall + boundary.MaxAlongWall) / 2.0, datum);
            FamilyInstance elevationCover = NewViewFamily(bundle.Elevation, openingMarker, elevationCoverSymbol);
            // The cover's width and height go to instance parameters, or to a duplicated type when
            // the instance has none (see SetFamilyLengths).
            SetFamilyLengths(elevationCover,
                new KeyValuePair<string[], double>(new[] { "WIDTH", "Width" }, openingWidth),
                new KeyValuePair<string[], double>(new[] { "HEIGHT", "Height" }, head - datum));
            Mark(elevationCover, key + "|ELEV_COVER");
            // The zero line starts 250 mm left of the left side and is the opening width plus 500
            // mm long, so it overhangs by 250 mm on each side: a 900 mm opening gives a 1400 mm
            // line.
            double zeroExtension = Mm(500);
            double zeroHalf = zeroExtension / 2.0;
            FamilyInstance elevationZero = NewViewFamily(bundle.Elevation, ViewPoint(bundle.Elevation,
                Coordinate(bundle.Elevation, zeroPoint, true) - zeroHalf,
                Coordinate(bundle.Elevation, zeroPoint, false)), zeroSymbol);
            SetFamilyLengths(elevationZero, new KeyValuePair<string[], double>(
                new[] { "WIDTH", "Width" }, openingWidth + zeroExtension));
            Mark(elevationZero, key + "|ZERO");
            // Draw order: the cover goes behind other detail items and the zero line in front.
            TrySendToBack(bundle.Elevation, elevationCover);
            TryBringToFront(bundle.Elevation, elevationZero);
            double leftScreen = Math.Min(Coordinate(bundle.Elevation, rightPoint, true), Coordinate(bundle.Elevation, leftPoint, true));
            double rightScreen = Math.Max(Coordinate(bundle.Elevation, rightPoint, true), Coordinate(bundle.Elevation, leftPoint, true));
            // The datum's vertical screen coordinate is taken at the wall centre, so the label
            // height follows the level rather than the sill.
            double datumScreen = Coordinate(bundle.Elevation, new XYZ(wallCenter.X, wallCenter.Y, datum), false);
            double centerScreen = (leftScreen + rightScreen) * 0.5;
            // The label is centred under the opening, 250 mm below the datum in model units.
            AddText(bundle.Elevation, ViewPoint(bundle.Elevation, centerScreen, datumScreen - Mm(250)), "• ELEVATION",
                textType, key + "|TXT_E", HorizontalTextAlignment.Center);

            // The section label sits at the wall centre's horizontal screen position, 250 mm below
            // the datum.
            double sectionCenter = Coordinate(bundle.Section, wallCenter, true);
            double sectionDatum = Coordinate(bundle.Section, new XYZ(wallCenter.X, wallCenter.Y, datum), false);
            XYZ sectionInView = ViewPoint(bundle.Section, sectionCenter, sectionDatum - Mm(250));
            AddText(bundle.Section, sectionInView, "• SECTION", textType, key + "|TXT_S", HorizontalTextAlignment.Center);
            // Of the two wall faces, the centre plus or minus launch along facing,
            // sectionZeroPoint is the one further left in the section view and sectionFarPoint the
            // other.
            XYZ sectionZeroPoint = Coordinate(bundle.Section, wallCenter.Add(facing.Multiply(launch)), true) <=
                Coordinate(bundle.Section, wallCenter.Subtract(facing.Multiply(launch)), true)
                ? wallCenter.Add(facing.Multiply(launch)) : wallCenter.Subtract(facing.Multiply(launch));
            XYZ sectionFarPoint = Coordinate(bundle.Section, wallCenter.Add(facing.Multiply(launch)), true) >
                Coordinate(bundle.Section, wallCenter.Subtract(facing.Multiply(launch)), true)
                ? wallCenter.Add(facing.Multiply(launch)) : wallCenter.Subtract(facing.Multiply(launch));
            // The section zero line starts at the left face at datum height. Its width is the
            // horizontal screen distance between the faces, 200 mm for a 200 mm wall seen
            // square-on.
            FamilyInstance sectionZero = NewViewFamily(bundle.Section,
                InView(bundle.Section, new XYZ(sectionZeroPoint.X, sectionZeroPoint.Y, datum)), zeroSymbol);
            SetFamilyLengths(sectionZero, new KeyValuePair<string[], double>(new[] { "WIDTH", "Width" },
                Math.Abs(Coordinate(bundle.Section, sectionFarPoint, true) -
                         Coordinate(bundle.Section, sectionZeroPoint, true))));
            Mark(sectionZero, key + "|ZERO_SECTION");
            TryBringToFront(bundle.Section, sectionZero);

            double gap = Mm(250);
            // leftText is the face along facing and rightText the face against it, whatever their
            // actual screen order.
            double leftText = Coordinate(bundle.Section, wallCenter.Add(facing.Multiply(launch)), true);
            double rightText = Coordinate(bundle.Section, wallCenter.Subtract(facing.Multiply(launch)), true);
            // Each label is pushed 250 mm further out from the section centre on its own side, so
            // OUT stands on the facing side and IN on the opposite side, both 500 mm above the
            // head.
            double inSide = rightText < sectionCenter ? rightText - gap : rightText + gap;
            double outSide = leftText < sectionCenter ? leftText - gap : leftText + gap;
            double textVertical = Coordinate(bundle.Section, new XYZ(wallCenter.X, wallCenter.Y, head), false) + Mm(500);
            AddText(bundle.Section, ViewPoint(bundle.Section, inSide, textVertical), "IN",
                textType, key + "|TXT_IN_S", HorizontalTextAlignment.Center);
            AddText(bundle.Section, ViewPoint(bundle.Section, outSide, textVertical), "OUT",
                textType, key + "|TXT_OUT_S", HorizontalTextAlignment.Center);

            double planLeft = Math.Min(Coordinate(bundle.Plan, rightPoint, true), Coordinate(bundle.Plan, leftPoint, true));
            double planRight = Math.Max(Coordinate(bundle.Plan, rightPoint, true), Coordinate(bundle.Plan, leftPoint, true));
            double textFromOpening = Mm(500);
            double horizontalGap = Mm(250);
            // Plan labels sit 500 mm beyond each wall face: PLAN is centred on the facing side,
            // and IN and OUT are left-aligned 250 mm right of the opening, with OUT on the facing
            // side and IN on the other.
            XYZ planTopPoint = wallCenter.Add(facing.Multiply(launch + textFromOpening));
            XYZ planBottomPoint = wallCenter.Subtract(facing.Multiply(launch + textFromOpening));
            // In the plan, the vertical screen coordinate of the facing-side point sets the height
            // of both PLAN and OUT.
            double textVertical2 = Coordinate(bundle.Plan, planTopPoint, false);
            double planCenter = (planLeft + planRight) * 0.5;
            AddText(bundle.Plan, ViewPoint(bundle.Plan, planCenter, textVertical2), "• PLAN",
                textType, key + "|TXT_P", HorizontalTextAlignment.Center);
            AddText(bundle.Plan, ViewPoint(bundle.Plan, planRight + horizontalGap, Coordinate(bundle.Plan, planBottomPoint, false)),
                "IN", textType, key + "|TXT_IN_P", HorizontalTextAlignment.Left);
            AddText(bundle.Plan, ViewPoint(bundle.Plan, planRight + horizontalGap, textVertical2),
                "OUT", textType, key + "|TXT_OUT_P", HorizontalTextAlignment.Left);
            // Regenerate so the tagged labels have bounding boxes before anything measures them.
            document.Regenerate();

            // The width dimension line runs along the wall axis, 250 mm beyond the facing face;
            // each combination pairs one left boundary reference with one right one.
            QueueDimension(dimensionTasks, bundle.Plan,
                ReferenceSets(boundary.LeftReferences, boundary.RightReferences),
                wallCenter.Add(facing.Multiply(launch + Mm(250))), wallAxis,
                dimensionType, key + "|DIM_W", "opening width");
            // References of the two zero-line instances serve as the datum end of every height
            // dimension.
            List<Reference> elevationReferences = DimensionReferences(elevationZero);
            List<Reference> sectionReferences = DimensionReferences(sectionZero);
            double dimensionOffset = Mm(500);
            // Elevation height dimensions stand 500 mm right of the opening's right side and are
            // centred on mid opening height.
            double heightScreen = rightScreen + dimensionOffset;
            XYZ heightPoint = ViewPoint(bundle.Elevation, heightScreen, Coordinate(bundle.Elevation, planMarkerCenter, false));
            // When the sill is more than 1 mm above the datum, a zero-sill-head chain and a
            // zero-head total are queued; otherwise only zero-head is queued.
            if (planHeight > Mm(1))
            {
                QueueDimension(dimensionTasks, bundle.Elevation, ReferenceSets(
                    elevationReferences,
                    boundary.BottomReferences,
                    boundary.TopReferences),
                    heightPoint, XYZ.BasisZ, dimensionType, key + "|DIM_H_CHAIN", "sill plus opening height");
                // The total-height line sits a further 250 mm out than the chain so the two do not
                // overlap.
                XYZ totalHeightPoint = ViewPoint(bundle.Elevation, heightScreen + Mm(250),
                    Coordinate(bundle.Elevation, planMarkerCenter, false));
                QueueDimension(dimensionTasks, bundle.Elevation, ReferenceSets(
                    elevationReferences,
                    boundary.TopReferences),
                    totalHeightPoint, XYZ.BasisZ, dimensionType, key + "|DIM_H_TOTAL", "total head height");
            }
            else
            {
                QueueDimension(dimensionTasks, bundle.Elevation, ReferenceSets(
                    elevationReferences,
                    boundary.TopReferences),
                    heightPoint, XYZ.BasisZ, dimensionType, key + "|DIM_H", "opening height");
            }
            double sectionHeightScreen = Coordinate(bundle.Section, sectionFarPoint, true) + Mm(250);
            XYZ sectionHeightPoint = ViewPoint(bundle.Section, sectionHeightScreen, Coordinate(bundle.Section, planMarkerCenter, false));
            if (planHeight > Mm(1))
            {
                QueueDimension(dimensionTasks, bundle.Section, ReferenceSets(sectionReferences,
                    boundary.BottomReferences,
                    boundary.TopReferences),
                    sectionHeightPoint, XYZ.BasisZ, dimensionType, key + "|DIM_S_H_CHAIN", "section sill plus opening height");
                XYZ sectionTotalHeightPoint = ViewPoint(bundle.Section, sectionHeightScreen + Mm(250),
                    Coordinate(bundle.Section, planMarkerCenter, false));
                QueueDimension(dimensionTasks, bundle.Section, ReferenceSets(sectionReferences,
                    boundary.TopReferences),
                    sectionTotalHeightPoint, XYZ.BasisZ, dimensionType, key + "|DIM_S_H_TOTAL", "section total head height");
            }
            else
            {
                QueueDimension(dimensionTasks, bundle.Section, ReferenceSets(sectionReferences,
                    boundary.TopReferences),
                    sectionHeightPoint, XYZ.BasisZ, dimensionType, key + "|DIM_S_H", "section opening height");
            }
        }

        /// <summary>
        /// A null reference list is stored as an empty one, so TryDimension reports it instead of
        /// failing on null.
        /// </summary>
        private static void QueueDimension(List<DimensionTask> tasks, View view, List<Reference[]> referenceSets, XYZ linePoint,
            XYZ direction, DimensionType type, string key, string purpose)
        {
            tasks.Add(new DimensionTask
            {
                View = view,
                ReferenceSets = referenceSets ?? new List<Reference[]>(),
                LinePoint = linePoint,
                Direction = direction,
                Type = type,
                Key = key,
                Purpose = purpose
            });
        }

        /// <summary>
        /// Tries each reference combination in turn until Revit creates a dimension. Every failure
        /// is caught per candidate, and at most four messages are kept for the single report line
        /// written when all of them fail.
        /// </summary>
        private void TryDimension(View view, IEnumerable<Reference[]> referenceSets, XYZ linePoint, XYZ direction,
            DimensionType type, string key, string purpose)
        {
            List<string> diagnostics = new List<string>();
            // No combinations at all gets its own report message and never reaches Revit.
            List<Reference[]> candidates = referenceSets == null ? new List<Reference[]>() : referenceSets.ToList();
            if (candidates.Count == 0)
            {
                report.AppendLine("Dimension not created — " + purpose + " — " + view.Name +
                    ": no stable host-opening face combination is available.");
                return;
            }

            foreach (Reference[] candidate in candidates)
            {
                try
                {
                    Reference[] references = candidate == null ? new Reference[0] : candidate.Where(item => item != null).ToArray();
                    // A dimension needs at least two references, counted after nulls are dropped.
                    if (references.Length < 2) throw new InvalidOperationException("the reference combination is incomplete");

                    // Combinations with an empty stable representation, or with two references to
                    // the same stable representation, are rejected before Revit is asked.
                    List<string> stableReferences = references.Select(item => item.ConvertToStableRepresentation(document)).ToList();
                    if (stableReferences.Any(string.IsNullOrEmpty) ||
                        stableReferences.Distinct(StringComparer.Ordinal).Count() != stableReferences.Count)
                        throw new InvalidOperationException("the reference combination is not unique");

                    ReferenceArray array = new ReferenceArray();
                    foreach (Reference reference in references) array.Append(reference);
                    // The line runs 10 m each way through LinePoint along Direction.
                    Line line = Line.CreateBound(linePoint.Subtract(direction.Multiply(Mm(10000))),
                        linePoint.Add(direction.Multiply(Mm(10000))));
                    Dimension dimension;
                    // The chosen type is tried first; if that fails, the default type is tried,
                    // and a combined message is thrown when both fail.
                    try { dimension = CreateDimension(view, line, array, type); }
                    catch (Exception preferredException)
                    {
                        // When no type was given, the first attempt already used the default, so
                        // its exception is rethrown unchanged.
                        if (type == null) throw;
                        try { dimension = CreateDimension(view, line, array, null); }
                        catch (Exception fallbackException)
                        { throw new InvalidOperationException(preferredException.Message + "; default dimension type: " + fallbackException.Message); }
                    }
                    // Only the dimension that succeeded is tagged, with the role key from the
                    // task.
                    Mark(dimension, key);
                    return;
                }
                catch (Exception exception)
                {
                    // At most four messages are kept, and duplicate texts are removed when the
                    // report line is built.
                    if (diagnostics.Count < 4) diagnostics.Add(exception.Message);
                }
            }
            report.AppendLine("Dimension not created — " + purpose + " — " + view.Name + ": Revit rejected " +
                candidates.Count + " host-opening reference combination(s). " + string.Join(" | ", diagnostics.Distinct().ToArray()));
        }

        /// <summary>
        /// Gathers the zero-line instance's references: first the named ones that exist (names that
        /// throw are ignored), then every reference of type NotAReference. The result is
        /// deduplicated and capped at eight.
        /// </summary>
        private List<Reference> DimensionReferences(FamilyInstance item)
        {
            List<Reference> references = new List<Reference>();
            foreach (string name in new[] { "Break Line", "FFL", "Zero Line" })
            {
                try
                { Reference candidate = item.GetReferenceByName(name); if (candidate != null) references.Add(candidate); }
                catch { }
            }
            try
            {
                // An instance whose references cannot be read keeps only the named references
                // found above.
                references.AddRange(item.GetReferences(FamilyInstanceReferenceType.NotAReference)
                    .Where(reference => reference != null));
            }
            catch { }
            // Take(8) after deduplication limits how many combinations this group can contribute
            // in ReferenceSets.
            return DistinctReferences(references).Take(8).ToList();
        }

        /// <summary>
        /// Keys references by stable representation and keeps the first one for each key.
        /// References that cannot be converted, or convert to an empty string, are dropped.
        /// </summary>
        private List<Reference> DistinctReferences(IEnumerable<Reference> references)
        {
            Dictionary<string, Reference> result = new Dictionary<string, Reference>(StringComparer.Ordinal);
            foreach (Reference reference in references ?? Enumerable.Empty<Reference>())
            {
                if (reference == null) continue;
                try
                {
                    string stable = reference.ConvertToStableRepresentation(document);
                    if (!string.IsNullOrEmpty(stable) && !result.ContainsKey(stable))
                        result.Add(stable, reference);
                }
                catch { }
            }
            return result.Values.ToList();
        }

        /// <summary>
        /// Cartesian product of the groups, taking one reference from each: groups of 3, 2 and 2
        /// references give 12 combinations. Each group is cut to 8 non-null references and the
        /// result to 128.
        /// </summary>
        private static List<Reference[]> ReferenceSets(params IEnumerable<Reference>[] groups)
        {
            List<List<Reference>> normalized = (groups ?? new IEnumerable<Reference>[0]).Select(group =>
                (group ?? Enumerable.Empty<Reference>()).Where(item => item != null).Take(8).ToList()).ToList();
            // Fewer than two groups, or any empty group, gives no combinations, which TryDimension
            // reports as unavailable.
            if (normalized.Count < 2 || normalized.Any(group => group.Count == 0)) return new List<Reference[]>();

            List<Reference[]> result = new List<Reference[]>();
            BuildReferenceSets(normalized, 0, new List<Reference>(), result);
            return result.Take(128).ToList();
        }

        /// <summary>
        /// Depth-first search in which index is the group being chosen and current holds the
        /// partial pick; each full pick is copied into result.
        /// </summary>
        private static void BuildReferenceSets(IList<List<Reference>> groups, int index, List<Reference> current,
            List<Reference[]> result)
        {
            // The 128 limit is checked on entry and after each branch, so the recursion stops as
            // soon as it is reached.
            if (result.Count >= 128) return;
            if (index >= groups.Count)
            {
                result.Add(current.ToArray());
                return;
            }
            foreach (Reference reference in groups[index])
            {
                current.Add(reference);
                BuildReferenceSets(groups, index + 1, current, result);
                // Removing the last pick lets the same list be reused for the next reference in
                // this group.
                current.RemoveAt(current.Count - 1);
                if (result.Count >= 128) return;
            }
        }

        /// <summary>
        /// Wraps creation in a nested SubTransaction so that a rejected attempt is rolled back on
        /// its own and the next candidate starts from a clean state. A null type uses the
        /// NewDimension overload without a type.
        /// </summary>
        private Dimension CreateDimension(View view, Line line, ReferenceArray references, DimensionType type)
        {
            using (SubTransaction nested = new SubTransaction(document))
            {
                if (nested.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Dimension subtransaction did not start.");
                try
                {
                    Dimension result = type == null ? document.Create.NewDimension(view, line, references)
                        : document.Create.NewDimension(view, line, references, type);
                    // A null result is treated like a rejection, so the subtransaction is rolled
                    // back and the next candidate is tried.
                    if (result == null) throw new InvalidOperationException("Revit returned no dimension.");
                    if (nested.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Dimension subtransaction did not commit.");
                    return result;
                }
                catch
                {
                    if (nested.GetStatus() == TransactionStatus.Started) nested.RollBack();
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletes elements in the bundle's three views that carry this key with one of the listed
        /// annotation roles. VIEWPORT and FRAME tags are not in the list, so viewports and frames
        /// are not touched here.
        /// </summary>
        private void RemovePriorAnnotations(SheetOpeningBundle bundle, string key)
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (View view in Views(bundle))
            {
                foreach (Element item in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
                {
                    if (new[] { "PLAN_BREAK_L", "PLAN_BREAK_R", "SECTION_BREAK", "ZERO", "ZERO_SECTION", "ELEV_COVER",
                        "TXT_E", "TXT_S", "TXT_P", "TXT_IN_S", "TXT_OUT_S", "TXT_IN_P", "TXT_OUT_P",
                        "DIM_W", "DIM_H", "DIM_H_CHAIN", "DIM_H_TOTAL", "DIM_S_H", "DIM_S_H_CHAIN", "DIM_S_H_TOTAL" }
                        .Any(role => RevitViewOwnership.IsRecorded(item, key + "|" + role))) ids.Add(item.Id);
                }
            }
            // One Delete call covers all matches; nothing happens when there are none.
            if (ids.Count > 0) document.Delete(ids);
        }

        /// <summary>
        /// Returns null without creating anything when no text type was resolved; otherwise it
        /// creates the note and tags it with the key.
        /// </summary>
        private TextNote AddText(View view, XYZ point, string value, TextNoteType type, string key,
            HorizontalTextAlignment alignment)
        {
            if (type == null) return null;
            TextNoteOptions options = new TextNoteOptions(type.Id);
            options.HorizontalAlignment = alignment;
            TextNote note = TextNote.Create(document, view.Id, point, value, options);
            Mark(note, key);
            return note;
        }

        /// <summary>
        /// A viewport type chosen in the settings is accepted only when the document shows it as a
        /// viewport type. If not, "BRIVOTO_DOORS &amp; WINDOWS" is reused or duplicated from
        /// "NONE", the default type, or any type, with the title and border line switched off.
        /// </summary>
        private ElementType ResolveViewportType(SheetPreparationSettings settings)
        {
            // Candidates are keyed by element id so the three sources below merge without
            // duplicates.
            Dictionary<long, ElementType> collected = new Dictionary<long, ElementType>();
            foreach (Element element in new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_Viewports).WhereElementIsElementType())
            { ElementType type = element as ElementType; if (type != null) collected[type.Id.ValueCompat()] = type; }
            // The valid types of every existing viewport are added, which can include types the
            // category filter did not return.
            foreach (Viewport viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>())
                foreach (ElementId id in viewport.GetValidTypes())
                { ElementType type = document.GetElement(id) as ElementType; if (type != null) collected[id.ValueCompat()] = type; }
            ElementType defaultType = document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.ViewportType)) as ElementType;
            if (defaultType != null) collected[defaultType.Id.ValueCompat()] = defaultType;
            ElementType selected = ElementByUniqueId(settings.ViewportTypeUniqueId) as ElementType;
            // A stored choice is used only if it is among the collected types.
            if (selected != null && collected.ContainsKey(selected.Id.ValueCompat())) return selected;
            IEnumerable<ElementType> values = collected.Values;
            ElementType preparationType = values.FirstOrDefault(item => string.Equals(item.Name, "BRIVOTO_DOORS & WINDOWS", StringComparison.OrdinalIgnoreCase));
            if (preparationType != null) return preparationType;
            // Source order for the duplicate: a type named NONE ignoring case, then the default
            // viewport type, then any collected type.
            ElementType source = values.FirstOrDefault(item => string.Equals(item.Name, "NONE", StringComparison.OrdinalIgnoreCase))
                ?? defaultType ?? values.FirstOrDefault();
            if (source == null) return null;
            // Each parameter is written only when present, writable and of the expected storage
            // type; otherwise the duplicate keeps the source's value.
            ElementType created = source.Duplicate("BRIVOTO_DOORS & WINDOWS") as ElementType;
            Parameter title = created.get_Parameter(BuiltInParameter.VIEWPORT_VIEW_NAME_TYPE_DEFAULT);
            if (title != null && !title.IsReadOnly && title.StorageType == StorageType.Integer) title.Set(0);
            Parameter linetype = created.get_Parameter(BuiltInParameter.VIEWPORT_BORDER_OR_CROP_LINE_TYPE);
            if (linetype != null && !linetype.IsReadOnly && linetype.StorageType == StorageType.ElementId) linetype.Set(ElementId.InvalidElementId);
            return created;
        }

        /// <summary>
        /// Order of choice: the stored text type, then a type with the exact preparation name
        /// (compared case-sensitively), then a duplicate of the default or the first text type.
        /// </summary>
        private TextNoteType ResolveTextType(SheetPreparationSettings settings)
        {
            TextNoteType selected = ElementByUniqueId(settings.TextTypeUniqueId) as TextNoteType; if (selected != null) return selected;
            TextNoteType preparationType = new FilteredElementCollector(document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault(item => item.Name == "D&W text");
            if (preparationType != null) return preparationType;
            ElementType source = document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType ?? new FilteredElementCollector(document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault();
            // With no text type in the document, null is returned and every AddText call does
            // nothing.
            if (source == null) { report.AppendLine("No text type was discoverable; indication text was skipped without stopping sheet placement."); return null; }
            TextNoteType created = (TextNoteType)source.Duplicate("D&W text");
            // Sizes are paper lengths: 2 mm text and 5 mm offset, converted to feet. Each value is
            // written only where SetBuiltIn finds a writable parameter.
            SetBuiltIn(created, BuiltInParameter.TEXT_FONT, "Calibri");
            SetBuiltIn(created, BuiltInParameter.TEXT_SIZE, Mm(2));
            SetBuiltIn(created, BuiltInParameter.TEXT_HEIGHT_OFFSET_VALUE, Mm(5));
            SetBuiltIn(created, BuiltInParameter.TEXT_BOX_VISIBILITY, 0);
            SetBuiltIn(created, BuiltInParameter.TEXT_BORDER_VISIBILITY, 0);
            SetBuiltIn(created, BuiltInParameter.TEXT_LEADER_VISIBILITY, 0);
            SetBuiltIn(created, BuiltInParameter.TEXT_BACKGROUND, 1.0);
            SetBuiltIn(created, BuiltInParameter.LEADER_LINE_TYPE_PARAM, 0);
            SetBuiltIn(created, BuiltInParameter.LEADER_ARROWHEAD, 0);
            return created;
        }

        /// <summary>
        /// Only linear styles qualify: the stored choice, then the preparation name ignoring case,
        /// then a duplicate of the default linear type or of any linear type.
        /// </summary>
        private DimensionType ResolveDimensionType(SheetPreparationSettings settings)
        {
            DimensionType selected = ElementByUniqueId(settings.DimensionTypeUniqueId) as DimensionType;
            if (selected != null && selected.StyleType == DimensionStyleType.Linear) return selected;
            IEnumerable<DimensionType> linearTypes = new FilteredElementCollector(document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(item => item.StyleType == DimensionStyleType.Linear);
            DimensionType preparationType = linearTypes.FirstOrDefault(item =>
                string.Equals(item.Name, "D&W dimensions", StringComparison.OrdinalIgnoreCase));
            if (preparationType != null) return preparationType;
            DimensionType source = document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType
                ?? linearTypes.FirstOrDefault();
            // A null result makes TryDimension use the overload without a type, so Revit picks the
            // dimension type itself.
            return source == null ? null : (DimensionType)source.Duplicate("D&W dimensions");
        }

        private FamilySymbol LoadOrFind(string familyName)
        {
            return LoadOrFind(familyName, false);
        }

        /// <summary>
        /// Without replaceLoaded, returns the first symbol of a family with this name, ignoring
        /// case. Otherwise it loads the .rfa from the assets folder and returns the first symbol of
        /// the loaded family, and searches again when LoadFamily returns no family.
        /// </summary>
        private FamilySymbol LoadOrFind(string familyName, bool replaceLoaded)
        {
            FamilySymbol existing = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(item => item.Family != null && string.Equals(item.Family.Name, familyName, StringComparison.OrdinalIgnoreCase));
            if (existing != null && !replaceLoaded) return existing;
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "assets", familyName + ".rfa");
            // A missing asset throws before the item loop, so the whole Prepare transaction is
            // rolled back.
            if (!File.Exists(path)) throw new FileNotFoundException("Required family asset is missing.", path);
            Family family;
            document.LoadFamily(path, new OverwriteFamilyLoadOptions(), out family);
            // Takes the first id of the loaded family that resolves to a FamilySymbol.
            FamilySymbol loaded = family == null ? null : family.GetFamilySymbolIds().Select(id => document.GetElement(id) as FamilySymbol).FirstOrDefault(item => item != null);
            if (loaded == null) loaded = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(item => item.Family != null && string.Equals(item.Family.Name, familyName, StringComparison.OrdinalIgnoreCase));
            if (loaded == null) throw new InvalidOperationException("Revit could not load a usable family type: " + familyName);
            return loaded;
        }

        /// <summary>
        /// Blank or whitespace ids give null without a document lookup.
        /// </summary>
        private Element ElementByUniqueId(string uniqueId)
        {
            return string.IsNullOrWhiteSpace(uniqueId) ? null : document.GetElement(uniqueId);
        }

        /// <summary>
        /// Projects the point onto the wall's location curve and keeps the input Z, so the result
        /// lies on the centreline in plan but at the height of near. Walls without a location curve
        /// throw.
        /// </summary>
        private XYZ WallCenterAt(Wall wall, XYZ near)
        {
            LocationCurve location = wall.Location as LocationCurve;
            if (location == null) throw new InvalidOperationException("The host wall has no usable centerline.");
            IntersectionResult projected = location.Curve.Project(near);
            if (projected == null) throw new InvalidOperationException("The opening could not be projected to the host wall centerline.");
            return new XYZ(projected.XYZPoint.X, projected.XYZPoint.Y, near.Z);
        }

        /// <summary>
        /// Takes the tangent of the location curve at the projected point, flattens it to XY and
        /// normalises it. It is then flipped to point the same way as the preferred direction; a
        /// vertical preferred vector leaves it as it is.
        /// </summary>
        private static XYZ WallAxisAt(Wall wall, XYZ center, XYZ preferred)
        {
            LocationCurve location = wall.Location as LocationCurve;
            if (location == null) throw new InvalidOperationException("The host wall has no usable centerline.");
            IntersectionResult projected = location.Curve.Project(center);
            if (projected == null) throw new InvalidOperationException("The host wall direction is unavailable.");
            XYZ raw = location.Curve.ComputeDerivatives(projected.Parameter, false).BasisX;
            XYZ axis = new XYZ(raw.X, raw.Y, 0);
            // A wall whose tangent has no horizontal component has no usable axis and throws.
            if (axis.GetLength() < 1e-9) throw new InvalidOperationException("The host wall direction is undefined.");
            axis = axis.Normalize();
            XYZ planar = new XYZ(preferred.X, preferred.Y, 0);
            if (planar.GetLength() > 1e-9 && axis.DotProduct(planar) < 0) axis = axis.Negate();
            return axis;
        }

        /// <summary>
        /// Creates a view-specific instance after projecting the point onto the view plane, so
        /// points given at any depth land in the view.
        /// </summary>
        private FamilyInstance NewViewFamily(View view, XYZ point, FamilySymbol symbol)
        {
            return document.Create.NewFamilyInstance(InView(view, point), symbol, view);
        }

        /// <summary>
        /// Signed distance of the point from the view origin along the view's right or up axis, in
        /// model feet: a point 2 ft right of and 1 ft above the origin gives 2 and 1.
        /// </summary>
        private static double Coordinate(View view, XYZ point, bool horizontal)
        {
            XYZ right; XYZ up; ViewAxes(view, out right, out up);
            return point.Subtract(view.Origin).DotProduct(horizontal ? right : up);
        }

        /// <summary>
        /// Inverse of Coordinate: builds a model point in the view plane from right and up
        /// distances measured from the view origin.
        /// </summary>
        private static XYZ ViewPoint(View view, double horizontal, double vertical)
        {
            XYZ right; XYZ up; ViewAxes(view, out right, out up);
            return view.Origin.Add(right.Multiply(horizontal)).Add(up.Multiply(vertical));
        }

        /// <summary>
        /// Plan views use the crop box transform's X and Y, so their screen coordinates follow the
        /// crop box orientation. Other views use RightDirection and UpDirection. Both axes are
        /// normalised, and a missing or zero-length axis throws.
        /// </summary>
        private static void ViewAxes(View view, out XYZ right, out XYZ up)
        {
            BoundingBoxXYZ crop = view is ViewPlan ? view.CropBox : null;
            right = crop == null ? view.RightDirection : crop.Transform.BasisX;
            up = crop == null ? view.UpDirection : crop.Transform.BasisY;
            if (right == null || up == null || right.GetLength() < 1e-9 || up.GetLength() < 1e-9)
                throw new InvalidOperationException("The prepared view has no usable display axes.");
            right = right.Normalize(); up = up.Normalize();
        }

        /// <summary>
        /// Removes the point's component along the view direction by rebuilding it from its right
        /// and up coordinates only.
        /// </summary>
        private static XYZ InView(View view, XYZ point)
        {
            return ViewPoint(view, Coordinate(view, point, true), Coordinate(view, point, false));
        }

        /// <summary>
        /// Moves the instance back within the view plane so that its location point matches the
        /// requested point again after rotation.
        /// </summary>
        private void StabilizeViewFamilyPosition(View view, FamilyInstance item, XYZ requestedPoint)
        {
            LocationPoint location = item.Location as LocationPoint;
            if (location == null) throw new InvalidOperationException("Plan break-line insertion point is unavailable after rotation.");
            XYZ requested = InView(view, requestedPoint);
            double horizontal = Coordinate(view, requested, true) - Coordinate(view, location.Point, true);
            double vertical = Coordinate(view, requested, false) - Coordinate(view, location.Point, false);
            // Offsets up to 0.1 mm are left as they are.
            if (Math.Sqrt(horizontal * horizontal + vertical * vertical) <= Mm(0.1)) return;
            XYZ right; XYZ up; ViewAxes(view, out right, out up);
            ElementTransformUtils.MoveElement(document, item.Id, right.Multiply(horizontal).Add(up.Multiply(vertical)));
        }

        /// <summary>
        /// Angle that turns an unrotated break symbol to face maskAway in the view. The direction
        /// is expressed in screen axes and measured from the up axis: up gives 0, right gives -π/2
        /// and left gives +π/2.
        /// </summary>
        private static double BreakRotation(View view, XYZ maskAway)
        {
            XYZ right; XYZ up; ViewAxes(view, out right, out up);
            double horizontal = maskAway.DotProduct(right);
            double vertical = maskAway.DotProduct(up);
            // A direction along the view depth has no screen direction and throws.
            if (Math.Sqrt(horizontal * horizontal + vertical * vertical) < 1e-9)
                throw new InvalidOperationException("Break-line masking direction is outside the view plane.");
            return Math.Atan2(vertical, horizontal) - Math.PI / 2.0;
        }

        /// <summary>
        /// Checks that the two breaks are different elements, that both are collected in the plan,
        /// that both have a plan bounding box, and that their centres are at least 1 mm apart on
        /// screen. Each failed check throws.
        /// </summary>
        private void RequirePlanBreakPlacement(View plan, FamilyInstance leftBreak, FamilyInstance rightBreak)
        {
            if (leftBreak.Id == rightBreak.Id) throw new InvalidOperationException("Revit returned one element for both plan break-line positions.");
            HashSet<ElementId> visibleInPlan = new HashSet<ElementId>(
                new FilteredElementCollector(document, plan.Id).WhereElementIsNotElementType().ToElementIds());
            if (!visibleInPlan.Contains(leftBreak.Id) || !visibleInPlan.Contains(rightBreak.Id))
                throw new InvalidOperationException("Revit did not retain two independently visible plan break lines.");
            BoundingBoxXYZ leftBounds = leftBreak.get_BoundingBox(plan);
            BoundingBoxXYZ rightBounds = rightBreak.get_BoundingBox(plan);
            if (leftBounds == null || rightBounds == null)
                throw new InvalidOperationException("Both plan break lines were created but Revit did not keep both visible inside the plan crop.");
            // Box centres are converted to model space through each box's transform before being
            // projected onto the plan axes.
            XYZ leftCenter = leftBounds.Transform.OfPoint((leftBounds.Min + leftBounds.Max) * 0.5);
            XYZ rightCenter = rightBounds.Transform.OfPoint((rightBounds.Min + rightBounds.Max) * 0.5);
            double horizontal = Coordinate(plan, leftCenter, true) - Coordinate(plan, rightCenter, true);
            double vertical = Coordinate(plan, leftCenter, false) - Coordinate(plan, rightCenter, false);
            if (Math.Sqrt(horizontal * horizontal + vertical * vertical) < Mm(1))
                throw new InvalidOperationException("Revit retained two plan break-line elements at the same visible position.");
        }

        /// <summary>
        /// Fixed order: elevation, section, plan.
        /// </summary>
        private static IEnumerable<View> Views(SheetOpeningBundle b)
        { yield return b.Elevation; yield return b.Section; yield return b.Plan; }

        /// <summary>
        /// Turns on the plan's annotation crop and checks that it stays on after regeneration. Any
        /// failure throws, so the group is rolled back instead of being laid out with markers
        /// reaching beyond the crop.
        /// </summary>
        private void EnsurePlanAnnotationCrop(ViewPlan plan)
        {
            Parameter annotationCrop = plan.get_Parameter(BuiltInParameter.VIEW_PLAN_SHOW_ANNOTATION_CROP);
            if (annotationCrop == null)
                throw new InvalidOperationException("Plan annotation crop is unavailable; distant markers were not allowed to enlarge the viewport or frame family.");
            if (annotationCrop.AsInteger() != 1)
            {
                if (annotationCrop.IsReadOnly || !annotationCrop.Set(1))
                    throw new InvalidOperationException("Plan annotation crop is locked off; distant markers were not allowed to enlarge the viewport or frame family.");
                document.Regenerate();
            }
            if (annotationCrop.AsInteger() != 1)
                throw new InvalidOperationException("Revit did not retain the plan annotation crop; distant markers were not allowed to enlarge the viewport or frame family.");
        }

        /// <summary>
        /// Moves the viewport so its outline's lower-left corner lands on (x, y), shifting the box
        /// centre by the same offset.
        /// </summary>
        private static void PlaceMin(Viewport viewport, double x, double y)
        {
            Outline o = viewport.GetBoxOutline();
            viewport.SetBoxCenter(viewport.GetBoxCenter().Add(new XYZ(x - o.MinimumPoint.X, y - o.MinimumPoint.Y, 0)));
        }

        /// <summary>
        /// Moves the left edge to minX and the box centre to height centerY.
        /// </summary>
        private static void PlaceMinXCenterY(Viewport viewport, double minX, double centerY)
        {
            Outline o = viewport.GetBoxOutline();
            viewport.SetBoxCenter(viewport.GetBoxCenter().Add(new XYZ(minX - o.MinimumPoint.X, centerY - viewport.GetBoxCenter().Y, 0)));
        }

        private static void PlaceMaxYCenterX(Viewport viewport, double centerX, double maxY)
        {
            Outline o = viewport.GetBoxOutline();
            viewport.SetBoxCenter(viewport.GetBoxCenter().Add(new XYZ(centerX - viewport.GetBoxCenter().X, maxY - o.MaximumPoint.Y, 0)));
        }

        /// <summary>
        /// Moves the viewport so movingPoint lies on the same sheet line as referencePoint in the
        /// reference viewport. Vertical alignment is left to SheetDatumAlignment.Align; horizontal
        /// alignment shifts X by the difference between the two SheetAxis values.
        /// </summary>
        private static void AlignSheetAxis(Viewport moving, View movingView, XYZ movingPoint,
            Viewport reference, View referenceView, XYZ referencePoint, bool horizontal)
        {
            if (!horizontal)
            { SheetDatumAlignment.Align(movingView.Document, moving, movingView, movingPoint, reference, referenceView, referencePoint); return; }
            double target = SheetAxis(reference, referenceView, referencePoint, horizontal);
            double current = SheetAxis(moving, movingView, movingPoint, horizontal);
            double delta = target - current;
            moving.SetBoxCenter(moving.GetBoxCenter().Add(new XYZ(delta, 0, 0)));
        }

        /// <summary>
        /// Sheet coordinate of a model point: its distance from the view origin along the axis,
        /// divided by the view scale, plus the viewport centre, minus the centre of the view's
        /// paper outline. With scale 50, 2.5 ft along the axis, a centre of 1.0 ft and an outline
        /// centre of 0.02 ft, the result is 1.0 + 0.05 - 0.02 = 1.03 ft.
        /// </summary>
        private static double SheetAxis(Viewport viewport, View view, XYZ point, bool horizontal)
        {
            BoundingBoxUV outline = view.Outline;
            // A missing outline or non-positive scale throws, since both are needed to map model
            // distance to paper.
            if (outline == null || view.Scale <= 0) throw new InvalidOperationException("View paper outline is unavailable for sheet alignment.");
            XYZ right; XYZ up; ViewAxes(view, out right, out up);
            XYZ axis = horizontal ? right : up;
            double modelDistance = point.Subtract(view.Origin).DotProduct(axis);
            double paperDistance = modelDistance / view.Scale;
            double paperCenter = horizontal ? (outline.Min.U + outline.Max.U) / 2.0 : (outline.Min.V + outline.Max.V) / 2.0;
            double viewportCenter = horizontal ? viewport.GetBoxCenter().X : viewport.GetBoxCenter().Y;
            double result = viewportCenter + paperDistance - paperCenter;
            if (double.IsNaN(result) || double.IsInfinity(result)) throw new InvalidOperationException("View point has no finite sheet coordinate.");
            return result;
        }

        /// <summary>
        /// Bounds in view-axis model coordinates. The extreme starting values let the first point
        /// set all four sides, and HasValue tells real bounds from empty ones.
        /// </summary>
        private sealed class ViewGeometryBounds
        {
            internal bool HasValue;
            internal double Left = double.MaxValue;
            internal double Right = double.MinValue;
            internal double Bottom = double.MaxValue;
            internal double Top = double.MinValue;
        }

        /// <summary>
        /// The same bounds after mapping to sheet coordinates in feet.
        /// </summary>
        private sealed class SheetGeometryBounds
        {
            internal double Left;
            internal double Right;
            internal double Bottom;
            internal double Top;
            internal double CenterX { get { return (Left + Right) * 0.5; } }
        }

        private static void IncludePoint(View view, ViewGeometryBounds bounds, XYZ point)
        {
            if (point == null) return;
            double horizontal = Coordinate(view, point, true); double vertical = Coordinate(view, point, false);
            // Non-finite coordinates are skipped without setting HasValue.
            if (double.IsNaN(horizontal) || double.IsInfinity(horizontal) || double.IsNaN(vertical) || double.IsInfinity(vertical)) return;
            bounds.Left = Math.Min(bounds.Left, horizontal); bounds.Right = Math.Max(bounds.Right, horizontal);
            bounds.Bottom = Math.Min(bounds.Bottom, vertical); bounds.Top = Math.Max(bounds.Top, vertical);
            bounds.HasValue = true;
        }

        /// <summary>
        /// Recurses into nested instances using their transformed geometry, and samples curves by
        /// tessellation, polylines and meshes by their vertices, and solids by their tessellated
        /// edges. Other geometry kinds add nothing.
        /// </summary>
        private static void IncludeGeometry(View view, ViewGeometryBounds bounds, GeometryElement geometry)
        {
            if (geometry == null) return;
            foreach (GeometryObject item in geometry)
            {
                GeometryInstance instance = item as GeometryInstance;
                if (instance != null) IncludeGeometry(view, bounds, instance.GetInstanceGeometry());
                else if (item is Curve)
                { foreach (XYZ point in ((Curve)item).Tessellate()) IncludePoint(view, bounds, point); }
                else if (item is PolyLine)
                { foreach (XYZ point in ((PolyLine)item).GetCoordinates()) IncludePoint(view, bounds, point); }
                else if (item is Mesh)
                { foreach (XYZ point in ((Mesh)item).Vertices) IncludePoint(view, bounds, point); }
                else if (item is Solid)
                {
                    foreach (Edge edge in ((Solid)item).Edges)
                        foreach (XYZ point in edge.Tessellate()) IncludePoint(view, bounds, point);
                }
            }
        }

        /// <summary>
        /// Uses the opening's view-specific, visible-only geometry as the layout anchor; zero width
        /// or height throws rather than falling back to other elements.
        /// </summary>
        private static ViewGeometryBounds OpeningViewBounds(View view, FamilyInstance opening)
        {
            Options options = new Options();
            options.View = view;
            options.IncludeNonVisibleObjects = false;
            options.ComputeReferences = false;
            ViewGeometryBounds result = new ViewGeometryBounds();
            IncludeGeometry(view, result, opening.get_Geometry(options));
            if (!result.HasValue || result.Right - result.Left < 1e-9 || result.Top - result.Bottom < 1e-9)
                throw new InvalidOperationException("The visible opening geometry is unavailable for sheet layout; annotations and reference planes were not used as a fallback.");
            return result;
        }

        private static SheetGeometryBounds OpeningSheetBounds(Viewport viewport, View view, FamilyInstance opening)
        {
            return ProjectSheetBounds(viewport, view, OpeningViewBounds(view, opening));
        }

        /// <summary>
        /// Maps each side with the same formula as SheetAxis, so a side and a SheetAxis value for
        /// the same point agree.
        /// </summary>
        private static SheetGeometryBounds ProjectSheetBounds(Viewport viewport, View view, ViewGeometryBounds geometry)
        {
            BoundingBoxUV outline = view.Outline;
            if (outline == null || view.Scale <= 0) throw new InvalidOperationException("View paper outline is unavailable for opening geometry layout.");
            XYZ center = viewport.GetBoxCenter();
            double paperCenterX = (outline.Min.U + outline.Max.U) * 0.5;
            double paperCenterY = (outline.Min.V + outline.Max.V) * 0.5;
            return new SheetGeometryBounds
            {
                Left = center.X + geometry.Left / view.Scale - paperCenterX,
                Right = center.X + geometry.Right / view.Scale - paperCenterX,
                Bottom = center.Y + geometry.Bottom / view.Scale - paperCenterY,
                Top = center.Y + geometry.Top / view.Scale - paperCenterY
            };
        }

        private static void MergeSheetBounds(SheetGeometryBounds target, SheetGeometryBounds source)
        {
            target.Left = Math.Min(target.Left, source.Left);
            target.Right = Math.Max(target.Right, source.Right);
            target.Bottom = Math.Min(target.Bottom, source.Bottom);
            target.Top = Math.Max(target.Top, source.Top);
        }

        /// <summary>
        /// Projects all eight corners of the crop box, transformed to model space, so the plan's
        /// sheet extent is its crop rather than its visible content.
        /// </summary>
        private static SheetGeometryBounds ViewCropSheetBounds(Viewport viewport, View view)
        {
            BoundingBoxXYZ crop = view.CropBox;
            if (crop == null) throw new InvalidOperationException("The plan crop geometry is unavailable for sheet layout.");
            ViewGeometryBounds bounds = new ViewGeometryBounds();
            foreach (double x in new[] { crop.Min.X, crop.Max.X })
                foreach (double y in new[] { crop.Min.Y, crop.Max.Y })
                    foreach (double z in new[] { crop.Min.Z, crop.Max.Z })
                        IncludePoint(view, bounds, crop.Transform.OfPoint(new XYZ(x, y, z)));
            if (!bounds.HasValue) throw new InvalidOperationException("The plan crop geometry has no usable sheet bounds.");
            return ProjectSheetBounds(viewport, view, bounds);
        }

        /// <summary>
        /// Adds the view-space box of every text note tagged with the key and one of the roles;
        /// notes without a bounding box in the view are skipped.
        /// </summary>
        private void IncludeOwnedTextBounds(SheetGeometryBounds result, string key, Viewport viewport,
            View view, string[] textRoles)
        {
            foreach (TextNote note in new FilteredElementCollector(document, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
                .Where(note => textRoles.Any(role => RevitViewOwnership.IsRecorded(note, key + "|" + role))))
            {
                BoundingBoxXYZ box = note.get_BoundingBox(view);
                if (box == null) continue;
                ViewGeometryBounds bounds = new ViewGeometryBounds();
                foreach (double x in new[] { box.Min.X, box.Max.X })
                    foreach (double y in new[] { box.Min.Y, box.Max.Y })
                        foreach (double z in new[] { box.Min.Z, box.Max.Z })
                            IncludePoint(view, bounds, box.Transform.OfPoint(new XYZ(x, y, z)));
                if (bounds.HasValue) MergeSheetBounds(result, ProjectSheetBounds(viewport, view, bounds));
            }
        }

        private static void IncludeBox(View view, ViewGeometryBounds bounds, BoundingBoxXYZ box)
        {
            if (box == null) return;
            foreach (double x in new[] { box.Min.X, box.Max.X })
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            foreach (double z in new[] { box.Min.Z, box.Max.Z })
                IncludePoint(view, bounds, box.Transform.OfPoint(new XYZ(x, y, z)));
        }

        /// <summary>
        /// Works like IncludeOwnedTextBounds but for any non-type element, so break lines and
        /// dimensions can be measured too.
        /// </summary>
        private void IncludeOwnedElementBounds(SheetGeometryBounds result, string key, Viewport viewport, View view,
            params string[] roles)
        {
            foreach (Element element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType()
                .Where(element => roles.Any(role => RevitViewOwnership.IsRecorded(element, key + "|" + role))))
            {
                ViewGeometryBounds bounds = new ViewGeometryBounds();
                IncludeBox(view, bounds, element.get_BoundingBox(view));
                if (bounds.HasValue) MergeSheetBounds(result, ProjectSheetBounds(viewport, view, bounds));
            }
        }

        /// <summary>
        /// Elevation and section extent: opening geometry plus the tagged labels.
        /// </summary>
        private SheetGeometryBounds ContentSheetBounds(string key, Viewport viewport, View view,
            FamilyInstance opening, params string[] textRoles)
        {
            SheetGeometryBounds result = OpeningSheetBounds(viewport, view, opening);
            IncludeOwnedTextBounds(result, key, viewport, view, textRoles);
            return result;
        }

        /// <summary>
        /// Plan extent: crop box plus the tagged labels.
        /// </summary>
        private SheetGeometryBounds PlanContentSheetBounds(string key, Viewport viewport, View view,
            params string[] textRoles)
        {
            SheetGeometryBounds result = ViewCropSheetBounds(viewport, view);
            IncludeOwnedTextBounds(result, key, viewport, view, textRoles);
            return result;
        }

        /// <summary>
        /// Moves the viewport horizontally only, by the gap between the two opening-geometry
        /// centres on the sheet.
        /// </summary>
        private static void AlignOpeningCenter(Viewport moving, View movingView, FamilyInstance movingOpening,
            Viewport reference, View referenceView, FamilyInstance referenceOpening)
        {
            SheetGeometryBounds movingBounds = OpeningSheetBounds(moving, movingView, movingOpening);
            SheetGeometryBounds referenceBounds = OpeningSheetBounds(reference, referenceView, referenceOpening);
            moving.SetBoxCenter(moving.GetBoxCenter().Add(new XYZ(referenceBounds.CenterX - movingBounds.CenterX, 0, 0)));
        }

        /// <summary>
        /// The section extent includes its break and label, and the elevation extent includes any
        /// tagged height dimensions. The section moves only sideways so its left extent sits gapMm
        /// right of the elevation's: with the elevation's right side at 200 mm and the section's
        /// left side at 150 mm, a 30 mm gap moves the section by 80 mm.
        /// </summary>
        private void PlaceSectionRightOf(string key, Viewport section, View sectionView, FamilyInstance opening,
            Viewport elevation, View elevationView, FamilyInstance elevationOpening, double gapMm)
        {
            SheetGeometryBounds sectionBounds = OpeningSheetBounds(section, sectionView, opening);
            IncludeOwnedElementBounds(sectionBounds, key, section, sectionView, "SECTION_BREAK", "TXT_S");
            SheetGeometryBounds reference = OpeningSheetBounds(elevation, elevationView, elevationOpening);
            IncludeOwnedElementBounds(reference, key, elevation, elevationView, "DIM_H", "DIM_H_CHAIN", "DIM_H_TOTAL");
            double target = reference.Right + Mm(gapMm);
            section.SetBoxCenter(section.GetBoxCenter().Add(new XYZ(target - sectionBounds.Left, 0, 0)));
        }

        /// <summary>
        /// Moves the viewport vertically only, so the top of its crop lands at targetTop.
        /// </summary>
        private static void PlacePlanCropBelow(Viewport moving, View movingView, double targetTop)
        {
            SheetGeometryBounds bounds = ViewCropSheetBounds(moving, movingView);
            moving.SetBoxCenter(moving.GetBoxCenter().Add(new XYZ(0, targetTop - bounds.Top, 0)));
        }

        /// <summary>
        /// Repeats the per-group alignment for the first layout, then aligns every other layout's
        /// elevation and plan to that first one and rebuilds its section and plan placement. It
        /// ends by requiring plan and elevation opening centres to agree within 0.1 mm, and a
        /// failure there aborts the whole Prepare transaction.
        /// </summary>
        private void NormalizeGeometryLayout(IList<FrameLayout> frames)
        {
            if (frames == null || frames.Count == 0) return;
            FrameLayout first = frames[0];
            AlignSheetAxis(first.Section, first.SectionView, first.ElevationDatum,
                first.Elevation, first.ElevationView, first.ElevationDatum, false);
            PlaceSectionRightOf(first.Key, first.Section, first.SectionView, first.Opening, first.Elevation,
                first.ElevationView, first.Opening, 30);
            PlacePlanCropBelow(first.Plan, first.PlanView,
                Math.Min(OpeningSheetBounds(first.Elevation, first.ElevationView, first.Opening).Bottom,
                         OpeningSheetBounds(first.Section, first.SectionView, first.Opening).Bottom) - Mm(10));
            AlignOpeningCenter(first.Plan, first.PlanView, first.Opening, first.Elevation, first.ElevationView, first.Opening);
            document.Regenerate();

            for (int position = 1; position < frames.Count; position++)
            {
                FrameLayout item = frames[position];
                AlignSheetAxis(item.Elevation, item.ElevationView, item.ElevationDatum,
                    first.Elevation, first.ElevationView, first.ElevationDatum, false);
                // Each section aligns to its own elevation's datum, not to the first layout's.
                AlignSheetAxis(item.Section, item.SectionView, item.ElevationDatum,
                    item.Elevation, item.ElevationView, item.ElevationDatum, false);
                PlaceSectionRightOf(item.Key, item.Section, item.SectionView, item.Opening, item.Elevation,
                    item.ElevationView, item.Opening, 30);
                AlignSheetAxis(item.Plan, item.PlanView, item.PlanDatum, first.Plan, first.PlanView, first.PlanDatum, false);
                AlignOpeningCenter(item.Plan, item.PlanView, item.Opening, item.Elevation, item.ElevationView, item.Opening);
                document.Regenerate();
            }

            foreach (FrameLayout item in frames)
            {
                double openingCenterOffset = Math.Abs(OpeningSheetBounds(item.Plan, item.PlanView, item.Opening).CenterX -
                    OpeningSheetBounds(item.Elevation, item.ElevationView, item.Opening).CenterX);
                if (openingCenterOffset > Mm(0.1))
                    throw new InvalidOperationException("Plan and elevation opening geometry did not retain center-to-center sheet alignment.");
            }
        }

        /// <summary>
        /// Gives every frame, doors and windows alike, one common bottom and one rounded height,
        /// then refits each frame's position and rounded width to its own content.
        /// </summary>
        private void NormalizeFrames(IList<FrameLayout> frames)
        {
            if (frames == null || frames.Count == 0) return;
            // The common frame is intentionally fit to already arranged views.
            // Regenerate before measuring all rendered annotation geometry.
            document.Regenerate();
            // The common bottom is the lowest plan content minus 25 mm; the common top is the
            // highest elevation or section content plus 20 mm.
            double bottom = frames.Min(item => PlanContentSheetBounds(item.Key, item.Plan, item.PlanView,
                "TXT_P", "TXT_IN_P", "TXT_OUT_P").Bottom) - Mm(25);
            double top = frames.Max(item => Math.Max(
                ContentSheetBounds(item.Key, item.Elevation, item.ElevationView, item.Opening,
                    "TXT_E").Top,
                ContentSheetBounds(item.Key, item.Section, item.SectionView, item.Opening,
                    "TXT_S", "TXT_IN_S", "TXT_OUT_S").Top)) + Mm(20);
            double height = RoundedFrameLength(top - bottom);
            // A height of 1 mm or less throws and rolls back the whole transaction.
            if (height <= Mm(1)) throw new InvalidOperationException("The common frame height could not be calculated from the arranged view rows.");
            foreach (FrameLayout item in frames)
            {
                SheetGeometryBounds elevation = ContentSheetBounds(item.Key, item.Elevation, item.ElevationView, item.Opening, "TXT_E");
                SheetGeometryBounds section = ContentSheetBounds(item.Key, item.Section, item.SectionView, item.Opening, "TXT_S", "TXT_IN_S", "TXT_OUT_S");
                SheetGeometryBounds plan = PlanContentSheetBounds(item.Key, item.Plan, item.PlanView, "TXT_P", "TXT_IN_P", "TXT_OUT_P");
                double left = Math.Min(Math.Min(elevation.Left, section.Left), plan.Left) - Mm(20);
                double right = Math.Max(Math.Max(elevation.Right, section.Right), plan.Right) + Mm(20);
                double width = RoundedFrameLength(right - left);
                // targetRight is the x where the frame is inserted: content right minus rounded
                // width, as when the frame was created.
                double targetRight = right - width;
                LocationPoint frameLocation = item.Frame.Location as LocationPoint;
                if (frameLocation == null) throw new InvalidOperationException("A sheet frame insertion point is unavailable.");
                double deltaX = targetRight - frameLocation.Point.X;
                double deltaY = bottom - frameLocation.Point.Y;
                // Frames already in place are not moved; the size is written in any case.
                if (Math.Abs(deltaX) > 1e-12 || Math.Abs(deltaY) > 1e-12)
                    ElementTransformUtils.MoveElement(document, item.Frame.Id, new XYZ(deltaX, deltaY, 0));
                SetLength(item.Frame, new[] { "WIDTH", "Width" }, width);
                SetLength(item.Frame, new[] { "HEIGHT", "Height" }, height);
            }
        }

        /// <summary>
        /// Doors form a row from x = 25 mm at their current height, and windows form a second row
        /// below it. Both rows are sorted by type mark in natural order.
        /// </summary>
        private void ArrangeCategoryRows(IList<FrameLayout> frames)
        {
            List<FrameLayout> doors = frames.Where(item => item.Door).OrderBy(item => item.Mark, new NaturalStringComparer()).ToList();
            List<FrameLayout> windows = frames.Where(item => !item.Door).OrderBy(item => item.Mark, new NaturalStringComparer()).ToList();
            double? maxY = ArrangeRow(doors, Mm(25), null);
            double? windowTarget = null;
            if (maxY.HasValue && windows.Count > 0)
            {
                // Only the first window's height is read; after NormalizeFrames all frames share
                // the same height.
                Parameter height = Find(windows[0].Frame, new[] { "HEIGHT", "Height" });
                if (height == null || height.StorageType != StorageType.Double)
                    throw new InvalidOperationException("The window frame height is unavailable for row layout.");
                // The window row's bottom is the door row's y minus 25 mm minus the window height,
                // which puts the window frames' top 25 mm below the door row's y: 2.0 ft − 0.082
                // ft − 0.9 ft = 1.018 ft. Without doors, the windows keep their own height.
                windowTarget = maxY.Value - Mm(25) - height.AsDouble();
            }
            ArrangeRow(windows, Mm(25), windowTarget);
        }

        /// <summary>
        /// Moves each layout so its frame's insertion point lands at the running x, and at
        /// targetBottom or at its own y when that is null. x advances by frame width plus 25 mm.
        /// Returns the y used for the last frame, or null for an empty row.
        /// </summary>
        private double? ArrangeRow(IList<FrameLayout> row, double startX, double? targetBottom)
        {
            if (row == null || row.Count == 0) return null;
            double x = startX;
            double? rowTop = null;
            foreach (FrameLayout item in row)
            {
                LocationPoint location = item.Frame.Location as LocationPoint;
                Parameter width = Find(item.Frame, new[] { "WIDTH", "Width" });
                if (location == null || width == null || width.StorageType != StorageType.Double)
                    throw new InvalidOperationException("A frame boundary is unavailable for ordered row layout.");
                double target = targetBottom ?? location.Point.Y;
                double deltaX = x - location.Point.X;
                double deltaY = target - location.Point.Y;
                MoveLayout(item, deltaX, deltaY);
                rowTop = target;
                x += width.AsDouble() + Mm(25);
            }
            return rowTop;
        }

        /// <summary>
        /// Moves all three viewports and the frame by the same delta, so their alignment relative
        /// to one another is kept; negligible deltas do nothing.
        /// </summary>
        private void MoveLayout(FrameLayout item, double dx, double dy)
        {
            XYZ delta = new XYZ(dx, dy, 0);
            if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12) return;
            item.Elevation.SetBoxCenter(item.Elevation.GetBoxCenter().Add(delta));
            item.Section.SetBoxCenter(item.Section.GetBoxCenter().Add(delta));
            item.Plan.SetBoxCenter(item.Plan.GetBoxCenter().Add(delta));
            ElementTransformUtils.MoveElement(document, item.Frame.Id, delta);
        }

        /// <summary>
        /// Sorts a copy of the bundles: doors first, then by type mark in natural order, then by
        /// identity label ignoring case under the current culture.
        /// </summary>
        private List<SheetOpeningBundle> OrderedBundles(IEnumerable<SheetOpeningBundle> bundles)
        {
            List<SheetOpeningBundle> result = bundles.ToList();
            NaturalStringComparer natural = new NaturalStringComparer();
            result.Sort((left, right) =>
            {
                FamilyInstance a = document.GetElement(left.Opening.RepresentativeId) as FamilyInstance;
                FamilyInstance b = document.GetElement(right.Opening.RepresentativeId) as FamilyInstance;
                // Bundles whose opening no longer resolves count as non-doors with an empty mark.
                int category = (a != null && IsDoor(a) ? 0 : 1).CompareTo(b != null && IsDoor(b) ? 0 : 1);
                if (category != 0) return category;
                int mark = natural.Compare(a == null ? "" : TypeMark(a), b == null ? "" : TypeMark(b));
                if (mark != 0) return mark;
                return string.Compare(left.Opening.Identity.Label, right.Opening.Identity.Label,
                    StringComparison.CurrentCultureIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Rotates about an axis through the instance's location point along the view direction;
        /// elements without a point location stay unrotated.
        /// </summary>
        private void Rotate(Element item, double angle, View view)
        {
            LocationPoint point = item.Location as LocationPoint;
            if (point != null)
                ElementTransformUtils.RotateElement(document, item.Id, Line.CreateBound(point.Point, point.Point.Add(view.ViewDirection)), angle);
        }

        /// <summary>
        /// Compares runs of digits by numeric value and other characters upper-cased, so D2 sorts
        /// before D10.
        /// </summary>
        private sealed class NaturalStringComparer : IComparer<string>
        {
            public int Compare(string left, string right)
            {
                left = left ?? ""; right = right ?? ""; int a = 0, b = 0;
                while (a < left.Length && b < right.Length)
                {
                    bool numberA = char.IsDigit(left[a]); bool numberB = char.IsDigit(right[b]);
                    if (numberA && numberB)
                    {
                        int i = a, j = b;
                        while (i < left.Length && char.IsDigit(left[i])) i++;
                        while (j < right.Length && char.IsDigit(right[j])) j++;
                        // Leading zeros are stripped, and all-zero runs become "0". A shorter run
                        // is a smaller number, and equal lengths compare digit by digit: "10"
                        // against "9" gives 1, and "007" against "7" is equal.
                        string x = left.Substring(a, i - a).TrimStart('0'), y = right.Substring(b, j - b).TrimStart('0');
                        if (x.Length == 0) x = "0"; if (y.Length == 0) y = "0";
                        int length = x.Length.CompareTo(y.Length); if (length != 0) return length;
                        int value = string.CompareOrdinal(x, y); if (value != 0) return value;
                        a = i; b = j;
                    }
                    else
                    {
                        int value = char.ToUpperInvariant(left[a]).CompareTo(char.ToUpperInvariant(right[b]));
                        if (value != 0) return value; a++; b++;
                    }
                }
                // When one string runs out first, the shorter remainder sorts first; full ties
                // fall back to an ignore-case, culture-aware comparison of the whole strings.
                return (left.Length - a).CompareTo(right.Length - b) != 0 ? (left.Length - a).CompareTo(right.Length - b) : string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private static void Activate(FamilySymbol symbol) { if (!symbol.IsActive) symbol.Activate(); }

        /// <summary>
        /// Sets the jag depth and width to 100 mm and the masking depth and both extents to 500 mm
        /// wherever these parameters exist and are writable; missing ones are skipped.
        /// </summary>
        private static void ConfigureBreak(Element item)
        {
            SetLength(item, new[] { "Jag Depth" }, Mm(100));
            SetLength(item, new[] { "Jag Width" }, Mm(100));
            SetLength(item, new[] { "Masking depth" }, Mm(500));
            SetLength(item, new[] { "left" }, Mm(500));
            SetLength(item, new[] { "right" }, Mm(500));
        }

        private static void Mark(Element item, string key) { RevitViewOwnership.Mark(item, key); }
        /// <summary>
        /// Only detail elements can be reordered; any failure becomes a report warning instead of
        /// aborting the group.
        /// </summary>
        private void TryBringToFront(View view, Element item)
        {
            try
            {
                if (Autodesk.Revit.DB.DetailElementOrderUtils.IsDetailElement(document, view, item.Id))
                    Autodesk.Revit.DB.DetailElementOrderUtils.BringToFront(document, view, item.Id);
            }
            catch (Exception exception) { report.AppendLine("Draw order warning in " + view.Name + ": " + exception.Message); }
        }

        private void TrySendToBack(View view, Element item)
        {
            try
            {
                if (Autodesk.Revit.DB.DetailElementOrderUtils.IsDetailElement(document, view, item.Id))
                    Autodesk.Revit.DB.DetailElementOrderUtils.SendToBack(document, view, item.Id);
            }
            catch (Exception exception) { report.AppendLine("Draw order warning in " + view.Name + ": " + exception.Message); }
        }
        private static void SetLength(Element item, IEnumerable<string> names, double value)
        { Parameter p = Find(item, names); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(value); }

        /// <summary>
        /// Writes each length on the instance first. Lengths that cannot be set there go onto a
        /// newly duplicated type with a unique generated name, and the instance is switched to that
        /// type. A type parameter that is missing or rejected throws and fails the group.
        /// </summary>
        private static void SetFamilyLengths(FamilyInstance item, params KeyValuePair<string[], double>[] values)
        {
            List<KeyValuePair<string[], double>> unresolved = new List<KeyValuePair<string[], double>>();
            foreach (KeyValuePair<string[], double> value in values)
            {
                Parameter p = Find(item, value.Key);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(value.Value);
                else unresolved.Add(value);
            }
            if (unresolved.Count == 0) return;

            FamilySymbol copy = (FamilySymbol)item.Symbol.Duplicate("ZENTANOR_AUTO_" + Guid.NewGuid().ToString("N"));
            item.ChangeTypeId(copy.Id);
            foreach (KeyValuePair<string[], double> value in unresolved)
            {
                Parameter p = Find(copy, value.Key);
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double || !p.Set(value.Value))
                    throw new InvalidOperationException("Required family length parameter is unavailable: " + string.Join("/", value.Key));
            }
        }
        private static void SetText(Element item, IEnumerable<string> names, string value)
        { Parameter p = Find(item, names); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(value ?? ""); }
        private static void SetYesNo(Element item, IEnumerable<string> names, bool value)
        { Parameter p = Find(item, names); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(value ? 1 : 0); }
        /// <summary>
        /// Returns the first parameter, in the element's own order, whose definition name matches
        /// any candidate ignoring case; with no match it returns null.
        /// </summary>
        private static Parameter Find(Element item, IEnumerable<string> names)
        { foreach (Parameter p in item.Parameters) if (names.Any(name => string.Equals(name, p.Definition.Name, StringComparison.OrdinalIgnoreCase))) return p; return null; }
        /// <summary>
        /// Picks the Set overload from the value's runtime type: a string, an int, or anything else
        /// converted to double. A missing or read-only parameter is skipped.
        /// </summary>
        private static void SetBuiltIn(Element item, BuiltInParameter id, object value)
        {
            Parameter p = item.get_Parameter(id); if (p == null || p.IsReadOnly) return;
            if (value is string) p.Set((string)value); else if (value is int) p.Set((int)value); else p.Set(Convert.ToDouble(value));
        }
        private static double TypeLength(FamilyInstance item, BuiltInParameter id, double fallback)
        { Parameter p = item.Symbol.get_Parameter(id); return p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0 ? p.AsDouble() : fallback; }
        private static double InstanceLength(FamilyInstance item, BuiltInParameter id, double fallback)
        { Parameter p = item.get_Parameter(id); return p == null || p.StorageType != StorageType.Double ? fallback : p.AsDouble(); }
        /// <summary>
        /// Uses the opening's level first, then the wall's base constraint, and throws when neither
        /// resolves to a level.
        /// </summary>
        private double LevelElevation(FamilyInstance item, Wall wall)
        {
            Level level = document.GetElement(item.LevelId) as Level;
            if (level != null) return level.Elevation;
            Parameter wallLevel = wall == null ? null : wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
            level = wallLevel == null ? null : document.GetElement(wallLevel.AsElementId()) as Level;
            if (level == null) throw new InvalidOperationException("Opening and host wall have no resolvable datum level.");
            return level.Elevation;
        }
        /// <summary>
        /// Type mark of the family type, or an empty string when the parameter or its value is
        /// missing.
        /// </summary>
        private static string TypeMark(FamilyInstance item) { Parameter p = item.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK); return p == null ? "" : p.AsString() ?? ""; }
        private static bool IsDoor(FamilyInstance item) { return item.Category != null && item.Category.Id.ValueCompat() == (int)BuiltInCategory.OST_Doors; }
        /// <summary>
        /// Converts feet to millimetres by multiplying by 304.8, rounds through SheetLayoutCore,
        /// and converts back.
        /// </summary>
        private static double RoundedFrameLength(double value) { return Mm(SheetLayoutCore.RoundedFrameSizeMm(value * 304.8)); }
        /// <summary>
        /// Converts millimetres to internal feet: Mm(304.8) is 1 ft, and Mm(25) is about 0.082 ft.
        /// </summary>
        private static double Mm(double value) { return value / 304.8; }
    }
}
