/*
 * Audits which user workset each element should be on, using rules stored in the project, and
 * moves the elements the user checks. Form buttons reach OnRequested, which stores one pending
 * command and raises an external event; Execute then runs that command inside Revit's API context.
 * Scans, corrections and exact-value collection are only set up there. The Idling handler advances
 * them in small batches and asks for another idle call while work remains. A generation counter is
 * bumped by rule saves, view isolation, finished corrections and outside model changes, and
 * corrections require a report scanned at the current generation. TryRelease tears down the forms,
 * event subscriptions and the external event once nothing is running.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace Zalnetra.JalveLio.WorksetControl {
 /// <summary>
 /// Revit calls Execute on this handler when the external event created in Initialize is raised. A
 /// single instance serves every command for one document.
 /// </summary>
 internal sealed class WorksetSession:IExternalEventHandler {
  private readonly UIApplication application;private WorksetForm form;
  internal readonly Autodesk.Revit.DB.Document Document;private readonly string projectIdentity;
  private RuleBook book;private RuleEditorForm editor;
  private ReferenceValueForm chooser;private ExactValueScan exactValueScan;private bool exactValueCancelled;private ConflictChoiceForm conflictChooser;private ExternalEvent externalEvent;
  /// <summary>
  /// pending holds at most one command between Raise and Execute. processing is true while Execute
  /// or an idle step runs, and it blocks re-entry. closingDocument is set by DocumentClosing and
  /// cleared on Idling if the document survives.
  /// </summary>
  private string pending;private bool processing,closed,cancelled,idleSubscribed,changedSubscribed,closingSubscribed,disposedEvent;private bool closingDocument;internal bool Released{get;private set;}
  /// <summary>
  /// generation counts invalidations. scanGeneration is the generation the published findings
  /// belong to, and -1 marks them stale. scanRequestGeneration is captured at scan start so that a
  /// change mid-scan aborts it. scanIds is null when the whole project is being iterated.
  /// </summary>
  private bool reloadPending;private int generation,scanGeneration=-1,scanRequestGeneration,scanIndex;private IList<Autodesk.Revit.DB.ElementId> scanIds;
  /// <summary>
  /// Used only by the whole-project route. EndScan disposes both.
  /// </summary>
  private Autodesk.Revit.DB.FilteredElementCollector scanCollector;private Autodesk.Revit.DB.FilteredElementIdIterator scanIterator;
  /// <summary>
  /// Snapshot of the user worksets taken at scan start, so every finding in one scan is judged
  /// against the same set of targets.
  /// </summary>
  private bool scanning;private int[] scanTargetIds;private Dictionary<int,string> scanTargetNames;
  private readonly List<string> applyOutcomes=new List<string>();
  /// <summary>
  /// A non-null applyIds means a correction run is in progress. applyIndex is the next position in
  /// it to process.
  /// </summary>
  private IList<long> applyIds;private int applyIndex;private int scanExcluded;
  /// <summary>
  /// findings is the published report. scanFindings collects into a separate list so that a
  /// cancelled scan leaves the previous report intact.
  /// </summary>
  private readonly List<AuditFinding> findings=new List<AuditFinding>();private List<AuditFinding> scanFindings;
  private readonly List<CompiledRule> compiled=new List<CompiledRule>();
  /// <summary>
  /// isolation holds the view overrides captured before the first isolate. requestedCorrections are
  /// the ids checked when Apply was pressed. pendingImport and importIndex track imported rules
  /// that are still being rebound one by one.
  /// </summary>
  private ViewIsolation isolation;private IList<long> requestedCorrections;private int importIndex;private RuleBook pendingImport;
  /// <summary>
  /// Binds the session to whichever document is active at creation. Validate later refuses to run
  /// commands when another document is active.
  /// </summary>
  internal WorksetSession(UIApplication app){application=app;Document=app.ActiveUIDocument.Document;projectIdentity=Document.ProjectInformation.UniqueId;
 }
 /// <summary>
 /// Must run once before Show. It throws for non-workshared projects before any form or
 /// subscription exists, and it creates the external event last.
 /// </summary>
 internal void Initialize(){
  if(!Document.IsWorkshared)throw new InvalidOperationException("Workset Control requires a workshared project.");
  book=ProjectRuleStore.Read(Document,projectIdentity);
  form=new WorksetForm();form.Requested+=OnRequested;
  // A close request while work is queued or running becomes a cancel request instead, so that no
  // batch is left half-done. A closing document overrides this.
  form.FormClosing+=(sender,args)=>{if(!closingDocument&&(scanning||exactValueScan!=null||applyIds!=null||pending!=null||processing)){args.Cancel=true;cancelled=true;form.Status.Text="Cancellation requested. Close after the current Revit callback completes.";return;}
  // Closing is also refused while an isolation snapshot exists, so the captured view overrides can
  // still be restored.
  if(isolation!=null&&!closingDocument){args.Cancel=true;form.Status.Text="Restore the original view visibility before closing Workset Control.";}};
  // Marking the session closed and cancelled makes Execute and every idle step return without
  // touching the model.
  form.FormClosed+=delegate{closed=true;cancelled=true;};
  // Only categories whose category value is negative are offered to the form.
  RefreshWorksets();form.SetCategories(Document.Settings.Categories.Cast<Autodesk.Revit.DB.Category>().Where(c=>c!=null&&NativeIds.CategoryValue(c.Id)<0).Select(c=>new KeyValuePair<int,string>(NativeIds.CategoryValue(c.Id),c.Name)));form.SetRules(book.Rules);form.RestoreOptions(book);
  // Each subscription is flagged so that TryRelease removes only what was actually added.
  application.Idling+=OnIdling;idleSubscribed=true;application.Application.DocumentChanged+=OnChanged;changedSubscribed=true;application.Application.DocumentClosing+=OnClosing;closingSubscribed=true;
  externalEvent=ExternalEvent.Create(this);
 }internal void Show(){if(form.WindowState==FormWindowState.Minimized)form.WindowState=FormWindowState.Normal;if(!form.Visible)form.Show(new Owner(application.MainWindowHandle));form.Activate();}
 private void RefreshWorksets(){form.SetWorksets(UserWorksets().Select(w=>new KeyValuePair<int,string>(w.Id.IntegerValue,w.Name)));}
 /// <summary>
 /// Only user worksets are returned; other workset kinds are never offered as targets.
 /// </summary>
 private IList<Autodesk.Revit.DB.Workset> UserWorksets(){return new Autodesk.Revit.DB.FilteredWorksetCollector(Document).OfKind(Autodesk.Revit.DB.WorksetKind.UserWorkset).ToWorksets();}
 /// <summary>
 /// Throws if the session is closed, the document is no longer valid, or another document is
 /// active. This keeps API calls on the originating project.
 /// </summary>
 private void Validate(UIApplication app){if(closed||!Document.IsValidObject||app.ActiveUIDocument==null||!object.Equals(app.ActiveUIDocument.Document,Document))throw new InvalidOperationException("Return to the originating open project.");}
 /// <summary>
 /// Cancel skips the busy checks and sets both cancel flags, so it reaches a running scan,
 /// correction or exact-value search.
 /// </summary>
 private void OnRequested(string command){if(command=="Cancel"){cancelled=true;exactValueCancelled=true;form.Status.Text="Cancellation requested.";return;}
  // While anything is queued or running, other commands are dropped silently. Import and Export
  // run directly on the UI thread because they only use files and the in-memory rule book.
  if(closed||pending!=null||processing||scanning||applyIds!=null)return;if(exactValueScan!=null)exactValueCancelled=true;if(command=="Import"||command=="Export"){FileAction(command);return;}
  // The checked ids are read now, at click time, because the form may change before Execute runs.
  if(command=="Select"){Request(command);return;}if(command=="Apply")requestedCorrections=form.CheckedCorrectionIds();Request(command);}
 /// <summary>
 /// Editor commands follow the same busy rules. Any command except ExactValues stops a running
 /// exact-value search.
 /// </summary>
 private void OnEditorRequested(string command){if(closed||pending!=null||processing||scanning||applyIds!=null)return;if(command!="ExactValues"&&exactValueScan!=null)exactValueCancelled=true;Request(command);}
 /// <summary>
 /// Both Accepted and Pending mean the command will reach Execute. Any other result, or an
 /// exception, clears pending and the busy state so the user can retry.
 /// </summary>
 private void Request(string command){pending=command;cancelled=false;form.SetBusy(true);form.Status.Text="Waiting for Revit API context.";try{var accepted=externalEvent.Raise();if(accepted!=ExternalEventRequest.Accepted&&accepted!=ExternalEventRequest.Pending)throw new InvalidOperationException("Revit did not accept the request.");}catch(Exception ex){pending=null;form.SetBusy(false);form.Status.Text=ex.Message;}}
 public string GetName(){return"Workset Control 0.1.4";}
 /// <summary>
 /// pending is cleared before dispatch so that commands raised during this one can queue. A cancel
 /// that arrived before the callback aborts the command before any work is done.
 /// </summary>
 public void Execute(UIApplication app){var command=pending;pending=null;if(command==null||closed)return;processing=true;try{if(exactValueScan!=null)EndExactValueScan();exactValueCancelled=false;Validate(app);if(cancelled)throw new System.OperationCanceledException("Cancelled before execution.");
  // Each command maps to one method. Revit's OperationCanceledException, raised when picking is
  // escaped, is reported separately. A failed Scan disposes any collector it had opened.
  if(command=="Scan")BeginScan(app);
  else if(command=="NewRule")OpenEditor(null);else if(command=="EditRule")OpenEditor(book.Rules.FirstOrDefault(r=>r.RuleId==form.SelectedRuleId));else if(command=="Parameters")RefreshParameters();else if(command=="ExactValues")StartExactValues();else if(command=="PickValue")PickValue(app);else if(command=="ChooseConflict")ChooseConflict();else if(command=="SaveEditor")SaveEditor();else if(command=="ToggleRule")ToggleRule();else if(command=="DeleteRule")DeleteRule();else if(command=="SaveOptions")SaveOptions();else if(command=="BindImport")BindImport();else if(command=="CommitImport")CommitImport();
  else if(command=="Select")SelectFinding(app);else if(command=="Apply")ApplyCorrections(app);else if(command=="Isolate")Isolate(app);else if(command=="Restore")Restore(app);else throw new InvalidOperationException("Unsupported command.");
 }catch(Autodesk.Revit.Exceptions.OperationCanceledException){if(command=="Scan")EndScan();Fail("Picking cancelled. Existing report and model selection are retained.");}catch(Exception ex){if(command=="Scan")EndScan();Fail(ex.Message);}finally{processing=false;}}
 /// <summary>
 /// Enabled rules are compiled once per scan, and every ScanStep reuses the compiled list.
 /// </summary>
 private void BeginScan(UIApplication app){
  compiled.Clear();foreach(var rule in book.Rules.Where(r=>r.Enabled)){var c=NativeRules.Compile(Document,rule);compiled.Add(c);}
  var route=Convert.ToString(form.Route.SelectedItem);scanTargetNames=UserWorksets().ToDictionary(w=>w.Id.IntegerValue,w=>w.Name);scanTargetIds=scanTargetNames.Keys.ToArray();
  // ids is left null only by the whole-project route. The pick routes hide the form and limit
  // picking through RelevantSelectionFilter. They restore the previous selection if picking fails
  // or is escaped, and show the form again unless the session closed meanwhile.
  IList<Autodesk.Revit.DB.ElementId> ids=null;
  // A lazy id iterator avoids materialising every element id of the project at once.
  if(route=="Whole project"){scanCollector=new Autodesk.Revit.DB.FilteredElementCollector(Document).WhereElementIsNotElementType();scanIterator=scanCollector.GetElementIdIterator();}
  else if(route=="Current selection")ids=app.ActiveUIDocument.Selection.GetElementIds().ToList();
  else{var previous=app.ActiveUIDocument.Selection.GetElementIds().ToList();form.Hide();try{var filter=new RelevantSelectionFilter(compiled);if(route=="Pick elements")ids=app.ActiveUIDocument.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element,filter,"Pick elements for Workset Control").Select(r=>r.ElementId).Distinct().ToList();else if(route=="Pick area")ids=app.ActiveUIDocument.Selection.PickElementsByRectangle(filter,"Pick a Workset Control area").Select(e=>e.Id).Distinct().ToList();else throw new InvalidOperationException("Unknown selection route.");}catch{app.ActiveUIDocument.Selection.SetElementIds(previous);throw;}finally{if(!closed){form.Show();form.Activate();}}}
  // An empty selection throws before any scan state is set, so the previous report and scan scope
  // remain.
  if(ids!=null&&ids.Count==0)throw new InvalidOperationException("Selection is empty; scan scope was not changed.");
  // Only now is the scan marked active; from here on the idle handler drives it.
  scanIds=ids;scanning=true;scanIndex=0;scanExcluded=0;scanFindings=new List<AuditFinding>();scanRequestGeneration=generation;form.Status.Text="Scanning. Cancel remains available.";
 }
 /// <summary>
 /// Runs from Idling. A cancel, a generation change since scan start, or an invalid document ends
 /// the scan without replacing the published findings.
 /// </summary>
 private void ScanStep(){if(!scanning)return;if(cancelled||scanRequestGeneration!=generation||!Document.IsValidObject){EndScan();form.SetBusy(false);form.Status.Text="Scan cancelled or invalidated. Previous report is retained.";return;}
  var finished=false;
  // Handles at most 100 elements per idle call. With the iterator, the end is MoveNext returning
  // false; with a list, it is scanIndex reaching Count.
  for(var chunk=0;chunk<100;chunk++){if(scanIterator!=null){if(!scanIterator.MoveNext()){finished=true;break;}}else if(scanIndex==scanIds.Count){finished=true;break;}
   // Missing elements and elements without a category are counted as excluded, not reported.
   var id=scanIterator!=null?scanIterator.Current:scanIds[scanIndex];scanIndex++;var element=Document.GetElement(id);if(element==null||element.Category==null){scanExcluded++;continue;}var categoryId=NativeIds.CategoryValue(element.Category.Id);
   // An element is relevant if an enabled rule covers its category, or if it already sits in the
   // target workset of a destination-bound rule. The second case lets a governed workset report
   // elements that no rule claims.
   var matchingCompiled=compiled.Where(r=>r.Categories.Contains(categoryId)).ToArray();var boundByTarget=compiled.Any(r=>r.Descriptor.DestinationBound&&r.Descriptor.TargetWorksetId==element.WorksetId.IntegerValue);if(matchingCompiled.Length==0&&!boundByTarget){scanExcluded++;continue;}
   // Rules that failed to compile become invalid for this element, whether they match its category
   // or are destination-bound to its current workset.
   var invalid=new HashSet<string>(matchingCompiled.Where(r=>r.Error!=null).Select(r=>r.Descriptor.RuleId),StringComparer.Ordinal);foreach(var bound in compiled.Where(r=>r.Error!=null&&r.Descriptor.DestinationBound&&r.Descriptor.TargetWorksetId==element.WorksetId.IntegerValue))invalid.Add(bound.Descriptor.RuleId);
   // A rule that throws while matching is recorded as invalid for this element instead of aborting
   // the scan.
   var matches=new List<string>();foreach(var rule in matchingCompiled.Where(r=>r.Error==null)){try{if(rule.Matches(Document,element))matches.Add(rule.Descriptor.RuleId);}catch{invalid.Add(rule.Descriptor.RuleId);}}
   var facts=new ElementFacts{ElementId=NativeIds.ElementValue(element.Id),CurrentWorksetId=element.WorksetId.IntegerValue,GroupMember=element is Autodesk.Revit.DB.Group||element.GroupId!=Autodesk.Revit.DB.ElementId.InvalidElementId,MatchingRuleIds=matches.ToArray(),InvalidRuleIds=invalid.ToArray(),AvailableTargetIds=scanTargetIds,Assignable=true};
   // This first evaluation assumes the element is assignable, only to learn its expected workset.
   var neutral=RuleEngine.Evaluate(facts,book.Rules);
   // The expected workset falls back to the current one. A target that is not in the scan's
   // snapshot yields null.
   var targetId=neutral.ExpectedWorksetId??element.WorksetId.IntegerValue;var targetWorkset=scanTargetIds.Contains(targetId)?Document.GetWorksetTable().GetWorkset(new Autodesk.Revit.DB.WorksetId(targetId)):null;
   // An exception from the eligibility check becomes the blocking reason text, so the element is
   // still reported.
   string blocker;try{blocker=NativeEligibility.Reason(Document,element,targetWorkset);}catch(Exception ex){blocker="Eligibility could not be determined: "+ex.Message;}facts.Assignable=blocker==null;facts.UnavailableReason=blocker;
   // The second evaluation includes eligibility and produces the reported finding. MatchDetails
   // lists each matched rule as name, target name and target id.
   var finding=RuleEngine.Evaluate(facts,book.Rules);finding.ElementName=element.Name;finding.CategoryName=element.Category.Name;finding.CurrentWorksetName=UserWorksetName(facts.CurrentWorksetId);finding.ExpectedWorksetName=finding.ExpectedWorksetId.HasValue?UserWorksetName(finding.ExpectedWorksetId.Value):null;finding.MatchDetails=string.Join("; ",book.Rules.Where(r=>matches.Contains(r.RuleId)).Select(r=>r.Name+" -> "+r.TargetWorksetName+" ["+r.TargetWorksetId+"]"));scanFindings.Add(finding);
  }
  // The whole-project route has no known total, so only a count is shown there.
  form.Status.Text=scanIds==null?"Scanning "+scanIndex+" project elements.":"Scanning "+scanIndex+" / "+scanIds.Count+".";
  // Findings are replaced only when a scan completes, and they are stamped with the generation the
  // scan started at. For example, 40 findings with 3 wrong and 2 conflicts produce "Scan: 40
  // relevant, ... Wrong 3, conflicts 2, ...".
  if(finished||(scanIds!=null&&scanIndex==scanIds.Count)){findings.Clear();findings.AddRange(scanFindings);scanGeneration=scanRequestGeneration;EndScan();form.SetFindings(findings);form.SetBusy(false);var counts=findings.GroupBy(f=>f.State).ToDictionary(g=>g.Key,g=>g.Count());form.Status.Text="Scan: "+findings.Count+" relevant, "+scanExcluded+" outside categories/no category. Wrong "+Count(counts,AuditState.WrongWorkset)+", conflicts "+Count(counts,AuditState.DestinationConflict)+", groups "+Count(counts,AuditState.GroupMember)+", unavailable "+Count(counts,AuditState.Unavailable)+", invalid "+Count(counts,AuditState.InvalidRule)+".";}}
 /// <summary>
 /// Safe to call repeatedly. The iterator is disposed before the collector it came from.
 /// </summary>
 private void EndScan(){scanning=false;scanIds=null;scanTargetIds=null;scanTargetNames=null;scanFindings=null;if(scanIterator!=null){scanIterator.Dispose();scanIterator=null;}if(scanCollector!=null){scanCollector.Dispose();scanCollector=null;}}
 /// <summary>
 /// States that no finding reached report 0.
 /// </summary>
 private static int Count(IDictionary<AuditState,int> counts,AuditState state){return counts.TryGetValue(state,out var value)?value:0;}
 /// <summary>
 /// Outside a scan, or for an id missing from the snapshot, this returns "Missing workset [id]".
 /// </summary>
 private string UserWorksetName(int id){string name;return scanTargetNames!=null&&scanTargetNames.TryGetValue(id,out name)?name:"Missing workset ["+id+"]";}
 /// <summary>
 /// Only one editor exists at a time; opening a new one discards any open editor along with its
 /// unsaved state.
 /// </summary>
 private void OpenEditor(WorksetRule rule){if(editor!=null&&!editor.IsDisposed){editor.Close();editor.Dispose();}
  var categories=Document.Settings.Categories.Cast<Autodesk.Revit.DB.Category>().Where(c=>c!=null&&NativeIds.CategoryValue(c.Id)<0).Select(c=>new KeyValuePair<int,string>(NativeIds.CategoryValue(c.Id),c.Name)).ToList();
  var worksets=UserWorksets().Select(w=>new KeyValuePair<int,string>(w.Id.IntegerValue,w.Name)).ToList();editor=new RuleEditorForm(categories,worksets,rule);
  // The parameter list is loaded immediately for the categories checked in the new editor.
  editor.Requested+=OnEditorRequested;editor.Show(new Owner(application.MainWindowHandle));RefreshParameters();form.SetBusy(false);form.Status.Text="Rule editor opened.";
 }
 /// <summary>
 /// If parameters cannot be listed, the editor gets an empty list and the error text instead of the
 /// session failing.
 /// </summary>
 private void RefreshParameters(){EndExactValueScan();if(editor==null||editor.IsDisposed){form.SetBusy(false);return;}try{editor.SetParameters(ParameterCatalog.Common(Document,editor.CheckedCategories()));}catch(Exception ex){editor.SetParameters(new List<ParameterChoice>());editor.SetStatus(ex.Message);}form.SetBusy(false);}
 /// <summary>
 /// Only sets up the collector; ExactValuesStep does the work from Idling. Both cancel flags are
 /// reset so that an earlier cancel does not stop it at once.
 /// </summary>
 private void StartExactValues(){if(editor==null||editor.IsDisposed||!editor.CanOfferExactValues())throw new InvalidOperationException("Choose Equals or NotEquals and a string or numeric parameter first.");EndExactValueScan();exactValueScan=new ExactValueScan(Document,editor.SelectedParameter,editor.CheckedCategories());exactValueCancelled=false;cancelled=false;form.SetBusy(false);editor.SetStatus("Collecting exact current-project values in small batches.");}
 private void EndExactValueScan(){if(exactValueScan!=null){exactValueScan.Dispose();exactValueScan=null;}}
 /// <summary>
 /// The search stops when cancelled or when the editor's parameter object or its sorted category
 /// list no longer equal what the search started with. Otherwise its values would belong to an
 /// outdated choice.
 /// </summary>
 private void ExactValuesStep(){if(exactValueScan==null)return;if(cancelled||exactValueCancelled||editor==null||editor.IsDisposed||!editor.CanOfferExactValues()||!ReferenceEquals(editor.SelectedParameter,exactValueScan.Choice)||!editor.CheckedCategories().OrderBy(x=>x).SequenceEqual(exactValueScan.Categories)){EndExactValueScan();if(editor!=null&&!editor.IsDisposed)editor.SetStatus("Exact-value search cancelled or selection changed.");return;}
  // A false result from Step means more elements remain, so only progress is shown.
  if(!exactValueScan.Step(128)){editor.SetStatus("Examined "+exactValueScan.Examined+" elements for exact values.");return;}
  // The results are read before EndExactValueScan disposes the search.
  var values=exactValueScan.Values;var truncated=exactValueScan.Truncated;EndExactValueScan();editor.SetExactValues(values,truncated);}
 /// <summary>
 /// Replaces any open value chooser. The picked option goes to the editor only if the editor is
 /// still open.
 /// </summary>
 private void PickValue(UIApplication app){if(editor==null||editor.IsDisposed)throw new InvalidOperationException("Open the rule editor first.");var choice=editor.SelectedParameter;var options=ReferenceValueCatalog.Options(Document,choice,editor.CheckedCategories());if(chooser!=null&&!chooser.IsDisposed){chooser.Close();chooser.Dispose();}chooser=new ReferenceValueForm(choice.ReferenceDomain.ToString(),options);chooser.Chosen+=option=>{if(editor!=null&&!editor.IsDisposed)editor.SetPickedValue(option.Id,option.UniqueId,option.Display);};chooser.Show(new Owner(application.MainWindowHandle));form.SetBusy(false);}
 /// <summary>
 /// Offers only user worksets among the finding's matching destinations. Fewer than two left means
 /// the conflict can no longer be resolved by choosing.
 /// </summary>
 private void ChooseConflict(){var finding=form.SelectedFinding;if(finding==null||finding.State!=AuditState.DestinationConflict||finding.GroupMember)throw new InvalidOperationException("Select an ungrouped destination-conflict finding first.");if(scanGeneration!=generation)throw new InvalidOperationException("Report changed; scan again before resolving a conflict.");var options=UserWorksets().Where(w=>finding.MatchingDestinationIds.Contains(w.Id.IntegerValue)).Select(w=>new KeyValuePair<int,string>(w.Id.IntegerValue,w.Name)).ToList();if(options.Count<2)throw new InvalidOperationException("Conflict targets are missing; rescan before choosing.");
  if(conflictChooser!=null&&!conflictChooser.IsDisposed){conflictChooser.Close();conflictChooser.Dispose();}
  // The choice only marks the report row; nothing in the model moves. It is rejected if the report
  // changed while the chooser was open.
  var generationAtOpen=generation;var elementId=finding.ElementId;conflictChooser=new ConflictChoiceForm(finding,options);conflictChooser.Chosen+=target=>{if(generationAtOpen!=generation||scanGeneration!=generation){Fail("Report changed while choosing a conflict target; rescan.");return;}if(!options.Any(o=>o.Key==target)){Fail("Chosen target does not match the finding.");return;}form.SetConflictChoice(elementId,target,options.First(o=>o.Key==target).Value);form.Status.Text="Conflict target chosen for this finding. Check its glyph and use Correct checked to authorize a move.";};conflictChooser.Show(new Owner(application.MainWindowHandle));form.SetBusy(false);}
 /// <summary>
 /// Walks the filter tree depth-first and yields every predicate node. A null child array counts as
 /// no children.
 /// </summary>
 private static IEnumerable<PredicateDescriptor> Predicates(FilterNode node){
  if(node==null)yield break;if(node.Kind==FilterNodeKind.Predicate)yield return node.Predicate;foreach(var child in node.Children??new FilterNode[0])foreach(var p in Predicates(child))yield return p;
 }
 /// <summary>
 /// Each double predicate whose value is not yet internal is resolved against the current project
 /// by its identity kind: built-in name, shared GUID or project parameter id. It is then normalised
 /// before compiling, and an unresolved parameter blocks the save.
 /// </summary>
 private void SaveEditor(){if(editor==null||editor.IsDisposed)throw new InvalidOperationException("Open the rule editor first.");var rule=editor.BuildRule(projectIdentity);foreach(var predicate in Predicates(rule.FilterRoot))if(predicate.ValueKind==RuleValueKind.Double&&!predicate.ValueIsInternal){var choices=ParameterCatalog.Common(Document,rule.CategoryIds);var chosen=choices.FirstOrDefault(c=>c.IdentityKind==predicate.IdentityKind&&(c.IdentityKind==ParameterIdentityKind.BuiltIn&&c.BuiltInName==predicate.BuiltInParameter||c.SharedGuid==predicate.SharedParameterGuid&&c.IdentityKind==ParameterIdentityKind.SharedGuid||c.ProjectUniqueId==predicate.ProjectParameterUniqueId&&c.IdentityKind==ParameterIdentityKind.ProjectParameter));if(chosen==null)throw new InvalidOperationException("Resolve the double parameter in the current project.");NativeValueParser.NormalizeDouble(Document,chosen,rule.CategoryIds,predicate);}
  // Compiling here rejects a rule that would only show up as invalid at scan time.
  var candidate=NativeRules.Compile(Document,rule);if(candidate.Error!=null)throw new InvalidOperationException(candidate.Error);
  // While an import is being rebound, the edited rule replaces the imported rule at importIndex
  // and the cursor advances. Nothing is written to the project until CommitImport.
  if(pendingImport!=null&&importIndex<pendingImport.Rules.Length&&editor.OriginalRuleId==pendingImport.Rules[importIndex].RuleId){pendingImport.Rules[importIndex]=rule;importIndex++;editor.Close();editor=null;form.SetBusy(false);form.Status.Text=importIndex==pendingImport.Rules.Length?"All imported rules explicitly rebound. Save import.":ImportPrompt();return;}
  // An existing rule id is replaced in place; otherwise the rule is appended.
  var selectedRule=book.Rules.FirstOrDefault(r=>r.RuleId==editor.OriginalRuleId);var rules=selectedRule==null?book.Rules.Concat(new[]{rule}).ToArray():book.Rules.Select(r=>r.RuleId==selectedRule.RuleId?rule:r).ToArray();
  // Saving bumps the generation, which makes the current report stale for corrections.
  var saved=CopyWithOptions(rules);ProjectRuleStore.Save(Document,saved);book=saved;generation++;scanGeneration=-1;form.SetRules(book.Rules);form.SetBusy(false);editor.Close();editor=null;form.Status.Text="Rule saved for this project. Scan again to refresh the report.";}
 private void ToggleRule(){var selected=book.Rules.FirstOrDefault(r=>r.RuleId==form.SelectedRuleId);if(selected==null)throw new InvalidOperationException("Select a rule first.");var rules=book.Rules.Select(r=>r.RuleId==selected.RuleId?CloneWithEnabled(r,!r.Enabled):r).ToArray();var saved=CopyWithOptions(rules);ProjectRuleStore.Save(Document,saved);book=saved;generation++;scanGeneration=-1;form.SetRules(book.Rules);form.SetBusy(false);form.Status.Text="Rule enabled state saved. Scan again.";}
 /// <summary>
 /// Copies every field except Enabled by reference, so the clone shares its arrays and filter tree
 /// with the original.
 /// </summary>
 private static WorksetRule CloneWithEnabled(WorksetRule r,bool enabled){return new WorksetRule{RuleId=r.RuleId,Name=r.Name,Enabled=enabled,CategoryIds=r.CategoryIds,Join=r.Join,Predicates=r.Predicates,FilterRoot=r.FilterRoot,TargetWorksetId=r.TargetWorksetId,TargetWorksetName=r.TargetWorksetName,DestinationBound=r.DestinationBound,InvalidReason=r.InvalidReason};}
 /// <summary>
 /// A rule id that is no longer in the book leaves the rules unchanged but still saves.
 /// </summary>
 private void DeleteRule(){var id=form.SelectedRuleId;if(id==null)throw new InvalidOperationException("Select a rule first.");var saved=CopyWithOptions(book.Rules.Where(r=>r.RuleId!=id).ToArray());ProjectRuleStore.Save(Document,saved);book=saved;generation++;scanGeneration=-1;form.SetRules(book.Rules);form.SetBusy(false);form.Status.Text="Selected rule deleted from project data. Revit Undo can reverse the save transaction.";}
 /// <summary>
 /// Every save also stores the form's current choices. A Join index of 1 maps to Any, and any other
 /// index maps to All.
 /// </summary>
 private RuleBook CopyWithOptions(WorksetRule[] rules){return new RuleBook{SchemaVersion=3,ProjectIdentity=projectIdentity,Rules=rules,LastRoute=Convert.ToString(form.Route.SelectedItem),LastCategoryId=form.ChosenCategory,LastTargetWorksetId=form.ChosenTarget,LastJoin=form.Join.SelectedIndex==1?RuleJoin.Any:RuleJoin.All,LastParameterLines=form.ParameterId.Text,LastValueLines=form.ParameterValue.Text};}
 /// <summary>
 /// Also invalidates the report, like every other project save.
 /// </summary>
 private void SaveOptions(){var saved=CopyWithOptions(book.Rules);ProjectRuleStore.Save(Document,saved);book=saved;generation++;scanGeneration=-1;form.SetBusy(false);form.Status.Text="Last chosen editor and scan options saved for this project.";}
 private void BindImport(){if(pendingImport==null||importIndex>=pendingImport.Rules.Length)throw new InvalidOperationException("No imported rule awaits destination binding.");OpenEditor(pendingImport.Rules[importIndex]);form.Status.Text="Choose the target and explicitly update each imported parameter and element value before saving this rule.";}
 /// <summary>
 /// For example, with importIndex 0 and three imported rules the prompt begins "Bind import 1/3".
 /// </summary>
 private string ImportPrompt(){var rule=pendingImport.Rules[importIndex];return "Bind import "+(importIndex+1)+"/"+pendingImport.Rules.Length+": "+rule.Name+" (source workset "+rule.TargetWorksetName+"). Open Bind import and resolve its choices.";}
 /// <summary>
 /// Requires every imported rule to be rebound. Each rule gets a fresh id so it cannot collide with
 /// ids already in the book.
 /// </summary>
 private void CommitImport(){if(pendingImport==null||importIndex!=pendingImport.Rules.Length)throw new InvalidOperationException("Bind every imported rule destination before saving.");foreach(var rule in pendingImport.Rules)rule.RuleId=Guid.NewGuid().ToString("N");var saved=CopyWithOptions(book.Rules.Concat(pendingImport.Rules).ToArray());ProjectRuleStore.Save(Document,saved);book=saved;pendingImport=null;importIndex=0;generation++;scanGeneration=-1;form.SetRules(book.Rules);form.SetBusy(false);form.Status.Text="Imported rules saved with explicit destinations. Scan again.";}
 /// <summary>
 /// Only selects and zooms to the element; the report's check marks are left untouched.
 /// </summary>
 private void SelectFinding(UIApplication app){var id=form.SelectedFindingId;if(id==null)throw new InvalidOperationException("Select a report row first.");var elementId=NativeIds.FromElementValue(id.Value);if(Document.GetElement(elementId)==null)throw new InvalidOperationException("Element no longer exists.");app.ActiveUIDocument.Selection.SetElementIds(new[]{elementId});app.ActiveUIDocument.ShowElements(elementId);form.SetBusy(false);form.Status.Text="Element selected and shown. Check state was not changed.";}
 /// <summary>
 /// A document in an open transaction, or a read-only one, is refused. The checked ids are copied
 /// so that later form changes cannot alter the run.
 /// </summary>
 private void ApplyCorrections(UIApplication app){if(scanGeneration!=generation||scanning)throw new InvalidOperationException("Report is stale; scan again before correction.");if(Document.IsReadOnly||Document.IsModifiable)throw new InvalidOperationException("Writable idle document required.");if(requestedCorrections==null||requestedCorrections.Count==0)throw new InvalidOperationException("Check at least one correctable element.");applyIds=requestedCorrections.ToArray();applyIndex=0;applyOutcomes.Clear();form.Status.Text="Correcting checked elements 0 / "+applyIds.Count+". Cancel remains available.";}
 /// <summary>
 /// Runs from Idling. It stops between elements on cancel or a document switch, keeping every
 /// correction already committed.
 /// </summary>
 private void ApplyStep(){if(applyIds==null)return;if(cancelled||!Document.IsValidObject||application.ActiveUIDocument==null||!object.Equals(application.ActiveUIDocument.Document,Document)){FinishApply("Correction stopped. Completed transactions remain undoable.");return;}
  // Processes at most ten ids per call. For example, with 25 ids and applyIndex 20, chunk is 25
  // and the last five run. Ids that are absent from the report, or not correctable, are skipped.
  for(var chunk=Math.Min(applyIds.Count,applyIndex+10);applyIndex<chunk;applyIndex++){var id=applyIds[applyIndex];var finding=findings.FirstOrDefault(f=>f.ElementId==id);if(finding==null||!finding.Correctable){applyOutcomes.Add(id+": not checked/correctable");continue;}
   // Rules are recompiled and the element re-read for every id, so each decision uses the current
   // model rather than the scan.
   var element=Document.GetElement(NativeIds.FromElementValue(id));var compiledRules=book.Rules.Where(r=>r.Enabled).Select(r=>NativeRules.Compile(Document,r)).ToArray();var matches=new List<string>();var invalid=new HashSet<string>(StringComparer.Ordinal);
   // Repeats the scan's matching and invalid-rule logic for the element's current state.
   if(element!=null&&element.Category!=null)foreach(var rule in compiledRules.Where(r=>r.Categories.Contains(NativeIds.CategoryValue(element.Category.Id)))){if(rule.Error!=null)invalid.Add(rule.Descriptor.RuleId);else try{if(rule.Matches(Document,element))matches.Add(rule.Descriptor.RuleId);}catch{invalid.Add(rule.Descriptor.RuleId);}}
   var current=element==null?-1:element.WorksetId.IntegerValue;foreach(var rule in compiledRules.Where(r=>r.Error!=null&&r.Descriptor.DestinationBound&&r.Descriptor.TargetWorksetId==current))invalid.Add(rule.Descriptor.RuleId);
   // The current workset is -1 when the element no longer exists.
   var fresh=RuleEngine.Evaluate(new ElementFacts{ElementId=id,CurrentWorksetId=current,GroupMember=element!=null&&(element is Autodesk.Revit.DB.Group||element.GroupId!=Autodesk.Revit.DB.ElementId.InvalidElementId),Assignable=true,MatchingRuleIds=matches.ToArray(),InvalidRuleIds=invalid.ToArray(),AvailableTargetIds=UserWorksets().Select(w=>w.Id.IntegerValue).ToArray()},book.Rules);
   // A chosen conflict target is honoured only if the element is still in an ungrouped, valid
   // destination conflict that includes that target. An element already on the target is left
   // unchanged.
   if(finding.ChosenConflictTargetId!=null){var chosenTarget=finding.ChosenConflictTargetId.Value;if(fresh.State!=AuditState.DestinationConflict||fresh.GroupMember||fresh.MissingDestination||fresh.InvalidEvaluation||fresh.MatchingDestinationIds==null||!fresh.MatchingDestinationIds.Contains(chosenTarget)){applyOutcomes.Add(id+": conflict or choice changed; skipped");continue;}if(chosenTarget==current){applyOutcomes.Add(id+": already in chosen target; unchanged");continue;}fresh.ExpectedWorksetId=chosenTarget;fresh.Correctable=true;}
   // The move goes ahead only if the fresh evaluation still expects the same workset the report
   // showed, or the chosen conflict target.
   if(!fresh.Correctable||fresh.ExpectedWorksetId!=(finding.ChosenConflictTargetId??finding.ExpectedWorksetId)){applyOutcomes.Add(id+": rules or element changed; skipped");continue;}
   // Eligibility is checked again against the live destination, and any failure is recorded as
   // that element's outcome.
   try{var destination=Document.GetWorksetTable().GetWorkset(new Autodesk.Revit.DB.WorksetId(fresh.ExpectedWorksetId.Value));var blocker=NativeEligibility.Reason(Document,element,destination);if(blocker!=null){applyOutcomes.Add(id+": "+blocker);continue;}applyOutcomes.Add(id+": "+CorrectOne(id,element,destination));}
   catch(Exception ex){applyOutcomes.Add(id+": "+ex.Message);}
  }
  // The run finishes once the index reaches the end of the id list.
  form.Status.Text="Correcting checked elements "+applyIndex+" / "+applyIds.Count+".";if(applyIndex==applyIds.Count)FinishApply("Correction finished.");}
 /// <summary>
 /// Wraps one element's move in a transaction group. The write is verified inside the transaction
 /// and then again after commit, by reading back the workset id and the ELEM_PARTITION_PARAM value.
 /// Any mismatch rolls back the whole group.
 /// </summary>
 private string CorrectOne(long id,Autodesk.Revit.DB.Element element,Autodesk.Revit.DB.Workset destination){
  using(var group=new Autodesk.Revit.DB.TransactionGroup(Document,"Workset Control: correct element "+id)){if(group.Start()!=Autodesk.Revit.DB.TransactionStatus.Started)throw new InvalidOperationException("Correction group did not start.");
   // A write that SetAndVerify cannot confirm is rolled back at both levels. The outcome string
   // reports it; it does not throw.
   try{using(var tx=new Autodesk.Revit.DB.Transaction(Document,"Set selected element workset")){if(tx.Start()!=Autodesk.Revit.DB.TransactionStatus.Started)throw new InvalidOperationException("Correction transaction did not start.");string reason;if(!NativeEligibility.SetAndVerify(element,destination,out reason)){if(tx.RollBack()!=Autodesk.Revit.DB.TransactionStatus.RolledBack)throw new InvalidOperationException("Correction transaction rollback was not confirmed.");RequireRollback(group);return"Write not verified; rolled back.";}if(tx.Commit()!=Autodesk.Revit.DB.TransactionStatus.Committed){if(group.GetStatus()==Autodesk.Revit.DB.TransactionStatus.Started)RequireRollback(group);return"Transaction not committed; rolled back.";}}
    // The element is fetched again after commit, so the check reads committed state and not the
    // object that was written to.
    var saved=Document.GetElement(NativeIds.FromElementValue(id));var parameter=saved==null?null:saved.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);if(saved==null||saved.WorksetId.IntegerValue!=destination.Id.IntegerValue||parameter==null||parameter.StorageType!=Autodesk.Revit.DB.StorageType.Integer||parameter.AsInteger()!=destination.Id.IntegerValue){RequireRollback(group);return"Postcommit state differed; transaction group rolled back.";}
    // Assimilate merges the group into a single undo entry for this element.
    if(group.Assimilate()!=Autodesk.Revit.DB.TransactionStatus.Committed)throw new InvalidOperationException("Correction group did not commit; outcome requires review.");return"Postcommit destination verified.";}
   catch{if(group.GetStatus()==Autodesk.Revit.DB.TransactionStatus.Started)RequireRollback(group);throw;}}}
 /// <summary>
 /// Throws if Revit does not confirm the rollback, because model state is then uncertain.
 /// </summary>
 private static void RequireRollback(Autodesk.Revit.DB.TransactionGroup group){if(group.RollBack()!=Autodesk.Revit.DB.TransactionStatus.RolledBack)throw new InvalidOperationException("Correction group rollback could not be verified; inspect model state.");}
 /// <summary>
 /// A finished or stopped run always invalidates the report, because the model may have moved.
 /// </summary>
 private void FinishApply(string prefix){applyIds=null;generation++;scanGeneration=-1;form.SetOutcomeLines(applyOutcomes);form.SetBusy(false);form.Status.Text=prefix+" Every actual outcome is listed below. Scan again for current compliance.";}
 /// <summary>
 /// Overrides are captured only on the first isolation, so repeated isolations keep the original
 /// snapshot for Restore. A failed first capture leaves no snapshot.
 /// </summary>
 private void Isolate(UIApplication app){var selected=new HashSet<int>(form.CheckedWorksets());var view=Document.ActiveView;var allUserWorksets=UserWorksets();var createdHere=isolation==null;try{if(createdHere)isolation=ViewIsolation.Capture(Document,view,allUserWorksets);isolation.Isolate(view,allUserWorksets,selected);}catch{if(createdHere)isolation=null;throw;}generation++;scanGeneration=-1;form.SetBusy(false);form.Status.Text="Selected workset union isolated in this view. Restore returns captured overrides.";}
 /// <summary>
 /// Clearing the snapshot re-enables closing the form and releasing the session.
 /// </summary>
 private void Restore(UIApplication app){if(isolation==null)throw new InvalidOperationException("No Workset Control isolation snapshot exists.");isolation.Restore(Document.ActiveView,UserWorksets());isolation=null;generation++;scanGeneration=-1;form.SetBusy(false);form.Status.Text="Original per-view workset overrides restored.";}
 /// <summary>
 /// Export writes the in-memory book. Import only prepares the rules for rebinding and stores them
 /// as pending; the project is untouched until every rule is bound and committed.
 /// </summary>
 private void FileAction(string command){try{if(command=="Export"){using(var dialog=new SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="Workset Control rules.json"}){if(dialog.ShowDialog(form)==DialogResult.OK){RuleStorage.Write(dialog.FileName,book);form.Status.Text="Rules exported.";}}}else{using(var dialog=new OpenFileDialog{Filter="JSON (*.json)|*.json"}){if(dialog.ShowDialog(form)==DialogResult.OK){var imported=ImportRebinding.Prepare(RuleStorage.ReadExport(dialog.FileName),projectIdentity);pendingImport=imported;importIndex=0;form.Status.Text=imported.Rules.Length==0?"Import contains no rules.":ImportPrompt();}}}}catch(Exception ex){form.Status.Text=ex.Message;}}
 /// <summary>
 /// Shows the message in the main form and in the editor, whichever is still open.
 /// </summary>
 private void Fail(string message){if(form!=null&&!form.IsDisposed){form.SetBusy(false);form.Status.Text=message;}if(editor!=null&&!editor.IsDisposed)editor.SetStatus(message);}
 private void OnIdling(object sender,Autodesk.Revit.UI.Events.IdlingEventArgs args){
  // A valid document after DocumentClosing means the close was cancelled, so the session is
  // reopened and the snapshot kept.
  if(closingDocument&&Document.IsValidObject){closingDocument=false;closed=false;if(form!=null&&!form.IsDisposed)form.Status.Text="Document close was cancelled; isolation snapshot retained.";return;}
  // A pending reload replaces the book only when its serialised form differs. Each call then
  // advances exactly one kind of work, scan first, and requests an immediate next idle call while
  // any work remains.
  if(closed||!Document.IsValidObject){TryRelease();return;}if(reloadPending&&!processing){reloadPending=false;try{var reloaded=ProjectRuleStore.Read(Document,projectIdentity);if(RuleStorage.Serialize(reloaded)!=RuleStorage.Serialize(book)){book=reloaded;form.SetRules(book.Rules);form.Status.Text="Project rules reloaded after external change.";}}catch(Exception ex){Fail("Project rule reload failed: "+ex.Message);}}if(processing||(!scanning&&applyIds==null&&exactValueScan==null))return;processing=true;try{Validate(application);if(scanning)ScanStep();else if(applyIds!=null)ApplyStep();else ExactValuesStep();if(scanning||applyIds!=null||exactValueScan!=null)args.SetRaiseWithoutDelay();}
   catch(Exception ex){if(exactValueScan!=null){EndExactValueScan();Fail("Exact-value search stopped: "+ex.Message);}else{EndScan();if(applyIds!=null){if(applyIndex<applyIds.Count)applyOutcomes.Add(applyIds[applyIndex]+": "+ex.Message);FinishApply("Correction stopped by an API error.");}else{generation++;scanGeneration=-1;Fail(ex.Message);}}}finally{processing=false;}}
 /// <summary>
 /// Changes made while this session is processing do not invalidate the report; outside changes
 /// cancel running work and schedule a rule reload. Exact values are invalidated in both cases.
 /// </summary>
 private void OnChanged(object sender,Autodesk.Revit.DB.Events.DocumentChangedEventArgs args){if(!object.Equals(args.GetDocument(),Document))return;if(editor!=null&&!editor.IsDisposed)editor.InvalidateExactValues();if(processing)return;generation++;scanGeneration=-1;cancelled=true;EndExactValueScan();reloadPending=true;if(form!=null&&!form.IsDisposed)form.Status.Text="Project changed; report invalidated. Scan again.";}
 /// <summary>
 /// Only the originating document's closing marks the session closed.
 /// </summary>
 private void OnClosing(object sender,Autodesk.Revit.DB.Events.DocumentClosingEventArgs args){if(object.Equals(args.Document,Document)){closingDocument=true;closed=true;cancelled=true;}}
 /// <summary>
 /// Release is refused while an isolation snapshot exists or work is running, unless the document
 /// is closing; a refusal during work also requests cancel. It returns false until no command or
 /// external event is pending.
 /// </summary>
 internal bool TryRelease(){if(Released)return true;if(isolation!=null&&!closingDocument){if(form!=null&&!form.IsDisposed)form.Status.Text="Restore the originating view before unloading Workset Control.";return false;}if(!closingDocument&&(scanning||applyIds!=null||pending!=null||processing)){cancelled=true;return false;}closed=true;cancelled=true;EndScan();EndExactValueScan();applyIds=null;if(processing||pending!=null|| scanIds!=null||(externalEvent!=null&&externalEvent.IsPending))return false;bool complete=true;
  // A failure while closing any form leaves the release incomplete, so a later call tries again.
  try{if(conflictChooser!=null&&!conflictChooser.IsDisposed){conflictChooser.Close();conflictChooser.Dispose();}if(chooser!=null&&!chooser.IsDisposed){chooser.Close();chooser.Dispose();}if(editor!=null&&!editor.IsDisposed){editor.Close();editor.Dispose();}if(form!=null&&!form.IsDisposed){form.Close();form.Dispose();}}catch(Exception){complete=false;}
  // Idling is unsubscribed last, and only when everything else succeeded, so the idle handler can
  // keep retrying TryRelease. Released is true only when every subscription is gone and the event
  // is disposed.
  if(changedSubscribed){try{application.Application.DocumentChanged-=OnChanged;changedSubscribed=false;}catch(Exception){complete=false;}}if(closingSubscribed){try{application.Application.DocumentClosing-=OnClosing;closingSubscribed=false;}catch(Exception){complete=false;}}if(!disposedEvent&&externalEvent!=null){try{externalEvent.Dispose();disposedEvent=true;}catch(Exception){complete=false;}}if(complete&&idleSubscribed){try{application.Idling-=OnIdling;idleSubscribed=false;}catch(Exception){complete=false;}}Released=complete&&!idleSubscribed&&!changedSubscribed&&!closingSubscribed&&(disposedEvent||externalEvent==null);return Released;}
 /// <summary>
 /// Wraps Revit's main window handle so the forms can use it as their owner.
 /// </summary>
 private sealed class Owner:IWin32Window{private readonly IntPtr handle;internal Owner(IntPtr value){handle=value;}public IntPtr Handle{get{return handle;}}}
 /// <summary>
 /// During picking, allows elements whose category an enabled rule covers, or that sit in a
 /// destination-bound rule's target workset. References and sub-elements are never allowed.
 /// </summary>
 private sealed class RelevantSelectionFilter:Autodesk.Revit.UI.Selection.ISelectionFilter{private readonly HashSet<int> categories;private readonly HashSet<int> governedWorksets;internal RelevantSelectionFilter(IEnumerable<CompiledRule> rules){categories=new HashSet<int>(rules.SelectMany(r=>r.Categories));governedWorksets=new HashSet<int>(rules.Where(r=>r.Descriptor.DestinationBound).Select(r=>r.Descriptor.TargetWorksetId));}public bool AllowElement(Autodesk.Revit.DB.Element element){return element!=null&&element.Category!=null&&(categories.Contains(NativeIds.CategoryValue(element.Category.Id))||governedWorksets.Contains(element.WorksetId.IntegerValue));}public bool AllowReference(Autodesk.Revit.DB.Reference reference,Autodesk.Revit.DB.XYZ point){return false;}}
 }
}
