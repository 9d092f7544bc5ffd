/*
 * Checks that elements copied into a host document match their link source one to one, and returns
 * the source-to-copy id map or throws. Copies are indexed by kind and centre in host coordinates,
 * while source shapes and parameters are read through the link transform. Each source is then
 * paired with the first unused candidate whose shape and instance parameters agree. After pairing,
 * type parameters, line styles, hosting and connectivity are also checked. Any mismatch raises an
 * exception rather than returning a partial map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
namespace ZENTANOR.CopyFromLink
{
 internal static class ModelCopyVerification
 {
  public static Dictionary<ElementId,ElementId> Match(IList<Element> source,Document target,IEnumerable<ElementId> copiedIds,Transform transform)
  {
   var index=new CopyMatchIndex();var targets=new Dictionary<long,Element>();var shapes=new Dictionary<long,ModelShape>();
   var defs=new System.Collections.Generic.HashSet<string>(source.Select(ModelShape.DefinitionKey));
   // Distinct stops a repeated id from failing the dictionary Add; copies that are not model
   // elements or whose definition key is absent from the source are never candidates.
   foreach(var id in copiedIds.Distinct()){var element=target.GetElement(id);if(!LinkCollector.IsModel(element)||!defs.Contains(ModelShape.DefinitionKey(element)))continue;
    // Copies are already in host coordinates, so they are read with the identity transform.
    var shape=ModelShape.Read(element,Transform.Identity);long key=Api.Id(id);targets.Add(key,element);shapes.Add(key,shape);index.Add(key,shape.Kind,shape.Center);}
   var result=new Dictionary<ElementId,ElementId>();var checkedTypes=new HashSet<string>();
   // Sources are visited in ascending id order, so the same input always claims candidates in the
   // same order.
   foreach(var element in source.OrderBy(e=>Api.Id(e.Id))){var expected=ModelShape.Read(element,transform);long found=0;
    var expectedValues=ParameterContract.Read(element,transform);
    // Zero means nothing matched, and the first candidate that passes both the shape and parameter
    // tests is taken.
    foreach(var candidate in index.Find(expected.Kind,expected.Center))if(expected.Matches(shapes[candidate])&&ParameterContract.Equal(expectedValues,ParameterContract.Read(targets[candidate],Transform.Identity))){found=candidate;break;}
    if(found==0)throw new InvalidOperationException("Copy verification failed for "+element.Category.Name+" "+Api.Id(element.Id)+": geometry, location, orientation, level or parameters differ. No host copies will be kept.");
    // Consuming the candidate stops two source elements from being paired with the same copy.
    index.Consume(found);var target2=targets[found];result.Add(element.Id,target2.Id);
    VerifyLineStyle(element as CurveElement,target2 as CurveElement);
    // Type parameters are compared once per pair of source and target type ids, and only when the
    // source has a positive type id.
    string typeKey=Api.Id(element.GetTypeId())+":"+Api.Id(target2.GetTypeId());if(Api.Id(element.GetTypeId())>0&&checkedTypes.Add(typeKey))ParameterContract.Verify(element.Document.GetElement(element.GetTypeId()),target.GetElement(target2.GetTypeId()),Transform.Identity);}
   VerifyHosts(source,target,result);ModelConnectivity.Verify(source,target,result,transform);return result;
  }
  /// <summary>
  /// Every source family instance must be in the map. An unhosted source must stay unhosted, a
  /// copied host must be the copy's host, and a level host must stay a level host. Any other host
  /// must itself have been copied.
  /// </summary>
  static void VerifyHosts(IList<Element> source,Document target,IDictionary<ElementId,ElementId> map)
  {
   foreach(var s in source.OfType<FamilyInstance>())
   {var copy=target.GetElement(map[s.Id]) as FamilyInstance;if(copy==null)throw new InvalidOperationException("Family instance identity changed.");
    if(s.Host==null){if(copy.Host!=null)throw new InvalidOperationException("Unexpected rehosting.");continue;}
    ElementId mapped;if(map.TryGetValue(s.Host.Id,out mapped)){if(copy.Host==null||copy.Host.Id!=mapped)throw new InvalidOperationException("The copied instance was not attached to its copied host.");}
    if(s.Host is Level){if(!(copy.Host is Level))throw new InvalidOperationException("Level hosting changed.");}
    else if(!map.ContainsKey(s.Host.Id))throw new InvalidOperationException("A required host was not verified: "+Api.Id(s.Host.Id));
   }
  }
  static void VerifyLineStyle(CurveElement source,CurveElement target)
  {
   // Only curve elements are checked, and a source curve whose copy lacks a graphics style fails.
   if(source==null)return;var s=source.LineStyle as GraphicsStyle;var t=target==null?null:target.LineStyle as GraphicsStyle;if(s==null||t==null)throw new InvalidOperationException("Model line style could not be verified.");
   Category sc=s.GraphicsStyleCategory,tc=t.GraphicsStyleCategory;var outline=GraphicsStyleType.Projection;
   var sp=source.Document.GetElement(sc.GetLinePatternId(outline));var tp=((Element)target).Document.GetElement(tc.GetLinePatternId(outline));
   // Styles are equal when name, RGB colour, projection line weight and projection pattern name
   // all agree.
   bool same=s.Name==t.Name&&sc.LineColor.Red==tc.LineColor.Red&&sc.LineColor.Green==tc.LineColor.Green&&sc.LineColor.Blue==tc.LineColor.Blue
    &&sc.GetLineWeight(outline)==tc.GetLineWeight(outline)&&(sp==null?"":sp.Name)==(tp==null?"":tp.Name);
   if(!same)throw new InvalidOperationException("Model line style changed. Existing host styles will not be overwritten.");
  }
 }
 internal static class ParameterContract
 {
  /// <summary>
  /// These built-in parameters are skipped when building the contract.
  /// </summary>
  static readonly HashSet<string> Managed=new HashSet<string>(new[]{"PHASE_CREATED","PHASE_DEMOLISHED","ELEM_PARTITION_PARAM","ELEM_FAMILY_PARAM","ELEM_TYPE_PARAM","ELEM_FAMILY_AND_TYPE_PARAM","SYMBOL_NAME_PARAM","SYMBOL_FAMILY_NAME_PARAM","ALL_MODEL_TYPE_NAME","ALL_MODEL_FAMILY_NAME","ID_PARAM","ELEM_CATEGORY_PARAM","ELEM_CATEGORY_PARAM_MT","DESIGN_OPTION_ID","EDITED_BY","LEVEL_NAME"},StringComparer.Ordinal);
  public static Dictionary<string,string> Read(Element element,Transform transform)
  {
   var result=new Dictionary<string,string>(StringComparer.Ordinal);
   foreach(Parameter p in element.GetOrderedParameters())
   {
    // Only negative parameter ids are treated as built-in parameters and get an enum name for the
    // exclusion test.
    if(p==null||!p.HasValue)continue;long id=Api.Id(p.Id);string bip=id<0?((BuiltInParameter)id).ToString():"";
    if(Managed.Contains(bip))continue;
    if(Api.Id(p.GetAssociatedGlobalParameter())>0)throw new InvalidOperationException("Global-driven parameter requires its constraint: "+p.Definition.Name);
    // Parameters with no storage are skipped, and so are read-only built-ins; read-only shared or
    // project parameters are still compared.
    var st=p.StorageType;if(st==StorageType.None)continue;if(p.IsReadOnly&&!p.IsShared&&id<0)continue;
    // Shared parameters are keyed by GUID, built-ins by id, and project parameters by encoded name
    // plus storage type, so the keys match across documents.
    string identity=p.IsShared?"shared:"+p.GUID:id<0?"builtin:"+id:"project:"+CopyPolicy.Encode(p.Definition.Name)+":"+st;
    string value;
    switch(st)
    {
     case StorageType.Double:value="double:"+Number(p.AsDouble());break;
     case StorageType.Integer:value="integer:"+p.AsInteger();break;
     case StorageType.String:value="string:"+CopyPolicy.Encode(p.AsString());break;
     // Element references are compared by meaning rather than id. Unresolved or non-positive ids
     // keep their raw value, levels become transformed elevations, phases are dropped, and other
     // elements become runtime type plus name.
     case StorageType.ElementId:var eid=p.AsElementId();var e2=Api.Id(eid)>0?element.Document.GetElement(eid):null;
      if(e2==null)value="sentinel:"+Api.Id(eid);
      else if(e2 is Level l)value="level-elevation:"+Number(transform.OfPoint(new XYZ(0,0,l.ProjectElevation)).Z);
      else if(e2 is Phase)continue;
      else value="reference:"+e2.GetType().FullName+":"+CopyPolicy.Encode(e2.Name);
      break;
     default:throw new InvalidOperationException("Unsupported parameter storage: "+p.Definition.Name);
    }
    // Two parameters that produce the same key make the contract ambiguous, so reading fails.
    if(result.ContainsKey(identity))throw new InvalidOperationException("Ambiguous parameter identity: "+p.Definition.Name);
    result.Add(identity,value);
   }
   return result;
  }
  /// <summary>
  /// The "R" format with invariant culture gives text that parses back to the same double.
  /// </summary>
  internal static string Number(double value){if(!CopyPolicy.Finite(value))throw new InvalidOperationException("Non-finite model value.");return value.ToString("R",CultureInfo.InvariantCulture);}
  internal static bool Equal(IDictionary<string,string> expected,IDictionary<string,string> actual)
  {
   // Only keys in the expected map are checked, so extra parameters on the copy are ignored;
   // identical text matches at once.
   foreach(var pair in expected){string value;if(!actual.TryGetValue(pair.Key,out value))return false;if(pair.Value==value)continue;
    int cut=pair.Value.IndexOf(':');var prefix=cut<0?"":pair.Value.Substring(0,cut+1);
    // Differing text can still match only for the double and level-elevation kinds, and only when
    // both values share the prefix.
    if(prefix!="double:"&&prefix!="level-elevation:"||!value.StartsWith(prefix,StringComparison.Ordinal))return false;
    // Numbers match within an absolute 1e-6: "double:1.0000001" and "double:1" differ by 1e-7 and
    // are equal.
    double a,b;if(!double.TryParse(pair.Value.Substring(prefix.Length),NumberStyles.Float,CultureInfo.InvariantCulture,out a)
     ||!double.TryParse(value.Substring(prefix.Length),NumberStyles.Float,CultureInfo.InvariantCulture,out b)||Math.Abs(a-b)>1e-6)return false;
   }
   return true;
  }
  /// <summary>
  /// The expected element is read through the transform and the actual one as is, so a level
  /// elevation is compared in host coordinates.
  /// </summary>
  public static void Verify(Element expected,Element actual,Transform transform){if(!Equal(Read(expected,transform),Read(actual,Transform.Identity)))throw new InvalidOperationException("Parameter values or level elevations changed for source element "+Api.Id(expected.Id)+".");}
 }
}
