/*
 * Wraps Revit tag calls whose method or property names differ between API versions, finding them
 * by reflection at run time, and builds tag measurement and leader placement on top of them.
 * Measurement creates temporary tags inside sub-transactions that are always rolled back, projects
 * their bounding boxes into drawing-plane rectangles, and rejects labels larger than 100 x 60
 * paper millimetres. SetVerticalLeader forces horizontal orientation, measures the label body,
 * then moves the head, leader end and elbow so the label sits straight above an anchor point,
 * regenerating the document between steps. Because these methods write to the document, callers
 * need an open transaction.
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
        /// Prefers the parameterless GetTaggedReferences on the runtime type and keeps only items
        /// that are Reference objects. If that method exists but returns null, the result is empty
        /// and the single-reference fallback is not tried.
        /// </summary>
        internal static List<Reference> References(IndependentTag tag)
        {
            var result = new List<Reference>();
            MethodInfo multiple = tag.GetType().GetMethod("GetTaggedReferences", Type.EmptyTypes);
            if (multiple != null) {
                var values = multiple.Invoke(tag, null) as IEnumerable;
                if (values != null) foreach (object value in values) if (value is Reference) result.Add((Reference)value);
                return result;
            }
            // Fallback for an API that exposes only one tagged reference. If neither method
            // exists, the list is empty.
            MethodInfo single = tag.GetType().GetMethod("GetTaggedReference", Type.EmptyTypes);
            if (single != null) {
                var reference = single.Invoke(tag, null) as Reference;
                if (reference != null) result.Add(reference);
            }
            return result;
        }
        /// <summary>
        /// Collects the ids of locally tagged elements as long values, trying the multi-id method
        /// first and then the single-id property. Any exception is swallowed, so a failure partway
        /// through returns the ids gathered up to that point.
        /// </summary>
        internal static List<long> TaggedIds(IndependentTag tag)
        {
            var ids = new List<long>();
            try {
                MethodInfo multiple = tag.GetType().GetMethod("GetTaggedLocalElementIds", Type.EmptyTypes);
                if (multiple != null) {
                    var values = multiple.Invoke(tag, null) as IEnumerable;
                    if (values != null) foreach (object value in values) if (value is ElementId) ids.Add(ElevationRevit.Id((ElementId)value));
                    return ids;
                }
                PropertyInfo one = tag.GetType().GetProperty("TaggedLocalElementId");
                if (one != null) {
                    var value = one.GetValue(tag, null) as ElementId;
                    if (value != null) ids.Add(ElevationRevit.Id(value));
                }
            } catch (Exception) {}
            return ids;
        }
        /// <summary>
        /// Uses a method overload taking (Reference), or (Reference, XYZ) for setters. If none is
        /// found, it strips "Get"/"Set" from the name and uses a property instead, for example
        /// GetLeaderEnd becomes LeaderEnd; that property path ignores the reference. It throws when
        /// neither member exists.
        /// </summary>
        private static object Call(IndependentTag tag, string method, Reference reference, object value, bool setter)
        {
            Type[] parameterTypes = setter ? new[] { typeof(Reference), typeof(XYZ) } : new[] { typeof(Reference) };
            MethodInfo overload = tag.GetType().GetMethod(method, parameterTypes);
            if (overload != null) return overload.Invoke(tag, setter ? new object[] { reference, value } : new object[] { reference });
            string propertyName = method.Replace("Get", "").Replace("Set", "");
            PropertyInfo property = tag.GetType().GetProperty(propertyName);
            if (property == null) throw new InvalidOperationException("The tag leader API is unavailable: " + method);
            if (setter) { property.SetValue(tag, value, null); return null; }
            return property.GetValue(tag, null);
        }
        /// <summary>
        /// A HasLeaderElbow(Reference) method wins when present. Otherwise a non-null elbow counts
        /// as having one. Any exception from either path gives false.
        /// </summary>
        internal static bool HasElbow(IndependentTag tag, Reference reference)
        {
            try {
                MethodInfo modern = tag.GetType().GetMethod("HasLeaderElbow", new[] { typeof(Reference) });
                if (modern != null) return (bool)modern.Invoke(tag, new object[] { reference });
                return Call(tag, "GetLeaderElbow", reference, null, false) != null;
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// These four wrappers inherit Call's behaviour: an InvalidOperationException when the API
        /// is missing, and reflection wrapping any exception the invoked member throws in a
        /// TargetInvocationException.
        /// </summary>
        internal static XYZ LeaderEnd(IndependentTag tag, Reference reference) { return (XYZ)Call(tag, "GetLeaderEnd", reference, null, false); }
        internal static XYZ LeaderElbow(IndependentTag tag, Reference reference) { return (XYZ)Call(tag, "GetLeaderElbow", reference, null, false); }
        internal static void SetLeaderEnd(IndependentTag tag, Reference reference, XYZ point) { Call(tag, "SetLeaderEnd", reference, point, true); }
        internal static void SetLeaderElbow(IndependentTag tag, Reference reference, XYZ point) { Call(tag, "SetLeaderElbow", reference, point, true); }
        /// <summary>
        /// Returns "" for null, a non-empty SYMBOL_NAME_PARAM value when one exists, otherwise
        /// Name. If reading Name throws, it falls back to the numeric element id as text.
        /// </summary>
        internal static string NameOf(Element element)
        {
            if (element == null) return "";
            try {
                Parameter parameter = element.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                if (parameter != null && !string.IsNullOrEmpty(parameter.AsString())) return parameter.AsString();
            } catch (Exception) {}
            try { return element.Name; } catch (Exception) { return ElevationRevit.Id(element.Id).ToString(); }
        }
        /// <summary>
        /// Produces "Family : Type", taking the family name from the symbol's FamilyName when
        /// reading Family.Name throws.
        /// </summary>
        internal static string FamilyLabel(FamilySymbol symbol)
        {
            string family; try { family = symbol.Family.Name; } catch (Exception) { family = symbol.FamilyName; }
            return family + " : " + NameOf(symbol);
        }
        /// <summary>
        /// Walls are checked before the null and category guards. A wall whose type name, after
        /// trimming, starts with "SK" in any case (e.g. " sk-100") is "skirting", and every other
        /// wall is "wall". Other elements map by category id, with null for unlisted categories or
        /// a missing category.
        /// </summary>
        internal static string Kind(Element element)
        {
            Wall wall = element as Wall;
            if (wall != null) return NameOf(wall.WallType).Trim().StartsWith("SK", StringComparison.OrdinalIgnoreCase) ? "skirting" : "wall";
            if (element == null || element.Category == null) return null;
            long id = ElevationRevit.Id(element.Category.Id);
            if (id == (long)BuiltInCategory.OST_Doors) return "door";
            if (id == (long)BuiltInCategory.OST_Windows) return "window";
            if (id == (long)BuiltInCategory.OST_Rooms) return "room";
            if (id == (long)BuiltInCategory.OST_Ceilings) return "ceiling";
            if (id == (long)BuiltInCategory.OST_LightingFixtures) return "lighting";
            return null;
        }
        /// <summary>
        /// The orientation is set again after the rotation write. Regeneration comes before both
        /// checks so the read-back reflects the updated model.
        /// </summary>
        internal static void EnsureHorizontal(IndependentTag tag, Document document)
        {
            tag.TagOrientation = TagOrientation.Horizontal;
            try {
                PropertyInfo rotation = tag.GetType().GetProperty("RotationAngle");
                if (rotation != null && rotation.CanWrite) rotation.SetValue(tag, 0.0, null);
            } catch (Exception) { }
            tag.TagOrientation = TagOrientation.Horizontal;
            document.Regenerate();
            if (tag.TagOrientation != TagOrientation.Horizontal)
                throw new InvalidOperationException("This tag family did not retain Horizontal orientation.");
            try {
                PropertyInfo rotation = tag.GetType().GetProperty("RotationAngle");
                // If the family exposes no RotationAngle property, the orientation check above is
                // the only verification.
                if (rotation == null) return;
                double angle = Convert.ToDouble(rotation.GetValue(tag, null));
                // IEEERemainder folds the angle into roughly [-π, π], so a full turn of 2π counts
                // as zero. Anything beyond 1e-6 radians is rejected.
                double normalized = Math.IEEERemainder(angle, Math.PI * 2);
                if (Math.Abs(normalized) > 0.000001)
                    throw new InvalidOperationException("This tag family still reports a rotation.");
            } catch (TargetInvocationException) {
                throw new InvalidOperationException("Could not verify tag rotation.");
            }
        }
        /// <summary>
        /// Rooms are delegated to ElevationRooms.Create. Other hosts get a leader-free
        /// IndependentTag at the point, which is then forced and verified horizontal.
        /// </summary>
        internal static Element CreatePlain(Document document, View view, ElementId typeId, Element host, XYZ point)
        {
            var room = host as Room; var symbol = document.GetElement(typeId) as FamilySymbol;
            if (symbol == null) throw new InvalidOperationException("The chosen tag type is unavailable.");
            if (room != null) return ElevationRooms.Create(document, view, symbol, room, point);
            // An inactive symbol is activated, and the document regenerated, before the tag is
            // created from its type id.
            if (!symbol.IsActive) { symbol.Activate(); document.Regenerate(); }
            var tag = IndependentTag.Create(document, typeId, view.Id, new Reference(host), false, TagOrientation.Horizontal, point);
            EnsureHorizontal(tag, document); return tag;
        }
        /// <summary>
        /// Room text comes from ElevationRooms.LabelText only when the kind is "room" and the tag
        /// is a RoomTag. An IndependentTag gives its TagText, and anything else gives "".
        /// </summary>
        internal static string TagValue(Document document, Element tag, Element host, string kind)
        {
            var room = tag as RoomTag;
            if (kind == "room" && room != null) return ElevationRooms.LabelText((Room)host, room);
            var independent = tag as IndependentTag;
            if (independent != null) return independent.TagText;
            return "";
        }
        internal static string RequireText(Document document, Element tag, Element host, string kind)
        {
            string text = TagValue(document, tag, host, kind);
            // Text rejected by ElevationLayout.ValidText aborts the caller's work with an
            // exception instead of returning a value.
            if (!ElevationLayout.ValidText(text)) throw new InvalidOperationException("Empty or question-mark tag skipped; model data unchanged.");
            return text;
        }
        /// <summary>
        /// True only for a room tag with no leader, not pinned, not orphaned, outside any group (a
        /// negative group id) and horizontal. Any exception while reading these gives false.
        /// </summary>
        internal static bool CanMoveRoom(RoomTag tag)
        {
            try {
                return !tag.HasLeader && !tag.Pinned && !tag.IsOrphaned && ElevationRevit.Id(tag.GroupId) < 0
                    && tag.TagOrientation == SpatialElementTagOrientation.Horizontal;
            } catch (Exception) { return false; }
        }
        /// <summary>
        /// Any element that is not a RoomTag is cast to IndependentTag, so other element types
        /// throw here.
        /// </summary>
        static Point3 TagHead(Element tag, ElevationProjection projection)
        {
            var room = tag as RoomTag;
            return room != null ? projection.Project(room.TagHeadPosition) : projection.Project(((IndependentTag)tag).TagHeadPosition);
        }
        /// <summary>
        /// When bodyBox is supplied, it is used together with the tag's own head. Otherwise a
        /// leader-free copy of the tag is created at the same head inside a probe sub-transaction
        /// and measured. The copy must show identical text, and the finally block rolls the probe
        /// back so the copy never persists. The returned Text is always the original tag's TagText.
        /// </summary>
        internal static ElevationMeasuredTag BodyMetrics(Document document, IndependentTag tag, ElevationProjection projection, Rect2? bodyBox)
        {
            SubTransaction probe = null;
            try {
                IndependentTag measured = tag;
                Rect2 rect;
                if (bodyBox.HasValue) rect = bodyBox.Value;
                else {
                    var references = References(tag); if (references.Count != 1) throw new InvalidOperationException("Label measurement requires one tagged reference.");
                    probe = new SubTransaction(document); probe.Start();
                    measured = IndependentTag.Create(document, tag.GetTypeId(), projection.View.Id, references[0], false, TagOrientation.Horizontal, tag.TagHeadPosition);
                    EnsureHorizontal(measured, document);
                    if (measured.TagText != tag.TagText) throw new InvalidOperationException("The leader-free probe has different tag text.");
                    BoundingBoxXYZ box = measured.get_BoundingBox(projection.View);
                    if (box == null) throw new InvalidOperationException("Could not measure the tag label.");
                    rect = projection.Rectangle(box);
                }
                Point3 head = projection.Project(measured.TagHeadPosition); if (!ElevationLayout.GoodRect(rect)) throw new InvalidOperationException("The tag label has invalid bounds.");
                TagBodyMetrics metrics = ElevationLayout.BodyMetrics(rect, new Point2(head.X, head.Y));
                // 100 / 304.8 converts paper millimetres to feet, and multiplying by the view
                // scale gives model size. At scale 50 the limits are about 16.4 ft wide and 9.84
                // ft high.
                if (metrics.Width > 100.0 / 304.8 * projection.View.Scale || metrics.Height > 60.0 / 304.8 * projection.View.Scale)
                    throw new InvalidOperationException("Tag bounds exceed 100 x 60 paper mm; check the family.");
                return new ElevationMeasuredTag { Width = metrics.Width, Height = metrics.Height, OffsetX = metrics.OffsetX, OffsetY = metrics.OffsetY, Text = tag.TagText };
            } finally { if (probe != null) { if (probe.GetStatus() == TransactionStatus.Started) probe.RollBack(); probe.Dispose(); } }
        }
        /// <summary>
        /// Creates a real tag in a sub-transaction, regenerates so its bounding box is current,
        /// measures and validates it, then rolls back. The model is left unchanged whether the
        /// method returns or throws.
        /// </summary>
        internal static ElevationMeasuredTag MeasureOne(Document document, View view, ElementId typeId, Element host, XYZ point, ElevationProjection projection)
        {
            using (var transaction = new SubTransaction(document)) {
                transaction.Start();
                try {
                    Element tag = CreatePlain(document, view, typeId, host, point); document.Regenerate();
                    BoundingBoxXYZ box = tag.get_BoundingBox(view); if (box == null) throw new InvalidOperationException("Tag has no measurable bounding box.");
                    Rect2 rect = projection.Rectangle(box); if (!ElevationLayout.GoodRect(rect)) throw new InvalidOperationException("Tag has zero text extents.");
                    Point3 head = TagHead(tag, projection);
                    string kind = Kind(host); string text = RequireText(document, tag, host, kind);
                    TagBodyMetrics metrics = ElevationLayout.BodyMetrics(rect, new Point2(head.X, head.Y));
                    if (metrics.Width > 100.0 / 304.8 * view.Scale || metrics.Height > 60.0 / 304.8 * view.Scale)
                        throw new InvalidOperationException("Tag bounds exceed 100 x 60 paper mm; check the family.");
                    return new ElevationMeasuredTag { Width = metrics.Width, Height = metrics.Height, OffsetX = metrics.OffsetX, OffsetY = metrics.OffsetY, Text = text };
                } finally { if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack(); }
            }
        }
        /// <summary>
        /// Returns thin boxes around each leader segment, each as wide as a tenth of the padding
        /// with a floor of 1e-6. For example, padding 0.5 gives width 0.05. A tag without a leader
        /// gives an empty list.
        /// </summary>
        internal static List<Rect2> LeaderBoxes(IndependentTag tag, ElevationProjection projection, Rect2 body, double padding)
        {
            var result = new List<Rect2>(); if (!tag.HasLeader) return result; double width = Math.Max(0.000001, padding * 0.1);
            try {
                // Leader ends are read only in Free mode. Any other mode, or any failure in the
                // loop, falls back to the tag's whole bounding box as a single rectangle, or to an
                // empty list when there is no box.
                if (tag.LeaderEndCondition != LeaderEndCondition.Free) throw new InvalidOperationException("Attached endpoint is not readable.");
                foreach (Reference reference in References(tag)) {
                    Point3 end = projection.Project(LeaderEnd(tag, reference));
                    if (HasElbow(tag, reference)) { Point3 elbow = projection.Project(LeaderElbow(tag, reference)); result.Add(ElevationLayout.SegmentBox(new Point2(end.X, end.Y), new Point2(elbow.X, elbow.Y), width)); end = elbow; }
                    // Clamps the last point (the elbow if present, otherwise the end) into the
                    // body rectangle to find where the segment meets the label. With body L=0,
                    // R=2, B=0, T=1 and an end at (3, -1), this gives (2, 0).
                    var bodyPoint = new Point2(Math.Min(body.Right, Math.Max(body.Left, end.X)), Math.Min(body.Top, Math.Max(body.Bottom, end.Y)));
                    result.Add(ElevationLayout.SegmentBox(new Point2(end.X, end.Y), bodyPoint, width));
                }
                return result;
            } catch (Exception) { result.Clear(); BoundingBoxXYZ box = tag.get_BoundingBox(projection.View); if (box != null) result.Add(projection.Rectangle(box)); return result; }
        }
        internal static ElevationLeaderAlignment SetVerticalLeader(Document document, IndependentTag tag, ElevationProjection projection, XYZ anchor,
            double headHeight, Rect2? bodyBox)
        {
            EnsureHorizontal(tag, document);
            ElevationMeasuredTag metrics = BodyMetrics(document, tag, projection, bodyBox);
            Point3 endpoint = projection.Project(anchor);
            // At scale 100 the tolerance is 2 / 304.8 / 1000 * 100 ≈ 0.000656 model feet. It never
            // drops below 1e-6.
            double tolerance = Math.Max(0.000001, 2.0 / 304.8 / 1000.0 * projection.View.Scale);
            // For example, headHeight 10, OffsetY 0.5 and Height 1 give 10 + 0.5 - 0.5 = 10.
            double labelCenterY = headHeight + metrics.OffsetY - metrics.Height * 0.5;
            if (headHeight <= endpoint.Y || labelCenterY <= endpoint.Y + tolerance)
                throw new InvalidOperationException("The tag label must be above its leader endpoint. Increase Above.");
            // The leader end condition is set to Free so its end can be positioned directly; one
            // tagged reference is required afterwards.
            tag.HasLeader = true; tag.LeaderEndCondition = LeaderEndCondition.Free; document.Regenerate();
            var references = References(tag); if (references.Count != 1) throw new InvalidOperationException("Straight leaders require one tagged reference.");
            Reference reference = references[0]; string failure = "Tag leader validation failed.";
            // Up to three attempts, each re-reading the head depth after regeneration so
            // unprojected points stay in the head's depth plane.
            for (int attempt = 0; attempt < 3; attempt++) {
                double headDepth = projection.Project(tag.TagHeadPosition).Z;
                // Positions the head so that head X plus OffsetX equals the endpoint X, at the
                // requested height.
                tag.TagHeadPosition = projection.Unproject(endpoint.X - metrics.OffsetX, headHeight, headDepth);
                document.Regenerate(); headDepth = projection.Project(tag.TagHeadPosition).Z;
                XYZ target = projection.Unproject(endpoint.X, endpoint.Y, headDepth);
                SetLeaderEnd(tag, reference, target);
                // An existing elbow goes halfway between the endpoint and the label centre. With
                // endpoint Y 2 and label centre 10, the elbow Y is 6.
                if (HasElbow(tag, reference)) SetLeaderElbow(tag, reference, projection.Unproject(endpoint.X, (labelCenterY + endpoint.Y) * 0.5, headDepth));
                // The end is written again after the elbow move, then the document is regenerated
                // before positions are read back.
                SetLeaderEnd(tag, reference, target); document.Regenerate();
                Point3 head = projection.Project(tag.TagHeadPosition); Point3 actualEnd = projection.Project(LeaderEnd(tag, reference));
                Point3? actualElbow = HasElbow(tag, reference) ? new Point3?(projection.Project(LeaderElbow(tag, reference))) : null;
                Point3 center = new Point3(head.X + metrics.OffsetX, head.Y + metrics.OffsetY, head.Z);
                // Checks run in this order and record the first mismatch. Only a fully passing
                // attempt returns the read-back positions and the number of attempts used.
                if (Math.Abs(actualEnd.X - endpoint.X) > tolerance || Math.Abs(actualEnd.Y - endpoint.Y) > tolerance) failure = "Leader endpoint moved in the drawing plane.";
                else if (Math.Abs(center.X - actualEnd.X) > tolerance) failure = "The label and leader are not vertically aligned.";
                else if (Math.Abs(head.Y - headHeight) > tolerance) failure = "The requested tag height was not retained.";
                else if (actualElbow.HasValue && (Math.Abs(actualElbow.Value.X - actualEnd.X) > tolerance || actualElbow.Value.Y < actualEnd.Y - tolerance || actualElbow.Value.Y > labelCenterY + tolerance)) failure = "The leader elbow is not vertical.";
                else return new ElevationLeaderAlignment { Head = head, End = actualEnd, LabelCenter = center, Elbow = actualElbow, Attempts = attempt + 1 };
            }
            // After three failed attempts, the message from the last attempt is thrown.
            throw new InvalidOperationException(failure + " Tag unchanged.");
        }
    }
}
