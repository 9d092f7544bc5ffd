/*
 * Queues actions and runs them through a Revit ExternalEvent. Post enqueues the action and its
 * error callback under a lock, then raises the event. Execute later drains the whole queue. It
 * runs each action only while the active document matches the one given at construction, and it
 * routes any exception to that action's OnError. A denied raise or Dispose fails every queued
 * action instead of running it.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SmartExporterExternalEventDispatcher : IExternalEventHandler, ISmartExporterRevitDispatcher, IDisposable
    {
        private sealed class PendingAction
        {
            public Action Action { get; set; }
            public Action<Exception> OnError { get; set; }
        }

        /// <summary>
        /// Shared by Post and Execute, and every access goes through a lock on the queue itself.
        /// </summary>
        private readonly Queue<PendingAction> pending;
        private readonly Document expectedDocument;
        private readonly ExternalEvent externalEvent;
        private bool disposed;

        public SmartExporterExternalEventDispatcher( Document document )
        {
            if( document == null ) throw new ArgumentNullException( "document" );
            expectedDocument = document;
            pending = new Queue<PendingAction>();
            externalEvent = ExternalEvent.Create( this );
        }

        public Document ExpectedDocument { get { return expectedDocument; } }

        public void Post( Action action, Action<Exception> onError )
        {
            if( action == null ) throw new ArgumentNullException( "action" );
            if( disposed )
            {
                // After disposal nothing is queued. The caller learns of it through onError, or
                // not at all if none was given.
                if( onError != null ) onError( new ObjectDisposedException( GetName() ) );
                return;
            }
            lock( pending )
                pending.Enqueue( new PendingAction { Action = action, OnError = onError } );
            ExternalEventRequest request = externalEvent.Raise();
            // A denied raise fails every queued item, including items queued by earlier Posts, not
            // only this one.
            if( request == ExternalEventRequest.Denied )
                FailPending( new InvalidOperationException( "Revit denied the BRIVOTO Exporter external-event request." ) );
        }

        public void Execute( UIApplication application )
        {
            PendingAction item;
            // The active document is checked again before every item, not once per drain.
            while( TryDequeue( out item ) )
            {
                try
                {
                    UIDocument uiDocument = application == null ? null : application.ActiveUIDocument;
                    if( uiDocument == null || uiDocument.Document == null || !SmartExporterDocumentIdentity.Matches( expectedDocument, uiDocument.Document ) )
                        throw new InvalidOperationException( "The active Revit document changed or closed. BRIVOTO Exporter stopped this request safely." );
                    item.Action();
                }
                catch( Exception exception )
                {
                    if( item.OnError != null ) item.OnError( exception );
                }
            }
        }

        public string GetName()
        {
            return "ZENTANOR BRIVOTO Exporter External Event";
        }

        public void Dispose()
        {
            if( disposed ) return;
            disposed = true;
            // Queued actions receive an ObjectDisposedException before the event itself is
            // released.
            FailPending( new ObjectDisposedException( GetName() ) );
            externalEvent.Dispose();
        }

        private bool TryDequeue( out PendingAction item )
        {
            lock( pending )
            {
                if( pending.Count == 0 ) { item = null; return false; }
                item = pending.Dequeue();
                return true;
            }
        }

        private void FailPending( Exception exception )
        {
            PendingAction item;
            while( TryDequeue( out item ) )
                if( item.OnError != null ) item.OnError( exception );
        }
    }
}
