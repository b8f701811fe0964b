using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// The exporter's main window: the cached space review, shared sign-in, project, the review grid and
    /// its Revit actions (through ExporterSession), and the upload of the envelope payload.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ExporterSession _session;
        private readonly string _snapshotKey;
        private readonly ApiService _api = new ApiService();
        private readonly ObservableCollection<SpaceReviewItem> _items = new ObservableCollection<SpaceReviewItem>();
        private string _revitFileName;
        private bool _busy;

        public MainWindow(string revitFileName, ExporterSession session, string snapshotKey)
        {
            InitializeComponent();
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _snapshotKey = snapshotKey;
            SpaceGrid.ItemsSource = _items;
            RefreshContext(revitFileName);

            if (SpaceReviewCache.TryLoad(_snapshotKey, out var cached, out var savedAtUtc))
            {
                ShowItems(cached);
                StatusText.Text = $"Restored the space review from {savedAtUtc.ToLocalTime():g}. Refresh to re-read Revit.";
            }

            Loaded += async (sender, args) => await Run(SignInAndLoadProjectsAsync);
            Closed += (sender, args) => _session.Dispose();
        }

        public bool HasSpaceReview { get; private set; }

        public IEnumerable<SpaceReviewItem> ReviewItems => _items;

        public void RefreshContext(string revitFileName)
        {
            _revitFileName = revitFileName ?? string.Empty;
            Title = "BrariVia Export - " + _revitFileName;
            FileNameText.Text = _revitFileName;
        }

        public void ApplyRibbonSpaceReviewChanges(List<SpaceReviewItem> updated)
        {
            ShowItems(updated);
            StatusText.Text = "The space review was updated after a model change.";
        }

        private void ShowItems(IEnumerable<SpaceReviewItem> items)
        {
            _items.Clear();
            foreach (var item in items ?? Enumerable.Empty<SpaceReviewItem>())
                _items.Add(item);
            HasSpaceReview = true;
        }

        private void SaveReview(IEnumerable<SpaceReviewItem> items)
        {
            ShowItems(items);
            SpaceReviewCache.Save(_snapshotKey, _items);
        }

        private async Task Run(Func<Task> work)
        {
            if (_busy)
                return;

            _busy = true;
            ActionButtons.IsEnabled = false;
            AccountButton.IsEnabled = false;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                Command.LogMessage("Exporter window: " + ex.Message);
            }
            finally
            {
                _busy = false;
                ActionButtons.IsEnabled = true;
                AccountButton.IsEnabled = true;
            }
        }

        private async Task SignInAndLoadProjectsAsync()
        {
            if (!_api.HasSavedSession)
            {
                var login = new LoginWindow(_api, _api.Origin) { Owner = this };
                login.ShowDialog();
                if (!login.IsLoginSuccessful)
                {
                    ShowAccount();
                    StatusText.Text = "Sign in to BrariVia to choose a project and export.";
                    return;
                }
            }

            ShowAccount();
            JArray projects = await _api.PlumbingListAsync("projects/");
            ProjectBox.ItemsSource = projects
                .Select(project => new KeyValuePair<int, string>((int)project["id"], (string)project["name"]))
                .ToList();
            var byFileName = projects.FirstOrDefault(project => string.Equals(
                (string)project["revit_file_name"], _revitFileName, StringComparison.OrdinalIgnoreCase));
            if (byFileName != null)
                ProjectBox.SelectedValue = (int)byFileName["id"];
        }

        private void ShowAccount()
        {
            bool signedIn = _api.HasSavedSession;
            AccountText.Text = signedIn ? "Signed in as " + _api.AccountUsername : "Not signed in";
            AccountButton.Content = signedIn ? "Sign out" : "Sign in";
        }

        private async void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            await Run(async () =>
            {
                if (!_api.HasSavedSession)
                {
                    await SignInAndLoadProjectsAsync();
                    return;
                }

                bool confirmed = await _api.LogoutAsync();
                ProjectBox.ItemsSource = null;
                ShowAccount();
                StatusText.Text = confirmed
                    ? "Signed out of every BrariVia add-in tool."
                    : "Signed out here; the server did not confirm the sign-out.";
            });
        }

        private async void AcquireButton_Click(object sender, RoutedEventArgs e)
        {
            await Run(async () =>
            {
                SaveReview(await _session.AcquireReviewItemsAsync(this));
                StatusText.Text = $"Loaded {_items.Count} space(s) for review.";
            });
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await Run(RefreshReviewAsync);
        }

        private async Task RefreshReviewAsync()
        {
            SaveReview(await _session.RefreshReviewedItemsAsync(_items.ToList()));
        }

        private async void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            await Run(async () =>
            {
                SpaceRenameResult result = await _session.RenameSpacesAsync(this, _items.ToList());
                await RefreshReviewAsync();
                StatusText.Text = result.Summary;
            });
        }

        private async void DeleteZeroAreaButton_Click(object sender, RoutedEventArgs e)
        {
            int count = _items.Count(item => item.HasZeroArea);
            if (count == 0 || !Confirm($"Delete {count} zero-area Space(s) from the model?"))
                return;

            await Run(async () =>
            {
                int deleted = await _session.DeleteZeroAreaSpacesAsync(this, _items.ToList());
                await RefreshReviewAsync();
                StatusText.Text = $"Deleted {deleted} zero-area Space(s).";
            });
        }

        private async void DeleteSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            var selected = _items.Where(item => item.IsSelected).ToList();
            if (selected.Count == 0 || !Confirm($"Delete {selected.Count} selected Space(s) from the model?"))
                return;

            await Run(async () =>
            {
                int deleted = await _session.DeleteReviewedSpacesAsync(this, selected);
                await RefreshReviewAsync();
                StatusText.Text = $"Deleted {deleted} selected Space(s).";
            });
        }

        private bool Confirm(string question)
        {
            return MessageBox.Show(this, question + "\n\nUse Revit Undo to restore them.", "BrariVia",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            await Run(async () =>
            {
                if (!(ProjectBox.SelectedValue is int projectId))
                {
                    StatusText.Text = "Choose a BrariVia project before exporting.";
                    return;
                }

                var selected = _items.Where(item => item.IsSelected && item.Area > 0).ToList();
                if (selected.Count == 0)
                {
                    StatusText.Text = "Select at least one Space with an area to export.";
                    return;
                }

                ExportBuildResult built = await _session.BuildExportPayloadAsync(this, selected);
                var payload = new RevitImportPayload
                {
                    Rooms = ApiService.BuildRevitRoomPayload(projectId, built.Spaces),
                    Zones = built.Zones.Select(zone => new DjangoZone { Name = zone.Name, Project = projectId }).ToList(),
                    Metadata = new RevitImportMetadata
                    {
                        GeometryVersion = 1,
                        RevitFileName = _revitFileName,
                        PluginVersion = typeof(MainWindow).Assembly.GetName().Version.ToString(),
                        ExportedAt = DateTime.UtcNow.ToString("o")
                    }
                };
                UpsertResponse<DjangoRoomResponse> response = await _api.UploadRevitImportAsync(payload);
                string detail = $"{response.Created?.Count ?? 0} room(s) created, {response.Updated?.Count ?? 0} updated; " +
                    $"{response.Total} room(s) in the project.";
                StatusText.Text = "Export complete: " + detail;
                var done = new ExportProgressWindow { Owner = this };
                done.Show();
                done.ShowSuccess("Export complete", detail,
                    ApiService.DrawingPublisherApiUrl.TrimEnd('/') + $"/projects/{projectId}/revit-import/");
            });
        }

        private void SpaceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (SpaceGrid.SelectedItem is SpaceReviewItem item)
                _session.NavigateToSpace(item);
        }
    }
}
