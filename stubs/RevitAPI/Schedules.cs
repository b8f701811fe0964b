// Stand-in for Autodesk Revit's API (RevitAPI.dll): schedule views with their definition and fields, text note types,
// schedules placed on sheets, and extensible storage on elements. Changes need an open transaction and are undone with it.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    internal static class ScheduleChange
    {
        /// <summary>Checks the owner's document is in a transaction, journals the undo and notes the owner modified.</summary>
        internal static void Record(Element owner, Action undo)
        {
            Document document = owner?.Document;
            if (document == null) return;
            document.CheckModifiable();
            document.Journal(undo);
            document.NoteModified(owner.Id);
        }
    }

    public partial class ViewSchedule : View
    {
        private ScheduleDefinition _definition;
        private ElementId _title = ElementId.InvalidElementId, _header = ElementId.InvalidElementId, _body = ElementId.InvalidElementId;
        public ScheduleDefinition Definition => _definition ??= new ScheduleDefinition(this);
        public ElementId TitleTextTypeId { get => _title; set { var old = _title; ScheduleChange.Record(this, () => _title = old); _title = value; } }
        public ElementId HeaderTextTypeId { get => _header; set { var old = _header; ScheduleChange.Record(this, () => _header = old); _header = value; } }
        public ElementId BodyTextTypeId { get => _body; set { var old = _body; ScheduleChange.Record(this, () => _body = old); _body = value; } }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            document.CheckModifiable();
            var schedule = new ViewSchedule
            {
                Name = (Category.GetCategory(document, categoryId)?.Name ?? "Multi-Category") + " Schedule",
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Schedules)
            };
            schedule.Definition.CategoryId = categoryId;
            return document.Add(schedule);
        }
    }

    public partial class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();
        private readonly List<ScheduleSortGroupField> _sorts = new List<ScheduleSortGroupField>();
        private bool _showTitle = true, _showHeaders = true, _showGridLines = true;
        private int _nextField;
        internal ScheduleDefinition(ViewSchedule schedule) { Schedule = schedule; }
        internal ViewSchedule Schedule { get; }
        public ElementId CategoryId { get; internal set; } = ElementId.InvalidElementId;
        public bool ShowTitle { get => _showTitle; set { var old = _showTitle; ScheduleChange.Record(Schedule, () => _showTitle = old); _showTitle = value; } }
        public bool ShowHeaders { get => _showHeaders; set { var old = _showHeaders; ScheduleChange.Record(Schedule, () => _showHeaders = old); _showHeaders = value; } }
        public bool ShowGridLines { get => _showGridLines; set { var old = _showGridLines; ScheduleChange.Record(Schedule, () => _showGridLines = old); _showGridLines = value; } }

        /// <summary>Fields in their display order (hidden ones included), as Revit counts them.</summary>
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields.First(f => f.FieldId.IntegerValue == fieldId.IntegerValue);
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();

        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId)
        {
            var field = new ScheduleField(this, new ScheduleFieldId(_nextField++), fieldType, parameterId);
            ScheduleChange.Record(Schedule, () => _fields.Remove(field));
            _fields.Add(field);
            return field;
        }

        public int GetSortGroupFieldCount() => _sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => new ScheduleSortGroupField(_sorts[index].FieldId) { ShowBlankLine = _sorts[index].ShowBlankLine };
        public void AddSortGroupField(ScheduleSortGroupField field)
        {
            ScheduleChange.Record(Schedule, () => _sorts.Remove(field));
            _sorts.Add(field);
        }
        public void SetSortGroupField(int index, ScheduleSortGroupField field)
        {
            var old = _sorts[index];
            ScheduleChange.Record(Schedule, () => _sorts[index] = old);
            _sorts[index] = field;
        }
    }

    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Percentage }
    public enum ScheduleHorizontalAlignment { Left, Center, Right }

    public partial class ScheduleFieldId
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; set; }
        public bool ShowBlankLine { get; set; }
    }

    public partial class ScheduleField
    {
        private readonly ScheduleDefinition _definition;
        private bool _hidden;
        private ScheduleHorizontalAlignment _alignment = ScheduleHorizontalAlignment.Left;
        private double _width = 1.0 / 12;
        private FormatOptions _format = new FormatOptions();

        internal ScheduleField(ScheduleDefinition definition, ScheduleFieldId id, ScheduleFieldType fieldType, ElementId parameterId)
        {
            _definition = definition; FieldId = id; FieldType = fieldType; ParameterId = parameterId;
            ColumnHeading = GetName();
        }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public string ColumnHeading { get; set; }
        public bool IsHidden { get => _hidden; set { var old = _hidden; ScheduleChange.Record(_definition.Schedule, () => _hidden = old); _hidden = value; } }
        public ScheduleHorizontalAlignment HorizontalAlignment
        {
            get => _alignment;
            set { var old = _alignment; ScheduleChange.Record(_definition.Schedule, () => _alignment = old); _alignment = value; }
        }
        /// <summary>Column width in feet.</summary>
        public double GridColumnWidth { get => _width; set { var old = _width; ScheduleChange.Record(_definition.Schedule, () => _width = old); _width = value; } }
        public FormatOptions GetFormatOptions() => new FormatOptions(_format);
        public void SetFormatOptions(FormatOptions options)
        {
            var old = _format;
            ScheduleChange.Record(_definition.Schedule, () => _format = old);
            _format = new FormatOptions(options);
        }

        /// <summary>The name of the parameter on the scheduled elements, else a built-in parameter's own name.</summary>
        public string GetName()
        {
            Document document = _definition.Schedule.Document;
            return document?.AllElements.Where(e => e.Category?.Id == _definition.CategoryId)
                .SelectMany(e => e.Parameters).FirstOrDefault(p => p.Id == ParameterId)?.Definition.Name
                ?? (Enum.IsDefined(typeof(BuiltInParameter), ParameterId.Value) ? ((BuiltInParameter)ParameterId.Value).ToString() : "");
        }
    }

    public partial class FormatOptions
    {
        private ForgeTypeId _unit = new ForgeTypeId(), _symbol = new ForgeTypeId();
        public FormatOptions() { UseDefault = true; }
        public FormatOptions(ForgeTypeId unitTypeId) : this(unitTypeId, new ForgeTypeId()) { }
        public FormatOptions(ForgeTypeId unitTypeId, ForgeTypeId symbolTypeId) { _unit = unitTypeId; _symbol = symbolTypeId; Accuracy = 0.01; }
        public FormatOptions(FormatOptions other)
        {
            UseDefault = other.UseDefault; _unit = other._unit; _symbol = other._symbol;
            Accuracy = other.Accuracy; SuppressTrailingZeros = other.SuppressTrailingZeros;
        }
        public bool UseDefault { get; set; }
        public double Accuracy { get; set; }
        public bool SuppressTrailingZeros { get; set; }
        public ForgeTypeId GetUnitTypeId() => UseDefault ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("UseDefault is true.") : _unit;
        public ForgeTypeId GetSymbolTypeId() => UseDefault ? throw new Autodesk.Revit.Exceptions.InvalidOperationException("UseDefault is true.") : _symbol;
    }

    public partial class TextNoteType : ElementType { }

    /// <summary>A schedule placed on a sheet: its graphic belongs to the sheet view.</summary>
    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; private set; }
        public XYZ Point { get; set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            document.CheckModifiable();
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            var schedule = document.GetElement(scheduleId) as ViewSchedule ?? throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            return document.Add(new ScheduleSheetInstance
            {
                ScheduleId = scheduleId, Point = origin, OwnerViewId = viewSheetId, Name = schedule.Name,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_ScheduleGraphics)
            });
        }
    }

    // Extensible storage as PlumbingScanner and the schedule style use it (the plumbing area writes the same; keep one at merge).
    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out Entity entity) ? new Entity(entity) : new Entity();
        public void SetEntity(Entity entity)
        {
            Guid key = entity.Schema.GUID;
            bool had = _entities.TryGetValue(key, out Entity old);
            ScheduleChange.Record(this, () => { if (had) _entities[key] = old; else _entities.Remove(key); });
            _entities[key] = new Entity(entity);
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    /// <summary>Schemas are registered for the whole session, as in Revit.</summary>
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();
        internal Schema(Guid guid, string name, IEnumerable<(string Name, Type Type)> fields)
        {
            GUID = guid; SchemaName = name;
            _fields.AddRange(fields.Select(f => new Field(this, f.Name, f.Type)));
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => _fields.ToList();
        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out Schema s) ? s : null; }
        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
                return Registered[schema.GUID] = schema;
            }
        }
    }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type type) { Schema = schema; FieldName = name; ValueType = type; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(string name, Type type) { Name = name; Type = type; }
        internal string Name { get; }
        internal Type Type { get; }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private string _name;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public FieldBuilder AddSimpleField(string name, Type type)
        {
            var field = new FieldBuilder(name, type);
            _fields.Add(field);
            return field;
        }
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields.Select(f => (f.Name, f.Type))));
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Entity other) { Schema = other.Schema; foreach (var pair in other._values) _values[pair.Key] = pair.Value; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public T Get<T>(Field field) => _values.TryGetValue(field.FieldName, out object value) ? (T)value : default;
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
        public void Set<T>(Field field, T value)
        {
            if (field.Schema != Schema || field.ValueType != typeof(T)) throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to this entity's schema or has another type.");
            _values[field.FieldName] = value;
        }
        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);
    }
}
