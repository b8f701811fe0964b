// Stand-in for Autodesk Revit's API (RevitAPI.dll), the exporter's part: spaces and rooms with boundary loops, heights
// and levels; the space solid (the prism over its loops) with its boundary subfaces; point-in-space/room tests;
// walls with layers and materials, hosted doors and windows, floors, roofs and ceilings; planar faces with real math.
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Stand-in: the materials the element's geometry uses.</summary>
        public List<ElementId> MaterialIds { get; } = new List<ElementId>();
        /// <summary>
        /// Asking for paint materials always gives an empty list here, so painted faces never
        /// appear. In Revit, true returns the materials applied with Paint and false returns the
        /// materials of the element's geometry.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => returnPaintMaterials ? new List<ElementId>() : MaterialIds.ToList();
        /// <summary>Stand-in: void instances that cut this element (InstanceVoidCutUtils).</summary>
        internal List<ElementId> CuttingVoids { get; } = new List<ElementId>();
    }

    public partial class Options : IDisposable
    {
        public void Dispose() { }
    }

    public partial class Document
    {
        public Guid WorksharingCentralGUID { get; set; } = Guid.Empty;
        public ProjectLocation ActiveProjectLocation { get; set; } = new ProjectLocation();

    }

    public partial class ProjectLocation : Element
    {
        /// <summary>Stand-in: the angle from project north to true north, in radians.</summary>
        public double Angle { get; set; }
        /// <summary>
        /// The point is ignored and only the angle is filled in. In Revit, the position at the
        /// given point also carries east-west, north-south and elevation offsets, which this stub
        /// does not set.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(Angle);
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double angle) { Angle = angle; }
        public double Angle { get; set; }
    }

    public partial class RevitLinkType
    {
        public Dictionary<ElementId, ElementId> PhaseMap { get; } = new();
        /// <summary>Host phase id to linked phase id; Revit throws when the link has no valid phase map.</summary>
        public IDictionary<ElementId, ElementId> GetPhaseMap() =>
            PhaseMap.Count > 0 ? new Dictionary<ElementId, ElementId>(PhaseMap) : throw new Exceptions.InvalidOperationException("The link has no valid phase map.");
    }

    // ---- spatial elements -------------------------------------------------------------------------------------

    public partial class SpatialElementBoundaryOptions : IDisposable
    {
        public void Dispose() { }
    }

    public partial class SpatialElement
    {
        private readonly Dictionary<Curve, (ElementId Host, ElementId Linked)> _boundaryElements = new Dictionary<Curve, (ElementId, ElementId)>();
        public double Volume => Area * UnboundedHeight;

        /// <summary>Stand-in: the boundary loops (the first outer) with the element bounding each curve (a link instance
        /// plus the linked element's id for a linked one); sets Area from them.</summary>
        public void SetBoundary(IEnumerable<IList<(Curve Curve, ElementId Element, ElementId Linked)>> loops)
        {
            BoundaryLoops.Clear();
            foreach (var loop in loops)
            {
                BoundaryLoops.Add(CurveLoop.Create(loop.Select(s => s.Curve).ToList()));
                foreach (var s in loop) _boundaryElements[s.Curve] = (s.Element, s.Linked ?? ElementId.InvalidElementId);
            }
            var rings = BoundaryLoops.Select(l => l.Select(c => c.GetEndPoint(0)).ToList()).ToList();
            Area = Math.Abs(PlanArea(rings[0])) - rings.Skip(1).Sum(r => Math.Abs(PlanArea(r)));
        }

        internal ElementId ElementOf(Curve curve) => _boundaryElements.TryGetValue(curve, out var e) ? e.Host : ElementId.InvalidElementId;
        internal ElementId LinkedOf(Curve curve) => _boundaryElements.TryGetValue(curve, out var e) ? e.Linked : ElementId.InvalidElementId;
        internal double BaseElevation => Level?.Elevation ?? 0;

        internal static double PlanArea(IList<XYZ> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++) a += ring[i].X * ring[(i + 1) % ring.Count].Y - ring[(i + 1) % ring.Count].X * ring[i].Y;
            return a / 2;
        }

        internal static bool InPlan(IList<XYZ> ring, XYZ p)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            return inside;
        }
    }

    public enum SubfaceType { Top, Bottom, Side }

    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId) { LinkInstanceId = linkInstanceId; LinkedElementId = linkedElementId; }
        public ElementId HostElementId { get; } = ElementId.InvalidElementId;
        public ElementId LinkInstanceId { get; } = ElementId.InvalidElementId;
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }

    public partial class SpatialElementBoundarySubface
    {
        internal SpatialElementBoundarySubface(Face face, LinkElementId element, SubfaceType type) { _face = face; SpatialBoundaryElement = element; SubfaceType = type; }
        private readonly Face _face;
        public LinkElementId SpatialBoundaryElement { get; }
        public SubfaceType SubfaceType { get; }
        public Face GetSubface() => _face;
    }

    public partial class SpatialElementGeometryResults
    {
        internal readonly Dictionary<Face, List<SpatialElementBoundarySubface>> Subfaces = new Dictionary<Face, List<SpatialElementBoundarySubface>>();
        internal Solid Solid;
        public Solid GetGeometry() => Solid;
        public IList<SpatialElementBoundarySubface> GetBoundaryFaceInfo(Face face) =>
            Subfaces.TryGetValue(face, out var list) ? list.ToList() : new List<SpatialElementBoundarySubface>();
    }

    /// <summary>
    /// The space/room solid is the prism over its boundary loops from its base to its upper limit. Each straight
    /// boundary segment gives a side face bounded by the segment's element, with holes where that element's hosted
    /// inserts lie wholly inside the face; the bottom and top faces are bounded by the floor, roof or ceiling whose
    /// box covers the plan and touches that elevation (none found: the subface has no element).
    /// </summary>
    public partial class SpatialElementGeometryCalculator
    {
        private readonly Document _document;
        /// <summary>
        /// The boundary options are dropped, so every calculation uses the boundary as SetBoundary
        /// stored it. In Revit, the options choose where the boundary lies, such as at the wall
        /// finish or the wall centre.
        /// </summary>
        public SpatialElementGeometryCalculator(Document document, SpatialElementBoundaryOptions options) { _document = document; }

        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement element)
        {
            var results = new SpatialElementGeometryResults();
            var faces = new List<Face>();
            double z0 = element.BaseElevation, z1 = z0 + element.UnboundedHeight;
            var loops = element.GetBoundarySegments(null);
            void Add(Face face, ElementId id, ElementId linked, SubfaceType type)
            {
                faces.Add(face);
                var reference = linked != ElementId.InvalidElementId ? new LinkElementId(id, linked) : new LinkElementId(id);
                results.Subfaces[face] = new List<SpatialElementBoundarySubface> { new SpatialElementBoundarySubface(face, reference, type) };
            }
            foreach (var loop in loops)
                foreach (var segment in loop)
                {
                    // Only straight segments give a side face here. An arc or other curved segment
                    // gets no face, so the solid is left open there. Revit's solid includes curved
                    // side faces.
                    if (segment.GetCurve() is not Line line || element.UnboundedHeight <= 0) continue;
                    XYZ a = Flat(line.GetEndPoint(0), z0), b = Flat(line.GetEndPoint(1), z0), d = (b - a).Normalize();
                    XYZ n = d.CrossProduct(XYZ.BasisZ);
                    XYZ mid = (a + b) / 2 + new XYZ(0, 0, (z1 - z0) / 2);
                    if (element.Encloses(mid + n * 0.01)) n = -n;
                    var rings = new List<IList<XYZ>> { new List<XYZ> { a, b, Flat(b, z1), Flat(a, z1) } };
                    Element host = _document.GetElement(segment.ElementId);
                    double length = a.DistanceTo(b);
                    foreach (var insert in _document.AllElements.OfType<FamilyInstance>().Where(f => host != null && f.Host?.Id == host.Id))
                    {
                        if (!insert.TryGetOpening(out XYZ p, out double w, out double h)) continue;
                        double s = (p - a).DotProduct(d), off = Math.Abs((p - a).DotProduct(n));
                        if (off > (host as Wall)?.Width / 2 + 0.01 || s - w / 2 <= 1e-6 || s + w / 2 >= length - 1e-6 || p.Z <= z0 + 1e-6 || p.Z + h >= z1 - 1e-6) continue;
                        XYZ c0 = a + d * (s - w / 2), c1 = a + d * (s + w / 2);
                        rings.Add(new List<XYZ> { Flat(c0, p.Z), Flat(c0, p.Z + h), Flat(c1, p.Z + h), Flat(c1, p.Z) });
                    }
                    Add(new PlanarFace(n, rings), segment.ElementId, segment.LinkElementId, SubfaceType.Side);
                }
            if (loops.Count > 0 && element.UnboundedHeight > 0)
            {
                foreach (var (z, down) in new[] { (z0, true), (z1, false) })
                {
                    var rings = loops.Select(l => (IList<XYZ>)l.Select(s => Flat(s.GetCurve().GetEndPoint(0), z)).ToList()).ToList();
                    XYZ inside = PointInside(element, rings[0], z);
                    var bounding = _document.AllElements.OfType<HostObject>().FirstOrDefault(e => e is not Wall && e.get_BoundingBox(null) is BoundingBoxXYZ box &&
                        Math.Abs((down ? box.Max.Z : box.Min.Z) - z) < 0.01 && inside != null &&
                        inside.X >= box.Min.X && inside.X <= box.Max.X && inside.Y >= box.Min.Y && inside.Y <= box.Max.Y);
                    Add(new PlanarFace(down ? -XYZ.BasisZ : XYZ.BasisZ, rings), bounding?.Id ?? ElementId.InvalidElementId,
                        ElementId.InvalidElementId, down ? SubfaceType.Bottom : SubfaceType.Top);
                }
            }
            results.Solid = new Solid(faces);
            return results;
        }

        private static XYZ Flat(XYZ p, double z) => new XYZ(p.X, p.Y, z);

        private static XYZ PointInside(SpatialElement element, IList<XYZ> ring, double z)
        {
            var mid = new XYZ(ring.Average(p => p.X), ring.Average(p => p.Y), z);
            return element.Encloses(new XYZ(mid.X, mid.Y, element.BaseElevation)) ? mid : null;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space
    {
        /// <summary>Stand-in: the HVAC zone the space belongs to.</summary>
        public Zone Zone { get; set; }
        public bool IsPointInSpace(XYZ point) => Encloses(point);
        /// <summary>The room of the space's phase at its location point (host model only).</summary>
        public Room Room
        {
            get
            {
                XYZ p = (Location as LocationPoint)?.Point;
                var phase = Document?.GetElement(get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() ?? ElementId.InvalidElementId) as Phase;
                return p == null || phase == null ? null : Document.GetRoomAtPoint(new XYZ(p.X, p.Y, BaseElevation + 0.01), phase);
            }
        }
    }

    public partial class Zone : Element { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        public bool IsPointInRoom(XYZ point) => Encloses(point);
    }
}

