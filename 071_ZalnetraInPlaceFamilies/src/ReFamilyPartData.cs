/*
 * Records and checks where a converted part came from by using text parameters. These hold the
 * original element id, the part path, a serialized snapshot of the source type, and one field per
 * source type parameter, plus a verified volume shared parameter. Prepare adds these parameters to
 * the family document. Type then writes them on the target symbol when apply is set, and always
 * compares them against the source, throwing on any difference. SetText writes a value,
 * regenerates once if the value is not yet visible, and insists on reading back exactly what was
 * written.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Zalnetra.InPlaceFamilies {
    internal static class ReFamilyPartData {
        internal const string Original = "ZENTANOR_Original_Element_UniqueId";
        internal const string Slot = "ZENTANOR_Source_Part_Path";
        internal const string InstanceArchive = "ZENTANOR_Source_Assembly_Data";
        internal const string TypeArchive = "ZENTANOR_Source_Assembly_Type_Data";
        internal const string Volume = "ZENTANOR_Part_Volume";
        static readonly Guid VolumeId = new Guid(
            "4b8d90b4-7e1b-4bf7-9c30-d020a48e927b");
        /// <summary>
        /// The name combines the parameter id and name. A minus sign is replaced by 'N', and ':',
        /// '{' and '}' become '_'. For example, if Number gives -1002 for "Type Mark", the name is
        /// ZENTANOR_Assembly_N1002_Type Mark.
        /// </summary>
        static string Field(Parameter p) {
            return "ZENTANOR_Assembly_" +
                ReFamilyApi.Number(p.Id).ToString(
                CultureInfo.InvariantCulture).Replace('-', 'N') + "_" +
                p.Definition.Name.Replace(':', '_').Replace('{', '_')
                .Replace('}', '_');
        }
        /// <summary>
        /// Produces canonical text for comparison. Doubles use round-trip "R" formatting plus their
        /// data type, and element ids add the UniqueId and name when the element resolves.
        /// </summary>
        static string Raw(Parameter p) {
            if (!p.HasValue) return "<unset>";
            switch (p.StorageType) {
            case StorageType.String: return p.AsString() ?? "";
            case StorageType.Integer:
                return p.AsInteger().ToString(CultureInfo.InvariantCulture);
            case StorageType.Double: return p.AsDouble().ToString("R",
                CultureInfo.InvariantCulture) + " | " +
                ReFamilyApi.DataType(p.Definition);
            case StorageType.ElementId:
                Element e = p.Element.Document.GetElement(p.AsElementId());
                return ReFamilyApi.Number(p.AsElementId()).ToString(
                    CultureInfo.InvariantCulture) +
                    (e == null ? "" : " | " + e.UniqueId + " | " + e.Name);
            default: return "<unsupported>";
            }
        }
        /// <summary>
        /// Any issue except display-value notes aborts the snapshot. Sorting by id makes equal data
        /// give an equal string, which the comparison in Type relies on.
        /// </summary>
        internal static string Snapshot(Element e) {
            ElementDataRecord d = ParameterInventory.ReadElement(e,
                "Original assembly context");
            if (d.Issues.Count != 0 || d.Parameters.Any(p => p.Issues.Any(
                x => !x.StartsWith("Display value:",
                StringComparison.Ordinal))))
                throw new InvalidOperationException(
                    "Assembly information snapshot is incomplete.");
            d.Parameters.Sort((a, b) => a.Id.CompareTo(b.Id));
            return new ReFamilyJson { MaxJsonLength = 16000000 }
                .Serialize(d);
        }
        internal static void Prepare(Document family,
            FamilyInstance source, NestedSourcePart part) {
            FamilyManager m = family.FamilyManager;
            string group = ReFamilyApi.IdentityGroup;
            foreach (string name in new[] {
                Original, Slot, InstanceArchive }) {
                m.AddParameter(name, group, ReFamilyApi.TextSpec, true);
            }
            NestedImportData.AddText(family, TypeArchive,
                Snapshot(source.Symbol));
            // Material parameters are skipped here and in Type alike, so the set of fields created
            // matches the set later verified.
            foreach (Parameter p in source.Symbol.Parameters) {
                if (TypeDataTransfer.IsMaterial(p)) continue;
                NestedImportData.AddText(family, Field(p), Raw(p));
            }
            PrepareVolume(family, part.Body.Volume);
            NestedImportData.Prepare(family, part.ImportType);
        }

        /// <summary>
        /// Temporarily points the application's shared parameter file at a new, empty temporary
        /// file. It creates a fixed-GUID, non-modifiable definition there, adds it to the family
        /// and sets the value. CreateNew throws rather than overwrite an existing file.
        /// </summary>
        static void PrepareVolume(Document family, double value) {
            string original = family.Application.SharedParametersFilename;
            string path = Path.Combine(ReFamilyWorkspace.DirectoryFor(
                "temporary"), "ZENTANOR_PartVolume_" + Guid.NewGuid().ToString(
                "N") + ".txt");
            using (new FileStream(path, FileMode.CreateNew,
                FileAccess.Write)) { }
            try {
                family.Application.SharedParametersFilename = path;
                DefinitionFile file = family.Application.
                    OpenSharedParameterFile();
                if (file == null) throw new InvalidOperationException(
                    "Part volume definition unavailable.");
                using (ExternalDefinitionCreationOptions o =
                    new ExternalDefinitionCreationOptions(Volume,
                    ReFamilyApi.VolumeSpec)) {
                    o.GUID = VolumeId;
                    o.UserModifiable = false;
                    o.Description = "Verified solid volume of this " +
                        "independent part at conversion. Recheck after " +
                        "geometry edits.";
                    ExternalDefinition d = (ExternalDefinition) file.Groups
                        .Create("ZALNETRA ReFamily").Definitions.Create(o);
                    FamilyParameter p = family.FamilyManager.AddParameter(d,
                        ReFamilyApi.GeometryGroup, true);
                    family.FamilyManager.Set(p, value);
                }
            } finally {
                // The shared parameter setting applies to the whole application, so it is restored
                // even on failure and checked afterwards. A failure to delete the temporary file
                // is ignored.
                family.Application.SharedParametersFilename = original;
                if (family.Application.SharedParametersFilename != original)
                    throw new InvalidOperationException(
                        "CRITICAL: shared parameter setting was not restored.");
                try { File.Delete(path); } catch (IOException) {
                } catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// If the first read-back differs, the document is regenerated and the element fetched
        /// again before the value must match.
        /// </summary>
        internal static void SetText(Element element, string name,
            string value) {
            WriteText(element, name, value, null);
            if (Text(element, name) != value) {
                element.Document.Regenerate();
                element = element.Document.GetElement(element.Id);
            }
            RequireText(element, name, value);
        }

        /// <summary>
        /// Requires exactly one writable string parameter with the given name. Set is skipped when
        /// the value already matches, and the result is logged only when a report is given.
        /// </summary>
        static void WriteText(Element element, string name, string value,
            AuditReport report) {
            IList<Parameter> all = element.GetParameters(name);
            if (all.Count != 1 || all[0].StorageType !=
                StorageType.String || all[0].IsReadOnly)
                throw new InvalidOperationException("Part metadata " +
                    "unavailable: " + name);
            bool set = all[0].AsString() == value || all[0].Set(value);
            if (report != null) report.Messages.Add("Part text write | " +
                "element=" + ReFamilyApi.Number(element.Id) + " | field=" +
                name + " | parameter=" + ReFamilyApi.Number(all[0].Id) +
                " | Set=" + set + " | immediate match=" +
                (Text(element, name) == value));
        }

        static void RequireText(Element element, string name, string value) {
            if (Text(element, name) != value)
                throw new InvalidOperationException(
                    "Part metadata verification failed: " + name);
        }

        /// <summary>
        /// Returns null when the parameter is missing, duplicated or not a string.
        /// </summary>
        internal static string Text(Element element, string name) {
            IList<Parameter> all = element.GetParameters(name);
            return all.Count != 1 || all[0].StorageType !=
                StorageType.String ? null : all[0].AsString();
        }

        /// <summary>
        /// With apply false, the method only verifies. The archive is checked first, then each
        /// per-parameter field; mismatches throw and name the parameter.
        /// </summary>
        internal static void Type(FamilyInstance source, FamilySymbol target,
            NestedSourcePart part, bool apply, AuditReport report) {
            string archive = Snapshot(source.Symbol);
            if (apply) SetText(target, TypeArchive, archive);
            if (Text(target, TypeArchive) != archive)
                throw new InvalidOperationException(
                    "Original assembly type information differs.");
            foreach (Parameter p in source.Symbol.Parameters) {
                if (TypeDataTransfer.IsMaterial(p)) continue;
                if (apply) SetText(target, Field(p), Raw(p));
                if (Text(target, Field(p)) != Raw(p))
                    throw new InvalidOperationException(
                        "Assembly type context differs: " + p.Definition.Name);
            }
            // The nested import identity fields are written only when applying. The family name
            // falls back to an empty string when it is unavailable.
            if (apply && part.ImportType != null) {
                SetText(target, "ZENTANOR_Nested_Import_Type",
                    part.ImportType.Name);
                Parameter fp = part.ImportType.get_Parameter(
                    BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                SetText(target, "ZENTANOR_Nested_Import_Family", fp == null ?
                    "" : fp.AsString() ?? "");
                SetText(target, "ZENTANOR_Nested_Import_UniqueId",
                    part.ImportType.UniqueId);
            }
            NestedImportData.Transfer(part.ImportType, target, apply, report);
        }
    }
}
