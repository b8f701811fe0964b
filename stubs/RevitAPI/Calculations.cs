// Stand-in for Autodesk Revit's API (RevitAPI.dll): shared parameter files with their groups and definitions, the
// document's parameter bindings (binding a definition gives every element of the bound categories that parameter,
// those added later too), and the fields a schedule can take from its category's elements.
namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        /// <summary>Shared parameter files by full path, as Revit keeps what it wrote to them for the session.</summary>
        private static readonly Dictionary<string, DefinitionFile> SharedFiles = new Dictionary<string, DefinitionFile>();
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>The current shared parameter file, or null when the file does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)) return null;
            string path = System.IO.Path.GetFullPath(SharedParametersFilename);
            // Revit reads the groups and definitions stored in the file and writes new ones to it.
            // This stub never reads or writes the file's contents: it requires only that the file
            // exists. It then returns one in-memory DefinitionFile per full path, which is empty
            // on first open and shared by every Application for the rest of the process.
            lock (SharedFiles) return SharedFiles.TryGetValue(path, out DefinitionFile file) ? file : SharedFiles[path] = new DefinitionFile();
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public partial class DefinitionGroups
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group named " + name + " already exists.");
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; Definitions = new Definitions(); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions
    {
        private readonly List<Definition> _items = new List<Definition>();
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition named " + options.Name + " already exists.");
            var definition = new ExternalDefinition(options.Name, Guid.NewGuid()) { DataType = options.Type, HideWhenNoValue = options.HideWhenNoValue };
            _items.Add(definition);
            return definition;
        }
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public bool HideWhenNoValue { get; set; }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid) : base(name) { GUID = guid; }
        public Guid GUID { get; }
        public bool HideWhenNoValue { get; set; }
    }

    public partial class Parameter
    {
        /// <summary>Leaves the parameter with no value; as in Revit, only a shared parameter whose definition hides when it has no value.</summary>
        public bool ClearValue()
        {
            if (IsReadOnly || !IsShared || Definition is not ExternalDefinition { HideWhenNoValue: true })
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only, not shared, or its definition does not hide when it has no value.");
            return Change(StorageType, null);
        }
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static partial class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:string.text-2.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Mechanical => new ForgeTypeId("autodesk.parameter.group:mechanical-1.0.0");
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        private protected ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class Document
    {
        private BindingMap _bindings;
        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
    }

    public abstract partial class DefinitionBindingMap
    {
        private protected readonly List<(Definition Key, Binding Binding)> Items = new List<(Definition, Binding)>();
        public bool Contains(Definition key) => Items.Any(i => i.Key == key);
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items.ToList());
    }

    /// <summary>Binding an instance parameter adds it to every element of the bound categories.</summary>
    public partial class BindingMap : DefinitionBindingMap
    {
        private readonly Document _document;
        internal BindingMap(Document document) { _document = document; }

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _document.CheckModifiable();
            if (Contains(key) || Items.Any(i => i.Key.Name == key.Name)) return false;
            var entry = (key, item);
            Items.Add(entry);
            var added = _document.AllElements.Select(element => Bind(element, entry)).Where(p => p != null).ToList();
            _document.Journal(() => { Items.Remove(entry); added.ForEach(p => p.Element.RemoveParameter(p)); });
            return true;
        }

        /// <summary>Gives an element the instance parameters bound to its category; Document.Add calls it for an element added later.</summary>
        internal void Bind(Element element) => Items.ForEach(entry => Bind(element, entry));

        private static Parameter Bind(Element element, (Definition Key, Binding Binding) entry) =>
            entry.Binding is InstanceBinding binding && element is not ElementType && element.Category != null && binding.Categories.Contains(element.Category)
                ? element.AddParameter(Parameter(element, entry.Key)) : null;

        internal static Parameter Parameter(Element element, Definition key)
        {
            StorageType storage = key.GetDataType() == SpecTypeId.String.Text ? StorageType.String : StorageType.Double;
            return new Parameter(element, key, storage) { IsShared = key is ExternalDefinition, GUID = (key as ExternalDefinition)?.GUID ?? Guid.Empty };
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<(Definition Key, Binding Binding)> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<(Definition, Binding)> items) { _items = items; }
        public bool MoveNext() => ++_index < _items.Count;
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Binding;
    }

    public partial class SchedulableField
    {
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        private string _name;
        public string GetName(Document document) => _name;
        internal SchedulableField Named(string name) { _name = name; return this; }
    }

    public partial class ScheduleDefinition
    {
        /// <summary>The instance parameters of the schedule's category: those its elements have and those bound to it.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            // Revit's list also includes type parameters and fields such as Count. This stub gives
            // only instance fields: the parameters that elements of the category carry, plus
            // instance bindings to that category, one field per parameter id.
            Document document = Schedule.Document;
            Category category = Category.GetCategory(document, CategoryId);
            var parameters = document.AllElements.Where(e => e is not ElementType && e.Category?.Id == CategoryId).SelectMany(e => e.Parameters).ToList();
            DefinitionBindingMapIterator bound = document.ParameterBindings.ForwardIterator();
            while (bound.MoveNext())
                if (bound.Current is InstanceBinding binding && binding.Categories.Contains(category))
                    parameters.Add(BindingMap.Parameter(null, bound.Key));
            return parameters.GroupBy(p => p.Id).Select(g => new SchedulableField(ScheduleFieldType.Instance, g.Key).Named(g.First().Definition.Name)).ToList();
        }

        public ScheduleField AddField(SchedulableField field) => AddField(field.FieldType, field.ParameterId);
    }
}
