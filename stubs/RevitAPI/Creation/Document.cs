// Stand-in for Revit's creation API (Autodesk.Revit.Creation): the factory a document hands out
// as Document.Create. New elements go into the document through AddElement.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        internal readonly Autodesk.Revit.DB.Document document;
        internal ItemFactoryBase(Autodesk.Revit.DB.Document document) { this.document = document; }

        /// <summary>A dimension along the line's direction, measuring between the references in the order given.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            document.EnsureModifiable();
            if (view == null || line == null || references == null || dimensionType == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            if (references.Any(r => document.GetElement(r.ElementId) == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference is not in the document.");
            return document.AddElement(new Dimension
            {
                curve = Line.CreateUnbound(line.Origin, line.Direction),
                references = references.Select(r => r.index < 0 ? new DimensionReference { elementId = r.ElementId.Value, point = r.GlobalPoint }
                    : new DimensionReference { elementId = r.ElementId.Value, point = r.GlobalPoint ?? Autodesk.Revit.DB.Dimension.Measured(document, r, line), index = r.index, kind = r.kind }).ToList(),
                ownerViewId = view.Id.Value,
                typeId = dimensionType.Id.Value,
                category = BuiltInCategory.OST_Dimensions,
            });
        }

        /// <summary>A dimension of the document's default linear dimension type.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
            => NewDimension(view, line, references, document.GetElement(document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType
                ?? document.elements.OfType<DimensionType>().FirstOrDefault());

        /// <summary>An instance of a view-specific (detail, annotation or title block) type, drawn in the view.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            document.EnsureModifiable();
            if (origin == null || symbol == null || specView == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            FamilyInstance placed = FamilyInstance.Place(document, symbol, origin, 0, -1, null, -1);
            placed.ownerViewId = specView.Id.Value;
            return placed;
        }

        /// <summary>An instance of an active type at the point (with its family's shared nested instances).</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Autodesk.Revit.DB.Structure.StructuralType structuralType)
            => NewFamilyInstance(location, symbol, null, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, Autodesk.Revit.DB.Structure.StructuralType structuralType)
        {
            document.EnsureModifiable();
            if (location == null || symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            if (symbol.Document != document) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not in this document.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            return FamilyInstance.Place(document, symbol, location, 0, level?.id ?? -1, null, -1);
        }

        /// <summary>A model curve on the sketch plane (the curve must lie in it); during a sketch edit it joins the sketch.</summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            document.EnsureModifiable();
            if (geometryCurve == null || sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            Plane plane = sketchPlane.GetPlane();
            if (!geometryCurve.IsBound || geometryCurve.Tessellate().Any(p => System.Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > 1e-6)) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not in the sketch plane.");
            return document.AddElement(new ModelCurve { curve = geometryCurve.Clone(), sketchId = document.editedSketch, category = document.editedSketch >= 0 ? BuiltInCategory.OST_SketchLines : BuiltInCategory.OST_Lines });
        }

        /// <summary>A detail curve drawn in the view (a straight one is a detail line), in the Lines category.</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            document.EnsureModifiable();
            if (view == null || geometryCurve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            if (view is View3D || view.IsTemplate || document.GetElement(view.Id) != view) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot hold detail curves.");
            if (!geometryCurve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not bound.");
            if (!(geometryCurve is Line)) return document.AddElement(new DetailCurve { start = geometryCurve.GetEndPoint(0), end = geometryCurve.GetEndPoint(1), curve = geometryCurve.Clone(), ownerViewId = view.Id.Value, category = BuiltInCategory.OST_Lines });
            return document.AddElement(new DetailLine { start = geometryCurve.GetEndPoint(0), end = geometryCurve.GetEndPoint(1), ownerViewId = view.Id.Value, category = BuiltInCategory.OST_Lines });
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(Autodesk.Revit.DB.Document document) : base(document) { }

        /// <summary>A room tag of the document's first room tag type, on the room, its point at (u, v) on the room's floor.</summary>
        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            document.EnsureModifiable();
            Autodesk.Revit.DB.Architecture.Room room = document.GetElement(roomId.HostElementId) as Autodesk.Revit.DB.Architecture.Room;
            if (room == null || !(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("The room or view is not in the document.");
            Autodesk.Revit.DB.Architecture.RoomTagType type = document.elements.OfType<Autodesk.Revit.DB.Architecture.RoomTagType>().OrderBy(t => t.id).FirstOrDefault();
            return document.AddElement(new RoomTag
            {
                roomId = room.id, typeId = type == null ? -1 : type.id, ownerViewId = viewId.Value, category = BuiltInCategory.OST_RoomTags,
                location = new LocationPoint { point = new XYZ(point.U, point.V, room.min.Z) },
            });
        }

        /// <summary>A new group of the type at a point: a copy of each member the type defines, moved there.</summary>
        public Group PlaceGroup(XYZ location, GroupType groupType)
        {
            document.EnsureModifiable();
            if (location == null || groupType == null || groupType.Document != document) throw new Autodesk.Revit.Exceptions.ArgumentException("A point and a group type of this document are needed.");
            List<Element> members = ModelFile.Read<List<Element>>(ModelFile.Write(groupType.definition));
            foreach (Element member in members)
            {
                member.id = 0; member.uniqueId = null;
                document.AddElement(member).MoveBy(location);
            }
            return document.AddElement(new Group { name = groupType.Name, category = groupType.category, typeId = groupType.id, memberIds = members.Select(m => m.id).ToList(), location = new LocationPoint { point = location } });
        }
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(Autodesk.Revit.DB.Document document) : base(document) { }

        /// <summary>A symbolic curve of the family on the sketch plane, in the family's category.</summary>
        public SymbolicCurve NewSymbolicCurve(Curve curve, SketchPlane sketchPlane)
        {
            document.EnsureModifiable();
            if (curve == null || sketchPlane == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("An argument is null.");
            return document.AddElement(new SymbolicCurve { start = curve.GetEndPoint(0), end = curve.GetEndPoint(1), curve = curve is Line ? null : curve.Clone(), sketchPlaneId = sketchPlane.Id.Value, category = document.OwnerFamily?.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID });
        }
    }
}
