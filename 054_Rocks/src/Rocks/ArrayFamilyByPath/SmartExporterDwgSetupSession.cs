/*
 * Opens Revit's built-in DWG export setup editor for one document and reports once when the editor
 * ends. Open binds the ExportDwg command to catch BeforeExecuted, hooks Idling, starts a timer and
 * posts the command. Each Idling tick fails if the document changed or if the editor has not
 * started within 10 seconds. While Revit cannot post commands the tick keeps waiting. Otherwise
 * the tick disposes the session and calls the callback with the failure or null.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterDwgSetupSession : IDisposable
    {
        private readonly UIApplication application;
        private readonly Document document;
        private readonly Action<Exception> completed;
        /// <summary>
        /// Non-null once Open has got past its first check, so a second Open throws.
        /// </summary>
        private RevitCommandId command;
        private AddInCommandBinding binding;
        /// <summary>
        /// Set when Revit actually begins the posted command. Until then OnIdling only watches the
        /// 10-second limit.
        /// </summary>
        private bool started;
        private bool disposed;
        private readonly Stopwatch pending = new Stopwatch();
        internal SmartExporterDwgSetupSession( UIApplication application, Document document, Action<Exception> completed )
        {
            this.application = application;
            this.document = document;
            this.completed = completed;
        }

        internal void Open()
        {
            if( disposed || command != null ) throw new InvalidOperationException( "DWG setup is already open or closed." );
            if( application.ActiveUIDocument == null
                || !SmartExporterDocumentIdentity.Matches( document, application.ActiveUIDocument.Document ) )
                throw new InvalidOperationException( "Return to the exporter's Revit document before editing DWG setups." );
            command = RevitCommandId.LookupPostableCommandId( PostableCommand.ExportDwg );
            if( command == null || !command.CanHaveBinding || !application.CanPostCommand( command ) )
                throw new InvalidOperationException( "Revit's DWG export setup editor is not available right now. Finish the current Revit command and retry." );
            // If binding, subscribing or posting throws, Dispose undoes whatever was already set
            // up before the exception is rethrown.
            try
            {
                binding = application.CreateAddInCommandBinding( command );
                binding.BeforeExecuted += BeforeExecuted;
                application.Idling += OnIdling;
                pending.Start();
                application.PostCommand( command );
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void BeforeExecuted( object sender, BeforeExecutedEventArgs args )
        {
            started = true;
        }

        private void OnIdling( object sender, IdlingEventArgs args )
        {
            if( disposed ) return;
            Exception failure = null;
            try
            {
                if( !document.IsValidObject
                    || application.ActiveUIDocument == null
                    || !SmartExporterDocumentIdentity.Matches( document, application.ActiveUIDocument.Document ) )
                    throw new InvalidOperationException( "The exporter's Revit document changed or closed." );
                if( !started )
                {
                    if( pending.Elapsed.TotalSeconds < 10.0 ) return;
                    throw new InvalidOperationException( "Revit did not open the DWG setup editor. Finish the current Revit command and retry." );
                }
                // False means the editor is still busy, so the tick returns and a later Idling
                // tick tries again. Once posting is allowed again, control falls through to
                // completion with no failure.
                if( !application.CanPostCommand( command ) ) return;
            }
            catch( Exception exception )
            {
                failure = exception;
            }
            // Dispose runs before the callback, so no further tick reaches this point. A disposal
            // error is reported only if nothing failed earlier, and exceptions from the callback
            // are swallowed.
            try { Dispose(); }
            catch( Exception exception ) { if( failure == null ) failure = exception; }
            try { completed( failure ); } catch( Exception ) { }
        }

        public void Dispose()
        {
            if( disposed ) return;
            disposed = true;
            pending.Stop();
            application.Idling -= OnIdling;
            if( binding != null )
            {
                binding.BeforeExecuted -= BeforeExecuted;
                application.RemoveAddInCommandBinding( command );
                binding = null;
            }
        }
    }
}
