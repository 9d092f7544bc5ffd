// Stand-in for Revit's UI events (Autodesk.Revit.UI.Events); as in Revit, they derive from DB.Events.RevitAPIEventArgs.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : RevitAPIEventArgs
    {
        public void SetRaiseWithoutDelay() { }
    }
    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
        internal ViewActivatedEventArgs(View previous, View current) { PreviousActiveView = previous; CurrentActiveView = current; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }
    public class ThemeChangedEventArgs : RevitAPIEventArgs { }
}
