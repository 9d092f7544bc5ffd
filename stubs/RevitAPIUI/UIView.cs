// Stand-in for Revit's UIView: an open view's window. Its zoom is kept on the view ("ZoomCorners").
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class UIView
    {
        private readonly Document document;
        internal UIView(Document document, ElementId viewId) { this.document = document; ViewId = viewId; }
        public ElementId ViewId { get; }
        private View View => (View)document.GetElement(ViewId);
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { View.zoom = new List<XYZ> { viewCorner1, viewCorner2 }; }
        public IList<XYZ> GetZoomCorners() => View.zoom ?? new List<XYZ>();
    }
}
