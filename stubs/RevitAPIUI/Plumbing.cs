// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll): the document's open view windows and their zoom, as the
// plumbing export's "Select / zoom fixture" uses them.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIDocument
    {
        internal readonly Dictionary<ElementId, IList<XYZ>> ZoomCorners = new Dictionary<ElementId, IList<XYZ>>();
        /// <summary>Stand-in: views open in windows besides the active one.</summary>
        public List<ElementId> OpenViewIds { get; } = new List<ElementId>();
        public IList<UIView> GetOpenUIViews() =>
            OpenViewIds.Prepend(ActiveView?.Id).Where(id => id != null).Distinct().Select(id => new UIView(this, id)).ToList();
    }

    public partial class UIView
    {
        private readonly UIDocument _document;
        internal UIView(UIDocument document, ElementId viewId) { _document = document; ViewId = viewId; }
        public ElementId ViewId { get; }
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => _document.ZoomCorners[ViewId] = new List<XYZ> { viewCorner1, viewCorner2 };
    }
}
