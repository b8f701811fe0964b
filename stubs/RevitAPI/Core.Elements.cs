// Stand-in for Autodesk Revit's API (RevitAPI.dll): element ids, elements, parameters and categories.
// A test or the host example fills a model with Document.Add; the add-in reads and changes it through the Revit names.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
        public static ElementId InvalidElementId => new ElementId(-1L);
        public long Value { get; }
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public partial class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        public void ChangeTypeId(ElementId typeId) { Document?.CheckModifiable(); TypeId = typeId; Document?.NoteModified(Id); }
        public BoundingBoxXYZ BoundingBox { get; set; }
        /// <summary>
        /// The view argument is ignored, so every view, and null, gets the same stored box; in
        /// Revit the box asked for with a view can differ from the model box.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;
        public GeometryElement Geometry { get; set; }
        /// <summary>
        /// The options are ignored, so detail level and non-visible objects change nothing; Revit
        /// builds the geometry according to them.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => Geometry;
        public ParameterSet Parameters => new ParameterSet(_parameters);
        public Parameter get_Parameter(BuiltInParameter parameter) =>
            _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameter);
        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

        /// <summary>Stand-in: gives the element a parameter (or sets the one it has) without a transaction, as a model author would.</summary>
        public Parameter SetParameter(string name, object value, StorageType? storage = null) =>
            Fill(LookupParameter(name), () => new Definition(name), value, storage);
        /// <summary>Stand-in: the same for a built-in parameter; the name is what LookupParameter finds.</summary>
        public Parameter SetParameter(BuiltInParameter parameter, object value, string name = null, StorageType? storage = null) =>
            Fill(get_Parameter(parameter), () => new InternalDefinition(name ?? parameter.ToString(), parameter), value, storage);

        private Parameter Fill(Parameter existing, Func<Definition> definition, object value, StorageType? storage)
        {
            if (existing == null)
            {
                existing = new Parameter(this, definition(), storage ?? Parameter.StorageOf(value));
                _parameters.Add(existing);
            }
            existing.Store(value);
            return existing;
        }

        internal Parameter AddParameter(Parameter parameter) { _parameters.Add(parameter); return parameter; }
        internal void RemoveParameter(Parameter parameter) => _parameters.Remove(parameter);
    }

    public partial class ElementType : Element
    {
        public virtual string FamilyName { get; set; } = "";
    }

    public partial class Family : Element
    {
    }

    public partial class FamilySymbol : ElementType
    {
        public Family Family { get; set; }
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Activate needs no open transaction here; in Revit it changes the document and must run
        /// inside one.
        /// </summary>
        public void Activate() => IsActive = true;
    }

    public partial class Definition
    {
        public Definition(string name) { Name = name; }
        public string Name { get; }
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId("");
    }

    public partial class InternalDefinition : Definition
    {
        public InternalDefinition(string name, BuiltInParameter parameter) : base(name) { BuiltInParameter = parameter; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    public partial class Parameter
    {
        private object _value;
        internal Parameter(Element element, Definition definition, StorageType storageType)
        {
            Element = element; Definition = definition; StorageType = storageType;
        }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public ElementId Id => Definition is InternalDefinition d ? new ElementId(d.BuiltInParameter) : new ElementId(-(long)(Definition.Name.GetHashCode() & 0x7fffffff) - 10_000_000);
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public Guid GUID { get; set; }
        public bool HasValue => _value != null;

        internal static StorageType StorageOf(object value) => value switch
        {
            string => StorageType.String,
            double or float => StorageType.Double,
            int or long or bool => StorageType.Integer,
            ElementId => StorageType.ElementId,
            _ => StorageType.String
        };

        internal void Store(object value)
        {
            _value = value == null ? null : StorageType switch
            {
                StorageType.String => Convert.ToString(value, CultureInfo.InvariantCulture),
                StorageType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                StorageType.Integer => value is bool b ? (b ? 1 : 0) : Convert.ToInt32(value, CultureInfo.InvariantCulture),
                StorageType.ElementId => (ElementId)value,
                _ => value
            };
        }

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Values are formatted invariantly, with at most three decimals and no unit symbol; Revit
        /// formats them with the document's unit settings.
        /// </summary>
        public string AsValueString() => StorageType switch
        {
            StorageType.String => (string)_value,
            StorageType.Double => _value == null ? null : ((double)_value).ToString("0.###", CultureInfo.InvariantCulture),
            StorageType.Integer => _value == null ? null : ((int)_value).ToString(CultureInfo.InvariantCulture),
            StorageType.ElementId => Element?.Document?.GetElement(AsElementId())?.Name,
            _ => null
        };

        public bool Set(string value) => Change(StorageType.String, value);
        public bool Set(double value) => Change(StorageType.Double, value);
        public bool Set(int value) => Change(StorageType.Integer, value);

        private bool Change(StorageType kind, object value)
        {
            if (IsReadOnly || kind != StorageType) return false;
            Document document = Element?.Document;
            document?.CheckModifiable();
            object old = _value;
            Store(value);
            document?.Journal(() => _value = old);
            document?.NoteModified(Element.Id);
            return true;
        }
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Feet => new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches => new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId CubicFeetPerMinute => new ForgeTypeId("autodesk.unit.unit:cubicFeetPerMinute-1.0.1");
        public static ForgeTypeId UsGallonsPerMinute => new ForgeTypeId("autodesk.unit.unit:usGallonsPerMinute-1.0.1");
        public static ForgeTypeId BritishThermalUnitsPerHourFootDegreeFahrenheit => new ForgeTypeId("autodesk.unit.unit:britishThermalUnitsPerHourFootDegreeFahrenheit-1.0.1");
        public static ForgeTypeId BritishThermalUnitsPerHourSquareFootDegreeFahrenheit => new ForgeTypeId("autodesk.unit.unit:britishThermalUnitsPerHourSquareFootDegreeFahrenheit-1.0.1");
        public static ForgeTypeId HourSquareFootDegreesFahrenheitPerBritishThermalUnit => new ForgeTypeId("autodesk.unit.unit:hourSquareFootDegreesFahrenheitPerBritishThermalUnit-1.0.1");
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId AirFlow => new ForgeTypeId("autodesk.spec.aec.hvac:airFlow-2.0.0");
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    /// <summary>Revit keeps feet, cubic feet per second and SI thermal units inside; these are the real factors.</summary>
    public static partial class UnitUtils
    {
        /// <summary>
        /// Only the units listed below convert; any other unit id throws here, while Revit converts
        /// every defined unit.
        /// </summary>
        private static double Factor(ForgeTypeId unit)
        {
            string id = unit?.TypeId ?? "";
            if (id.Contains(":inches")) return 12.0;
            if (id.Contains(":feet")) return 1.0;
            if (id.Contains(":cubicFeetPerMinute")) return 60.0;
            if (id.Contains(":usGallonsPerMinute")) return 60.0 * 7.480519480519;
            if (id.Contains(":britishThermalUnitsPerHourSquareFootDegreeFahrenheit")) return 1 / 5.678263341;
            if (id.Contains(":britishThermalUnitsPerHourFootDegreeFahrenheit")) return 1 / 1.730734666;
            if (id.Contains(":hourSquareFootDegreesFahrenheitPerBritishThermalUnit")) return 5.678263341;
            throw new Autodesk.Revit.Exceptions.ArgumentException("The stand-in does not know unit " + id);
        }
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
    }

    public partial class Category
    {
        internal Category(Document document, ElementId id, string name, CategoryType type)
        {
            Document = document; Id = id; Name = name; CategoryType = type;
        }
        public Document Document { get; }
        public ElementId Id { get; }
        public string Name { get; set; }
        public CategoryType CategoryType { get; }
        public BuiltInCategory BuiltInCategory => Enum.IsDefined(typeof(BuiltInCategory), Id.Value) ? (BuiltInCategory)Id.Value : BuiltInCategory.INVALID;
        public Category Parent { get; internal set; }
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
        /// <summary>
        /// The style type is ignored, so Projection and Cut give the same style; Revit keeps a
        /// separate style for each.
        /// </summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => Document.StyleOf(this);
        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.get_Item(category);
        public static Category GetCategory(Document document, ElementId categoryId) =>
            document.Settings.Categories.Cast<Category>().Concat(document.Settings.Categories.Cast<Category>().SelectMany(c => c.SubCategories))
                .FirstOrDefault(c => c.Id == categoryId) ?? (Enum.IsDefined(typeof(BuiltInCategory), categoryId.Value) ? GetCategory(document, (BuiltInCategory)categoryId.Value) : null);
    }

    public enum GraphicsStyleType { Projection, Cut }

    public partial class CategoryNameMap : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        internal void Insert(Category category) => _items.Add(category);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Categories : IEnumerable<Category>
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_MEPSpaces] = "Spaces", [BuiltInCategory.OST_DuctCurves] = "Ducts", [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_DuctTerminal] = "Air Terminals", [BuiltInCategory.OST_DuctFitting] = "Duct Fittings",
            [BuiltInCategory.OST_PipeFitting] = "Pipe Fittings", [BuiltInCategory.OST_DuctAccessory] = "Duct Accessories",
            [BuiltInCategory.OST_PipeAccessory] = "Pipe Accessories", [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts",
            [BuiltInCategory.OST_FlexPipeCurves] = "Flex Pipes", [BuiltInCategory.OST_DuctSystem] = "Duct Systems",
            [BuiltInCategory.OST_PipingSystem] = "Piping Systems", [BuiltInCategory.OST_RvtLinks] = "RVT Links",
            [BuiltInCategory.OST_HVAC_Zones] = "HVAC Zones", [BuiltInCategory.OST_GenericModel] = "Generic Models",
            [BuiltInCategory.OST_DuctInsulations] = "Duct Insulations", [BuiltInCategory.OST_PipeInsulations] = "Pipe Insulations",
            [BuiltInCategory.OST_MEPSpaceTags] = "Space Tags", [BuiltInCategory.OST_DuctTerminalTags] = "Air Terminal Tags",
        };
        private readonly Document _document;
        private readonly Dictionary<long, Category> _items = new Dictionary<long, Category>();
        internal Categories(Document document) { _document = document; }

        public Category get_Item(BuiltInCategory category)
        {
            if (category == BuiltInCategory.INVALID) return null;
            if (!_items.TryGetValue((long)category, out Category found))
            {
                string key = category.ToString().Substring(4);
                // A category outside the table is named from its enum name, with a space inserted
                // where a lower-case letter meets an upper-case one, so OST_MechanicalEquipment
                // gives "Mechanical Equipment"; Revit's own localized names can differ.
                string name = Names.TryGetValue(category, out string known) ? known : Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " ");
                bool annotation = key.EndsWith("Tags", StringComparison.Ordinal) || category is BuiltInCategory.OST_TextNotes or BuiltInCategory.OST_Dimensions
                    or BuiltInCategory.OST_GenericAnnotation or BuiltInCategory.OST_Grids or BuiltInCategory.OST_Levels or BuiltInCategory.OST_TitleBlocks
                    or BuiltInCategory.OST_Viewports or BuiltInCategory.OST_RevisionClouds;
                bool internalKind = category is BuiltInCategory.OST_Views or BuiltInCategory.OST_Sheets or BuiltInCategory.OST_Schedules
                    or BuiltInCategory.OST_Materials or BuiltInCategory.OST_Phases or BuiltInCategory.OST_ProjectInformation or BuiltInCategory.OST_Revisions;
                found = new Category(_document, new ElementId(category), name, annotation ? CategoryType.Annotation : internalKind ? CategoryType.Internal : CategoryType.Model);
                _items.Add((long)category, found);
            }
            return found;
        }

        public Category get_Item(string name) =>
            _items.Values.FirstOrDefault(c => c.Name == name) ??
            Enum.GetValues<BuiltInCategory>().Select(get_Item).FirstOrDefault(c => c?.Name == name);

        /// <summary>
        /// No transaction is needed here and a duplicate name is not refused; Revit requires an
        /// open transaction and throws ArgumentException for a name already in use.
        /// </summary>
        public Category NewSubcategory(Category parent, string name)
        {
            var sub = new Category(_document, new ElementId(_document.NextId()), name, parent.CategoryType) { Parent = parent };
            parent.SubCategories.Insert(sub);
            return sub;
        }

        public IEnumerator<Category> GetEnumerator() => _items.Values.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Settings
    {
        internal Settings(Document document) { Categories = new Categories(document); }
        public Categories Categories { get; }
    }

    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }

    public partial class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public partial class Level : Element
    {
        public double Elevation { get; set; }
        /// <summary>
        /// ProjectElevation equals Elevation here; in Revit it is measured from the project base
        /// point and can differ.
        /// </summary>
        public double ProjectElevation => Elevation;
    }

    public partial class Phase : Element { }

    public partial class PhaseArray : IEnumerable<Phase>
    {
        private readonly Func<IList<Phase>> _phases;
        internal PhaseArray(Func<IList<Phase>> phases) { _phases = phases; }
        public IEnumerator<Phase> GetEnumerator() => _phases().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ProjectInfo : Element
    {
    }

    public partial class Material : Element
    {
        public string MaterialClass { get; set; } = "";
    }

    public partial class Options
    {
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
}
