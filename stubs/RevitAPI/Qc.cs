// Stand-in for Autodesk Revit's API (RevitAPI.dll): what model QC reads. Tags, dimensions,
// text notes with leaders, grids and curve intersection, link references. Tags read their tagged elements
// live, so deleting or losing a tagged element orphans a tag as in Revit.
namespace Autodesk.Revit.DB
{
    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    /// <summary>A tag in one view. Stand-in: it shows the tagged element's <see cref="Label"/> parameter.</summary>
    public partial class IndependentTag : Element
    {
        private Reference _reference;

        /// <summary>
        /// tagMode is ignored in this stub; Revit uses it to choose between a category,
        /// multi-category or material tag.
        /// </summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            var tag = new IndependentTag
            {
                _reference = referenceToTag,
                OwnerViewId = ownerDBViewId,
                HasLeader = addLeader,
                TagOrientation = tagOrientation,
                TagHeadPosition = pnt,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_GenericAnnotation)
            };
            var tagged = TaggedElement(document, referenceToTag);
            if (tagged?.Category != null)
            {
                tag.Category = document.Settings.Categories.get_Item(tagged.Category.Name.TrimEnd('s') + " Tags")
                    ?? tag.Category;
            }
            return document.Add(tag);
        }

        /// <summary>Stand-in: the parameter of the tagged element the tag family's label shows.</summary>
        public string Label { get; set; } = "Mark";
        public TagOrientation TagOrientation { get; set; }
        public bool HasLeader { get; set; }
        public XYZ TagHeadPosition { get; set; }
        public bool IsOrphaned => TaggedElement(Document, _reference) == null;
        public string TagText => TaggedElement(Document, _reference)?.LookupParameter(Label)?.AsValueString() ?? "";

        /// <summary>The host-model element the tag's reference names; none for an element of a linked model.</summary>
        public ISet<ElementId> GetTaggedLocalElementIds()
        {
            var ids = new HashSet<ElementId>();
            if (_reference != null && _reference.LinkedElementId == ElementId.InvalidElementId && Document?.GetElement(_reference.ElementId) != null) ids.Add(_reference.ElementId);
            return ids;
        }

        // A host element's tags go with it; a linked element's tag stays and is orphaned.
        internal override bool DependsOnElement(ElementId id) =>
            _reference != null && _reference.ElementId == id && _reference.LinkedElementId == ElementId.InvalidElementId;

        private static Element TaggedElement(Document document, Reference reference)
        {
            if (document == null || reference == null) return null;
            var host = document.GetElement(reference.ElementId);
            if (host == null || reference.LinkedElementId == ElementId.InvalidElementId) return host;
            return (host as RevitLinkInstance)?.GetLinkDocument()?.GetElement(reference.LinkedElementId);
        }
    }

    public partial class Reference
    {
        private Reference(ElementId hostId, ElementId linkedId) { ElementId = hostId; LinkedElementId = linkedId; }
        public Reference CreateLinkReference(RevitLinkInstance linkInstance) => new Reference(linkInstance.Id, ElementId);
    }

    public partial class Dimension : Element
    {
        /// <summary>Text shown instead of the measured value (single-segment dimensions).</summary>
        public string ValueOverride { get; set; }
    }

    public enum TextNoteLeaderTypes { TNLT_STRAIGHT_L, TNLT_STRAIGHT_R, TNLT_ARC_L, TNLT_ARC_R }

    public partial class TextNote : Element
    {
        private readonly List<Leader> _leaders = new List<Leader>();
        public IList<Leader> GetLeaders() => _leaders.ToList();
        /// <summary>A leader from the note (its anchor is the note's position) to an end point, straight until moved.</summary>
        public Leader AddLeader(TextNoteLeaderTypes leaderType)
        {
            var leader = new Leader(this);
            _leaders.Add(leader);
            return leader;
        }
    }

    public partial class Leader
    {
        private readonly TextNote _note;
        internal Leader(TextNote note) { _note = note; End = note.Coord; Elbow = note.Coord; }
        public XYZ Anchor => _note.Coord;
        public XYZ Elbow { get; set; }
        public XYZ End { get; set; }
    }

    public partial class Grid : Element
    {
        public Curve Curve { get; private set; }
        public static Grid Create(Document document, Line line) =>
            document.Add(new Grid { Curve = line, Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Grids) });
    }

    public enum SetComparisonResult { LeftEmpty = 2, RightEmpty = 4, BothEmpty = 6, Subset = 8, Superset = 16, Overlap = 32, Disjoint = 64, Equal = 128 }

    public partial class IntersectionResultArray
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public IntersectionResult get_Item(int index) => _items[index];
        internal void Append(IntersectionResult result) => _items.Add(result);
    }

    public abstract partial class Curve
    {
        /// <summary>Line with line: the crossing point (Overlap), collinear lines sharing a part (Equal/Subset/Superset), else Disjoint.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            resultArray = null;
            // This stub intersects lines only and throws for any other curve. Revit's
            // Curve.Intersect also takes arcs and other curve kinds.
            if (this is not Line a || curve is not Line b)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The stand-in intersects lines only.");
            XYZ p = a.GetEndPoint(0), r = a.GetEndPoint(1) - p, q = b.GetEndPoint(0), s = b.GetEndPoint(1) - q;
            XYZ cross = r.CrossProduct(s);
            const double tol = 1e-9;
            if (cross.GetLength() < tol)
            {
                if ((q - p).CrossProduct(r).GetLength() > tol) return SetComparisonResult.Disjoint;
                double rr = r.DotProduct(r), t0 = (q - p).DotProduct(r) / rr, t1 = (q + s - p).DotProduct(r) / rr;
                double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
                bool aInB = !b.IsBound || (lo <= tol && hi >= 1 - tol), bInA = !a.IsBound || (lo >= -tol && hi <= 1 + tol);
                if (a.IsBound && b.IsBound && (hi < -tol || lo > 1 + tol)) return SetComparisonResult.Disjoint;
                return aInB && bInA ? SetComparisonResult.Equal : aInB ? SetComparisonResult.Subset : bInA ? SetComparisonResult.Superset : SetComparisonResult.Overlap;
            }
            if (Math.Abs((q - p).DotProduct(cross)) > tol * Math.Max(1, cross.GetLength())) return SetComparisonResult.Disjoint;
            double cc = cross.DotProduct(cross);
            double ta = (q - p).CrossProduct(s).DotProduct(cross) / cc, tb = (q - p).CrossProduct(r).DotProduct(cross) / cc;
            if ((a.IsBound && (ta < -tol || ta > 1 + tol)) || (b.IsBound && (tb < -tol || tb > 1 + tol))) return SetComparisonResult.Disjoint;
            resultArray = new IntersectionResultArray();
            resultArray.Append(new IntersectionResult { XYZPoint = p + r * ta, Parameter = ta * r.GetLength() });
            return SetComparisonResult.Overlap;
        }
    }
}
