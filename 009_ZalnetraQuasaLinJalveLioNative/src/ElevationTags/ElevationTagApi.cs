/*
 * Wraps Revit tag operations for elevation labelling: reading what a tag points at, moving its
 * leader, forcing horizontal orientation, and measuring the label's size in the drawing plane.
 * Version-dependent tag members are reached by reflection, with a method tried first and a
 * same-named property as fallback. Measurement creates throwaway tags inside a SubTransaction and
 * always rolls it back, so only the numbers leave the model. SetVerticalLeader combines these
 * pieces: it makes the tag horizontal, measures the label, then places head, end and elbow and
 * checks them in projected coordinates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    static class ElevationTagApi
    {
        /// <summary>
        /// Uses the multi-reference getter when the tag type has one and returns its result even if
        /// that list is empty. Only when that method is absent does it fall back to the
        /// single-reference getter. Elements that are not a Reference are dropped.
        /// </summary>
        internal static List<Reference> References(IndependentTag tag)
        {
            var one = tag.GetType().GetMethod("GetTaggedReferences", Type.EmptyTypes);
            var refs = new List<Reference>();
            if (one != null) {
                var values = one.Invoke(tag, null) as IEnumerable;
                if (values != null) {
                    foreach (var value in values) {
                        if (value is Reference) { refs.Add((Reference)value); }
                    }
                }
                return refs;
            }
            var method = tag.GetType().GetMethod("GetTaggedReference", Type.EmptyTypes);
            if (method != null) {
                var reference = method.Invoke(tag, null) as Reference;
                if (reference != null) { refs.Add(reference); }
            }
            return refs;
        }
        /// <summary>
        /// Any exception is swallowed, so callers get whatever ids were gathered before the
        /// failure, possibly an empty list.
        /// </summary>
        internal static List<long> TaggedIds(IndependentTag tag)
        {
            var ids = new List<long>();
            try {
                var many = tag.GetType().GetMethod("GetTaggedLocalElementIds", Type.EmptyTypes);
                if (many != null) {
                    var values = many.Invoke(tag, null) as IEnumerable;
                    if (values != null) { foreach (var id in values) { if (id is ElementId) { ids.Add(ElevationRevit.Id((ElementId)id)); } } }
                    return ids;
                }
                var one = tag.GetType().GetProperty("TaggedLocalElementId");
                if (one != null) {
                    var id = one.GetValue(tag, null) as ElementId;
                    if (id != null) { ids.Add(ElevationRevit.Id(id)); }
                }
            } catch (Exception) { }
            return ids;
        }
        /// <summary>
        /// Looks for a method with a (Reference) signature, or (Reference, XYZ) for setters.
        /// Failing that, it strips "Get" and "Set" from the name ("GetLeaderEnd" becomes property
        /// "LeaderEnd") and uses that property, which ignores the reference. It throws when neither
        /// member exists.
        /// </summary>
        static object Call(IndependentTag tag, string method, Reference reference, object value, bool setter)
        {
            var m = tag.GetType().GetMethod(method, setter
                ? new[] { typeof(Reference), typeof(XYZ) } : new[] { typeof(Reference) });
            if (m != null) { return m.Invoke(tag, setter ? new[] { reference, value } : new[] { reference }); }
            var name = method.Replace("Get", string.Empty).Replace("Set", string.Empty);
            var property = tag.GetType().GetProperty(name);
            if (property == null) { throw new InvalidOperationException("The tag leader API is unavailable: " + method); }
            if (setter) { property.SetValue(tag, value, null); return null; }
            return property.GetValue(tag, null);
        }
        /// <summary>
        /// Returns false on any failure, including a missing API. Without the HasLeaderElbow
        /// method, a non-null elbow from the getter counts as having one.
        /// </summary>
        internal static bool HasElbow(IndependentTag tag, Reference reference)
        {
            try {
                var method = tag.GetType().GetMethod("HasLeaderElbow", new[] { typeof(Reference) });
                if (method != null) { return (bool)method.Invoke(tag, new object[] { reference }); }
                return Call(tag, "GetLeaderElbow", reference, null, false) != null;
            } catch (Exception) { return false; }
        }
        internal static XYZ LeaderEnd(IndependentTag tag, Reference reference) { return (XYZ)Call(tag, "GetLeaderEnd", reference, null, false); }
        internal static XYZ LeaderElbow(IndependentTag tag, Reference reference) { return (XYZ)Call(tag, "GetLeaderElbow", reference, null, false); }
        internal static void SetLeaderEnd(IndependentTag tag, Reference reference, XYZ point) { Call(tag, "SetLeaderEnd", reference, point, true); }
        internal static void SetLeaderElbow(IndependentTag tag, Reference reference, XYZ point) { Call(tag, "SetLeaderElbow", reference, point, true); }
        /// <summary>
        /// Order of preference: non-empty symbol-name parameter, then Element.Name, then the
        /// numeric id as text if Name throws. Null gives an empty string.
        /// </summary>
        internal static string NameOf(Element element)
        {
            if (element == null) { return ""; }
            try {
                var parameter = element.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                if (parameter != null && !string.IsNullOrEmpty(parameter.AsString())) { return parameter.AsString(); }
            } catch (Exception) { }
            try { return element.Name; } catch (Exception) { return ElevationRevit.Id(element.Id).ToString(); }
        }
        /// <summary>
        /// Produces "Family : Type"; if the Family object can't be read, the symbol's FamilyName is
        /// used instead.
        /// </summary>
        internal static string FamilyLabel(FamilySymbol symbol)
        {
            string family;
            try { family = symbol.Family.Name; } catch (Exception) { family = symbol.FamilyName; }
            return family + " : " + NameOf(symbol);
        }
        /// <summary>
        /// Walls are checked before the null test; a null element simply fails the cast and falls
        /// through. A wall type whose trimmed name starts with "SK" in any case, e.g. " sk-100", is
        /// classed as skirting. Other elements are matched by category id, and unknown categories
        /// give null.
        /// </summary>
        internal static string Kind(Element element)
        {
            var wall = element as Wall;
            if (wall != null) {
                return NameOf(wall.WallType).Trim().StartsWith("SK", StringComparison.OrdinalIgnoreCase) ? "skirting" : "wall";
            }
            if (element == null || element.Category == null) { return null; }
            var category = ElevationRevit.Id(element.Category.Id);
            if (category == -2000023L) { return "door"; }
            if (category == -2000014L) { return "window"; }
            if (category == -2000160L) { return "room"; }
            if (category == -2000038L) { return "ceiling"; }
            if (category == -2001120L) { return "lighting"; }
            return null;
        }
        /// <summary>
        /// Orientation is set both before and after resetting RotationAngle, then the document is
        /// regenerated so the check reads the value after regeneration.
        /// </summary>
        internal static void EnsureHorizontal(IndependentTag tag, Document document)
        {
            tag.TagOrientation = TagOrientation.Horizontal;
            try {
                var rotation = tag.GetType().GetProperty("RotationAngle");
                if (rotation != null && rotation.CanWrite) { rotation.SetValue(tag, 0.0, null); }
            } catch (Exception) { }
            tag.TagOrientation = TagOrientation.Horizontal;
            document.Regenerate();
            if (tag.TagOrientation != TagOrientation.Horizontal) { throw new InvalidOperationException("This tag family did not retain Horizontal orientation."); }
            try {
                var rotation = tag.GetType().GetProperty("RotationAngle");
                // Wraps the angle into [-π, π) before comparing with zero. For example 2π becomes
                // (3π % 2π + 2π) % 2π − π = 0, and 3π/2 becomes −π/2, which fails the check.
                if (rotation == null) { return; }
                var angle = Convert.ToDouble(rotation.GetValue(tag, null));
                var normalized = ((angle + Math.PI) % (Math.PI * 2) + Math.PI * 2) % (Math.PI * 2) - Math.PI;
                if (Math.Abs(normalized) > 0.000001) { throw new InvalidOperationException("This tag family still reports a rotation."); }
            } catch (TargetInvocationException) { throw new InvalidOperationException("Could not verify tag rotation."); }
        }
        /// <summary>
        /// Room hosts are handed to ElevationRooms. For everything else an inactive symbol is
        /// activated and regenerated before IndependentTag.Create is called.
        /// </summary>
        internal static Element CreatePlain(Document document, View view, ElementId typeId, Element host, XYZ point)
        {
            var room = host as Room;
            var symbol = document.GetElement(typeId) as FamilySymbol;
            if (symbol == null) { throw new InvalidOperationException("The chosen tag type is unavailable."); }
            if (room != null) { return ElevationRooms.Create(document, view, symbol, room, point); }
            if (!symbol.IsActive) { symbol.Activate(); document.Regenerate(); }
            var tag = IndependentTag.Create(document, typeId, view.Id, new Reference(host), false, TagOrientation.Horizontal, point);
            EnsureHorizontal(tag, document); return tag;
        }
        /// <summary>
        /// Room label text is used only when the kind is "room" and the tag really is a RoomTag;
        /// other non-IndependentTag elements yield an empty string.
        /// </summary>
        internal static string TagValue(Document document, Element tag, Element host, string kind)
        {
            var room = tag as RoomTag;
            if (kind == "room" && room != null) { return ElevationRooms.LabelText((Room)host, room); }
            return (tag as IndependentTag) == null ? "" : ((IndependentTag)tag).TagText;
        }
        internal static string RequireText(Document document, Element tag, Element host, string kind)
        {
            var value = TagValue(document, tag, host, kind);
            if (!ElevationLayout.ValidText(value)) { throw new InvalidOperationException("Empty or question-mark tag skipped; model data unchanged."); }
            return value;
        }
        /// <summary>
        /// Movable only when the tag has no leader, is unpinned, not orphaned, has a negative group
        /// id value and is horizontal. Any exception counts as not movable.
        /// </summary>
        internal static bool CanMoveRoom(RoomTag tag)
        {
            try {
                return !tag.HasLeader && !tag.Pinned && !tag.IsOrphaned &&
                    ElevationRevit.Id(tag.GroupId) < 0 && tag.TagOrientation == SpatialElementTagOrientation.Horizontal;
            } catch (Exception) { return false; }
        }
        static Point3 TagHead(Element tag, ElevationProjection projection)
        {
            var room = tag as RoomTag;
            return room != null ? projection.Project(room.TagHeadPosition) : projection.Project(((IndependentTag)tag).TagHeadPosition);
        }
        /// <summary>
        /// With bodyBox supplied, the rectangle is used as given and the head is read from the tag
        /// itself. Otherwise a leader-free copy is created at the same head position inside a
        /// SubTransaction, and its bounds are taken as the label size.
        /// </summary>
        internal static ElevationMeasuredTag BodyMetrics(Document document, IndependentTag tag,
            ElevationProjection projection, Rect2? bodyBox)
        {
            SubTransaction probe = null;
            try {
                var measured = tag; Rect2 rect;
                if (bodyBox.HasValue) { rect = bodyBox.Value; }
                else {
                    var refs = References(tag);
                    if (refs.Count != 1) { throw new InvalidOperationException("Label measurement requires one tagged reference."); }
                    probe = new SubTransaction(document); probe.Start();
                    measured = IndependentTag.Create(document, tag.GetTypeId(), projection.View.Id, refs[0], false,
                        TagOrientation.Horizontal, tag.TagHeadPosition);
                    EnsureHorizontal(measured, document);
                    // The copy's text must match the original's, so that the measured bounds
                    // belong to the same label.
                    if (measured.TagText != tag.TagText) { throw new InvalidOperationException("The leader-free probe has different tag text."); }
                    var box = measured.get_BoundingBox(projection.View);
                    if (box == null) { throw new InvalidOperationException("Could not measure the tag label."); }
                    rect = projection.Rectangle(box);
                }
                var head = projection.Project(measured.TagHeadPosition);
                if (!ElevationLayout.GoodRect(rect)) { throw new InvalidOperationException("The tag label has invalid bounds."); }
                var metrics = ElevationLayout.BodyMetrics(rect, new Point2(head.X, head.Y));
                // The limits are 100 and 60 paper mm expressed in feet and scaled by the view
                // scale. At scale 50 the width limit is about 16.4 ft.
                if (metrics.Width > 0.32808398950131235 * projection.View.Scale ||
                    metrics.Height > 0.19685039370078738 * projection.View.Scale)
                { throw new InvalidOperationException("Tag bounds exceed 100 x 60 paper mm; check the family."); }
                return new ElevationMeasuredTag { Width = metrics.Width, Height = metrics.Height,
                    OffsetX = metrics.OffsetX, OffsetY = metrics.OffsetY, Text = tag.TagText };
            } finally {
                // The probe is rolled back if still open, so the temporary tag never persists;
                // disposal happens on both success and failure.
                if (probe != null) { if (probe.GetStatus() == TransactionStatus.Started) { probe.RollBack(); } probe.Dispose(); }
            }
        }
        /// <summary>
        /// Creates the real tag type on the real host, measures it and validates its text, then
        /// always rolls back. Only the returned metrics survive, and a failed check leaves the
        /// model unchanged.
        /// </summary>
        internal static ElevationMeasuredTag MeasureOne(Document document, View view, ElementId typeId,
            Element host, XYZ point, ElevationProjection projection)
        {
            using (var probe = new SubTransaction(document)) {
                probe.Start();
                try {
                    // Regeneration comes before reading the bounding box so that the new tag has
                    // extents.
                    var tag = CreatePlain(document, view, typeId, host, point); document.Regenerate();
                    var box = tag.get_BoundingBox(view);
                    if (box == null) { throw new InvalidOperationException("Tag has no measurable bounding box."); }
                    var rect = projection.Rectangle(box);
                    if (!ElevationLayout.GoodRect(rect)) { throw new InvalidOperationException("Tag has zero text extents."); }
                    var head = TagHead(tag, projection);
                    var kind = Kind(host);
                    var text = RequireText(document, tag, host, kind);
                    var metrics = ElevationLayout.BodyMetrics(rect, new Point2(head.X, head.Y));
                    if (metrics.Width > 0.32808398950131235 * view.Scale || metrics.Height > 0.19685039370078738 * view.Scale)
                    { throw new InvalidOperationException("Tag bounds exceed 100 x 60 paper mm; check the family."); }
                    return new ElevationMeasuredTag { Width = metrics.Width, Height = metrics.Height, OffsetX = metrics.OffsetX, OffsetY = metrics.OffsetY, Text = text };
                } finally { if (probe.GetStatus() == TransactionStatus.Started) { probe.RollBack(); } }
            }
        }
        /// <summary>
        /// Returns thin boxes along each leader segment, with a width of one tenth of the padding
        /// but at least 0.000001. A tag without a leader returns an empty list.
        /// </summary>
        internal static List<Rect2> LeaderBoxes(IndependentTag tag, ElevationProjection projection, Rect2 body, double padding)
        {
            var boxes = new List<Rect2>();
            if (!tag.HasLeader) { return boxes; }
            var width = Math.Max(0.000001, padding * 0.1);
            try {
                // Attached ends are not handled; throwing sends control to the catch, which uses
                // the whole tag bounding box instead.
                if (tag.LeaderEndCondition != LeaderEndCondition.Free) { throw new InvalidOperationException("Attached endpoint is not readable."); }
                foreach (var reference in References(tag)) {
                    var current = projection.Project(LeaderEnd(tag, reference));
                    if (HasElbow(tag, reference)) {
                        var elbow = projection.Project(LeaderElbow(tag, reference));
                        boxes.Add(ElevationLayout.SegmentBox(new Point2(current.X, current.Y), new Point2(elbow.X, elbow.Y), width));
                        current = elbow;
                    }
                    // Clamps the last leader point into the body rectangle. With body Left 0,
                    // Right 2, Bottom 0, Top 1 and a point at (3, −1), the segment ends at (2, 0).
                    var bodyPoint = new Point2(Math.Min(body.Right, Math.Max(body.Left, current.X)),
                        Math.Min(body.Top, Math.Max(body.Bottom, current.Y)));
                    boxes.Add(ElevationLayout.SegmentBox(new Point2(current.X, current.Y), bodyPoint, width));
                }
                return boxes;
            } catch (Exception) {
                // Partial segment boxes are discarded on any failure, leaving only the tag's
                // overall bounds, or nothing if it has none.
                boxes.Clear(); var box = tag.get_BoundingBox(projection.View); if (box != null) { boxes.Add(projection.Rectangle(box)); } return boxes;
            }
        }
        internal static ElevationLeaderAlignment SetVerticalLeader(Document document, IndependentTag tag, ElevationProjection projection, XYZ anchor,
            double headHeight, Rect2? bodyBox)
        {
            EnsureHorizontal(tag, document);
            var bodyMetrics = BodyMetrics(document, tag, projection, bodyBox);
            // The tolerance is a paper-space distance scaled by the view scale, with a floor of
            // 0.000001.
            var desired = projection.Project(anchor); var tolerance = Math.Max(0.000001, 6.561679790026247e-06 * projection.View.Scale);
            // For headHeight 10, OffsetY 0.5 and Height 1 the body centre is 10. It must lie above
            // the anchor's projected Y by more than the tolerance.
            var bodyCentre = headHeight + bodyMetrics.OffsetY - bodyMetrics.Height * 0.5;
            if (headHeight <= desired.Y || bodyCentre <= desired.Y + tolerance) { throw new InvalidOperationException("The tag label must be above its leader endpoint. Increase Above."); }
            // The leader is switched on with a free end and regenerated before references are
            // read, so that the end and elbow setters have a leader to work on.
            tag.HasLeader = true; tag.LeaderEndCondition = LeaderEndCondition.Free; document.Regenerate();
            var references = References(tag); if (references.Count != 1) { throw new InvalidOperationException("Straight leaders require one tagged reference."); }
            var reference = references[0]; var last = "Tag leader validation failed.";
            // Up to three attempts are made; each one repositions the head and leader,
            // regenerates, then re-reads the actual positions. Success returns the attempt count,
            // and failure keeps the last reason for the final error.
            for (var attempt = 0; attempt < 3; attempt++) {
                var currentZ = projection.Project(tag.TagHeadPosition).Z;
                // The head is offset by OffsetX so that the label body, not the head point, sits
                // above the anchor. The current depth (Z) is kept so the point stays in the tag's
                // plane.
                tag.TagHeadPosition = projection.Unproject(desired.X - bodyMetrics.OffsetX, headHeight, currentZ);
                document.Regenerate(); currentZ = projection.Project(tag.TagHeadPosition).Z;
                var end = projection.Unproject(desired.X, desired.Y, currentZ);
                SetLeaderEnd(tag, reference, end);
                // The elbow goes on the vertical line, halfway between the body centre and the
                // endpoint.
                if (HasElbow(tag, reference)) { SetLeaderElbow(tag, reference, projection.Unproject(desired.X, (bodyCentre + desired.Y) * 0.5, currentZ)); }
                // The end is written again after the elbow, so it is the last value set before
                // regeneration.
                SetLeaderEnd(tag, reference, end); document.Regenerate();
                var head = projection.Project(tag.TagHeadPosition);
                var projectedEnd = projection.Project(LeaderEnd(tag, reference));
                var projectedElbow = HasElbow(tag, reference) ? (Point3?)projection.Project(LeaderElbow(tag, reference)) : null;
                var bodyPoint = new Point3(head.X + bodyMetrics.OffsetX, head.Y + bodyMetrics.OffsetY, head.Z);
                // Checks run in order: endpoint position, then label above endpoint, then head
                // height, then elbow on the vertical between end and body centre. The first
                // failure becomes the reported reason.
                if (Math.Abs(projectedEnd.X - desired.X) > tolerance || Math.Abs(projectedEnd.Y - desired.Y) > tolerance) { last = "Leader endpoint moved in the drawing plane."; }
                else if (Math.Abs(bodyPoint.X - projectedEnd.X) > tolerance) { last = "The label and leader are not vertically aligned."; }
                else if (Math.Abs(head.Y - headHeight) > tolerance) { last = "The requested tag height was not retained."; }
                else if (projectedElbow != null && (Math.Abs(projectedElbow.Value.X - projectedEnd.X) > tolerance ||
                    projectedElbow.Value.Y < projectedEnd.Y - tolerance || projectedElbow.Value.Y > bodyCentre + tolerance))
                { last = "The leader elbow is not vertical."; }
                else { return new ElevationLeaderAlignment { Head = head, End = projectedEnd, LabelCenter = bodyPoint, Elbow = projectedElbow, Attempts = attempt + 1 }; }
            }
            throw new InvalidOperationException(last + " Tag unchanged.");
        }
    }
}
