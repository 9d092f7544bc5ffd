/*
 * Turns a parsed import-audit message into display text. Summary checks the audit version and that
 * the category counts add up, then reports them; PlainText flattens any element into an indented
 * name: value listing. Fields are read through EngineeringHostPolicy.Text, so a missing field
 * arrives as an empty string and fails the checks.
 */
using System; using System.IO; using System.Text; using System.Xml;
namespace Zalnetra.PdfPro.Engineering{ public static class EngineeringAuditPresentation{ public static string Summary(XmlElement ready){ if(EngineeringHostPolicy.Text(ready,"importAuditVersion")!="1") throw new InvalidDataException("Unsupported import audit version. Model completeness is not verified."); var c=ready["importCounts"]; int total=Count(c,"total"), direct=Count(c,"directGeometry"), inherited=Count(c,"representedByChildren"), @virtual=Count(c,"virtual"), unsupported=Count(c,"unsupportedGeometry"), failed=Count(c,"failed"); if(total!=direct+inherited+@virtual+unsupported+failed || Count(ready,"omittedElementCount")!=unsupported+failed || Count(ready,"withoutDirectGeometryCount")!=total-direct) throw new InvalidDataException("Import audit counts are inconsistent. Model completeness is not verified."); var partial=unsupported+failed>0; if(partial && EngineeringHostPolicy.Text(ready,"completeness")!="partial") throw new InvalidDataException("Incomplete geometry cannot be reported as complete."); return (partial?"PARTIAL MODEL":"All elements accounted for")+" — source fidelity is not certified.\r\nTotal: "+total+" | Direct geometry: "+direct+" | By children: "+inherited+" | Virtual/empty: "+@virtual+" | Unsupported: "+unsupported+" | Failed: "+failed; }
 /// <summary>
 /// Missing, non-numeric, negative or above-150000 values throw and name the field. Example: "12"
 /// returns 12, while "" or "-1" throws.
 /// </summary>
 static int Count(XmlElement element,string name){int value; if(!int.TryParse(EngineeringHostPolicy.Text(element,name),out value)||value<0||value>150000)throw new InvalidDataException("Invalid import audit count: "+name); return value;}
 public static string PlainText(XmlElement value){var b=new StringBuilder();Append(value,b,0);return b.ToString();}
 /// <summary>
 /// An element with no children, or whose first child is text, prints as one indented line of at
 /// most 1024 text characters; otherwise only its element children are visited one level deeper.
 /// Output stops at 60000 characters, though the last line may pass that, and levels below eight
 /// are dropped.
 /// </summary>
 static void Append(XmlElement value,StringBuilder text,int depth){if(value==null||text.Length>=60000||depth>8)return;if(!value.HasChildNodes||value.FirstChild is XmlText){text.Append(new string(' ',depth*2));text.Append(value.Name);text.Append(": ");var t=value.InnerText;text.Append(t.Substring(0,Math.Min(1024,t.Length)));text.AppendLine();return;}foreach(XmlNode child in value.ChildNodes){var e=child as XmlElement;if(e!=null)Append(e,text,depth+1);if(text.Length>=60000)break;}}}}
