/*
 * Aligns a list of annotations one by one in Revit. Each call to Step handles a short,
 * time-bounded batch, and the caller repeats it until Step returns true. For each item, One checks
 * that the view, reference and element are still valid, records a snapshot of the annotation's
 * content and leaders, and moves its body onto the reference line inside a transaction group. It
 * checks the result before commit and again in a verification transaction that is always rolled
 * back. Any exception undoes that item and marks its row Failed with the innermost message.
 * AlignFailures turns native failure messages into a rollback and keeps their text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.AnnotationAlign
{
 internal sealed class AlignApply
 {
  readonly Document document;
  /// <summary>
  /// Only the view's UniqueId is kept, so each item looks the view up again and notices if it was
  /// deleted or is no longer active.
  /// </summary>
  readonly string viewId;
  readonly string mode;
  readonly AlignReference reference;
  readonly IList<AlignItem> items;
  /// <summary>
  /// Processed is the next index to run and persists across Step calls; Applied plus Failed always
  /// equals Processed.
  /// </summary>
  internal int Processed, Applied, Failed; internal int Total {get{return items.Count;}}
  internal AlignApply(Document doc, View view, AlignReference target, IList<AlignItem> rows, string alignment)
  {document=doc;viewId=view.UniqueId;reference=target;items=rows;mode=alignment;}
  /// <summary>
  /// Each call runs at least one item, then continues while fewer than 8 have run and under 25 ms
  /// have passed. At 10 ms per item, three run (checks at 10 and 20 ms pass, at 30 ms stop). Once
  /// every item is processed, further calls run nothing and return true.
  /// </summary>
  internal bool Step()
  {var timer=Stopwatch.StartNew();int changed=0;while(Processed<items.Count&&(changed==0||(changed<8&&timer.ElapsedMilliseconds<25))){AlignItem i=items[Processed++];changed++;try{One(i);i.State="Aligned";i.Reason="";Applied++;}catch(Exception ex){i.State="Failed";i.Reason=Root(ex).Message;Failed++;}}return Processed>=items.Count;}
  static Exception Root(Exception e){while(e.InnerException!=null)e=e.InnerException;return e;}
  void One(AlignItem item)
  {
   View view=document.GetElement(viewId) as View;if(view==null||document.ActiveView.UniqueId!=viewId)throw new InvalidOperationException("Return to the original view and select again.");
   reference.Validate(document,view);Element e=document.GetElement(item.UniqueId);
   // The UniqueId lookup must also match the row's stored numeric Id; otherwise the item fails.
   if(e==null||AlignApi.Number(e.Id)!=item.Id)throw new InvalidOperationException("Annotation no longer exists.");
   // Unsupported returns null for an element that may be moved, or a message that becomes the
   // row's Reason.
   string block=AlignApi.Unsupported(e,view);if(block!=null)throw new InvalidOperationException(block);
   // The snapshot is taken before any transaction, so every later check compares against the
   // untouched element.
   Identity before=new Identity(e);
   using(TransactionGroup group=new TransactionGroup(document,"Annotation Align"))
   {
   if(group.Start()!=TransactionStatus.Started)throw new InvalidOperationException("Transaction group failed to start.");
   try
   {
    AlignFailures failures=new AlignFailures();
    using(Transaction t=new Transaction(document,"Align annotation body"))
    {
     if(t.Start()!=TransactionStatus.Started)throw new InvalidOperationException("Alignment transaction failed to start.");
     FailureHandlingOptions options=t.GetFailureHandlingOptions();
     // The preprocessor sees native failures, and the transaction clears them after rollback.
     options.SetFailuresPreprocessor(failures);options.SetClearAfterRollback(true);options.SetForcedModalHandling(true);t.SetFailureHandlingOptions(options);
     // Shift gives the body's remaining offset from the reference for the chosen mode, and Delta
     // turns it into a move vector. VerifyBody later requires that offset to be near zero.
     double body=reference.Line.Shift(AlignApi.Body(document,e,view),mode);
     e=document.GetElement(item.UniqueId);
     AlignApi.Move(document,e,AlignApi.Delta(reference.Line,body,view));
     // Regeneration makes the following checks read the moved geometry rather than stale values.
     document.Regenerate();
     // A failed check throws before Commit, and disposing the started transaction rolls the move
     // back.
     before.Verify(e);VerifyBody(e,view);
     // Commit fails when AlignFailures asked for rollback, and its collected text is added to the
     // error.
     if(t.Commit()!=TransactionStatus.Committed)throw new InvalidOperationException("Native transaction rolled back. "+failures.Message);
    }
    // This transaction re-reads the committed element and always rolls back, so it only checks
    // what survived commit and changes nothing.
    using(Transaction verification=new Transaction(document,"Verify annotation alignment"))
    {
     if(verification.Start()!=TransactionStatus.Started)throw new InvalidOperationException("Post-commit verification could not start.");
     e=document.GetElement(item.UniqueId);
     before.Verify(e);reference.Validate(document,view);VerifyBody(e,view);
     if(verification.RollBack()!=TransactionStatus.RolledBack)throw new InvalidOperationException("Verification rollback failed.");
    }
    // Assimilate merges the group into a single undo entry named "Annotation Align".
    if(group.Assimilate()!=TransactionStatus.Committed)throw new InvalidOperationException("Alignment group did not commit.");
   }
   catch
   {if(group.GetStatus()==TransactionStatus.Started)group.RollBack();throw;}
   }
  }
  /// <summary>
  /// The tolerance is 1e-6 in Revit internal units.
  /// </summary>
  void VerifyBody(Element e,View v){if(Math.Abs(reference.Line.Shift(AlignApi.Body(document,e,v),mode))>1e-6)throw new InvalidOperationException("Body did not reach the selected reference within tolerance; item rolled back.");}

  sealed class Identity
  {
   readonly string uid; readonly string text; readonly long type; readonly double? width; readonly double? rotation; readonly XYZ direction; readonly int leaders; readonly XYZ[] textEnds;
   readonly AlignApi.TagEnds tagEnds; readonly bool? spatialLeader; readonly XYZ spatialEnd;
   readonly Dictionary<string,object> nativeProperties=new Dictionary<string,object>();
   internal Identity(Element e)
   {
    uid=e.UniqueId;type=AlignApi.Number(e.GetTypeId());
    TextNote note=e as TextNote;if(note!=null){text=note.Text;width=note.Width;direction=note.BaseDirection;leaders=note.LeaderCount;textEnds=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(note.GetLeaders(),l=>l.End));}
    IndependentTag tag=e as IndependentTag;if(tag!=null)tagEnds=AlignApi.TagEnds.Capture(tag);
    // Spatial tag leader members are read by reflection. If a leader exists but LeaderEnd cannot
    // be read, the item fails before any change.
    if(e is SpatialElementTag)
    {
     var property=e.GetType().GetProperty("HasLeader");
     spatialLeader=property==null?null:(bool?)property.GetValue(e,null);
     if(spatialLeader==true)
     {
      var end=e.GetType().GetProperty("LeaderEnd");
      if(end==null)throw new InvalidOperationException("Cannot verify spatial leader endpoint.");
      spatialEnd=(XYZ)end.GetValue(e,null);
     }
    }
    // Each listed property is recorded only if this element type exposes it and it is readable;
    // Verify compares only the recorded ones.
    foreach(string name in new[]{"TagText","TagOrientation","RotationAngle","FacingOrientation","HandOrientation"})
    {
     var property=e.GetType().GetProperty(name);
     if(property!=null&&property.CanRead)nativeProperties[name]=property.GetValue(e,null);
    }
    LocationPoint point=e.Location as LocationPoint;if(point!=null)rotation=point.Rotation;
   }
   internal void Verify(Element e)
   {
    if(e==null||e.UniqueId!=uid||AlignApi.Number(e.GetTypeId())!=type)throw new InvalidOperationException("Annotation identity/type changed.");
    TextNote note=e as TextNote;
    if(note!=null&&(note.Text!=text||Math.Abs(note.Width-width.Value)>1e-8||!note.BaseDirection.IsAlmostEqualTo(direction)||note.LeaderCount!=leaders))
     throw new InvalidOperationException("Text content, size, rotation or leader count changed.");
    // Leader counts already matched on the line above, so indexing the current leaders stays in
    // range.
    if(note!=null)
    {IList<Leader> current=note.GetLeaders();for(int i=0;i<textEnds.Length;i++)if(!current[i].End.IsAlmostEqualTo(textEnds[i]))throw new InvalidOperationException("Text leader endpoint moved.");}
    if(tagEnds!=null)tagEnds.Verify((IndependentTag)e);
    if(spatialLeader!=null)
    {
     bool current=(bool)e.GetType().GetProperty("HasLeader").GetValue(e,null);
     if(current!=spatialLeader.Value)throw new InvalidOperationException("Spatial leader state changed.");
     if(current&&!((XYZ)e.GetType().GetProperty("LeaderEnd").GetValue(e,null)).IsAlmostEqualTo(spatialEnd))throw new InvalidOperationException("Spatial leader endpoint moved.");
    }
    foreach(var pair in nativeProperties)
    {
     object current=e.GetType().GetProperty(pair.Key).GetValue(e,null);
     XYZ before=pair.Value as XYZ,after=current as XYZ;
     // XYZ values are compared with IsAlmostEqualTo, and all other values with object.Equals.
     if(before!=null?!before.IsAlmostEqualTo(after):!object.Equals(pair.Value,current))
      throw new InvalidOperationException("Annotation content/orientation changed: "+pair.Key);
    }
    LocationPoint point=e.Location as LocationPoint;
    // A recorded rotation fails if the element lost its point location or turned by more than
    // 1e-9.
    if(rotation!=null&&(point==null||Math.Abs(point.Rotation-rotation.Value)>1e-9))
     throw new InvalidOperationException("Annotation rotation changed.");
   }
  }
 }

 internal sealed class AlignFailures:IFailuresPreprocessor
 {
  internal string Message="";
  public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
  {
   // Any failure message, warnings included, rolls the item back; the descriptions are joined with
   // "; ".
   IList<FailureMessageAccessor> failures=accessor.GetFailureMessages();if(failures.Count==0)return FailureProcessingResult.Continue;
   Message=string.Join("; ",System.Linq.Enumerable.Select(failures,m=>m.GetDescriptionText()));return FailureProcessingResult.ProceedWithRollBack;
  }
 }
}
