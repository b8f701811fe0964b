// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll): selecting references, as going to a QC finding in a linked model does.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private List<Reference> _references = new List<Reference>();
        public IList<Reference> GetReferences() => _references.ToList();
        public void SetReferences(IList<Reference> references)
        {
            _references = references.ToList();
            _ids = _references.Select(r => r.ElementId).ToList();
        }
    }
}
