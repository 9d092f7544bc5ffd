/*
 * Decides whether the document is a model family and adapts drawing to that. Model families draw
 * symbolic curves on sketch planes parallel to the view, while other documents draw view-owned
 * detail curves. IsModelFamily drives every branch: the postable command, which elements count as
 * input, where a view frame's origin sits and whether a view stamp is written. Because
 * model-family elements may have no owner view, StampView stores the drawing view's unique id in
 * extensible storage, and DrawingView reads it back when the owner view lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal static class SmartInsulationFamilyContext
    {
        /// <summary>
        /// Identifies the extensible-storage schema that StampView creates when missing and
        /// DrawingView looks up.
        /// </summary>
        private static readonly Guid ContextId = new Guid("69d7ab22-6930-490a-b6d6-2306c643ed67");
        public static bool IsModelFamily(Document document)
        {
            // Detail component and profile families have a model category but are excluded here,
            // so they take the detail-line path.
            if (!document.IsFamilyDocument || document.OwnerFamily == null) return false;
            Category category = document.OwnerFamily.FamilyCategory;
            return category != null && category.CategoryType == CategoryType.Model &&
                category.Id != new ElementId(BuiltInCategory.OST_DetailComponents) &&
                category.Id != new ElementId(BuiltInCategory.OST_ProfileFamilies);
        }
        public static PostableCommand DrawingCommand(Document document)
        {
            return IsModelFamily(document) ? PostableCommand.SymbolicLine : PostableCommand.DetailLine;
        }
        public static bool IsInput(Element element, View view)
        {
            if (element == null || view == null || element.GroupId != ElementId.InvalidElementId) return false;
            if (!IsModelFamily(element.Document))
                return element is DetailCurve && element.OwnerViewId == view.Id;
            SymbolicCurve curve = element as SymbolicCurve;
            if (curve == null || curve.SketchPlane == null) return false;
            // The curve's sketch plane must be parallel to the view, and the absolute value
            // accepts opposite normals. For example, normal (0,0,1) against view direction
            // (0,0,-1) gives 1 and passes.
            return Math.Abs(curve.SketchPlane.GetPlane().Normal.Normalize()
                .DotProduct(view.ViewDirection.Normalize())) > 0.99999999;
        }
        public static SmartInsulationViewFrame Frame(View view, XYZ pointOnPlane = null)
        {
            XYZ origin = view.Origin;
            if (IsModelFamily(view.Document) && pointOnPlane != null)
            {
                XYZ normal = view.ViewDirection.Normalize();
                // Moves the view origin along the view direction onto the plane through
                // pointOnPlane. Origin (0,0,0), direction (0,0,1) and point (5,2,3) give origin
                // (0,0,3).
                origin = origin + normal * (pointOnPlane - origin).DotProduct(normal);
            }
            return new SmartInsulationViewFrame(view, origin);
        }
        public static SketchPlane CreatePlane(Document document, View view, XYZ point)
        {
            return SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(view.ViewDirection, point));
        }
        private static MethodInfo RegionMethod()
        {
            // Finds the FilledRegion.Create overload that takes a sketch plane by reflection, so
            // this class loads even where that overload is absent; null means unsupported.
            return typeof(FilledRegion).GetMethod("Create", new Type[] {
                typeof(Document), typeof(ElementId), typeof(SketchPlane), typeof(IList<CurveLoop>) });
        }
        public static bool SupportsModelFamilyRegions { get { return RegionMethod() != null; } }
        public static FilledRegion CreateRegion(Document document, ElementId typeId, View view,
            XYZ point, IList<CurveLoop> boundaries)
        {
            MethodInfo method = RegionMethod();
            if (method == null)
                throw new InvalidOperationException(
                    "This Revit version does not support filled regions on model-family sketch planes.");
            try
            {
                // Invoke wraps any exception thrown by Create in TargetInvocationException, which
                // the catch below turns into a message about the family region.
                return (FilledRegion)method.Invoke(null, new object[] {
                    document, typeId, CreatePlane(document, view, point), boundaries });
            }
            catch (TargetInvocationException exception)
            {
                throw new InvalidOperationException(
                    "Family waterproof region could not be created: " + exception.InnerException.Message,
                    exception.InnerException);
            }
        }
        public static void StampView(Element element, View view)
        {
            if (!IsModelFamily(element.Document)) return;
            Schema schema = Schema.Lookup(ContextId);
            // The schema is built only when Lookup finds none, and later calls reuse it.
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder(ContextId);
                builder.SetSchemaName("ZENTANORSmartInsulationFamilyContextV1");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("DrawingView", typeof(string));
                schema = builder.Finish();
            }
            // Setting a new entity replaces any earlier stamp that this schema held on the
            // element.
            Entity entity = new Entity(schema);
            entity.Set("DrawingView", view.UniqueId);
            element.SetEntity(entity);
        }
        public static View DrawingView(Element element)
        {
            if (element == null) return null;
            // Detail elements resolve through their owner view, and the stored stamp is the
            // fallback for elements without one.
            View view = element.Document.GetElement(element.OwnerViewId) as View;
            if (view != null) return view;
            Schema schema = Schema.Lookup(ContextId);
            if (schema == null) return null;
            Entity entity = element.GetEntity(schema);
            return entity.IsValid()
                ? element.Document.GetElement(entity.Get<string>("DrawingView")) as View
                : null;
        }
        private static bool SupportsOverrides(View view)
        {
            // Family documents and views that forbid overrides get default settings on read and no
            // change on write.
            return !view.Document.IsFamilyDocument && view.AreGraphicsOverridesAllowed();
        }
        public static OverrideGraphicSettings Overrides(View view, ElementId id)
        {
            return SupportsOverrides(view)
                ? view.GetElementOverrides(id)
                : new OverrideGraphicSettings();
        }
        public static void SetOverrides(View view, ElementId id, OverrideGraphicSettings graphics)
        {
            if (SupportsOverrides(view)) view.SetElementOverrides(id, graphics);
        }
    }
}