namespace Autodesk.Revit.DB
{
    // ---- host elements, layers, materials ---------------------------------------------------------------------

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public partial class HostObject : Element
    {
        /// <summary>
        /// All four flags are ignored. When a document is set, the result is the family instances
        /// whose Host is this element. Revit uses the flags to add rectangular openings, shadows,
        /// embedded walls and shared embedded inserts.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document == null ? new List<ElementId>() : Document.AllElements.OfType<FamilyInstance>().Where(f => f.Host?.Id == Id).Select(f => f.Id).ToList();
    }

    public partial class HostObjAttributes : ElementType
    {
        public CompoundStructure CompoundStructure { get; set; }
        public CompoundStructure GetCompoundStructure() => CompoundStructure;
    }

    public partial class WallType : HostObjAttributes
    {
        public WallFunction Function { get; set; }
    }

    public partial class Wall : HostObject
    {
        /// <summary>Stand-in: the wall's thickness in feet.</summary>
        public double Width { get; set; }
        public CurtainGrid CurtainGrid { get; set; }
        public WallType WallType => Document?.GetElement(TypeId) as WallType;
        /// <summary>The exterior-side normal: left of the location line's direction.</summary>
        public XYZ Orientation
        {
            get
            {
                var c = (Location as LocationCurve)?.Curve;
                return c == null ? XYZ.BasisY : XYZ.BasisZ.CrossProduct((c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize());
            }
        }
    }

