// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll): the session, the active document and its selection,
// external commands and events, and task dialogs. ExternalEvent.Raise runs its handler at once with the
// UIApplication of the session; TaskDialog records what it showed and answers what a caller queued.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            Current = this;
        }
        /// <summary>Stand-in: the session's UIApplication, handed to external event handlers.</summary>
        public static UIApplication Current { get; private set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// This is always IntPtr.Zero here, whereas Revit returns the handle of its main window, so
        /// a dialog parented to it has no owner.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        /// <summary>Stand-in: the element ids each ShowElements call zoomed to, in order.</summary>
        public List<ICollection<ElementId>> Shown { get; } = new List<ICollection<ElementId>>();
        public void ShowElements(ICollection<ElementId> ids) => Shown.Add(ids.ToList());
        public void ShowElements(ElementId id) => Shown.Add(new List<ElementId> { id });
        /// <summary>
        /// The active view changes at once here, whereas Revit applies the change only after the
        /// current API call has returned.
        /// </summary>
        public void RequestViewChange(View view) => Document.ActiveView = view;
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public partial class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new ArgumentNullException(nameof(handler)));
        public ExternalEventRequest Raise()
        {
            if (_disposed) return ExternalEventRequest.Denied;
            // In Revit, Raise only queues the request, and Execute is called later when Revit is
            // idle. Here the handler has already run when Raise returns.
            _handler.Execute(UIApplication.Current);
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() => _disposed = true;
    }

    public partial class UIControlledApplication
    {
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            ControlledApplication = new Autodesk.Revit.ApplicationServices.ControlledApplication(application);
        }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public partial class TaskDialog
    {
        /// <summary>Stand-in: every dialog shown, oldest first.</summary>
        public static List<TaskDialog> Log { get; } = new List<TaskDialog>();
        /// <summary>Stand-in: the answers the next dialogs give; with none queued a dialog answers its default button, else Ok, else Cancel.</summary>
        public static Queue<TaskDialogResult> Answers { get; } = new Queue<TaskDialogResult>();

        private readonly List<(TaskDialogCommandLinkId Id, string Text)> _links = new List<(TaskDialogCommandLinkId, string)>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public string ExpandedContent { get; set; } = "";
        public string FooterText { get; set; } = "";
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; }
        public IReadOnlyList<(TaskDialogCommandLinkId Id, string Text)> CommandLinks => _links;
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links.Add((id, text));

        public TaskDialogResult Show()
        {
            lock (Log) Log.Add(this);
            // A queued answer is returned even when the dialog offers no such button or command
            // link, which Revit's dialog could never return.
            if (Answers.Count > 0) return Answers.Dequeue();
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        private readonly Document _document;
        private List<ElementId> _ids = new List<ElementId>();
        public Selection(Document document) { _document = document; }
        public ICollection<ElementId> GetElementIds() => _ids.Where(id => _document.GetElement(id) != null).ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
    }
}
