// Stand-in for Revit's database events namespace (Autodesk.Revit.DB.Events): the base of its event arguments.
using System;

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
}
