// Stand-in for Autodesk Revit's API (RevitAPI.dll): floor plans made from a view family type, parameter filter elements
// whose rules really test elements' parameters, and a view's filters with their graphic overrides and visibility.
namespace Autodesk.Revit.DB
{
    public partial class ViewPlan : View
    {
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            document.CheckModifiable();
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily is not (ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.AreaPlan or ViewFamily.StructuralPlan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a plan view type.");
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            // Structural plan types get ViewType.FloorPlan in this stub, whereas Revit gives a
            // plan made from a structural plan type the type EngineeringPlan.
            return document.Add(new ViewPlan
            {
                Name = level.Name, GenLevel = level, LevelId = levelId, TypeId = viewFamilyTypeId,
                ViewType = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : type.ViewFamily == ViewFamily.AreaPlan ? ViewType.AreaPlan : ViewType.FloorPlan,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Views)
            });
        }
    }

    public partial class View
    {
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly HashSet<ElementId> _hiddenFilters = new HashSet<ElementId>();

        public ICollection<ElementId> GetFilters() => _filters.ToList();
        public bool IsFilterApplied(ElementId filterElementId) => _filters.Contains(filterElementId);
        public void AddFilter(ElementId filterElementId)
        {
            if (!(Document?.GetElement(filterElementId) is FilterElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a filter element.");
            if (IsFilterApplied(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to the view.");
            ModelChange.Record(this, () => _filters.Remove(filterElementId));
            _filters.Add(filterElementId);
        }
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) =>
            _filterOverrides.TryGetValue(filterElementId, out var found) ? found : new OverrideGraphicSettings();
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings)
        {
            if (!IsFilterApplied(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            bool had = _filterOverrides.TryGetValue(filterElementId, out var old);
            ModelChange.Record(this, () => { if (had) _filterOverrides[filterElementId] = old; else _filterOverrides.Remove(filterElementId); });
            _filterOverrides[filterElementId] = settings;
        }
        public bool GetFilterVisibility(ElementId filterElementId) => !_hiddenFilters.Contains(filterElementId);
        public void SetFilterVisibility(ElementId filterElementId, bool visibility)
        {
            if (!IsFilterApplied(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            bool was = _hiddenFilters.Contains(filterElementId);
            ModelChange.Record(this, () => { if (was) _hiddenFilters.Add(filterElementId); else _hiddenFilters.Remove(filterElementId); });
            if (visibility) _hiddenFilters.Remove(filterElementId); else _hiddenFilters.Add(filterElementId);
        }
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public partial class OverrideGraphicSettings
    {
        /// <summary>
        /// An unset colour is null in this stub, whereas Revit's OverrideGraphicSettings reports an
        /// invalid Color whose IsValid is false.
        /// </summary>
        public Color ProjectionLineColor { get; private set; }
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }
    }

    public enum FillPatternTarget { Drafting, Model }
    public enum FillPatternHostOrientation { ToView, ToHost, AsText }

    public partial class FillPattern
    {
        /// <summary>A solid fill pattern.</summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation) { Name = name; IsSolidFill = true; }
        /// <summary>A simple hatch of parallel lines.</summary>
        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation, double angle, double spacing) { Name = name; }
        /// <summary>
        /// Both constructors drop target and orientation, and the hatch one also drops angle and
        /// spacing, so only the name and whether the fill is solid survive; Revit's FillPattern
        /// keeps its target and the hatch's fill grids.
        /// </summary>
        public string Name { get; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement : Element
    {
        private FillPattern _pattern;
        public FillPattern GetFillPattern() => _pattern;
        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            document.CheckModifiable();
            return document.Add(new FillPatternElement { _pattern = fillPattern, Name = fillPattern.Name });
        }
    }

    public partial class FilterElement : Element { }

    public partial class ParameterFilterElement : FilterElement
    {
        private List<ElementId> _categories;
        private ElementFilter _filter;

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            document.CheckModifiable();
            if (new FilteredElementCollector(document).OfClass(typeof(FilterElement)).Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A filter named " + name + " already exists.");
            return document.Add(new ParameterFilterElement { Name = name, _categories = categories.ToList(), _filter = elementFilter });
        }
        public ICollection<ElementId> GetCategories() => _categories.ToList();
        /// <summary>Whether the filter takes the element: one of its categories and its rules pass.</summary>
        public bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.Id) && (_filter?.PassesElement(element) ?? true);
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        public override bool PassesElement(Element element) => _rules.All(rule => rule.ElementPasses(element));
    }

    public abstract partial class FilterRule
    {
        private protected FilterRule(ElementId parameter) { Parameter = parameter; }
        private protected ElementId Parameter { get; }
        private protected Parameter Find(Element element) =>
            Enum.IsDefined(typeof(BuiltInParameter), Parameter.Value) ? element.get_Parameter((BuiltInParameter)Parameter.Value)
                : element.Parameters.FirstOrDefault(p => p.Id == Parameter);
        public abstract bool ElementPasses(Element element);
    }

    public partial class FilterStringRule : FilterRule
    {
        internal FilterStringRule(ElementId parameter, string value) : base(parameter) { RuleString = value; }
        public string RuleString { get; }
        public override bool ElementPasses(Element element) => string.Equals(Find(element)?.AsString(), RuleString, StringComparison.OrdinalIgnoreCase);
    }

    public partial class FilterDoubleRule : FilterRule
    {
        private readonly int _sign; private readonly bool _orEqual;
        internal FilterDoubleRule(ElementId parameter, double value, double epsilon, int sign, bool orEqual) : base(parameter)
        {
            RuleValue = value; Epsilon = epsilon; _sign = sign; _orEqual = orEqual;
        }
        public double RuleValue { get; }
        public double Epsilon { get; }
        public override bool ElementPasses(Element element)
        {
            Parameter parameter = Find(element);
            if (parameter == null || !parameter.HasValue) return false;
            double difference = parameter.AsDouble() - RuleValue;
            if (Math.Abs(difference) <= Epsilon) return _orEqual;
            return Math.Sign(difference) == _sign;
        }
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(parameter, value);
        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, value, epsilon, 1, true);
        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) => new FilterDoubleRule(parameter, value, epsilon, -1, false);
    }
}
