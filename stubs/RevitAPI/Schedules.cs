// Stand-in for Autodesk Revit's API (RevitAPI.dll): schedule views with their definition and fields, text note types,
// and schedules placed on sheets. Changes need an open transaction and are undone with it.
namespace Autodesk.Revit.DB
{
    internal static class ModelChange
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
        public ElementId TitleTextTypeId { get => _title; set { var old = _title; ModelChange.Record(this, () => _title = old); _title = value; } }
        public ElementId HeaderTextTypeId { get => _header; set { var old = _header; ModelChange.Record(this, () => _header = old); _header = value; } }
        public ElementId BodyTextTypeId { get => _body; set { var old = _body; ModelChange.Record(this, () => _body = old); _body = value; } }

        /// <summary>
        /// Any category id is accepted here, whereas Revit throws an ArgumentException for a
        /// category that cannot be scheduled.
        /// </summary>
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
        public bool ShowTitle { get => _showTitle; set { var old = _showTitle; ModelChange.Record(Schedule, () => _showTitle = old); _showTitle = value; } }
        public bool ShowHeaders { get => _showHeaders; set { var old = _showHeaders; ModelChange.Record(Schedule, () => _showHeaders = old); _showHeaders = value; } }
        public bool ShowGridLines { get => _showGridLines; set { var old = _showGridLines; ModelChange.Record(Schedule, () => _showGridLines = old); _showGridLines = value; } }

        /// <summary>Fields in their display order (hidden ones included), as Revit counts them.</summary>
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];

        /// <summary>
        /// The fieldType argument is ignored, so a Count, Formula or Percentage field is stored
        /// like any parameter field; Revit uses it to decide what the column shows.
        /// </summary>
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId)
        {
            var field = new ScheduleField(this, new ScheduleFieldId(_nextField++), parameterId);
            ModelChange.Record(Schedule, () => _fields.Remove(field));
            _fields.Add(field);
            return field;
        }

        public int GetSortGroupFieldCount() => _sorts.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => new ScheduleSortGroupField(_sorts[index].FieldId) { ShowBlankLine = _sorts[index].ShowBlankLine };
        public void AddSortGroupField(ScheduleSortGroupField field)
        {
            ModelChange.Record(Schedule, () => _sorts.Remove(field));
            _sorts.Add(field);
        }
        public void SetSortGroupField(int index, ScheduleSortGroupField field)
        {
            var old = _sorts[index];
            ModelChange.Record(Schedule, () => _sorts[index] = old);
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

        internal ScheduleField(ScheduleDefinition definition, ScheduleFieldId id, ElementId parameterId)
        {
            _definition = definition; FieldId = id; ParameterId = parameterId;
        }
        public ScheduleFieldId FieldId { get; }
        public ElementId ParameterId { get; }
        public bool IsHidden { get => _hidden; set { var old = _hidden; ModelChange.Record(_definition.Schedule, () => _hidden = old); _hidden = value; } }
        public ScheduleHorizontalAlignment HorizontalAlignment
        {
            get => _alignment;
            set { var old = _alignment; ModelChange.Record(_definition.Schedule, () => _alignment = old); _alignment = value; }
        }
        /// <summary>Column width in feet.</summary>
        public double GridColumnWidth { get => _width; set { var old = _width; ModelChange.Record(_definition.Schedule, () => _width = old); _width = value; } }
        public FormatOptions GetFormatOptions() => new FormatOptions(_format);
        /// <summary>Revit refuses a unit that does not measure the field's spec (a text field has none).</summary>
        public void SetFormatOptions(FormatOptions options)
        {
            if (!options.UseDefault && !UnitUtils.IsValidUnit(GetSpecTypeId(), options.GetUnitTypeId()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The display unit in formatOptions is not a valid display unit for the unit type of this ScheduleField.");
            var old = _format;
            ModelChange.Record(_definition.Schedule, () => _format = old);
            _format = new FormatOptions(options);
        }

        /// <summary>The name of the parameter on the scheduled elements, else a built-in parameter's own name.</summary>
        public string GetName() => Scheduled()?.Definition.Name
            ?? (Enum.IsDefined(typeof(BuiltInParameter), ParameterId.Value) ? ((BuiltInParameter)ParameterId.Value).ToString() : "");

        /// <summary>The data type of the parameter on the scheduled elements (empty when it is not known).</summary>
        public ForgeTypeId GetSpecTypeId() => Scheduled()?.Definition.GetDataType() ?? new ForgeTypeId("");

        private Parameter Scheduled() => _definition.Schedule.Document?.AllElements.Where(e => e.Category?.Id == _definition.CategoryId)
            .SelectMany(e => e.Parameters).FirstOrDefault(p => p.Id == ParameterId);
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
        public bool IsValidForSpec(ForgeTypeId specTypeId) => UnitUtils.IsMeasurableSpec(specTypeId)
            ? UseDefault || UnitUtils.IsValidUnit(specTypeId, _unit)
            : throw new Autodesk.Revit.Exceptions.ArgumentException("specTypeId is not a measurable spec identifier.");
    }

    public static partial class UnitUtils
    {
        /// <summary>The units the stand-in knows, with the spec each measures.</summary>
        private static readonly (ForgeTypeId Spec, ForgeTypeId Unit)[] SpecUnits =
        {
            (SpecTypeId.Length, UnitTypeId.Feet), (SpecTypeId.Length, UnitTypeId.Inches), (SpecTypeId.AirFlow, UnitTypeId.CubicFeetPerMinute)
        };
        /// <summary>
        /// Only the three spec and unit pairs above are known. Any other spec counts as not
        /// measurable and any other unit is refused, whereas Revit recognises all of its specs and
        /// units.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId specTypeId) => SpecUnits.Any(s => s.Spec == specTypeId);
        public static bool IsValidUnit(ForgeTypeId specTypeId, ForgeTypeId unitTypeId) => SpecUnits.Any(s => s.Spec == specTypeId && s.Unit == unitTypeId);
    }

    public partial class TextNoteType : ElementType { }

    /// <summary>A schedule placed on a sheet: its graphic belongs to the sheet view.</summary>
    public partial class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; private set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            document.CheckModifiable();
            if (!(document.GetElement(viewSheetId) is ViewSheet)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewSheetId is not a sheet.");
            var schedule = document.GetElement(scheduleId) as ViewSchedule ?? throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
            return document.Add(new ScheduleSheetInstance
            {
                ScheduleId = scheduleId, OwnerViewId = viewSheetId, Name = schedule.Name,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_ScheduleGraphics)
            });
        }
    }
}
