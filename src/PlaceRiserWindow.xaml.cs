/*
 * Dialog for picking a project, one of its riser diagrams and a placement: an existing sheet, a
 * new sheet from a title block, or a view only. Loading projects on open, reloading diagrams when
 * the project changes, and accepting all go through Run. Run drops any call made while another is
 * in progress and shows any exception in the status text. On OK the diagram is downloaded and the
 * sheet or title block is stored for the caller. The project choice is also remembered for this
 * model, and the dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public partial class PlaceRiserWindow : Window
    {
        // Lives as long as the add-in, so a project chosen once is preselected for this model next time.
        private static readonly RiserProjectSelection ProjectSelection = new RiserProjectSelection();
        private readonly ApiService _api = new ApiService();
        private readonly string _modelKey;
        private readonly string _modelFileName;
        private readonly JObject _modelPreferences;
        /// <summary>
        /// True while Run awaits an action. Events that arrive meanwhile are ignored, not queued.
        /// </summary>
        private bool _busy;

        public JObject Document { get; private set; }
        public ViewSheet SelectedSheet { get; private set; }
        public FamilySymbol SelectedTitleBlock { get; private set; }

        public PlaceRiserWindow(
            List<ViewSheet> sheets,
            List<FamilySymbol> titleBlocks,
            string modelKey,
            string modelFileName,
            JObject modelPreferences)
        {
            InitializeComponent();
            _modelKey = modelKey;
            _modelFileName = modelFileName;
            _modelPreferences = modelPreferences;
            SheetBox.ItemsSource = sheets;
            TitleBlockBox.ItemsSource = titleBlocks;
            ExistingSheetOption.IsEnabled = SheetBox.IsEnabled = sheets.Count > 0;
            NewSheetOption.IsEnabled = TitleBlockBox.IsEnabled = titleBlocks.Count > 0;
            if (sheets.Count > 0) SheetBox.SelectedIndex = 0;
            if (titleBlocks.Count > 0) TitleBlockBox.SelectedIndex = 0;
            (titleBlocks.Count > 0 ? NewSheetOption : sheets.Count > 0 ? ExistingSheetOption : ViewOnlyOption).IsChecked = true;
            // Picking from a list selects the matching option. These handlers are attached after
            // the initial selections, so those selections don't override the default above.
            SheetBox.SelectionChanged += (_, __) => ExistingSheetOption.IsChecked = true;
            TitleBlockBox.SelectionChanged += (_, __) => NewSheetOption.IsChecked = true;
            ProjectBox.SelectionChanged += async (_, __) => await Run(LoadDiagrams);
            OkButton.Click += async (_, __) => await Run(Accept);
            Loaded += async (_, __) => await Run(LoadProjects);
        }

        private async Task Run(Func<Task> action)
        {
            if (_busy) return;
            _busy = true;
            // The OK button and the project list are disabled during an action and re-enabled in
            // finally, even after an error.
            OkButton.IsEnabled = ProjectBox.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { StatusText.Text = ex.Message; }
            finally { _busy = false; OkButton.IsEnabled = ProjectBox.IsEnabled = true; }
        }

        private async Task LoadProjects()
        {
            if (!_api.HasSavedSession)
            {
                var login = new LoginWindow(_api, _api.Origin) { Owner = this };
                login.ShowDialog();
                if (!login.IsLoginSuccessful)
                {
                    StatusText.Text = "Sign in to BrariVia to load the project's riser diagrams.";
                    return;
                }
            }
            List<DjangoProject> projects = (await _api.PlumbingListAsync("projects/")).ToObject<List<DjangoProject>>();
            ProjectBox.ItemsSource = projects;
            // Returns a project id or null. An id not in the list leaves nothing selected.
            int? chosen = ProjectSelection.Choose(projects, _modelKey, _modelFileName, _modelPreferences, _api.Origin, _api.AccountUsername);
            ProjectBox.SelectedItem = projects.FirstOrDefault(project => project.Id == chosen);
            // Setting SelectedItem raised SelectionChanged, but Run ignored that event because
            // LoadProjects was still running, so diagrams are loaded directly here.
            if (ProjectBox.SelectedItem != null) await LoadDiagrams();
            else StatusText.Text = "Choose the BrariVia project of this model.";
        }

        private async Task LoadDiagrams()
        {
            DiagramList.ItemsSource = null;
            if (ProjectBox.SelectedItem is not DjangoProject project) return;
            JArray diagrams = await _api.RiserDiagramsAsync(project.Id);
            // Each item pairs the diagram id with its name, marked when the server reports fits as
            // false. A missing fits value adds no mark.
            DiagramList.ItemsSource = diagrams.Select(diagram => new KeyValuePair<int, string>((int)diagram["id"],
                (string)diagram["name"] + ((bool?)diagram["fits"] == false ? "  (larger than the sheet drawing area)" : ""))).ToList();
            DiagramList.SelectedIndex = diagrams.Count > 0 ? 0 : -1;
            StatusText.Text = diagrams.Count > 0 ? "" : "This project has no riser diagrams yet. Draw one in BrariVia first.";
        }

        private async Task Accept()
        {
            if (ProjectBox.SelectedItem is not DjangoProject project) throw new InvalidOperationException("Choose the BrariVia project.");
            if (DiagramList.SelectedItem is not KeyValuePair<int, string> diagram) throw new InvalidOperationException("Choose a riser diagram.");
            // A sheet or title block is only required for its own option. With view only, both
            // stay null.
            ViewSheet sheet = ExistingSheetOption.IsChecked == true ? SheetBox.SelectedItem as ViewSheet ?? throw new InvalidOperationException("Choose the sheet.") : null;
            FamilySymbol titleBlock = NewSheetOption.IsChecked == true ? TitleBlockBox.SelectedItem as FamilySymbol ?? throw new InvalidOperationException("Choose the title block.") : null;
            StatusText.Text = "Loading the riser diagram…";
            Document = await _api.RiserDiagramAsync(project.Id, diagram.Key);
            SelectedSheet = sheet;
            SelectedTitleBlock = titleBlock;
            // Remembered only after the diagram download succeeds.
            ProjectSelection.Remember(project.Id, _modelKey, _api.Origin, _api.AccountUsername);
            DialogResult = true;
        }
    }
}
