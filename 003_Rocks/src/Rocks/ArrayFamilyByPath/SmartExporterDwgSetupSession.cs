/*
 * Opens Revit's CAD export formats dialog by posting its built-in command, then watches Revit's
 * idle loop to tell when that dialog has finished. Open checks that the exporter's document is the
 * active one and binds the command so that BeforeExecuted can record that it really ran. It then
 * subscribes to Idling and starts a stopwatch before posting the command. On each idle tick the
 * session fails if the document changed or if the command has not started within 10 seconds. Once
 * the command can be posted again it treats the editor as closed, disposes itself and calls
 * completed with null or the error.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
namespace Rocks.ArrayFamilyByPath{
internal sealed class SmartExporterDwgSetupSession:IDisposable{
 /// <summary>
 /// started is set only by BeforeExecuted; pending times how long the posted command has gone
 /// without starting.
 /// </summary>
 private readonly UIApplication application;private readonly Document document;private readonly Action<Exception> completed;private RevitCommandId command;private AddInCommandBinding binding;private bool started;private bool disposed;private readonly Stopwatch pending=new Stopwatch();
 internal SmartExporterDwgSetupSession(UIApplication application,Document document,Action<Exception> completed){this.application=application;this.document=document;this.completed=completed;}
 /// <summary>
 /// Open works once per instance. If a later step throws after the binding or idle handler is
 /// attached, Dispose detaches them before the exception is rethrown.
 /// </summary>
 internal void Open(){if(disposed||command!=null)throw new InvalidOperationException("DWG setup is already open or closed.");if(application.ActiveUIDocument==null||!SmartExporterDocumentIdentity.Matches(document,application.ActiveUIDocument.Document))throw new InvalidOperationException("Return to the exporter's Revit document before editing DWG setups.");command=RevitCommandId.LookupPostableCommandId(PostableCommand.ExportCADFormats);if(command==null||!command.CanHaveBinding||!application.CanPostCommand(command))throw new InvalidOperationException("Revit's DWG export setup editor is not available right now. Finish the current Revit command and retry.");try{binding=application.CreateAddInCommandBinding(command);binding.BeforeExecuted+=BeforeExecuted;application.Idling+=OnIdling;pending.Start();application.PostCommand(command);}catch{Dispose();throw;}}
 private void BeforeExecuted(object sender,BeforeExecutedEventArgs args){started=true;}
 /// <summary>
 /// The disposed guard drops idle ticks that arrive after completion, so completed runs at most
 /// once. A Dispose failure is reported only when no earlier error exists, and exceptions thrown by
 /// completed are swallowed.
 /// </summary>
 private void OnIdling(object sender,IdlingEventArgs args){if(disposed)return;Exception error=null;try{if(!document.IsValidObject||application.ActiveUIDocument==null||!SmartExporterDocumentIdentity.Matches(document,application.ActiveUIDocument.Document))throw new InvalidOperationException("The exporter's Revit document changed or closed.");if(!started){if(pending.Elapsed.TotalSeconds<10.0)return;throw new InvalidOperationException("Revit did not open the DWG setup editor. Finish the current Revit command and retry.");}if(!application.CanPostCommand(command))return;}catch(Exception e){error=e;}try{Dispose();}catch(Exception disposeError){if(error==null)error=disposeError;}try{completed(error);}catch(Exception){}}
 /// <summary>
 /// Safe to call repeatedly. The binding is removed only if Open got far enough to create it.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;pending.Stop();application.Idling-=OnIdling;if(binding!=null){binding.BeforeExecuted-=BeforeExecuted;application.RemoveAddInCommandBinding(command);binding=null;}}
}}
