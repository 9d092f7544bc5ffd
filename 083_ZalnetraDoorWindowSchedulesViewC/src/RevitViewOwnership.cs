/*
 * Tags views and elevation markers with Revit extensible-storage records so created elements can
 * later be found, checked and replaced. Mark writes an ownership record with the owner key and an
 * identity record that pins the element's own UniqueId. Find and FindMarkers select elements by
 * owner key, and they prefer the identity record over the ownership record when both exist.
 * DeleteRecorded removes only elements whose identity record matches, and only after a rolled-back
 * trial delete shows no other element would go. RecordSignature and Matches store and compare a
 * SHA-256 of a view's settings and crop geometry together with a request string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal static class RevitViewOwnership
    {
        private static readonly Guid SchemaId = new Guid("cb6ec1cd-d532-4ce8-bfbb-a33ba32123d6");
        private static readonly Guid SignatureSchemaId = new Guid("cf37e158-6d8b-46b3-8048-cef3e851ab4c");
        private static readonly Guid IdentitySchemaId = new Guid("a5040d93-63c9-4798-9a81-454d955a9194");
        private const string OwnerField = "OwnerKey";
        private const string VersionField = "ToolVersion";

        /// <summary>
        /// True only when the identity record's stored UniqueId equals the element's current
        /// UniqueId and its owner equals key. An element carrying a record written for a different
        /// UniqueId therefore fails.
        /// </summary>
        internal static bool IsRecorded(Element element, string key)
        {
            var current = Schema.Lookup(IdentitySchemaId);
            if (current == null) return false;
            var entity = element.GetEntity(current);
            return entity.IsValid()
                && entity.Get<string>(current.GetField("OriginalUniqueId")) == element.UniqueId
                && entity.Get<string>(current.GetField(OwnerField)) == key;
        }

        private static bool IsCopiedIdentity(Element element)
        {
            var current = Schema.Lookup(IdentitySchemaId);
            if (current == null) return false;
            var entity = element.GetEntity(current);
            return entity.IsValid()
                && entity.Get<string>(current.GetField("OriginalUniqueId")) != element.UniqueId;
        }

        /// <summary>
        /// An identity record, when present, decides the result alone, even if the ownership record
        /// names the same key. Only elements without one fall back to an ordinal comparison of the
        /// ownership owner field.
        /// </summary>
        private static bool HasOwner(Element element, string key, Entity legacy, Field field)
        {
            var identity = Schema.Lookup(IdentitySchemaId);
            var identityEntity = identity == null ? null : element.GetEntity(identity);
            if (identityEntity != null && identityEntity.IsValid()) return IsRecorded(element, key);
            return legacy.IsValid()
                && string.Equals(legacy.Get<string>(field), key, StringComparison.Ordinal);
        }

        /// <summary>
        /// The owner key ends in the enum member name in upper case. For example, a kind named
        /// Section gives a key ending in "|SECTION". Different kinds for the same opening identity
        /// therefore never share a key.
        /// </summary>
        internal static string Key(PortableTypeIdentity identity, RequestedViewKind kind)
        {
            return "zentanor.doorwindowschedules.views|" + identity.Key + "|" + kind.ToString().ToUpperInvariant();
        }

        internal static List<View> Find(Document document, string key)
        {
            // The ownership schema is only created by Mark, so until the first Mark this returns
            // an empty list even if identity records exist.
            var schema = Schema.Lookup(SchemaId);
            if (schema == null) return new List<View>();
            var field = schema.GetField(OwnerField);
            return new FilteredElementCollector(document).OfClass(typeof(View))
                .Cast<View>()
                .Where(view =>
                {
                    var entity = view.GetEntity(schema);
                    return HasOwner(view, key, entity, field);
                })
                .ToList();
        }

        internal static List<ElevationMarker> FindMarkers(Document document, string key)
        {
            var schema = Schema.Lookup(SchemaId);
            if (schema == null) return new List<ElevationMarker>();
            var field = schema.GetField(OwnerField);
            return new FilteredElementCollector(document).OfClass(typeof(ElevationMarker))
                .Cast<ElevationMarker>()
                .Where(marker =>
                {
                    var entity = marker.GetEntity(schema);
                    // Markers are owned under the view key plus "|MARKER", so a marker is never
                    // returned by Find for the same key.
                    return HasOwner(marker, key + "|MARKER", entity, field);
                })
                .ToList();
        }

        /// <summary>
        /// Writing entities changes the element, so this needs an open transaction. If
        /// originalOwner is given, the identity owner differs from key. Mark(view, "A", "B") then
        /// leaves the view invisible to Find(document, "A"), because its identity record names "B".
        /// </summary>
        internal static void Mark(Element element, string key, string originalOwner = null)
        {
            var schema = EnsureSchema();
            var entity = new Entity(schema);
            entity.Set(schema.GetField(OwnerField), key);
            entity.Set(schema.GetField(VersionField), "0.03.0");
            element.SetEntity(entity);

            var identity = Schema.Lookup(IdentitySchemaId);
            if (identity == null)
            {
                var builder = new SchemaBuilder(IdentitySchemaId);
                builder.SetSchemaName("ZENTANOR_OpeningView_OriginalIdentity_v1");
                builder.SetVendorId("DRATETO");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("OriginalUniqueId", typeof(string));
                builder.AddSimpleField("OriginalElementId", typeof(string));
                builder.AddSimpleField(OwnerField, typeof(string));
                identity = builder.Finish();
            }
            var identityEntity = new Entity(identity);
            identityEntity.Set(identity.GetField("OriginalUniqueId"), element.UniqueId);
            // Stored as invariant-culture text so the number reads the same under any locale.
            identityEntity.Set(identity.GetField("OriginalElementId"), RevitElementId.ValueCompat(element.Id).ToString(CultureInfo.InvariantCulture));
            identityEntity.Set(identity.GetField(OwnerField), originalOwner ?? key);
            element.SetEntity(identityEntity);
        }

        internal static void DeleteRecorded(Document document, string key, List<View> views)
        {
            // This runs before anything is deleted, so one view without a matching identity record
            // leaves every view untouched.
            if (views.Any(view => !IsRecorded(view, key)))
                throw new InvalidOperationException("Legacy ownership has no verified original ID. Existing views were preserved; use Duplicate or Skip.");
            var ids = views.Select(view => view.Id).ToList();
            foreach (var item in FindMarkers(document, key).Where(item => IsRecorded(item, key + "|MARKER")))
                ids.Add(item.Id);
            // Holds every id that may disappear: the views plus the matching markers.
            var allowed = new HashSet<long>(ids.Select(id => RevitElementId.ValueCompat(id)));
            // A SubTransaction needs an enclosing open transaction. Here it is a trial run: Delete
            // reports every element it would remove, including dependents.
            using (var inspection = new SubTransaction(document))
            {
                if (inspection.Start() != TransactionStatus.Started)
                    throw new InvalidOperationException("Cannot inspect replacement dependencies.");
                try
                {
                    // Example: with views 101 and 102 and marker 103 allowed, a prediction of 101,
                    // 102, 103 and 104 throws because 104 is not owned.
                    var predicted = document.Delete(ids);
                    if (predicted.Any(id => !allowed.Contains(RevitElementId.ValueCompat(id))))
                        throw new InvalidOperationException(
                            "Replacement would delete unowned dependent elements. Original views and all dependents were preserved.");
                }
                finally
                {
                    // Runs even when the check above throws, so the trial deletion is always
                    // undone before the exception leaves.
                    if (inspection.RollBack() != TransactionStatus.RolledBack)
                        throw new InvalidOperationException("Cannot restore replacement dependency inspection.");
                }
            }
            // The real delete repeats the check. If it throws, the deletions are still in the
            // enclosing transaction, so the caller's rollback is what restores them.
            var actual = document.Delete(ids);
            if (actual.Any(id => !allowed.Contains(RevitElementId.ValueCompat(id))))
                throw new InvalidOperationException(
                    "Replacement would also delete an unrelated view or dependent element outside these views. The operation was rolled back.");
        }

        /// <summary>
        /// Uses round-trip "R" format and invariant culture, so equal doubles always give equal
        /// text. For example, (1.5, -2, 0) gives "1.5,-2,0".
        /// </summary>
        internal static string Point(double x, double y, double z)
        {
            return x.ToString("R", CultureInfo.InvariantCulture) + "," + y.ToString("R", CultureInfo.InvariantCulture) + "," + z.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// BitConverter gives dash-separated upper-case hex pairs. With the dashes removed, the
        /// result is a 64-character string.
        /// </summary>
        internal static string Hash(string value)
        {
            using (var digest = SHA256.Create())
                return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        /// <summary>
        /// Any change to name, type, template, scale, crop flags, crop box corners or transform
        /// changes the hash.
        /// </summary>
        private static string Snapshot(View view)
        {
            var box = view.CropBox;
            // Ids are turned into plain numbers so the text does not depend on how ElementId
            // formats itself.
            var value = view.Name + "|" + (RevitElementId.ValueCompat(view.GetTypeId())) + "|" + (RevitElementId.ValueCompat(view.ViewTemplateId)) + "|" + view.Scale + "|" + view.CropBoxActive + "|" + view.CropBoxVisible;
            if (box != null)
                foreach (var point in new[] { box.Min, box.Max, box.Transform.Origin, box.Transform.BasisX, box.Transform.BasisY, box.Transform.BasisZ })
                    value += "|" + Point(point.X, point.Y, point.Z);
            if (view.CropBoxActive)
            {
                // The 2D cut/annotation boundary can be authored independently
                // from CropBox. Include every tessellated point so a modified
                // shape cannot alias a previous view.
                foreach (var loop in view.GetCropRegionShapeManager().GetCropShape())
                    foreach (var curve in loop)
                        foreach (var point in curve.Tessellate())
                            value += "|" + Point(point.X, point.Y, point.Z);
            }
            return Hash(value);
        }

        /// <summary>
        /// Returns false if no signature was ever recorded. Renaming, rescaling or re-cropping a
        /// view after RecordSignature also makes it stop matching, because the snapshot is
        /// recomputed from the view's current state.
        /// </summary>
        internal static bool Matches(View view, string request)
        {
            var schema = Schema.Lookup(SignatureSchemaId);
            if (schema == null) return false;
            var entity = view.GetEntity(schema);
            return entity.IsValid()
                && entity.Get<string>(schema.GetField("Request")) == request
                && entity.Get<string>(schema.GetField("Snapshot")) == Snapshot(view);
        }

        /// <summary>
        /// The signature schema is built on first use. Setting a new entity of the same schema
        /// replaces the view's earlier signature.
        /// </summary>
        internal static void RecordSignature(View view, string request)
        {
            var schema = Schema.Lookup(SignatureSchemaId);
            if (schema == null)
            {
                var builder = new SchemaBuilder(SignatureSchemaId);
                builder.SetSchemaName("ZENTANOR_DoorWindow_ViewRequest_v2");
                builder.SetVendorId("DRATETO");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField("Request", typeof(string));
                builder.AddSimpleField("Snapshot", typeof(string));
                schema = builder.Finish();
            }
            var entity = new Entity(schema);
            entity.Set(schema.GetField("Request"), request);
            entity.Set(schema.GetField("Snapshot"), Snapshot(view));
            view.SetEntity(entity);
        }

        /// <summary>
        /// Returns the schema already registered in the session when there is one, so the ownership
        /// schema is built once.
        /// </summary>
        private static Schema EnsureSchema()
        {
            var existing = Schema.Lookup(SchemaId);
            if (existing != null) return existing;
            var builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("ZENTANOR_DoorWindow_ViewCreator_Ownership_v1");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("DRATETO");
            builder.AddSimpleField(OwnerField, typeof(string));
            builder.AddSimpleField(VersionField, typeof(string));
            return builder.Finish();
        }
    }
}
