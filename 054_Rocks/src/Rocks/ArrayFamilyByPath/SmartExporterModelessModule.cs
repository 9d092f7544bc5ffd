/*
 * Connects Revit application events to SmartExporterWindowManager for the add-in's lifetime.
 * Initialize subscribes to document closing, document change and view activation, and it remembers
 * the application so that Shutdown can unsubscribe even when it is passed null. Shutdown also
 * closes the exporter window. Each handler passes the affected document, or null, to the matching
 * window-manager method.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Rocks.ArrayFamilyByPath
{
    public static class SmartExporterModelessModule
    {
        private static UIControlledApplication owner;
        private static bool initialized;

        public static void Initialize( UIControlledApplication application )
        {
            // A repeated Initialize is ignored, so handlers are not attached twice.
            if( initialized ) return;
            if( application == null ) throw new ArgumentNullException( "application" );
            owner = application;
            application.ControlledApplication.DocumentClosing += OnDocumentClosing;
            application.ControlledApplication.DocumentChanged += OnDocumentChanged;
            application.ViewActivated += OnViewActivated;
            initialized = true;
        }

        public static void Shutdown( UIControlledApplication application )
        {
            UIControlledApplication target = application ?? owner;
            if( target != null && initialized )
            {
                target.ControlledApplication.DocumentClosing -= OnDocumentClosing;
                target.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                target.ViewActivated -= OnViewActivated;
            }
            SmartExporterWindowManager.Shutdown();
            owner = null;
            initialized = false;
        }

        private static void OnDocumentClosing( object sender, DocumentClosingEventArgs args )
        {
            SmartExporterWindowManager.OnDocumentClosing( args == null ? null : args.Document );
        }

        private static void OnDocumentChanged( object sender, DocumentChangedEventArgs args )
        {
            // A change that deletes nothing and only adds or modifies DataStorage elements returns
            // early, so such storage-only edits leave the caches intact. Any deletion always
            // forwards.
            if( args != null && args.GetDeletedElementIds().Count == 0 )
            {
                Document document = args.GetDocument();
                System.Collections.Generic.List<ElementId> changed = args.GetAddedElementIds().Concat( args.GetModifiedElementIds() ).ToList();
                if( changed.Count > 0 && changed.All( id => document.GetElement( id ) is Autodesk.Revit.DB.ExtensibleStorage.DataStorage ) )
                    return;
            }
            SmartExporterWindowManager.OnDocumentChanged( args == null ? null : args.GetDocument() );
        }

        private static void OnViewActivated( object sender, ViewActivatedEventArgs args )
        {
            // Passes the document of the newly active view. A missing view forwards null, which
            // the window manager ignores.
            SmartExporterWindowManager.OnViewActivated( args == null || args.CurrentActiveView == null ? null : args.CurrentActiveView.Document );
        }
    }
}
