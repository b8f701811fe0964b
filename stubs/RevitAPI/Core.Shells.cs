// Stand-in for Autodesk Revit's API (RevitAPI.dll): family instances, views, sheets, spatial and MEP elements,
// links and geometry, with the plain state every area shares. Each area adds its own members in its own file.
namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance : Element
    {
        private FamilySymbol _symbol;
        /// <summary>
        /// The setter changes the type with no transaction check. In Revit, changing a
        /// FamilyInstance's Symbol outside a transaction throws
        /// ModificationOutsideTransactionException.
        /// </summary>
        public FamilySymbol Symbol { get => _symbol; set { _symbol = value; TypeId = value?.Id ?? ElementId.InvalidElementId; } }
        public Element Host { get; set; }
        public FamilyInstance SuperComponent { get; set; }
        public MEPModel MEPModel { get; set; }
    }

    public partial class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView,
        Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport,
        ColumnSchedule, PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal
    }

    public enum ViewFamily
    {
        Invalid, ThreeDimensional, Walkthrough, ImageView, CostReport, Sheet, Drafting, Legend, PanelSchedule, GraphicalColumnSchedule,
        StructuralPlan, AreaPlan, FloorPlan, CeilingPlan, Elevation, Section, Detail, Schedule, LoadsReport, PressureLossReport, SystemsAnalysisReport
    }

    /// <summary>A view: what it shows is every model element (not of a hidden category, not hidden) plus its own annotation.</summary>
    public partial class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public int Scale { get; set; } = 96;
        public Level GenLevel { get; set; }
        public bool IsTemplate { get; set; }
        public bool CanBePrinted => !IsTemplate && ViewType is not ViewType.ProjectBrowser and not ViewType.SystemBrowser and not ViewType.Internal;
        public BoundingBoxXYZ CropBox { get; set; }
        public bool CropBoxActive { get; set; }
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 1, 1);
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public HashSet<ElementId> HiddenCategoryIds { get; } = new HashSet<ElementId>();
        public HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();
        /// <summary>Stand-in: when set, only these model elements are in the view (its crop and range, decided by the model's author).</summary>
        public HashSet<ElementId> ShownElementIds { get; set; }

        public bool GetCategoryHidden(ElementId categoryId) => HiddenCategoryIds.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            // A view with no Document skips the transaction check. Revit throws
            // ModificationOutsideTransactionException whenever a view's category visibility is
            // changed outside a transaction.
            Document?.CheckModifiable();
            bool was = HiddenCategoryIds.Contains(categoryId);
            if (hide) HiddenCategoryIds.Add(categoryId); else HiddenCategoryIds.Remove(categoryId);
            Document?.Journal(() => { if (was) HiddenCategoryIds.Add(categoryId); else HiddenCategoryIds.Remove(categoryId); });
            Document?.NoteModified(Id);
        }

        /// <summary>Stand-in: whether this view shows the element (FilteredElementCollector(doc, viewId) uses it).</summary>
        public bool Shows(Element e)
        {
            if (e is ElementType || e is View || e.Id == Id) return false;
            if (e.ViewSpecific) return e.OwnerViewId == Id;
            if (e.Category == null || HiddenElementIds.Contains(e.Id) || HiddenCategoryIds.Contains(e.Category.Id)) return false;
            if (e.Category.Parent != null && HiddenCategoryIds.Contains(e.Category.Parent.Id)) return false;
            // Model elements and datums (grids show in plans though they are annotation).
            if (e.Category.CategoryType != CategoryType.Model && e.Category.Id.Value != (long)BuiltInCategory.OST_Grids) return false;
            return ShownElementIds == null || ShownElementIds.Contains(e.Id);
        }
    }

    public partial class ViewPlan : View { }
    public partial class ViewDrafting : View { public ViewDrafting() { ViewType = ViewType.DraftingView; } }
    public partial class ViewSection : View { }
    public partial class View3D : View { public View3D() { ViewType = ViewType.ThreeD; } }
    public partial class ViewSchedule : View { public ViewSchedule() { ViewType = ViewType.Schedule; } }

    public partial class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; Scale = 1; }
        public string SheetNumber { get; set; } = "";
        public bool IsPlaceholder { get; set; }
    }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class Viewport : Element
    {
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class SpatialElement : Element
    {
        public string Number { get; set; } = "";
        public virtual double Area { get; set; }
        public Level Level => Document?.GetElement(LevelId) as Level;
    }

    public partial class BoundarySegment
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public ElementId LinkElementId { get; set; } = ElementId.InvalidElementId;
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 32, Reference = 64, NonEnd = 126, AnyEnd = 129, MasterSurface = 256, Family = 1024, MEPAccessory = 2048, Surface = 4096 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum FlowDirectionType { Bidirectional, In, Out }

    public partial class Connector
    {
        private readonly List<Connector> _refs = new List<Connector>();
        public Connector(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public int Id { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public Domain Domain { get; set; } = Domain.DomainHvac;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; }
        public double Flow { get; set; }
        public FlowDirectionType Direction { get; set; }
        public MEPSystem MEPSystem { get; set; }
        public bool IsConnected => _refs.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(_refs);
        public void ConnectTo(Connector other)
        {
            // Connectors are linked both ways with no checks at all. Revit's ConnectTo changes the
            // model, so it throws outside a transaction.
            if (!_refs.Contains(other)) _refs.Add(other);
            if (!other._refs.Contains(this)) other._refs.Add(this);
        }
        public ConnectorManager ConnectorManager => (Owner as MEPCurve)?.ConnectorManager ?? (Owner as FamilyInstance)?.MEPModel?.ConnectorManager;
    }

    public partial class ConnectorSet : IEnumerable<Connector>
    {
        private readonly List<Connector> _items;
        internal ConnectorSet(IEnumerable<Connector> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator<Connector> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly List<Connector> _connectors = new List<Connector>();
        public ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(_connectors);
        /// <summary>Stand-in: gives the element a connector.</summary>
        public Connector Add(XYZ origin)
        {
            var connector = new Connector(Owner) { Origin = origin, Id = _connectors.Count };
            _connectors.Add(connector);
            return connector;
        }
        public Connector Lookup(int index) => _connectors.FirstOrDefault(c => c.Id == index);
    }

    public partial class MEPSystem : Element
    {
    }

    public partial class MEPCurve : Element
    {
        public MEPCurve() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        public double Diameter { get; set; }
    }

    public partial class RevitLinkInstance : Element
    {
        public Document LinkDocument { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => Transform;
    }

    public partial class RevitLinkType : ElementType { }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement() { _objects = new List<GeometryObject>(); }
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement SymbolGeometry { get; set; } = new GeometryElement();
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
    }

    public partial class Solid : GeometryObject { }
    public abstract partial class Face : GeometryObject { }
    public partial class PlanarFace : Face { }
    public partial class Edge : GeometryObject { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement { }
    public partial class Duct : MEPCurve { }
    public partial class FlexDuct : MEPCurve { }
    public partial class MechanicalSystem : MEPSystem { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve { }
    public partial class FlexPipe : MEPCurve { }
    public partial class PipingSystem : MEPSystem { }
}

namespace Autodesk.Revit.DB
{
    public partial class ElementSet : IEnumerable<Element>
    {
        /// <summary>
        /// This stub offers no way to add elements, so every ElementSet from it stays empty.
        /// Revit's ElementSet has Insert and Erase.
        /// </summary>
        private readonly List<Element> _items = new List<Element>();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public bool Insert(Category category) { if (_items.Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Contains(category);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
