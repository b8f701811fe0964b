// Stand-in for Autodesk Revit's API (RevitAPI.dll): the document, its transactions, collectors and change events.
// Transactions keep an undo journal: Commit raises DocumentChanged, RollBack reverses the journal.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly HashSet<long> _deleted = new HashSet<long>();
        private readonly Dictionary<long, GraphicsStyle> _styles = new Dictionary<long, GraphicsStyle>();
        private readonly Guid _guid = Guid.NewGuid();
        private long _nextId = 100000;
        internal readonly Stack<Frame> OpenFrames = new Stack<Frame>();
        private ProjectInfo _projectInfo;

        public Document() : this(null) { }
        public Document(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application ?? new Autodesk.Revit.ApplicationServices.Application();
            Settings = new Settings(this);
            Phases = new PhaseArray(() => _elements.Values.OfType<Phase>().OrderBy(p => p.Id.Value).ToList());
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        /// <summary>
        /// Title, PathName and the Is flags can be set here; in Revit they are read-only and come
        /// from the opened file.
        /// </summary>
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsLinked { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsReadOnly { get; set; }
        public Settings Settings { get; }
        public PhaseArray Phases { get; }
        /// <summary>
        /// ActiveView has a setter here; Revit's Document exposes it read-only, and the active view
        /// is changed through the UI document.
        /// </summary>
        public View ActiveView { get; set; }
        public bool IsModifiable => OpenFrames.Any(f => f.IsTransaction);
        public ProjectInfo ProjectInformation => _projectInfo ??= Add(new ProjectInfo { Name = "Project Name", Category = Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation) });

        internal long NextId() => _nextId++;
        internal IEnumerable<Element> AllElements => _elements.Values.Where(e => !_deleted.Contains(e.Id.Value)).OrderBy(e => e.Id.Value).ToList();

        /// <summary>Stand-in: puts an element into the model (an id and a unique id are given); recorded as added inside a transaction.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(NextId());
            element.UniqueId = $"{_guid}-{element.Id.Value:x8}";
            _elements[element.Id.Value] = element;
            _bindings?.Bind(element);
            if (OpenFrames.Count > 0)
            {
                OpenFrames.Peek().Added.Add(element.Id);
                Journal(() => { _elements.Remove(element.Id.Value); element.Document = null; });
            }
            return element;
        }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out Element e) && !_deleted.Contains(id.Value) ? e : null;
        public Element GetElement(string uniqueId) => AllElements.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            CheckModifiable();
            var removed = new List<ElementId>();
            foreach (ElementId id in ids)
            {
                if (GetElement(id) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
                // Elements that live on the deleted one (tags of it, elements hosted by it, views' own annotation) go with it.
                var dependents = AllElements.Where(e => DependsOn(e, id)).Select(e => e.Id).ToList();
                foreach (ElementId gone in dependents.Prepend(id).Where(g => !_deleted.Contains(g.Value)))
                {
                    _deleted.Add(gone.Value);
                    removed.Add(gone);
                    OpenFrames.Peek().Deleted.Add(gone);
                    long value = gone.Value;
                    Journal(() => _deleted.Remove(value));
                }
            }
            return removed;
        }

        private static bool DependsOn(Element e, ElementId id) =>
            e.OwnerViewId == id || (e is FamilyInstance fi && fi.Host?.Id == id) || e.DependsOnElement(id);

        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException();
        }

        internal void NoteModified(ElementId id)
        {
            if (OpenFrames.Count > 0 && id != null && !OpenFrames.Peek().Added.Contains(id)) OpenFrames.Peek().Modified.Add(id);
        }

        internal void Journal(Action undo)
        {
            if (OpenFrames.Count > 0) OpenFrames.Peek().Undo.Add(undo);
        }

        internal GraphicsStyle StyleOf(Category category)
        {
            if (!_styles.TryGetValue(category.Id.Value, out GraphicsStyle style))
            {
                style = new GraphicsStyle { Name = category.Name, GraphicsStyleCategory = category };
                style.Document = this;
                style.Id = new ElementId(NextId());
                style.UniqueId = $"{_guid}-{style.Id.Value:x8}";
                _elements[style.Id.Value] = style;
                _styles[category.Id.Value] = style;
            }
            return style;
        }

        internal void Open(Frame frame)
        {
            if (frame.IsTransaction && OpenFrames.Any(f => f.IsTransaction))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in this document.");
            OpenFrames.Push(frame);
        }

        internal void Close(Frame frame, bool commit)
        {
            if (OpenFrames.Count == 0 || OpenFrames.Peek() != frame) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction is not the innermost open one.");
            OpenFrames.Pop();
            if (!commit)
            {
                for (int i = frame.Undo.Count - 1; i >= 0; i--) frame.Undo[i]();
                return;
            }
            if (OpenFrames.Count > 0)
            {
                Frame outer = OpenFrames.Peek();
                outer.Undo.AddRange(frame.Undo);
                outer.Added.UnionWith(frame.Added); outer.Modified.UnionWith(frame.Modified); outer.Deleted.UnionWith(frame.Deleted);
                outer.Names.AddRange(frame.Names);
            }
            if (frame.IsTransaction)
                Application.RaiseDocumentChanged(new DocumentChangedEventArgs(this, frame));
        }

        internal sealed class Frame
        {
            public Frame(bool isTransaction, string name) { IsTransaction = isTransaction; if (name != null) Names.Add(name); }
            public bool IsTransaction { get; }
            public List<string> Names { get; } = new List<string>();
            public List<Action> Undo { get; } = new List<Action>();
            public HashSet<ElementId> Added { get; } = new HashSet<ElementId>();
            public HashSet<ElementId> Modified { get; } = new HashSet<ElementId>();
            public HashSet<ElementId> Deleted { get; } = new HashSet<ElementId>();
        }
    }

    public partial class Element
    {
        /// <summary>Stand-in: whether this element is deleted with the given one (areas add their own rules).</summary>
        internal virtual bool DependsOnElement(ElementId id) => false;
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document _document;
        private Document.Frame _frame;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private string _name;
        public Transaction(Document document, string name) { _document = document; _name = name; }
        public TransactionStatus Start() => Start(_name);
        public TransactionStatus Start(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A transaction needs a name.");
            _name = name;
            _frame = new Document.Frame(true, name);
            _document.Open(_frame);
            return _status = TransactionStatus.Started;
        }
        /// <summary>
        /// Commit here always ends as Committed; Revit runs failure processing first, which can end
        /// the transaction as RolledBack instead.
        /// </summary>
        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _status = TransactionStatus.Committed;
            _document.Close(_frame, true);
            return _status;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            _document.Close(_frame, false);
            return _status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => _status;
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _document;
        private Document.Frame _frame;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private string _name;
        public TransactionGroup(Document document, string name) { _document = document; _name = name; }
        public TransactionStatus Start() => Start(_name);
        public TransactionStatus Start(string name)
        {
            _name = name;
            _frame = new Document.Frame(false, name);
            _document.Open(_frame);
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus RollBack() { _document.Close(_frame, false); return _status = TransactionStatus.RolledBack; }
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }

    public abstract partial class ElementFilter
    {
        public abstract bool PassesElement(Element element);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories; private readonly bool _inverted;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { _categories = categories.Select(c => (long)c).ToHashSet(); _inverted = inverted; }
        public override bool PassesElement(Element element) => (element.Category != null && _categories.Contains(element.Category.Id.Value)) != _inverted;
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type; private readonly bool _inverted;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) { _type = type; _inverted = inverted; }
        public override bool PassesElement(Element element) => _type.IsInstanceOfType(element) != _inverted;
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { _filters = new List<ElementFilter> { a, b }; }
        public override bool PassesElement(Element element) => _filters.Any(f => f.PassesElement(element));
    }

    /// <summary>Filters the document's elements for real: by class (subclasses included), category, type or not, view, id set.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private IEnumerable<Element> _elements;

        /// <summary>
        /// A collector here can be enumerated with no filter applied, and it then yields every
        /// element; Revit throws InvalidOperationException when an unfiltered collector is iterated
        /// or its elements are extracted.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            _document = document;
            _elements = document.AllElements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document;
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            _elements = document.AllElements.Where(view.Shows);
        }

        private FilteredElementCollector Where(Func<Element, bool> predicate) { _elements = _elements.Where(predicate).ToList(); return this; }
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);
        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public int GetElementCount() => _elements.Count();
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class RevitAPIEventArgs : EventArgs { }

    public partial class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document _document;
        private readonly Document.Frame _frame;
        internal DocumentChangedEventArgs(Document document, Document.Frame frame)
        {
            _document = document; _frame = frame;
        }
        public Document GetDocument() => _document;
        public IList<string> GetTransactionNames() => _frame.Names.ToList();
        public ICollection<ElementId> GetAddedElementIds() => _frame.Added.ToList();
        public ICollection<ElementId> GetModifiedElementIds() => _frame.Modified.Except(_frame.Deleted).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => _frame.Deleted.ToList();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    /// <summary>Stand-in for the Revit session: raises DocumentChanged for every committed transaction of its documents.</summary>
    public partial class Application
    {
        /// <summary>
        /// VersionNumber and Username are fixed, settable defaults here; Revit reports the running
        /// release and the session's user name.
        /// </summary>
        public string VersionNumber { get; set; } = "2025";
        public string Username { get; set; } = "revit-user";
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    }

    /// <summary>What an external application sees at start-up: the same session's events.</summary>
    public partial class ControlledApplication
    {
        private readonly Application _application;
        public ControlledApplication(Application application) { _application = application; }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => _application.DocumentChanged += value;
            remove => _application.DocumentChanged -= value;
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption option) { Option = option; } public RegenerationOption Option { get; } }
}
