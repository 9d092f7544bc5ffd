/*
 * Stores and reads tagging data on Revit dimensions through extensible storage. GetSchema finds
 * the schema by its fixed GUID. It builds the schema, with one public string field per Fields
 * name, only when asked to create it. Tag writes the tool-name constant, version, room and view
 * unique ids, side key and role onto a dimension. ExistingByRoom reads the tool field back and
 * groups a view's tagged dimensions by room unique id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal static class RoomDimensionOwnership
    {
        private static readonly Guid SchemaId = new Guid("e5b541f5-3a13-4b6c-b4f4-1c2c4d7863ea");
        private const string ToolName = "ZENTANOR Room Dimensions";
        private const string Version = "0.1.8";
        /// <summary>
        /// This order must match the values array in Tag, which pairs names and values by index.
        /// </summary>
        private static readonly string[] Fields = new[] {
            "Tool", "Version", "RoomUid", "ViewUid", "SideKey", "Role"
        };

        /// <summary>
        /// With create false, a missing schema comes back as null, so callers that only read never
        /// build it.
        /// </summary>
        internal static Schema GetSchema(bool create)
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null || !create)
                return schema;
            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("ZENTANORRoomDimensionsV1");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            foreach (var field in Fields)
                builder.AddSimpleField(field, typeof(string));
            return builder.Finish();
        }

        internal static void Tag(Dimension dimension, Autodesk.Revit.DB.Architecture.Room room,
            ViewPlan view, PhysicalRoomEdge side, string role)
        {
            var schema = GetSchema(true);
            var entity = new Entity(schema);
            var values = new[] { ToolName, Version, room.UniqueId, view.UniqueId, side.Key, role };
            for (int index = 0; index < Fields.Length; ++index)
                entity.Set(schema.GetField(Fields[index]), values[index]);
            // Attaching the entity modifies the element, so Revit requires an open transaction at
            // this point.
            dimension.SetEntity(entity);
        }

        internal static Dictionary<string, List<ElementId>> ExistingByRoom(Document document, ViewPlan view)
        {
            var result = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            Schema schema = GetSchema(false);
            // Without the schema no dimension can carry the data, so an empty map is returned and
            // nothing is created.
            if (schema == null)
                return result;
            var collector = new FilteredElementCollector(document).OfClass(typeof(Dimension)).OwnedByView(view.Id);
            foreach (Dimension dimension in collector)
            {
                if (!dimension.OwnerViewId.Equals(view.Id))
                    continue;
                Entity entity = dimension.GetEntity(schema);
                // A dimension with no entity of this schema returns an invalid entity. Those
                // dimensions, and entities whose tool field differs, are skipped.
                if (!entity.IsValid() || entity.Get<string>(schema.GetField("Tool")) != ToolName)
                    continue;
                string roomUid = entity.Get<string>(schema.GetField("RoomUid"));
                List<ElementId> ids;
                if (!result.TryGetValue(roomUid, out ids))
                {
                    ids = new List<ElementId>();
                    result.Add(roomUid, ids);
                }
                ids.Add(dimension.Id);
            }
            return result;
        }
    }
}
