/*
 * Reads Revit element geometry into planar-face candidates, measures them against a reference
 * plane, and lists the outcomes in a Windows Forms results window. GeometryAnalyzer.Extract
 * resolves a target, walks its solids and nested instances under accumulated transforms, and keeps
 * planar faces with sampled boundary points, while everything it cannot use is flagged on the
 * ElementGeometryResult. RelevantFaceClassificationContract.Evaluate turns those candidates into a
 * FaceDistanceResult through PlaneMath, refusing to measure when face selection is ambiguous or a
 * tilted face has a curved trim. It passes most outcomes through PlaneMath.RequireCompleteGeometry
 * together with the recorded flags. InspectionResultsWindow tallies and lists
 * AlignmentInspectionResult rows, and its closing is held back until the owner confirms cleanup.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using Control = System.Windows.Forms.Control;

namespace Zalnetra.PlaneAlignmentCheck
{
    /// <summary>
    /// One row of inspection output: the target, its display text, the measured alignment, a
    /// tri-state view-set flag and an optional visual note.
    /// </summary>
    internal sealed class AlignmentInspectionResult
    {
        internal TargetReference Target;
        internal string ElementIdText;
        internal string Category;
        internal FaceDistanceResult Measurement;
        internal bool? CandidateInInspectionViewSet;
        internal string VisualNote;

        /// <summary>
        /// True only for a non-linked target whose measurement failed; a null target or measurement
        /// yields false instead of throwing.
        /// </summary>
        internal bool IsHostFailure
        {
            get
            {
                return Target != null && !Target.IsLinked && Measurement != null && Measurement.State == AlignmentState.Fail;
            }
        }

        internal ElementId HostElementId
        {
            // Falls back to InvalidElementId when no target is set, so callers can pass the value
            // on without a null check.
            get { return Target == null ? ElementId.InvalidElementId : Target.HostElementId; }
        }
    }

    /// <summary>
    /// A face in model coordinates: origin and normal have already been put through the instance
    /// transform, and the normal is renormalised after transforming.
    /// </summary>
    internal sealed class PlanarFaceCandidate
    {
        internal Vector3d Origin;
        internal Vector3d Normal;
        internal double AreaSquareFeet;
        /// <summary>
        /// Boundary points rather than true extrema: two endpoints per straight edge and 129
        /// samples per bound curved edge, so shared vertices appear more than once.
        /// </summary>
        internal readonly List<Vector3d> BoundaryExtrema = new List<Vector3d>();
        /// <summary>
        /// Set as soon as any edge is not a Line, even when that edge is unbound and added no
        /// points.
        /// </summary>
        internal bool HasNonLinearBoundary;
    }

    internal sealed class ElementGeometryResult
    {
        internal TargetReference Target;
        internal readonly List<PlanarFaceCandidate> PlanarFaces = new List<PlanarFaceCandidate>();
        internal string Limitation;
        /// <summary>
        /// A bit set; RecordUnsupported ORs each kind in, so several kinds can be present at once.
        /// </summary>
        internal UnsupportedGeometryKind UnsupportedGeometry;
        internal readonly StringBuilder UnsupportedDetails = new StringBuilder();

        /// <summary>
        /// Records a kind of geometry that was skipped, keeping the flag even when the detail text
        /// is empty.
        /// </summary>
        internal void RecordUnsupported(UnsupportedGeometryKind kind, string detail)
        {
            UnsupportedGeometry |= kind;
            // Details are appended only while the buffer is under 1800 characters, so the last
            // line added can take it past that size, and after that only flags accumulate.
            if (!string.IsNullOrWhiteSpace(detail) && UnsupportedDetails.Length < 1800)
            {
                UnsupportedDetails.AppendLine(detail.Trim());
            }
        }
    }

    internal static class GeometryAnalyzer
    {
        /// <summary>
        /// Produces the planar-face candidates for one target; on an unreadable element or geometry
        /// it returns early with Limitation set and an empty face list, which Evaluate reports as
        /// its reason.
        /// </summary>
        internal static ElementGeometryResult Extract(TargetReference target)
        {
            ElementGeometryResult result = new ElementGeometryResult { Target = target };
            Transform instanceTransform;
            // The transform returned alongside the element is applied to every point, vector and
            // curve read below, placing faces in the coordinates the reference plane is measured
            // in.
            Element element = target.ResolveElement(out instanceTransform);
            if (element == null)
            {
                result.Limitation = "The element or its linked document is unavailable.";
                return result;
            }

            Options options = new Options();
            // No references and only visible objects at fine detail: the faces are used purely for
            // measurement, not for creating dimensions or selections.
            options.ComputeReferences = false;
            options.IncludeNonVisibleObjects = false;
            options.DetailLevel = ViewDetailLevel.Fine;

            GeometryElement geometry;
            try
            {
                geometry = element.get_Geometry(options);
            }
            catch (Exception exception)
            {
                result.Limitation = "Geometry could not be read: " + exception.Message;
                return result;
            }
            if (geometry == null)
            {
                result.Limitation = "No processable geometry was returned.";
                return result;
            }
            ReadGeometry(geometry, instanceTransform, result);
            // Only reached with Limitation still null, so an element whose solids were all
            // rejected gets this generic reason while its UnsupportedDetails keep the specifics.
            if (result.PlanarFaces.Count == 0 && result.Limitation == null)
            {
                result.Limitation = "No planar solid face was found.";
            }
            return result;
        }

        /// <summary>
        /// Recursive walk: solids yield faces, meshes are flagged, instances are descended into
        /// with the composed transform, and any other object type, such as a bare curve, is ignored
        /// without a flag.
        /// </summary>
        private static void ReadGeometry(GeometryElement geometry, Transform transform, ElementGeometryResult result)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if (solid != null)
                {
                    // Faceless solids are skipped without a record; in contrast, a solid whose
                    // volume cannot be read, or whose volume is at or below 1e-8, is flagged.
                    if (solid.Faces.Size == 0) continue;
                    double solidVolume;
                    try { solidVolume = solid.Volume; }
                    catch (Exception exception)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A solid volume could not be read: " + exception.Message);
                        continue;
                    }
                    // A solid with faces but no volume is treated as a surface, not as proof of an
                    // exterior side, so none of its faces become candidates.
                    if (solidVolume <= 1e-8)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A non-volumetric solid with faces was not used as exterior proof.");
                        continue;
                    }
                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace planar = face as PlanarFace;
                        // A curved face is flagged but the loop continues, so the planar faces of
                        // the same solid still become candidates.
                        if (planar == null)
                        {
                            result.RecordUnsupported(UnsupportedGeometryKind.NonPlanarFace, "A solid contains a non-planar face.");
                            continue;
                        }
                        // Faces with area at or below 1e-8 square feet are dropped without a flag.
                        if (planar.Area <= 1e-8) continue;
                        try
                        {
                            PlanarFaceCandidate candidate = new PlanarFaceCandidate
                            {
                                Origin = ReferenceGeometry.ToMath(transform.OfPoint(planar.Origin)),
                                Normal = ReferenceGeometry.ToMath(transform.OfVector(planar.FaceNormal).Normalize()),
                                AreaSquareFeet = planar.Area
                            };
                            CaptureBoundary(planar, transform, candidate);
                            // A candidate is kept only with at least one boundary point, which
                            // Evaluate relies on when it reads BoundaryExtrema[0].
                            if (candidate.BoundaryExtrema.Count > 0)
                                result.PlanarFaces.Add(candidate);
                            else
                                result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A planar face has no readable trimmed boundary.");
                        }
                        catch (Exception exception)
                        {
                            result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "A planar face could not be transformed or read: " + exception.Message);
                        }
                    }
                    // Skips the Mesh and GeometryInstance tests below, which a Solid can never
                    // pass.
                    continue;
                }

                Mesh mesh = geometryObject as Mesh;
                if (mesh != null)
                {
                    result.RecordUnsupported(UnsupportedGeometryKind.Mesh, "A mesh geometry object is present beside the planar candidates.");
                    continue;
                }

                GeometryInstance instance = geometryObject as GeometryInstance;
                if (instance != null)
                {
                    GeometryElement symbolGeometry;
                    try { symbolGeometry = instance.GetSymbolGeometry(); }
                    catch (Exception exception)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "Nested instance geometry could not be read: " + exception.Message);
                        continue;
                    }
                    if (symbolGeometry == null)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "Nested instance geometry was unavailable.");
                        continue;
                    }
                    // Composes the outer transform with the instance transform, so nested levels
                    // accumulate; a failure anywhere inside this instance is recorded once and the
                    // walk goes on with its siblings.
                    try { ReadGeometry(symbolGeometry, transform.Multiply(instance.Transform), result); }
                    catch (Exception exception)
                    {
                        result.RecordUnsupported(UnsupportedGeometryKind.UnreadableNestedGeometry, "Nested instance geometry could not be traversed: " + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the candidate's boundary points from every edge loop, outer and inner,
        /// transforming each curve into model coordinates first.
        /// </summary>
        private static void CaptureBoundary(PlanarFace face, Transform transform, PlanarFaceCandidate candidate)
        {
            foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
            {
                foreach (Curve originalCurve in loop)
                {
                    Curve curve = originalCurve.CreateTransformed(transform);
                    Line line = curve as Line;
                    if (line != null)
                    {
                        candidate.BoundaryExtrema.Add(ReferenceGeometry.ToMath(line.GetEndPoint(0)));
                        candidate.BoundaryExtrema.Add(ReferenceGeometry.ToMath(line.GetEndPoint(1)));
                        continue;
                    }

                    candidate.HasNonLinearBoundary = true;
                    if (curve.IsBound)
                    {
                        // Samples at normalised parameters 0, 1/128, ..., 1, which gives 129
                        // points with both ends included; for example index 64 evaluates the
                        // midpoint at 0.5.
                        for (int index = 0; index <= 128; index++)
                        {
                            XYZ point = curve.Evaluate(index / 128d, true);
                            candidate.BoundaryExtrema.Add(ReferenceGeometry.ToMath(point));
                        }
                    }
                }
            }
        }
    }

    internal static class RelevantFaceClassificationContract
    {
        internal const bool IsConfirmed = true;

        /// <summary>
        /// Measures one element's selected faces against the reference plane; every early exit
        /// returns NotEvaluated with a reason rather than a pass or fail.
        /// </summary>
        internal static FaceDistanceResult Evaluate(
            ElementGeometryResult geometry,
            PlaneReference reference,
            bool exact,
            double toleranceFeet)
        {
            if (reference == null || reference.Equation == null)
                return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "A reference plane is required." };
            if (geometry == null || geometry.PlanarFaces.Count == 0)
                return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = geometry == null ? "Geometry is unavailable." : geometry.Limitation };

            // Index records each face's position in PlanarFaces so the selection's Indices can be
            // mapped back to the original candidates.
            List<FaceCandidateData> candidates = new List<FaceCandidateData>();
            for (int index = 0; index < geometry.PlanarFaces.Count; index++)
            {
                PlanarFaceCandidate face = geometry.PlanarFaces[index];
                candidates.Add(new FaceCandidateData
                {
                    Index = index,
                    Origin = face.Origin,
                    Normal = face.Normal,
                    Area = face.AreaSquareFeet,
                    Boundary = face.BoundaryExtrema,
                    HasUnsupportedCurvedBoundary = face.HasNonLinearBoundary
                });
            }

            RelevantFaceSelection selection = PlaneMath.SelectRelevantFacingFaces(reference.Equation, candidates);
            // The ambiguous result still goes through RequireCompleteGeometry, so the geometry
            // flags recorded during extraction travel with it.
            if (selection.IsAmbiguous)
            {
                return PlaneMath.RequireCompleteGeometry(
                    new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = selection.Reason },
                    geometry.UnsupportedGeometry,
                    geometry.UnsupportedDetails.ToString());
            }

            List<Vector3d> relevantBoundary = new List<Vector3d>();
            // Assumes a non-ambiguous selection holds at least one index; the first selected face
            // supplies the plane, while the boundary below gathers points from all selected faces.
            PlanarFaceCandidate first = geometry.PlanarFaces[selection.Indices[0]];
            bool hasCurvedBoundary = false;
            foreach (int index in selection.Indices)
            {
                PlanarFaceCandidate face = geometry.PlanarFaces[index];
                relevantBoundary.AddRange(face.BoundaryExtrema);
                // A single curved-trimmed face among the selected ones marks the whole group as
                // curved.
                hasCurvedBoundary = hasCurvedBoundary || face.HasNonLinearBoundary;
            }
            PlaneEquation faceEquation;
            try
            {
                // The plane passes through the first boundary point rather than Origin; that list
                // is never empty because ReadGeometry drops faces without boundary points.
                faceEquation = new PlaneEquation(first.BoundaryExtrema[0], first.Normal, 1e-8);
            }
            catch (ArgumentException)
            {
                // Unlike the other exits this result skips RequireCompleteGeometry, so recorded
                // unsupported geometry is not attached to it.
                return new FaceDistanceResult { State = AlignmentState.NotEvaluated, Reason = "The relevant face has a degenerate normal." };
            }

            // There is no conservative exact plane band for a curved trim. When the
            // selected face is genuinely tilted and has a curved boundary, the
            // sampled extrema would otherwise justify an unproven pass or fail.
            // Coplanar curved faces remain measurable because their normal-angle
            // proof is exact even if the boundary carrier is not a line.
            double normalAlignment = Math.Abs(reference.Equation.Normal.Dot(faceEquation.Normal));
            // Rounding can push the absolute dot product slightly above 1, and Acos would then
            // return NaN, leaving the tilt test below false.
            if (normalAlignment > 1.0) normalAlignment = 1.0;
            double normalAngle = Math.Acos(normalAlignment);
            // For example an absolute dot of 0.999999 gives about 0.001414 radians, far over 1e-8,
            // so a curved-trimmed face at that tilt is left NotEvaluated.
            if (hasCurvedBoundary && normalAngle > 1e-8)
            {
                return PlaneMath.RequireCompleteGeometry(
                    new FaceDistanceResult
                    {
                        State = AlignmentState.NotEvaluated,
                        RelevantFaceCount = selection.Indices.Count,
                        Reason = "The relevant tilted face has a curved boundary whose exact plane-band extrema cannot be certified."
                    },
                    geometry.UnsupportedGeometry,
                    geometry.UnsupportedDetails.ToString());
            }

            FaceDistanceResult result = PlaneMath.EvaluatePlanarFace(
                reference.Equation,
                faceEquation,
                relevantBoundary,
                exact,
                toleranceFeet,
                1e-8,
                1e-8);
            // RelevantFaceCount is set after the call so it overrides whatever EvaluatePlanarFace
            // put there.
            result.RelevantFaceCount = selection.Indices.Count;
            return PlaneMath.RequireCompleteGeometry(result, geometry.UnsupportedGeometry, geometry.UnsupportedDetails.ToString());
        }
    }

    /// <summary>
    /// Lists results and withholds its own closing: a close attempt raises CleanupRequested, and
    /// only CloseAfterVerifiedCleanup lets the form actually close.
    /// </summary>
    internal sealed class InspectionResultsWindow : Form
    {
        /// <summary>
        /// The owner must answer each raise with either CloseAfterVerifiedCleanup or
        /// ShowCleanupFailure, otherwise the window stays open.
        /// </summary>
        internal event EventHandler CleanupRequested;
        private readonly Label cleanupNote;
        private readonly Button closeInspection;
        /// <summary>
        /// Re-entrancy guard for ArrangeResponsiveBody, whose SetBounds calls can raise Layout
        /// again.
        /// </summary>
        private bool arranging;
        private bool allowClose;

        internal InspectionResultsWindow(
            IList<AlignmentInspectionResult> results,
            string referenceDescription,
            bool exact,
            decimal toleranceMillimetres,
            int linkedFailuresNotColoured)
        {
            ClientSize = new Size(1040, 600);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Plane Alignment Check Results | v0.01.2");
            Panel bodyViewport = new Panel { Name = "resultsViewport", Left = 0, Top = 0, Width = ClientSize.Width, Height = ClientSize.Height - 48, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true, Margin = Padding.Empty, Padding = Padding.Empty };
            // A four-column grid with equal 25% columns; rows are title, summary, the table
            // filling the remaining height, and a bottom row holding the note and two buttons.
            TableLayoutPanel layout = new TableLayoutPanel { Name = "resultsLayout", Left = 28, Top = 18, Width = bodyViewport.ClientSize.Width - 56, Height = bodyViewport.ClientSize.Height - 36, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, MinimumSize = new Size(760, 430), ColumnCount = 4, RowCount = 4, Padding = Padding.Empty, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

            // Each result must have a non-null Measurement; any state other than Aligned or Fail
            // counts as not evaluated.
            int aligned = 0, failed = 0, notEvaluated = 0, hostCandidateInSet = 0, hostCandidateAbsentFromSet = 0, hostViewSetUnverified = 0;
            foreach (AlignmentInspectionResult result in results)
            {
                if (result.Measurement.State == AlignmentState.Aligned) aligned++;
                else if (result.Measurement.State == AlignmentState.Fail) failed++;
                else notEvaluated++;
                // Tri-state count: true and false are counted separately and null counts as
                // rendering unverified, so the three totals add up to the number of results.
                if (result.CandidateInInspectionViewSet == true) hostCandidateInSet++;
                else if (result.CandidateInInspectionViewSet == false) hostCandidateAbsentFromSet++;
                else if (!result.CandidateInInspectionViewSet.HasValue) hostViewSetUnverified++;
            }

            Label title = new Label { Text = "Face alignment results", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 4);
            // Tolerance is shown with up to three decimals in invariant culture, for example 0.5
            // mm as "0.5" and 1.25 as "1.25".
            string toleranceDescription = exact ? "Exact numerical contract" : "Tolerance band: " + toleranceMillimetres.ToString("0.###", CultureInfo.InvariantCulture) + " mm";
            // AutoEllipsis trims this single long line when the window is too narrow rather than
            // wrapping it.
            Label summary = new Label { Text = results.Count + " inspected | " + aligned + " aligned | " + failed + " failed | " + notEvaluated + " not evaluated | " + hostCandidateInSet + " host candidate(s) in view set | " + hostCandidateAbsentFromSet + " absent from view set | " + hostViewSetUnverified + " rendering unverified | " + toleranceDescription + " | " + referenceDescription, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            layout.Controls.Add(summary, 0, 1); layout.SetColumnSpan(summary, 4);

            DataGridView table = CreateTable();
            foreach (AlignmentInspectionResult result in results) AddRow(table, result);
            layout.Controls.Add(table, 0, 2); layout.SetColumnSpan(table, 4);

            // The message depends only on the linked-failure count passed in; ShowCleanupFailure
            // later replaces this text.
            cleanupNote = new Label
            {
                Text = linkedFailuresNotColoured > 0
                    ? linkedFailuresNotColoured + " linked failure(s) are listed but not coloured; the link instance was not overridden."
                    : "Failed host elements are red with exactly 10% surface transparency in the disposable inspection view.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            ZalnetraUi.StyleNote(cleanupNote);
            layout.Controls.Add(cleanupNote, 0, 3);
            // The note spans the first two columns, leaving columns 2 and 3 for the Minimize and
            // Close buttons.
            layout.SetColumnSpan(cleanupNote, 2);
            Button minimize = new Button { Text = "Minimize", Dock = DockStyle.Fill };
            minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
            closeInspection = new Button { Text = "Close inspection", Dock = DockStyle.Fill };
            // This goes through FormClosing, so clicking it starts cleanup instead of closing;
            // after a failure the same button, relabelled, retries that cleanup.
            closeInspection.Click += delegate { Close(); };
            layout.Controls.Add(minimize, 2, 3); layout.Controls.Add(closeInspection, 3, 3);

            bodyViewport.Controls.Add(layout);
            Controls.Add(bodyViewport);
            ZalnetraUi.ApplyFonts(this);
            // Captured before the footer is added, then used to set the viewport height
            // afterwards; ArrangeResponsiveBody recomputes the same bounds on every Layout anyway.
            int clientHeight = ClientSize.Height;
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo(
                "Plane Alignment Check",
                "0.01.2",
                new ToolRelease[]
                {
                    new ToolRelease("0.01.2", new DateTime(2026, 9, 24), new string[]
                    {
                        "Added exact ownership-bound cleanup that never uses a display name as deletion authority.",
                        "Qualified view-set status without claiming native pixel rendering."
                    }),
                    new ToolRelease("0.01.1", new DateTime(2026, 9, 24), new string[]
                    {
                        "Prevented contradictory outward surfaces and mixed geometry from producing a false pass.",
                        "Added verified cleanup retry and explicit inspection-view visibility status."
                    }),
                    new ToolRelease("0.01.0", new DateTime(2026, 9, 24), new string[]
                    {
                        "Added exterior-facing planar-face alignment inspection.",
                        "Added reversible disposable inspection view and exact 10% failure transparency."
                    })
                }));
            bodyViewport.Height = clientHeight - 48;
            MinimumSize = new Size(820, 520);
            // Re-lays out on every Layout event, such as a resize or DPI change, and once straight
            // away so the first paint uses the computed bounds.
            Layout += delegate
            {
                ArrangeResponsiveBody(bodyViewport, layout);
            };
            ArrangeResponsiveBody(bodyViewport, layout);
            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                // Set only by CloseAfterVerifiedCleanup; without it every close, including the
                // title-bar button, is cancelled and turned into a cleanup request.
                if (allowClose) return;
                args.Cancel = true;
                // Copying the delegate to a local before the null check avoids racing an
                // unsubscribe between the test and the call.
                EventHandler cleanup = CleanupRequested;
                if (cleanup != null) cleanup(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Called by the owner once cleanup has succeeded; it is ignored after disposal, so a late
        /// callback cannot throw on a closed form.
        /// </summary>
        internal void CloseAfterVerifiedCleanup()
        {
            if (IsDisposed) return;
            allowClose = true;
            Close();
        }

        /// <summary>
        /// Keeps the window open and tells the user to retry; a minimised window is restored and
        /// brought forward so the failure is seen.
        /// </summary>
        internal void ShowCleanupFailure(string message)
        {
            if (IsDisposed) return;
            cleanupNote.Text = "Cleanup is incomplete. " + message + " The inspection view is still managed; retry before starting another run.";
            cleanupNote.ForeColor = ZalnetraUi.Danger;
            closeInspection.Text = "Retry cleanup";
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Stacks a control named "__zentanorHeader" at the top and one named "versionFooter" at
        /// the bottom, giving the viewport the space between; either may be missing, which gives
        /// the viewport that edge of the client area.
        /// </summary>
        private void ArrangeResponsiveBody(Panel viewport, TableLayoutPanel layout)
        {
            if (arranging || viewport == null || layout == null) return;
            arranging = true;
            try
            {
                Control header = Controls["__zentanorHeader"];
                Control footer = Controls["versionFooter"];
                int top = header == null ? 0 : header.Bottom;
                int fixedBottom = footer == null ? ClientSize.Height : ClientSize.Height - footer.Height;
                if (footer != null) footer.SetBounds(0, fixedBottom, ClientSize.Width, footer.Height);
                // Width and height never go below 1, so a very small client area cannot produce
                // negative bounds.
                viewport.SetBounds(1, top, Math.Max(1, ClientSize.Width - 2), Math.Max(1, fixedBottom - top));
                // Insets scale with DPI from a 96 DPI base: at 144 DPI they are 42 and 27 pixels,
                // with floors of 16 and 10 for low DPI.
                int horizontalInset = Math.Max(16, (int)Math.Round(28 * DeviceDpi / 96d));
                int verticalInset = Math.Max(10, (int)Math.Round(18d * DeviceDpi / 96d));
                // The layout never shrinks below its minimum size of 760 by 430; when the viewport
                // is smaller, AutoScroll on the viewport supplies scrollbars.
                layout.SetBounds(horizontalInset, verticalInset, Math.Max(layout.MinimumSize.Width, viewport.ClientSize.Width - horizontalInset * 2), Math.Max(layout.MinimumSize.Height, viewport.ClientSize.Height - verticalInset * 2));
            }
            finally { arranging = false; }
        }

        private static DataGridView CreateTable()
        {
            DataGridView table = new DataGridView();
            table.Name = "resultsTable";
            table.Dock = DockStyle.Fill;
            table.ReadOnly = true;
            table.AllowUserToAddRows = false;
            table.AllowUserToDeleteRows = false;
            table.AllowUserToResizeRows = false;
            table.MultiSelect = false;
            table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            table.RowHeadersVisible = false;
            table.BorderStyle = BorderStyle.FixedSingle;
            table.BackgroundColor = ZalnetraUi.PanelBackground;
            table.Columns.Add("State", "Result");
            table.Columns.Add("ElementId", "Element Id");
            table.Columns.Add("Category", "Category");
            table.Columns.Add("Minimum", "Minimum mm");
            table.Columns.Add("Maximum", "Maximum mm");
            table.Columns.Add("Tilt", "Tilt degrees");
            table.Columns.Add("Notes", "Notes");
            // Fill weights are relative shares of width: out of the total of 700, Notes gets 200,
            // a little over a quarter.
            table.Columns[0].FillWeight = 70f;
            table.Columns[1].FillWeight = 80f;
            table.Columns[2].FillWeight = 100f;
            table.Columns[3].FillWeight = 85f;
            table.Columns[4].FillWeight = 85f;
            table.Columns[5].FillWeight = 80f;
            table.Columns[6].FillWeight = 200f;
            return table;
        }

        private static void AddRow(DataGridView table, AlignmentInspectionResult result)
        {
            FaceDistanceResult measurement = result.Measurement;
            // Anything other than Aligned or Fail is shown as "Not evaluated", matching the
            // tallies in the constructor.
            string state = measurement.State == AlignmentState.Aligned ? "Aligned" :
                measurement.State == AlignmentState.Fail ? "Failed" : "Not evaluated";
            // Not-evaluated rows show "-" instead of numbers, since their Minimum, Maximum and
            // tilt are not measurements.
            bool measured = measurement.State != AlignmentState.NotEvaluated;
            int rowIndex = table.Rows.Add(new object[] {
                state,
                result.ElementIdText,
                result.Category,
                measured ? FormatMillimetres(measurement.Minimum) : "-",
                measured ? FormatMillimetres(measurement.Maximum) : "-",
                measured ? (measurement.TiltRadians * 180.0 / Math.PI).ToString("0.######", CultureInfo.InvariantCulture) : "-",
                BuildNotes(result)
            });
            DataGridViewRow row = table.Rows[rowIndex];
            row.DefaultCellStyle.ForeColor = measurement.State == AlignmentState.Fail ? ZalnetraUi.Danger :
                measurement.State == AlignmentState.Aligned ? ZalnetraUi.Positive : ZalnetraUi.TextSecondary;
        }

        private static string BuildNotes(AlignmentInspectionResult result)
        {
            // An empty reason means a normal measurement, so the generic label stands in for it.
            string notes = string.IsNullOrEmpty(result.Measurement.Reason) ? "Relevant exterior face" : result.Measurement.Reason;
            if (!string.IsNullOrEmpty(result.VisualNote)) notes += " Visual: " + result.VisualNote;
            return notes;
        }

        /// <summary>
        /// Converts Revit internal feet to millimetres by dividing by the feet-per-millimetre
        /// factor, for example 1 foot becomes "304.8" at up to three decimals.
        /// </summary>
        private static string FormatMillimetres(double feet)
        {
            return (feet / 0.0032808398950131233).ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
