// Stand-in for Autodesk Revit's API (RevitAPI.dll): what the plumbing scanners read — phase status, rooms and spaces
// found by point (a room is the prism over its boundary loops, from its level up its unbounded height), connectors'
// piping system type, cloud and creation identity, and extensible storage (schemas registered application-wide,
// entities copied in and out of elements inside a transaction).
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Temporary, Future }

    public partial class Element
    {
        private readonly Dictionary<Guid, Dictionary<string, object>> _entities = new Dictionary<Guid, Dictionary<string, object>>();
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        /// <summary>From the document's phase order: no created phase means created in the first one.</summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            var order = Document.Phases.Select(p => p.Id).ToList();
            int phase = order.IndexOf(phaseId);
            if (phase < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("phaseId is not a phase of the document.");
            int created = CreatedPhaseId == ElementId.InvalidElementId ? 0 : order.IndexOf(CreatedPhaseId);
            int demolished = DemolishedPhaseId == ElementId.InvalidElementId ? int.MaxValue : order.IndexOf(DemolishedPhaseId);
            if (phase < created) return ElementOnPhaseStatus.Future;
            if (phase > demolished) return ElementOnPhaseStatus.Past;
            if (phase == demolished) return created == demolished ? ElementOnPhaseStatus.Temporary : ElementOnPhaseStatus.Demolished;
            return phase == created ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }

        public Entity GetEntity(Schema schema) =>
            _entities.TryGetValue(schema.GUID, out var values) ? new Entity(schema, values) : new Entity();

        public void SetEntity(Entity entity)
        {
            Document?.CheckModifiable();
            Guid guid = entity.Schema.GUID;
            bool had = _entities.TryGetValue(guid, out var old);
            _entities[guid] = new Dictionary<string, object>(entity.Values);
            Document?.Journal(() => { if (had) _entities[guid] = old; else _entities.Remove(guid); });
            Document?.NoteModified(Id);
        }
    }

    public partial class Document
    {
        /// <summary>Stand-in: set for a cloud model (ModelPathUtils.ConvertCloudGUIDsToCloudPath).</summary>
        public ModelPath CloudModelPath { get; set; }
        public bool IsModelInCloud => CloudModelPath != null;
        public ModelPath GetCloudModelPath() => CloudModelPath ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not a cloud model.");
        public Guid CreationGUID => _guid;

        public Room GetRoomAtPoint(XYZ point, Phase phase) => AllElements.OfType<Room>().FirstOrDefault(r => r.InPhase(phase) && r.Encloses(point));
        public Space GetSpaceAtPoint(XYZ point, Phase phase) => AllElements.OfType<Space>().FirstOrDefault(s => s.InPhase(phase) && s.Encloses(point));
    }

    public partial class View3D
    {
        public bool IsPerspective { get; set; }
    }

    public partial class FilteredElementCollector
    {
        /// <summary>Templates and schedules hold no drawn elements to iterate.</summary>
        public static bool IsViewValidForElementIteration(Document document, ElementId viewId) =>
            document.GetElement(viewId) is View view && !view.IsTemplate && view is not ViewSchedule;
    }

    public partial class ModelPath
    {
        private readonly Guid _project, _model;
        internal ModelPath(Guid project, Guid model) { _project = project; _model = model; }
        public Guid GetProjectGUID() => _project;
        public Guid GetModelGUID() => _model;
    }

    public static partial class ModelPathUtils
    {
        /// <summary>
        /// The region is ignored in this stub, whereas Revit builds the cloud path from it along
        /// with the two GUIDs.
        /// </summary>
        public static ModelPath ConvertCloudGUIDsToCloudPath(string region, Guid projectGuid, Guid modelGuid) => new ModelPath(projectGuid, modelGuid);
    }

    public partial class SpatialElement
    {
        /// <summary>Stand-in: the plan boundary loops as the model's author drew them (the first is the outer one).</summary>
        public List<CurveLoop> BoundaryLoops { get; } = new List<CurveLoop>();
        public double UnboundedHeight { get; set; } = 10;

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            BoundaryLoops.Select(loop => (IList<BoundarySegment>)loop.Select(curve => new BoundarySegment { Curve = curve, ElementId = ElementOf(curve), LinkElementId = LinkedOf(curve) }).ToList()).ToList();

        /// <summary>Placed in the phase its ROOM_PHASE parameter names (every phase when it has none).</summary>
        internal bool InPhase(Phase phase) => get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() is not ElementId id || id == phase.Id;

        internal bool Encloses(XYZ point)
        {
            double bottom = Level?.Elevation ?? 0;
            if (Area <= 0 || BoundaryLoops.Count == 0 || point.Z < bottom - 1e-9 || point.Z > bottom + UnboundedHeight + 1e-9) return false;
            return Inside(BoundaryLoops[0], point) && !BoundaryLoops.Skip(1).Any(loop => Inside(loop, point));
        }

        private static bool Inside(CurveLoop loop, XYZ point)
        {
            return InPlan(loop.Select(curve => curve.Tessellate()).SelectMany(points => points.Take(points.Count - 1)).ToList(), point);
        }
    }

    public partial class BoundarySegment
    {
        internal Curve Curve { get; set; }
        public Curve GetCurve() => Curve;
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in: the family's room calculation point in model coordinates, when the family has one.</summary>
        public XYZ SpatialElementCalculationPoint { get; set; }
        public bool HasSpatialElementCalculationPoint => SpatialElementCalculationPoint != null;
        public XYZ GetSpatialElementCalculationPoint() => SpatialElementCalculationPoint;

        public Room get_Room(Phase phase)
        {
            XYZ point = SpatialElementCalculationPoint ?? (Location as LocationPoint)?.Point;
            return point == null ? null : Document.GetRoomAtPoint(point, phase);
        }
    }

    public partial class Connector
    {
        private PipeSystemType _pipeSystemType;
        /// <summary>The classification of the piping system the connector belongs to; only piping connectors have one.</summary>
        public PipeSystemType PipeSystemType
        {
            get => Domain == Domain.DomainPiping ? _pipeSystemType : throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector is not a piping connector.");
            set => _pipeSystemType = value;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType, SupplyHydronic, ReturnHydronic, Sanitary, Vent, Storm, DomesticHotWater, DomesticColdWater,
        Recirc, OtherPipe, FireProtectWet, FireProtectDry, FireProtectPreaction, FireProtectOther, Fitting, Global
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields;
        internal Schema(Guid guid, string name, IEnumerable<(string Name, Type Type)> fields)
        {
            GUID = guid; SchemaName = name;
            _fields = fields.Select(f => new Field(this, f.Name, f.Type)).ToList();
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);
        /// <summary>Schemas live in the session, shared by every open document.</summary>
        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null; }
        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
                return Registered[schema.GUID] = schema;
            }
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<(string, Type)> _fields = new List<(string, Type)>();
        private string _name;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        /// <summary>
        /// Access levels are dropped in this stub, whereas Revit stores them in the schema and
        /// checks them on reads and writes by other add-ins.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public FieldBuilder AddSimpleField(string name, Type type) { _fields.Add((name, type)); return new FieldBuilder(); }
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields));
    }

    public partial class FieldBuilder { }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type type) { Schema = schema; FieldName = name; ValueType = type; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    /// <summary>A copy of the values an element stores under one schema; a default Entity is invalid.</summary>
    public partial class Entity
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Schema schema, Dictionary<string, object> values) : this(schema) { Values = new Dictionary<string, object>(values); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(Field field, T value)
        {
            if (field?.Schema != Schema || field.ValueType != typeof(T)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to this entity's schema or has another type.");
            Values[field.FieldName] = value;
        }
        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);
        public T Get<T>(Field field) =>
            field?.Schema == Schema ? (Values.TryGetValue(field.FieldName, out var v) ? (T)v : default) : throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to this entity's schema.");
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
    }
}