    public partial class Floor : HostObject { }
    public partial class RoofBase : HostObject { }
    public partial class Ceiling : Element { }

    public partial class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> _layers;
        private CompoundStructure(IList<CompoundStructureLayer> layers) { _layers = layers.ToList(); }
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new CompoundStructure(layers);
        public int LayerCount => _layers.Count;
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
    }

    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId) { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public partial class Material
    {
        public ElementId ThermalAssetId { get; set; } = ElementId.InvalidElementId;
        public int Transparency { get; set; }
    }

    public partial class PropertySetElement : Element
    {
        public ThermalAsset ThermalAsset { get; set; }
        public ThermalAsset GetThermalAsset() => ThermalAsset;
    }

    public partial class ThermalAsset
    {
        /// <summary>In Revit's internal units, W/(m·K).</summary>
        public double ThermalConductivity { get; set; }
    }

    public partial class CurtainGrid
    {
        public List<ElementId> PanelIds { get; } = new List<ElementId>();
        public List<CurtainCell> Cells { get; } = new List<CurtainCell>();
        public ICollection<ElementId> GetPanelIds() => PanelIds.ToList();
        public ICollection<CurtainCell> GetCurtainCells() => Cells.ToList();
    }

    public partial class CurtainCell
    {
        public CurveArrArray CurveLoops { get; set; } = new CurveArrArray();
    }

    public partial class CurveArray : List<Curve> { }
    public partial class CurveArrArray : List<CurveArray> { }

    public static partial class InstanceVoidCutUtils
    {
        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) => element.CuttingVoids.ToList();
    }

    public partial class FamilyInstance
    {
        /// <summary>A hosted opening: its location point (on the host's location line, at its sill) and its width/height parameters.</summary>
        internal bool TryGetOpening(out XYZ point, out double width, out double height)
        {
            point = (Location as LocationPoint)?.Point;
            width = Size("Width");
            height = Size("Height");
            return point != null && width > 0 && height > 0 && Host is Wall;
        }

        private double Size(string name) => LookupParameter(name)?.AsDouble() ?? Symbol?.LookupParameter(name)?.AsDouble() ?? 0;

        /// <summary>Explicit geometry if given; otherwise a hosted opening is the box of its width, height and the wall's thickness.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            if (Geometry != null || !TryGetOpening(out XYZ p, out double w, out double h)) return Geometry;
            var wall = (Wall)Host;
            var c = (wall.Location as LocationCurve)?.Curve;
            XYZ d = c == null ? XYZ.BasisX : (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize(), n = XYZ.BasisZ.CrossProduct(d);
            XYZ origin = p - d * (w / 2) - n * (wall.Width / 2);
            var solid = Solid.Box(origin, d * w, n * wall.Width, XYZ.BasisZ * h);
            foreach (Face face in solid.Faces) face.MaterialElementId = MaterialIds.FirstOrDefault() ?? ElementId.InvalidElementId;
            return new GeometryElement(new GeometryObject[] { solid });
        }
    }

    // ---- planar geometry --------------------------------------------------------------------------------------

    public partial class Solid
    {
        private readonly List<Face> _faces = new List<Face>();
        public Solid(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public FaceArray Faces => new FaceArray(_faces);

        /// <summary>Stand-in: the box spanned by three perpendicular edges from a corner, with outward faces.</summary>
        public static Solid Box(XYZ corner, XYZ a, XYZ b, XYZ c)
        {
            var faces = new List<Face>();
            foreach (var (u, v, w) in new[] { (a, b, c), (b, c, a), (c, a, b) })
            {
                XYZ n = w.Normalize();
                faces.Add(new PlanarFace(-n, new List<IList<XYZ>> { new List<XYZ> { corner, corner + u, corner + u + v, corner + v } }));
                XYZ top = corner + w;
                faces.Add(new PlanarFace(n, new List<IList<XYZ>> { new List<XYZ> { top, top + u, top + u + v, top + v } }));
            }
            return new Solid(faces);
        }

        /// <summary>Stand-in: the prism over horizontal loops between two elevations.</summary>
        public static Solid Prism(IList<IList<XYZ>> loops, double bottom, double top)
        {
            var faces = new List<Face>
            {
                new PlanarFace(-XYZ.BasisZ, loops.Select(l => (IList<XYZ>)l.Select(p => new XYZ(p.X, p.Y, bottom)).ToList()).ToList()),
                new PlanarFace(XYZ.BasisZ, loops.Select(l => (IList<XYZ>)l.Select(p => new XYZ(p.X, p.Y, top)).ToList()).ToList())
            };
            return new Solid(faces);
        }
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces;
        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A planar region: the first loop is the boundary, the others its holes; (u, v) are coordinates along two plane axes from Origin.</summary>
    public abstract partial class Face
    {
        internal List<IList<XYZ>> Loops = new List<IList<XYZ>>();
        internal XYZ Normal = XYZ.BasisZ, AxisU = XYZ.BasisX, AxisV = XYZ.BasisY, Start = XYZ.Zero;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        internal UV ToUV(XYZ p) => new UV((p - Start).DotProduct(AxisU), (p - Start).DotProduct(AxisV));
        private List<XYZ> Plane(IList<XYZ> ring) => ring.Select(p => { var uv = ToUV(p); return new XYZ(uv.U, uv.V, 0); }).ToList();

        public double Area => Math.Abs(SpatialElement.PlanArea(Plane(Loops[0]))) - Loops.Skip(1).Sum(l => Math.Abs(SpatialElement.PlanArea(Plane(l))));
        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(Loops.Select(l => new EdgeArray(l.Select((p, i) => new Edge(p, l[(i + 1) % l.Count])))));
        public BoundingBoxUV GetBoundingBox()
        {
            var uv = Loops[0].Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }
        public bool IsInside(UV point)
        {
            var p = new XYZ(point.U, point.V, 0);
            return SpatialElement.InPlan(Plane(Loops[0]), p) && !Loops.Skip(1).Any(l => SpatialElement.InPlan(Plane(l), p));
        }
        public XYZ Evaluate(UV point) => Start + AxisU * point.U + AxisV * point.V;
        public XYZ ComputeNormal(UV point) => Normal;
        /// <summary>
        /// The result is never null here. The point is projected onto the face's unbounded plane,
        /// so a point beyond the face's edges still gets a UV and a distance. Revit returns null
        /// when the projection falls outside the face.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            var on = Evaluate(uv);
            return new IntersectionResult { UVPoint = uv, XYZPoint = on, Distance = on.DistanceTo(point) };
        }
        /// <summary>A fan over the boundary loop (the stand-in's faces are convex outlines).</summary>
        public Mesh Triangulate() =>
            new Mesh(Enumerable.Range(1, Math.Max(0, Loops[0].Count - 2)).Select(i => new MeshTriangle(Loops[0][0], Loops[0][i], Loops[0][i + 1])));
    }

    public partial class PlanarFace
    {
        public PlanarFace(XYZ normal, IList<IList<XYZ>> loops)
        {
            Normal = normal.Normalize();
            Loops = loops.ToList();
            Start = loops[0][0];
            AxisU = (loops[0][1] - loops[0][0]).Normalize();
            AxisV = Normal.CrossProduct(AxisU);
        }
        public XYZ FaceNormal => Normal;
        public XYZ Origin => Start;
        public IList<CurveLoop> GetEdgesAsCurveLoops() =>
            Loops.Select(l => CurveLoop.Create(l.Select((p, i) => (Curve)Line.CreateBound(p, l[(i + 1) % l.Count])).ToList())).ToList();
    }

    public partial class Edge
    {
        private readonly XYZ _start, _end;
        internal Edge(XYZ start, XYZ end) { _start = start; _end = end; }
        /// <summary>
        /// The face argument is ignored, and the line always runs from the stored vertex to the
        /// next one in its loop. In Revit, the direction depends on which of the edge's two faces
        /// is passed.
        /// </summary>
        public Curve AsCurveFollowingFace(Face face) => Line.CreateBound(_start, _end);
    }

    public partial class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges;
        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _loops;
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { _loops = loops.ToList(); }
        public IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Mesh
    {
        private readonly List<MeshTriangle> _triangles;
        internal Mesh(IEnumerable<MeshTriangle> triangles) { _triangles = triangles.ToList(); }
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int index) => _triangles[index];
    }

    public partial class MeshTriangle
    {
        private readonly XYZ[] _vertices;
        internal MeshTriangle(params XYZ[] vertices) { _vertices = vertices; }
        public XYZ get_Vertex(int index) => _vertices[index];
    }
}
