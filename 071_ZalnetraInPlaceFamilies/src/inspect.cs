/*
 * Turns Revit elements and their parameters into plain record objects for an audit report, and
 * holds the numeric checks used to accept a nested volume and to bound a parts inspection.
 * ParameterInventory.Capture adds one record for a family instance and one for its type to
 * report.ParameterData, skipping either if a record with that id and scope is already there.
 * ReadElement and Read turn each element parameter into a ParameterRecord. The policy classes are
 * stateless static predicates.
 */
namespace Zalnetra.InPlaceFamilies
{
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using Autodesk.Revit.DB;

 internal static class NestedVolumePolicy
 {
  public const long NativeVolumeId = -1012806;
  public const string Name = "ZENTANOR_Verified_Assembly_Volume";
  public static readonly Guid ParameterGuid = new Guid("f3801b5c-071f-4c8d-8eaa-7302901948c2");

  /// <summary>
  /// Returns false when either side is null; otherwise true for the same reference or when Equals
  /// reports equality.
  /// </summary>
  public static bool SameDocument(object source, object target)
  {
   return source != null && target != null && (ReferenceEquals(source, target) || source.Equals(target));
  }

  /// <summary>
  /// Rejects NaN, both infinities, zero, negatives and tiny magnitudes, so 1e-16 fails while 1e-14
  /// passes.
  /// </summary>
  public static bool Positive(double value)
  {
   return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.000000000000001;
  }

  /// <summary>
  /// Every volume must pass Positive, then neighbours in the chain source native, source geometry,
  /// children, recorded are compared pairwise with tolerance q. Because &amp;&amp; binds tighter
  /// than ||, the last clause means either no parent value or a positive parent near the recorded
  /// value; a null parentNative skips that check entirely.
  /// </summary>
  public static bool Matches(double sourceNative, double sourceGeometry, double children, double recorded, double? parentNative)
  {
   double q = 0.000000001;
   return Positive(sourceNative) && Positive(sourceGeometry) && Positive(children) && Positive(recorded) &&
          MatchPolicy.Near(sourceNative, sourceGeometry, 0, q) &&
          MatchPolicy.Near(sourceGeometry, children, 0, q) &&
          MatchPolicy.Near(children, recorded, 0, q) &&
          (!parentNative.HasValue || Positive(parentNative.Value) && MatchPolicy.Near(recorded, parentNative.Value, 0, q));
  }
 }

 public sealed class NestedVolumeRecord
 {
  public string Source, Target;
  public double SourceNativeFt3, SourceGeometryFt3, ChildrenGeometryFt3, RecordedFt3;
  public double? ParentNativeFt3;
  public bool GeometryAndValuesVerified, ScheduleFieldVerified, ScheduleProbeRolledBack;
  public string ParameterName, ParameterGuid, Basis;
 }

 public sealed class ParameterRecord
 {
  public long Id;
  public string Name, Storage, DataType, Group, SharedGuid, RawValue, DisplayValue;
  public bool Shared, ReadOnly, HasValue;
  public long? ReferencedId;
  public string ReferencedUniqueId, ReferencedName;
  public readonly List<string> Issues = new List<string>();
 }

 public sealed class ElementDataRecord
 {
  public long Id, TypeId;
  public string UniqueId, Scope, Name, Family;
  public readonly List<ParameterRecord> Parameters = new List<ParameterRecord>();
  public readonly List<string> Issues = new List<string>();
 }

 internal static class ParameterInventory
 {
  public static void Capture(FamilyInstance instance, AuditReport report)
  {
   // The type record is keyed by the symbol id with scope "Type", so several instances of one type
   // add it only once. Both records take the family name from the instance's symbol.
   if (!report.ParameterData.Any(x => x.Id == ReFamilyApi.Number(instance.Symbol.Id) && x.Scope == "Type"))
    report.ParameterData.Add(Read(instance.Symbol, "Type", instance.Symbol.Family.Name));
   if (!report.ParameterData.Any(x => x.Id == ReFamilyApi.Number(instance.Id) && x.Scope == "Instance"))
    report.ParameterData.Add(Read(instance, "Instance", instance.Symbol.Family.Name));
  }

  internal static ElementDataRecord ReadElement(Element element, string scope)
  {
   FamilyInstance instance = element as FamilyInstance; FamilySymbol symbol = element as FamilySymbol; Family family = element as Family;
   // Resolves the family name from an instance, a type or a family, and falls back to placeholder
   // text for any other element.
   string familyName = instance != null ? instance.Symbol.Family.Name : symbol != null ? symbol.Family.Name : family != null ? family.Name : "<not a family instance/type>";
   return Read(element, scope, familyName);
  }

