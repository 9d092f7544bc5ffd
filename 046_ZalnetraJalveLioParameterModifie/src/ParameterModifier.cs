/*
 * Runs a Revit command that loads saved modifier settings, shows a dialog whose select, preview
 * and apply actions come from a ModifierSession, and saves the settings again once the dialog
 * closes. ModifierFormula turns a modifier such as "+100" or "x*2" into a chain of computed
 * DataTable columns over one row, then evaluates it for each current value, checking for division
 * by zero and nonfinite results. ParameterAccess picks the numeric parameters of an element that
 * it can read, builds a key and unit label for each, and converts values between Revit internal
 * and display units. It reaches several Revit API members through reflection, so either of two
 * alternative members may be present.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Rocks.ArrayFamilyByPath;
namespace Zalnetra.JalveLio.ParameterModifier{
/// <summary>
/// Display text shows the name, unit label and the two counts as applicable/total, e.g. "Width [mm]
/// (3/5)".
/// </summary>
public sealed class ParameterOption{public string Key;public string Name;public string UnitLabel;public int ApplicableCount,TotalCount;public override string ToString(){return Name+" ["+UnitLabel+"] ("+ApplicableCount+"/"+TotalCount+")";}}
public sealed class ModifierRow{public string ElementId,ElementName,Before,After,Status;}
public sealed class ModifierContext{public string SelectionSummary;public List<ParameterOption> Parameters=new List<ParameterOption>();}
public sealed class ModifierSettings{
/// <summary>
/// The path is rebuilt on each access under the user's local application data folder.
/// </summary>
static string PathName{get{return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"ZALNETRA","ParameterModifier","settings.xml");}}
/// <summary>
/// These defaults stand when no file exists or a value is absent: no parameter, a +100 modifier and
/// pick selection.
/// </summary>
public string ParameterKey="",Formula="+100",SelectionMode="pick";
/// <summary>
/// Reading prohibits DTDs, resolves no external entities and caps the document at 16384 characters.
/// A missing file, a different root name or any exception returns the defaults plus whatever was
/// read so far. A missing parameter attribute yields an empty key, a missing formula keeps +100,
/// and any selection other than "area" keeps "pick".
/// </summary>
public static ModifierSettings Load(){var result=new ModifierSettings();try{if(!File.Exists(PathName))return result;var document=new XmlDocument{XmlResolver=null};var settings=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=16384};using(var reader=XmlReader.Create(PathName,settings))document.Load(reader);var root=document.DocumentElement;if(root==null||root.Name!="ParameterModifier")return result;result.ParameterKey=root.GetAttribute("parameter");if(root.HasAttribute("formula"))result.Formula=root.GetAttribute("formula");if(root.GetAttribute("selection")=="area")result.SelectionMode="area";}catch{}return result;}
/// <summary>
/// Writing goes to a uniquely named temporary file that is then swapped or moved into place, so a
/// failed save leaves the previous file as it was. The finally block deletes the temporary file if
/// it was not consumed. Null fields are written as empty text, or "pick" for the selection.
/// </summary>
public void Save(){var document=new XmlDocument();var root=document.CreateElement("ParameterModifier");document.AppendChild(root);root.SetAttribute("version","0.1.1");root.SetAttribute("parameter",ParameterKey??"");root.SetAttribute("formula",Formula??"");root.SetAttribute("selection",SelectionMode??"pick");System.IO.Directory.CreateDirectory(Path.GetDirectoryName(PathName));string temporary=PathName+"."+Guid.NewGuid().ToString("N")+".tmp";try{document.Save(temporary);if(File.Exists(PathName))File.Replace(temporary,PathName,null);else File.Move(temporary,PathName);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
}
/// <summary>
/// Construct once, call Evaluate any number of times, then Dispose; Evaluate and Dispose are
/// serialized through one lock.
/// </summary>
public sealed class ModifierFormula:IDisposable{
/// <summary>
/// These limits cap characters, non-whitespace tokens and parenthesis nesting.
/// </summary>
const int MaximumLength=256,MaximumTokens=128,MaximumDepth=32;
sealed class Step{internal string Result,Divisor;}
/// <summary>
/// The single row holds x, every constant column and every intermediate result. resultColumn names
/// the column Evaluate returns.
/// </summary>
readonly DataTable table;readonly DataRow row;readonly List<Step> steps=new List<Step>();readonly string resultColumn;bool disposed;readonly object gate=new object();
/// <summary>
/// The row is created only after Compile has added every column, so it picks up each constant
/// column's DefaultValue. If compiling fails, the table is disposed before the exception
/// propagates.
/// </summary>
public ModifierFormula(string expression,string unitLabel){var normalized=Normalize(expression,unitLabel);table=new DataTable("ModifierFormula"){Locale=CultureInfo.InvariantCulture,CaseSensitive=true};try{table.Columns.Add("x",typeof(double)).DefaultValue=0d;resultColumn=Compile(normalized);row=table.NewRow();table.Rows.Add(row);}catch{table.Dispose();throw;}}
public double Evaluate(double current){
 lock(gate){
 if(disposed)throw new ObjectDisposedException("ModifierFormula");
 if(!IsFinite(current))throw new ArgumentOutOfRangeException("current","The current value must be finite.");
 // The computed columns read from x. The steps are then checked in creation order, inner
 // operations before those that use them.
 row["x"]=current;
 foreach(var step in steps){
  // The divisor is checked before the division's own result is read, so x/(x-5) at x=5 raises
  // DivideByZeroException.
  if(step.Divisor!=null&&(double)row[step.Divisor]==0)throw new DivideByZeroException("The formula divides by zero for this element.");
  if(!IsFinite((double)row[step.Result]))throw new OverflowException("A formula operation produced a nonfinite value.");
 }
 // When the formula is just x, resultColumn is "x" itself and the input comes back unchanged.
 var result=(double)row[resultColumn];
 if(!IsFinite(result))throw new OverflowException("The formula result must be finite.");
 return result;
 }
}
/// <summary>
/// A second Dispose does nothing.
/// </summary>
public void Dispose(){lock(gate){if(disposed)return;disposed=true;table.Dispose();}}
/// <summary>
/// Validation may strip a trailing unit label and allows only the formula alphabet. It turns a bare
/// modifier into an expression on x.
/// </summary>
static string Normalize(string expression,string unitLabel){
 if(expression==null)throw new ArgumentNullException("expression");if(expression.Length>MaximumLength)throw Invalid("A formula may contain at most 256 characters, including its unit suffix.");
 if(unitLabel!=null&&unitLabel.Length>64)throw new ArgumentException("The unit label may contain at most 64 characters.","unitLabel");
 // hasMathUnit is true when the unit has at least one character outside the formula alphabet. An
 // empty label, or one made only of such characters, is never stripped.
 string text=expression.Trim(),unit=(unitLabel??string.Empty).Trim();bool hasMathUnit=false;foreach(char character in unit)hasMathUnit|=!IsMathCharacter(character);
 // The unit is removed only when something precedes it and that character is whitespace, a digit
 // or ')'. For unit "mm", both "+100 mm" and "+100mm" become "+100".
 if(hasMathUnit&&text.EndsWith(unit,StringComparison.Ordinal)){int count=text.Length-unit.Length;if(count>0&&(IsWhitespace(text[count-1])||IsDigit(text[count-1])||text[count-1]==')'))text=text.Substring(0,count).TrimEnd();}
 if(text.Length==0)throw Invalid("Enter a modifier or an arithmetic expression containing x.");
 foreach(char character in text)if(!IsMathCharacter(character))throw Invalid("Use only x, dot-decimal numbers, +, -, *, / and parentheses. A trailing unit must exactly match the current unit label.");
 // A formula without x must begin with an operator and applies to the current value. "*2" becomes
 // "x*2" and "-5" becomes "x-5", while "100" is rejected.
 if(text.IndexOf('x')<0){if(text[0]!='+'&&text[0]!='-'&&text[0]!='*'&&text[0]!='/')throw Invalid("A bare number is not a modifier. Start with +, -, *, / or include x.");text="x"+text;}
 return text;
}
/// <summary>
/// A shunting-yard parse that, instead of a tree, adds one DataTable column per number and per
/// reduced operation, then returns the last column's name. values holds column names and operators
/// holds pending operators and '(' markers. expectOperand tells whether a value or an operator may
/// come next, and depth counts open parentheses.
/// </summary>
string Compile(string expression){
 var values=new Stack<string>();var operators=new Stack<char>();
 bool expectOperand=true;int depth=0,tokenCount=0;
 for(int i=0;i<expression.Length;){
  char character=expression[i];
  if(IsWhitespace(character)){i++;continue;}
  // Each token counts once, so a multi-digit number is a single token.
  if(++tokenCount>MaximumTokens)throw Invalid("A formula may contain at most 128 tokens.");
  // A ')' reduces operators back to its '(', which a positive depth guarantees is on the stack,
  // then drops that marker.
  if(IsDigit(character)||character=='.'||character=='x'){
   if(!expectOperand)throw Invalid("An arithmetic operator is required between values.");
   if(character=='x'){values.Push("x");i++;}
   else{
    int start=i,digits=0,decimals=0;
    while(i<expression.Length&&(IsDigit(expression[i])||expression[i]=='.')){if(expression[i]=='.')decimals++;else digits++;i++;}
    // A lone dot or a second dot is rejected. No sign is parsed here, since signs are handled as
    // unary operators.
    double number;if(digits==0||decimals>1||!double.TryParse(expression.Substring(start,i-start),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out number)||!IsFinite(number))throw Invalid("Enter a finite dot-decimal number.");
    // Naming by the current column count keeps the c names unique and apart from the r step
    // columns.
    string column="c"+table.Columns.Count.ToString(CultureInfo.InvariantCulture);table.Columns.Add(column,typeof(double)).DefaultValue=number;values.Push(column);
   }
   expectOperand=false;
  }
  else if(character=='('){if(!expectOperand)throw Invalid("Implicit multiplication and function calls are not supported.");if(++depth>MaximumDepth)throw Invalid("Parentheses may be nested at most 32 levels.");operators.Push(character);i++;}
  else if(character==')'){if(expectOperand||depth==0)throw Invalid("Parentheses must be balanced and contain a value.");while(operators.Peek()!='(')Reduce(values,operators.Pop());operators.Pop();depth--;i++;}
  else if(character=='+'||character=='-'||character=='*'||character=='/'){
   // In operand position, + and - are unary and pushed as '#' and '~'; expectOperand stays true,
   // so a value must still follow. Binary operators first reduce pending operators of equal or
   // higher precedence, which makes them left-associative: in x-1-2, x-1 is reduced before 2 is
   // subtracted.
   if(expectOperand){if(character=='+'||character=='-')operators.Push(character=='-'?'~':'#');else throw Invalid("An operand is required after an arithmetic operator.");}
   else{while(operators.Count>0&&operators.Peek()!='('&&Precedence(operators.Peek())>=Precedence(character))Reduce(values,operators.Pop());operators.Push(character);expectOperand=true;}
   i++;
  }
 }
 // Ending while an operand is still expected, as in "x+", or with an open parenthesis is rejected.
 if(expectOperand||depth!=0)throw Invalid("The formula is incomplete or has unbalanced parentheses.");
 while(operators.Count>0)Reduce(values,operators.Pop());
 if(values.Count!=1)throw Invalid("The formula must contain one arithmetic expression.");
 return values.Pop();
}
/// <summary>
/// Each operator becomes a computed column named r plus the step index, and that name is pushed as
/// the new operand. Example: in x+100, the constant becomes c1 and step r0 gets the expression "x +
/// c1"; with x=50, r0 reads 150.
/// </summary>
void Reduce(Stack<string> values,char operation){
 bool unary=operation=='~'||operation=='#';if(values.Count<(unary?1:2))throw Invalid("An arithmetic operand is missing.");
 // The right operand is popped first, so the binary expression keeps left-to-right order.
 string right=values.Pop(),formula=unary?(operation=='~'?"-":"+")+right:values.Pop()+" "+operation+" "+right,result="r"+steps.Count.ToString(CultureInfo.InvariantCulture);
 // For a division, the right operand's column is recorded so Evaluate can test it for zero.
 table.Columns.Add(new DataColumn(result,typeof(double),formula));steps.Add(new Step{Result=result,Divisor=operation=='/'?right:null});values.Push(result);
}
/// <summary>
/// Unary signs bind tightest, then * and /, then + and -.
/// </summary>
static int Precedence(char operation){return operation=='~'||operation=='#'?3:operation=='*'||operation=='/'?2:1;}
static bool IsMathCharacter(char character){return IsDigit(character)||IsWhitespace(character)||character=='x'||character=='.'||character=='+'||character=='-'||character=='*'||character=='/'||character=='('||character==')';}
/// <summary>
/// Only ASCII digits and these four whitespace characters count; other Unicode digits or spaces
/// fail IsMathCharacter.
/// </summary>
static bool IsDigit(char character){return character>='0'&&character<='9';} static bool IsWhitespace(char character){return character==' '||character=='\t'||character=='\r'||character=='\n';} static bool IsFinite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
static ArgumentException Invalid(string message){return new ArgumentException(message,"expression");}
}
sealed class ParameterAccess{
/// <summary>
/// DisplayUnit stays null for integer and plain number parameters, and then conversions return the
/// value unchanged.
/// </summary>
public Parameter Parameter;public string Key,Name,UnitLabel;public object DisplayUnit;public bool Integer;
/// <summary>
/// Reads the id through whichever of the Value or IntegerValue properties ElementId exposes.
/// </summary>
internal static long Id(ElementId id){var property=typeof(ElementId).GetProperty("Value")??typeof(ElementId).GetProperty("IntegerValue");return Convert.ToInt64(property.GetValue(id,null),CultureInfo.InvariantCulture);}
/// <summary>
/// An element qualifies when it is not a type and at least one accepted parameter is writable and
/// has a value.
/// </summary>
public static bool Eligible(Element element){
 if(element==null||element is ElementType)return false;
 return Enumerate(element).Any(delegate(ParameterAccess p){
 return !p.Parameter.IsReadOnly&&p.Parameter.HasValue;});
}
public static IEnumerable<ParameterAccess> Enumerate(Element element){
 if(element==null||element is ElementType)yield break;
 foreach(Parameter parameter in element.Parameters){
  ParameterAccess accepted=null;
  // Any exception while inspecting a parameter, including a failed unit probe in Create, skips
  // just that parameter.
  try{accepted=Create(parameter);}catch{}
  if(accepted!=null)yield return accepted;
 }
}
static ParameterAccess Create(Parameter parameter){
 if(parameter==null||parameter.Definition==null||(parameter.StorageType!=StorageType.Double&&parameter.StorageType!=StorageType.Integer))return null;
 string spec=Spec(parameter.Definition);
 // Parameters whose data type text names a yes/no or boolean type are excluded.
 if(spec.IndexOf("yesno",StringComparison.OrdinalIgnoreCase)>=0||spec.IndexOf("boolean",StringComparison.OrdinalIgnoreCase)>=0||spec.IndexOf(":spec.bool-",StringComparison.OrdinalIgnoreCase)>=0)return null;
 bool integer=parameter.StorageType==StorageType.Integer;
 // Integer storage is accepted only when the data type text denotes a plain integer.
 if(integer&&!string.Equals(spec,"Integer",StringComparison.OrdinalIgnoreCase)&&spec.IndexOf(":integer-",StringComparison.OrdinalIgnoreCase)<0&&spec.IndexOf(":spec.int64-",StringComparison.OrdinalIgnoreCase)<0)return null;
 var result=new ParameterAccess{Parameter=parameter,Name=parameter.Definition.Name,Integer=integer};
 // The key uses the shared GUID, the name for non-negative ids, or the id for negative ones.
 // Storage type and data type text are appended, so same-named parameters of different types get
 // different keys.
 string local=parameter.IsShared?"shared:"+parameter.GUID.ToString("D"):Id(parameter.Id)>=0?"named:"+result.Name:"builtin:"+Id(parameter.Id).ToString(CultureInfo.InvariantCulture);result.Key=local+"|"+parameter.StorageType+"|"+spec;
 if(integer){result.UnitLabel="integer";return result;}
 bool length=string.Equals(spec,"Length",StringComparison.OrdinalIgnoreCase)||spec.IndexOf(":length-",StringComparison.OrdinalIgnoreCase)>=0;
 // Lengths are always shown in millimetres, through UnitTypeId when that type exists and through
 // the DisplayUnitType enum otherwise.
 if(length){
  Type unit=typeof(Parameter).Assembly.GetType("Autodesk.Revit.DB.UnitTypeId");
  if(unit!=null)result.DisplayUnit=unit.GetProperty("Millimeters",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public).GetValue(null,null);
  else result.DisplayUnit=Enum.Parse(typeof(Parameter).Assembly.GetType("Autodesk.Revit.DB.DisplayUnitType"),"DUT_MILLIMETERS");
  result.UnitLabel="mm";
 }else{
  bool number=string.Equals(spec,"Number",StringComparison.OrdinalIgnoreCase)||spec.IndexOf(":number-",StringComparison.OrdinalIgnoreCase)>=0;
  if(number){result.UnitLabel="value";return result;}
  // Other types use the parameter's own unit, from GetUnitTypeId or the DisplayUnitType property.
  // The label comes from whichever LabelUtils method accepts that unit, falling back to the data
  // type text.
  var method=typeof(Parameter).GetMethod("GetUnitTypeId",Type.EmptyTypes);
  result.DisplayUnit=method!=null?method.Invoke(parameter,null):typeof(Parameter).GetProperty("DisplayUnitType").GetValue(parameter,null);
  var format=typeof(LabelUtils).GetMethod("GetLabelForUnit",new[]{result.DisplayUnit.GetType()})??typeof(LabelUtils).GetMethod("GetLabelFor",new[]{result.DisplayUnit.GetType()});
  result.UnitLabel=format==null?spec:Convert.ToString(format.Invoke(null,new[]{result.DisplayUnit}),CultureInfo.CurrentCulture);
  if(string.IsNullOrWhiteSpace(result.UnitLabel))result.UnitLabel=spec;
 }
 // Converting zero both ways exercises the reflection path, so an unconvertible unit throws here
 // and Enumerate drops the parameter.
 result.FromInternal(0);result.ToInternal(0);return result;
}
/// <summary>
/// The data type text comes from GetDataType().TypeId when available, else from the ParameterType
/// name.
/// </summary>
static string Spec(Definition definition){
 var get=definition.GetType().GetMethod("GetDataType",Type.EmptyTypes);
 if(get!=null){object type=get.Invoke(definition,null);return Convert.ToString(type.GetType().GetProperty("TypeId").GetValue(type,null),CultureInfo.InvariantCulture);}
 var parameterType=definition.GetType().GetProperty("ParameterType");
 if(parameterType!=null)return parameterType.GetValue(definition,null).ToString();
 throw new InvalidOperationException("Parameter data type is unavailable.");
}
public double Read(){return Integer?(double)Parameter.AsInteger():Parameter.AsDouble();}
public double FromInternal(double value){return ConvertUnit("ConvertFromInternalUnits",value);}public double ToInternal(double value){return ConvertUnit("ConvertToInternalUnits",value);}
/// <summary>
/// Looks up the UnitUtils overload matching DisplayUnit's runtime type.
/// </summary>
double ConvertUnit(string operation,double value){if(DisplayUnit==null)return value;var method=typeof(UnitUtils).GetMethod(operation,new[]{typeof(double),DisplayUnit.GetType()});if(method==null)throw new InvalidOperationException("Parameter unit conversion is unavailable.");return (double)method.Invoke(null,new object[]{value,DisplayUnit});}
/// <summary>
/// The value is printed with up to ten decimals in the current culture, and the unit is appended
/// except for "value" and "integer". An internal length of 1 foot prints as "304.8 mm" in a
/// dot-decimal culture.
/// </summary>
public string Format(double value){return FromInternal(value).ToString("0.##########",CultureInfo.CurrentCulture)+(UnitLabel=="value"||UnitLabel=="integer"?"":" "+UnitLabel);}
}
[TransactionAttribute(TransactionMode.Manual)]
public sealed class ParameterModifierCommand:IExternalCommand{
 const string Title="Parameter Modifier | v0.1.1";
 public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){return Run(data.Application,ref message);}
 /// <summary>
 /// The result and message are discarded here.
 /// </summary>
 public static void RunFromPyRevit(UIApplication application){string message="";Run(application,ref message);}
 /// <summary>
 /// Revit cancellation maps to Cancelled. Any other exception is unwrapped, reported, and returned
 /// as Failed with its message.
 /// </summary>
 static Result Run(UIApplication application,ref string message){
  try{
   if(application==null||application.ActiveUIDocument==null)throw new InvalidOperationException("Open an editable Revit document.");
   UIDocument revitDocument=application.ActiveUIDocument;
   if(revitDocument.Document.IsReadOnly)throw new InvalidOperationException("The active document is read-only.");
   var settings=ModifierSettings.Load();
   var session=new ModifierSession(revitDocument,settings);
   // The dialog receives the session's Select, Preview and Apply methods as callbacks.
   using(var surface=new ParameterModifierForm(settings,session.Select,session.Preview,session.Apply)){surface.ShowDialog();}
   // Settings are saved whatever the dialog returned; a save failure is reported and the command
   // still succeeds.
   try{settings.Save();}catch(Exception saveError){ZalnetraUi.ShowReport(null,Title,"Settings not saved",saveError.Message);}
   return Result.Succeeded;
  }
  catch(Autodesk.Revit.Exceptions.OperationCanceledException){return Result.Cancelled;}
  catch(Exception error){message=Detail(error);ZalnetraUi.ShowReport(null,Title,"Parameter Modifier not completed",message);return Result.Failed;}
 }
 /// <summary>
 /// Peels nested TargetInvocationException layers from reflection calls so the underlying message
 /// is shown.
 /// </summary>
 internal static string Detail(Exception error){while(error is System.Reflection.TargetInvocationException&&error.InnerException!=null)error=error.InnerException;return error.Message;}
}
}
