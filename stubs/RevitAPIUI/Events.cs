// Stand-in for Revit's UI events (Autodesk.Revit.UI.Events).
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class IdlingEventArgs : RevitAPIEventArgs
    {
        public void SetRaiseWithoutDelay() { }
    }
    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        internal ViewActivatedEventArgs(View previous, View current) { PreviousActiveView = previous; CurrentActiveView = current; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
        public Document Document => CurrentActiveView?.Document;
    }
    public class ThemeChangedEventArgs : RevitAPIEventArgs { }
}
