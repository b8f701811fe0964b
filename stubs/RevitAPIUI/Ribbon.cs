// Stand-in for Autodesk Revit's UI API (RevitAPIUI.dll): the ribbon an external application builds at start-up.
// It keeps the tabs, panels and push buttons (with their class names) so a host can list and run them.
namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Stand-in: the tabs built so far, with their panels.</summary>
        public IReadOnlyDictionary<string, List<RibbonPanel>> Tabs => _tabs;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            _tabs.Add(tabName, new List<RibbonPanel>());
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName + ".");
            return panels.ToList();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tabName + ".");
            if (panels.Any(p => p.Name == panelName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A panel named " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItem> GetItems() => _items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + itemData.Name + " already exists.");
            // Unlike Revit, whose AddItem also accepts other item data such as pulldown or split
            // button data, this stub handles only push buttons: any other RibbonItemData subclass
            // fails this cast with an InvalidCastException before anything is added.
            var data = (PushButtonData)itemData;
            var button = new PushButton
            {
                Name = data.Name, ItemText = data.Text, ToolTip = data.ToolTip, LongDescription = data.LongDescription,
                AssemblyName = data.AssemblyName, ClassName = data.ClassName, AvailabilityClassName = data.AvailabilityClassName,
                Image = data.Image, LargeImage = data.LargeImage
            };
            _items.Add(button);
            return button;
        }
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    /// <summary>Images are WPF ImageSources in Revit; the stand-in keeps whatever it is given.</summary>
    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public partial class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public partial class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string AvailabilityClassName { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }
}