  private static ElementDataRecord Read(Element element, string scope, string family)
  {
   // The header fields are filled before enumeration starts, so a record still identifies its
   // element if reading the parameters throws.
   ElementDataRecord record = new ElementDataRecord { Id = ReFamilyApi.Number(element.Id), UniqueId = element.UniqueId, TypeId = ReFamilyApi.Number(element.GetTypeId()), Scope = scope, Name = element.Name, Family = family };
   try
   {
    foreach (Parameter p in element.Parameters)
    {
     // The item is added before any property is read, so a parameter that fails partway stays in
     // the list with its partial fields and an Issues entry.
     ParameterRecord item = new ParameterRecord(); record.Parameters.Add(item);
     try
     {
      item.Id = ReFamilyApi.Number(p.Id); item.Name = p.Definition.Name;
      item.Storage = p.StorageType.ToString(); item.DataType = ReFamilyApi.DataType(p.Definition);
      item.Group = ReFamilyApi.ParameterGroup(p.Definition); item.Shared = p.IsShared;
      // The GUID is read only when the parameter is shared, so SharedGuid stays null otherwise.
      if (item.Shared) item.SharedGuid = p.GUID.ToString("D");
      item.ReadOnly = p.IsReadOnly; item.HasValue = p.HasValue;
      if (item.HasValue)
      {
       switch (p.StorageType)
       {
        case StorageType.String: item.RawValue = p.AsString(); break;
        // Invariant culture keeps the stored text the same on every machine locale.
        case StorageType.Integer: item.RawValue = p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture); break;
        // The "R" format gives text that parses back to the same double.
        case StorageType.Double: item.RawValue = p.AsDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture); break;
        case StorageType.ElementId:
         ElementId idValue = p.AsElementId(); item.ReferencedId = ReFamilyApi.Number(idValue); item.RawValue = ReFamilyApi.Number(idValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
         // When the referenced element cannot be found, the reference id is kept but its UniqueId
         // and Name stay null.
         Element referenced = element.Document.GetElement(idValue);
         if (referenced != null) { item.ReferencedUniqueId = referenced.UniqueId; item.ReferencedName = referenced.Name; }
         break;
       }
      }
      // Kept in its own try so a failing display conversion adds an issue without losing the raw
      // value already read.
      try { item.DisplayValue = p.AsValueString(); } catch (Exception ex) { item.Issues.Add("Display value: " + ex.Message); }
     }
     catch (Exception ex) { item.Issues.Add("Parameter read incomplete: " + ex.Message); }
    }
   }
   catch (Exception ex) { record.Issues.Add("Parameter enumeration incomplete: " + ex.Message); }
   return record;
  }
 }

 public sealed class PartsInspectionRecord
 {
  public long SelectedId, OriginalId;
  public string OriginalUniqueId;
  public bool Complete = true;
  public List<PartElementRecord> Elements = new List<PartElementRecord>();
  public List<PartRelationRecord> Relations = new List<PartRelationRecord>();
  public List<PartGeometryRecord> Geometry = new List<PartGeometryRecord>();
  public List<string> Issues = new List<string>();
 }

 public sealed class PartElementRecord
 {
  public long Id;
  public string UniqueId, Class, Name, Category;
  public long TypeId;
  public long? FamilyId, SuperComponentId;
  public bool? InPlace, Shared;
  public bool IsImport;
  public bool? Linked;
  public bool ParametersComplete;
  public int PopulatedParameters;
 }

 public sealed class PartRelationRecord
 {
  public long Parent, Child;
  public string Evidence;
  public bool ConfirmedSubcomponent;
 }

 public sealed class PartGeometryRecord
 {
  public string Path, ParentPath;
  public long GeometryOwnerId;
  public string Kind;
  public long? SymbolId, GraphicsStyleId;
  public string GraphicsCategory;
  public double[] LocalToWorld;
  public double? LocalVolumeFt3, WorldVolumeFt3, SurfaceAreaFt2;
  public double[] WorldBounds;
  public int Faces, Edges, FacesWithMultipleLoops, Triangles;
  public List<long> GeneratingOrRelatedIds = new List<long>();
  public List<string> Issues = new List<string>();
 }

 internal static class PartsInspectionPolicy
 {
  public const int MaxElements = 256;
  public const int MaxGeometry = 10000;
  public const int MaxDepth = 16;
  public const double MaxSeconds = 30;
  /// <summary>
  /// True only for two distinct positive ids, a known super component equal to the parent, and a
  /// child found through the subcomponent list; for example parent 10, child 11, super component 10
  /// and true gives true, while a null super component gives false.
  /// </summary>
  public static bool IsConfirmedChild(long parent, long child, long? superComponent, bool fromSubcomponentList)
  {
   return parent > 0 && child > 0 && parent != child && superComponent.HasValue && superComponent.Value == parent && fromSubcomponentList;
  }
  /// <summary>
  /// Element and geometry counts must stay strictly below their limits, while depth and seconds may
  /// equal theirs; so 256 elements fails, but depth 16 and 30 seconds still pass. Any negative
  /// input fails.
  /// </summary>
  public static bool WithinBudget(int elements, int geometry, int depth, double seconds)
  {
   return elements >= 0 && elements < MaxElements && geometry >= 0 && geometry < MaxGeometry && depth >= 0 && depth <= MaxDepth && seconds >= 0 && seconds <= MaxSeconds;
  }
 }
}
