/*
 * Drives a plumbing-fixture export from the open Revit document to the BrariVia web service
 * through one WPF window. The user chooses a project, this model's plumbing registration, a host
 * phase and the linked architectural occurrences, then scans, stages a server-side review and
 * commits it. Every button and the project box go through Run, which holds the busy flag, locks
 * the controls and turns any exception into status text. Revit work runs in lambdas passed to
 * handler.Invoke and web calls go through api. Shared fields (payload, staged, reviewDirty,
 * scanPreviewValid) gate each step, and any mapping edit clears them, so the order is load
 * project, scan, stage, then commit with no edits in between.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;
using PlumbingChoice = BrariVia.PublicationChoice;

namespace BrariVia
{
    public sealed class PlumbingExportWindow : Window
    {
        /// <summary>
        /// Computed once for the type and shared by the login dialog and the saved mapping
        /// settings.
        /// </summary>
        private static readonly string ServerOrigin = ApiService.ServerOrigin("https://service.example");
        private readonly PlumbingDocumentContext context;
        private readonly PlumbingExternalEvent handler;
        private readonly ApiService api = new ApiService();
        /// <summary>
        /// Project and source boxes carry integer Ids as SelectedValue, which ProjectId and
        /// SourceId cast back with (int?); the phase box carries the phase Key string instead.
        /// </summary>
        private readonly ComboBox projectBox = new() { MinWidth = 220, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        private readonly ComboBox sourceBox = new() { MinWidth = 220, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        private readonly ComboBox phaseBox = new() { MinWidth = 180, DisplayMemberPath = "Name", SelectedValuePath = "Key" };
        private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 96, Margin = new Thickness(0, 8, 0, 8) };
        private readonly DataGrid grid = new() { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 200, IsReadOnly = false };
        private readonly DataGrid linkGrid = new() { AutoGenerateColumns = false, CanUserAddRows = false, MaxHeight = 160 };
        private readonly List<Button> buttons = new();
        /// <summary>
        /// Review rows shown in the grid, rebuilt by each Scan and cleared by InvalidateCapture and
        /// LoadProject.
        /// </summary>
        private readonly ObservableCollection<PlumbingReviewRow> rows = new();
        /// <summary>
        /// Shared by the room combo column; LoadProject fills it with an "Unresolved" entry that
        /// has no explicit Id, followed by one entry per catalog room.
        /// </summary>
        private readonly ObservableCollection<PlumbingChoice> roomChoices = new();
        /// <summary>
        /// Registrations for the selected project; an empty array until LoadProject fetches them,
        /// so identity checks in Scan find nothing before then.
        /// </summary>
        private JArray models = new JArray();
        /// <summary>
        /// Room catalog of the selected project; null until LoadProject finishes, which ScanBlocked
        /// and Scan both treat as not ready.
        /// </summary>
        private JObject catalog;
        /// <summary>
        /// JSON captured by the last Scan; while null, Stage and Save stay disabled.
        /// </summary>
        private JObject payload;
        /// <summary>
        /// Server import session returned by Stage; Commit needs its status to be "pending".
        /// </summary>
        private JObject staged;
        /// <summary>
        /// New GUID per Scan, sent as idempotency_key when the import is created. Stage posts the
        /// import only while staged is null, so after a failed post a retry of the same scan reuses
        /// this key.
        /// </summary>
        private string retryKey;
        private bool busy;
        /// <summary>
        /// Set by Scan and by any row edit, cleared only at the end of Stage; Commit refuses while
        /// it is true.
        /// </summary>
        private bool reviewDirty;
        /// <summary>
        /// True only after Scan has built a row for every captured fixture from the server preview;
        /// cleared whenever the capture is invalidated.
        /// </summary>
        private bool scanPreviewValid;
        private readonly TextBlock scanReadiness = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 2),
            Foreground = new SolidColorBrush(Color.FromRgb(145, 75, 0))
        };
        private readonly Button scanButton;
        private readonly Button stageButton;
        private readonly Button commitButton;
        private readonly Button saveButton;
        private readonly Button selectButton;

        /// <summary>
        /// The cast yields null when nothing is selected, so the getter throws; because callers run
        /// inside Run, the message appears in the status line instead of crashing the window.
        /// </summary>
        private int ProjectId => ((int?)projectBox.SelectedValue)
            ?? throw new InvalidOperationException("Select the BrariVia project explicitly.");
        private int SourceId => ((int?)sourceBox.SelectedValue)
            ?? throw new InvalidOperationException("Register and select this source model.");

        /// <summary>
        /// Builds the whole layout and wires its events in code; the sign-in and initial project
        /// load wait for the Loaded event.
        /// </summary>
        public PlumbingExportWindow(
            PlumbingDocumentContext documentContext, PlumbingExternalEvent externalHandler)
        {
            context = documentContext;
            handler = externalHandler;
            Title = "BrariVia — Export Plumbing Fixtures";
            Width = 1180; Height = 820; MinWidth = 900; MinHeight = 620;
            DockPanel root = new() { Margin = new Thickness(16) };
            Content = root;
            StackPanel header = new();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            header.Children.Add(new TextBlock { Text = $"{context.Name} · Plumbing fixtures", FontSize = 20, FontWeight = FontWeights.SemiBold });
            header.Children.Add(new TextBlock
            {
                Text = "Existing shared rooms are destinations. Choose the project, source model, host phase and architectural occurrences.",
                Margin = new Thickness(0, 4, 0, 8)
            });
            WrapPanel mapping = new();
            header.Children.Add(mapping);
            AddField(mapping, "Project", projectBox);
            AddField(mapping, "Plumbing source model", sourceBox);
            AddField(mapping, "Host phase", phaseBox);
            phaseBox.ItemsSource = context.Phases;
            WrapPanel mappingButtons = new();
            header.Children.Add(mappingButtons);
            AddButton(mappingButtons, "Register this model", RegisterHost);
            // The distinct-copy registration is offered only when the context is not a cloud
            // model.
            if (!context.Cloud)
                AddButton(mappingButtons, "Register as distinct copy / detached model", RegisterCopy);
            AddButton(mappingButtons, "Register selected architectural models", RegisterLinks);
            AddButton(mappingButtons, "Save occurrence / phase mappings", SaveMappings);
            header.Children.Add(new TextBlock
            {
                Text = "Local copies retain their creation identity. Use distinct-copy registration for a new source; save the model afterward. Canonical occurrence keys must agree with the mechanical room mapping.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8)
            });
            linkGrid.ItemsSource = context.Links;
            // Any edit in the link grid starts by discarding the current scan and staged review,
            // because both were built from the old link choices.
            linkGrid.BeginningEdit += (_, __) => InvalidateCapture();
            linkGrid.Columns.Add(new SingleClickCheckBoxColumn { Header = "Use", Binding = new Binding("Enabled") });
            linkGrid.Columns.Add(TextColumn("Architectural occurrence", "Name", true));
            linkGrid.Columns.Add(TextColumn("Loaded", "Loaded", true));
            linkGrid.Columns.Add(TextColumn("Registered source", "SourceModelId", true));
            linkGrid.Columns.Add(TextColumn("Canonical occurrence key", "OccurrenceKey", false));
            // Per-row phase picker: each row lists its own link's Phases and writes the chosen Key
            // to PhaseKey two-way as soon as the selection changes, without waiting for the cell
            // to commit.
            FrameworkElementFactory combo = new(typeof(ComboBox));
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Phases"));
            combo.SetValue(ItemsControl.DisplayMemberPathProperty, "Name");
            combo.SetValue(Selector.SelectedValuePathProperty, "Key");
            combo.SetBinding(Selector.SelectedValueProperty,
                new Binding("PhaseKey") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            linkGrid.Columns.Add(new DataGridTemplateColumn { Header = "Explicit source phase",
                CellTemplate = new DataTemplate { VisualTree = combo } });
            header.Children.Add(linkGrid);
            header.Children.Add(status);

            StackPanel commands = new();
            DockPanel.SetDock(commands, Dock.Bottom);
            root.Children.Add(commands);
            commands.Children.Add(scanReadiness);
            WrapPanel buttonsPanel = new();
            commands.Children.Add(buttonsPanel);
            scanButton = AddButton(buttonsPanel, "Scan fixtures", Scan);
            AddButton(buttonsPanel, "Capture / stage pipe network", ScanNetwork);
            selectButton = AddButton(buttonsPanel, "Select / zoom fixture", SelectFixture);
            saveButton = AddButton(buttonsPanel, "Save scan JSON", SavePayload);
            stageButton = AddButton(buttonsPanel, "Stage / update review", Stage);
            commitButton = AddButton(buttonsPanel, "Commit reviewed import", Commit);
            AddButton(buttonsPanel, "Refresh catalog", LoadProject);

            grid.Columns.Add(TextColumn("Change", "Change", true));
            grid.Columns.Add(TextColumn("Tag", "Tag", true));
            grid.Columns.Add(TextColumn("Family", "Family", true));
            grid.Columns.Add(TextColumn("Type", "Type", true));
            // Writes the chosen room's Id into the row's RoomId on every change, which fires the
            // row's PropertyChanged and marks the review dirty.
            grid.Columns.Add(new DataGridComboBoxColumn
            {
                Header = "Assigned shared room", ItemsSource = roomChoices, DisplayMemberPath = "Name",
                SelectedValuePath = "Id", SelectedValueBinding = new Binding("RoomId")
                { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 230
            });
            grid.Columns.Add(new SingleClickCheckBoxColumn { Header = "Exclude", Binding = new Binding("Excluded") { Mode = BindingMode.TwoWay } });
            grid.Columns.Add(TextColumn("Review notes", "Notes", true));
            grid.ItemsSource = rows;
            // Rows are grouped by InitialRoomLabel, which Scan fills from the preview's room, so a
            // manual reassignment does not move a row to another group.
            CollectionViewSource.GetDefaultView(rows).GroupDescriptions.Add(
                new PropertyGroupDescription(nameof(PlumbingReviewRow.InitialRoomLabel)));
            // Each group is shown as an initially expanded Expander headed by the group name, with
            // the rows placed by its ItemsPresenter.
            FrameworkElementFactory expander = new(typeof(Expander));
            expander.SetValue(Expander.IsExpandedProperty, true);
            expander.SetBinding(HeaderedContentControl.HeaderProperty, new Binding("Name"));
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            Style groupStyle = new(typeof(GroupItem));
            groupStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
            grid.GroupStyle.Add(new GroupStyle { ContainerStyle = groupStyle });
            root.Children.Add(grid);

            // Skipped while busy: the Loaded handler sets SelectedValue inside Run, so this does
            // not fire a second load, and the handler calls LoadProject itself.
            projectBox.SelectionChanged += async (_, __) => { if (!busy) await Run(LoadProject); };
            sourceBox.SelectionChanged += (_, __) => InvalidateCapture();
            phaseBox.SelectionChanged += (_, __) => InvalidateCapture();
            // LoadProject also sets link properties, which lands here; InvalidateCapture keeps the
            // status text while busy, so the running step's message survives.
            foreach (var link in context.Links)
                link.PropertyChanged += (_, __) => InvalidateCapture();
            grid.SelectionChanged += (_, __) => UpdateActions();
            UpdateActions();
            // Closing is cancelled while a Revit capture or request is still running, and the user
            // is told why.
            Closing += (_, args) =>
            {
                if (!busy) return;
                args.Cancel = true; status.Text = "Wait for the current capture/request to finish before closing.";
            };
            Loaded += async (_, __) => await Run(async () =>
            {
                // With no saved session the modal login dialog runs first; if sign-in fails,
                // loading stops with only the status hint shown.
                if (!api.HasSavedSession)
                {
                    var login = new LoginWindow(api, ServerOrigin) { Owner = this };
                    login.ShowDialog();
                    if (!login.IsLoginSuccessful)
                    { status.Text = "Sign in to BrariVia to load projects."; return; }
                }
                JArray projects = await api.PlumbingListAsync("projects/");
                projectBox.ItemsSource = projects.Select(p => new PlumbingChoice
                { Id = (int)p["id"], Name = (string)p["name"] }).ToList();
                // Registrations are looked up by this document's identity, escaped for the query
                // string, so ModelProjectSelection can choose a project for a model it has seen
                // before.
                JArray allModels = await api.PlumbingListAsync("revit-models/"
                    + $"?identity={Uri.EscapeDataString(context.Identity)}");
                int? selectedProject = ModelProjectSelection.Project(
                    projects, allModels, context.Identity, context.Preferences,
                    ServerOrigin, api.AccountUsername);
                // This selection change is ignored by the project box handler because Run has busy
                // set, hence the explicit LoadProject call below.
                projectBox.SelectedValue = selectedProject;
                if (selectedProject != null) await LoadProject();
                else status.Text = "Choose this model's project. A registered model will preselect its project next time.";
            });
        }

        private static DataGridTextColumn TextColumn(string title, string path, bool readOnly = false)
            => PlumbingGridColumns.Text(title, path, readOnly);
        private static void AddField(Panel panel, string label, Control control)
        {
            StackPanel item = new() { Margin = new Thickness(0, 0, 12, 8) };
            item.Children.Add(new TextBlock { Text = label }); item.Children.Add(control); panel.Children.Add(item);
        }
        /// <summary>
        /// Each button runs its callback through Run and is kept in buttons, so Run can lock them
        /// all at once.
        /// </summary>
        private Button AddButton(Panel panel, string label, Func<Task> callback)
        {
            Button button = new() { Content = label, Margin = new Thickness(0, 5, 8, 5), Padding = new Thickness(10, 6, 10, 6) };
            button.Click += async (_, __) => await Run(callback);
            buttons.Add(button); panel.Children.Add(button); return button;
        }
        /// <summary>
        /// Returns null when a fixture scan may start, otherwise the reason text used for the
        /// tooltip and the readiness line.
        /// </summary>
        private string ScanBlocked() => PlumbingWorkflowState.ScanBlocked(
            context, (int?)projectBox.SelectedValue, (int?)sourceBox.SelectedValue,
            phaseBox.SelectedValue as string, models, catalog);

        private void InvalidateCapture()
        {
            // Source, phase or link changes make the capture and any staged review stale, so both
            // are dropped together with their rows.
            payload = null; staged = null; reviewDirty = false; scanPreviewValid = false; rows.Clear();
            if (!busy) status.Text = "";
            UpdateActions();
        }

        private void UpdateActions()
        {
            // Handlers wired in the constructor can call this before the command buttons are
            // assigned, so it returns until they exist.
            if (scanButton == null) return;
            string blocked = ScanBlocked();
            scanButton.IsEnabled = !busy && blocked == null;
            scanButton.ToolTip = blocked ?? "Capture active plumbing fixtures in the selected phase.";
            scanReadiness.Text = busy ? "Working…" : blocked != null ? "Scan blocked: " + blocked
                : PlumbingWorkflowState.ScanGuidance(context, catalog);
            // Stage requires a scan whose preview succeeded; Commit additionally requires a
            // pending staged import with no row edits since it was staged.
            stageButton.IsEnabled = !busy && payload != null && scanPreviewValid;
            commitButton.IsEnabled = !busy && staged != null
                && (string)staged["status"] == "pending" && !reviewDirty;
            saveButton.IsEnabled = !busy && payload != null;
            selectButton.IsEnabled = !busy && grid.SelectedItem is PlumbingReviewRow;
        }

        /// <summary>
        /// Runs one step at a time: a second call while busy returns at once without running its
        /// callback. Controls are locked for the duration, and the finally block unlocks them and
        /// then lets UpdateActions disable again whatever the new state forbids.
        /// </summary>
        private async Task Run(Func<Task> callback)
        {
            if (busy) return; busy = true;
            buttons.ForEach(b => b.IsEnabled = false); UpdateActions();
            projectBox.IsEnabled = sourceBox.IsEnabled = phaseBox.IsEnabled = grid.IsEnabled = linkGrid.IsEnabled = false;
            try { await callback(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { busy = false; buttons.ForEach(b => b.IsEnabled = true); projectBox.IsEnabled = sourceBox.IsEnabled = phaseBox.IsEnabled = grid.IsEnabled = linkGrid.IsEnabled = true; UpdateActions(); }
        }

        private async Task LoadProject()
        {
            // Everything tied to the previous project is reset before the first await, so a
            // failure part-way leaves catalog null and scanning blocked.
            payload = null; staged = null; scanPreviewValid = false; rows.Clear(); catalog = null; models = new JArray();
            sourceBox.ItemsSource = null; roomChoices.Clear();
            int project = ProjectId;
            models = await api.PlumbingListAsync($"revit-models/?project={project}");
            sourceBox.ItemsSource = null;
            JObject source = ModelProjectSelection.RegisteredSource(models, context.Identity, "plumbing");
            // Only plumbing registrations with this document's identity are offered, labelled with
            // the display name and Id, e.g. "Model A (#14)".
            sourceBox.ItemsSource = models.Where(m => (string)m["identity"] == context.Identity && (string)m["discipline"] == "plumbing")
                .Select(m => new PlumbingChoice { Id = (int)m["id"], Name = $"{m["display_name"]} (#{m["id"]})" })
                .ToList();
            sourceBox.SelectedValue = (int?)source?["id"];
            // Each link receives the Id of the first registration in this project with its
            // identity, whatever its discipline, or null when none exists.
            foreach (PlumbingLinkChoice link in context.Links)
                link.SourceModelId = (int?)models.FirstOrDefault(m => (string)m["identity"] == link.Identity)?["id"];
            // Saved mappings are restored only when they were recorded for this same project.
            if (((int?)context.Preferences["project_id"]) == project)
            {
                JArray saved = context.Preferences["links"] as JArray ?? new JArray();
                foreach (PlumbingLinkChoice link in context.Links)
                {
                    // Records match on both the link element's UniqueId and the linked model's
                    // identity. A saved phase is kept only if it is still among the link's phases,
                    // and a link is re-enabled only if it is loaded.
                    JToken record = saved.FirstOrDefault(l =>
                        (string)l["uid"] == link.ElementUniqueId && (string)l["identity"] == link.Identity);
                    if (record != null)
                    {
                        link.OccurrenceKey = (string)record["occurrence"] ?? "";
                        link.PhaseKey = link.Phases.Any(p => p.Key == (string)record["phase"])
                            ? (string)record["phase"] : null;
                        link.Enabled = (bool?)record["enabled"] == true && link.Loaded;
                    }
                }
                phaseBox.SelectedValue = (string)context.Preferences["phase_key"];
            }
            // Link properties were changed in code, so the grid is refreshed to show them.
            linkGrid.Items.Refresh();
            catalog = await api.PlumbingRoomCatalogAsync(project);
            roomChoices.Clear();
            roomChoices.Add(new PlumbingChoice { Name = "Unresolved" });
            foreach (JToken room in (JArray)catalog["results"])
                roomChoices.Add(new PlumbingChoice { Id = (int)room["id"], Name = $"{room["number"]} — {room["name"]} (#{room["id"]})" });
            // The count excludes the "Unresolved" entry; a catalog of 12 rooms gives 13 choices
            // and reports "Loaded 12".
            status.Text = $"Loaded {roomChoices.Count - 1} shared rooms. Choose the phase and architectural occurrences, then scan.";
        }

        /// <summary>
        /// Builds the settings before touching the document, so a missing project throws before
        /// anything is written.
        /// </summary>
        private async Task SaveMappings()
        {
            JObject settings = new()
            {
                ["server_origin"] = ServerOrigin.TrimEnd('/'),
                ["username"] = api.AccountUsername,
                ["project_id"] = ProjectId,
                ["phase_key"] = phaseBox.SelectedValue as string,
                ["links"] = new JArray(context.Links.Select(link => new JObject
                {
                    ["uid"] = link.ElementUniqueId,
                    ["identity"] = link.Identity,
                    ["enabled"] = link.Enabled,
                    ["occurrence"] = link.OccurrenceKey,
                    ["phase"] = link.PhaseKey
                }))
            };
            // The settings are written into the document through the external handler; the
            // lambda's empty result is not used.
            await handler.Invoke((app, doc) =>
            {
                PlumbingScanner.SavePreferences(doc, settings);
                return new JObject();
            });
            // Replacing the in-memory preferences lets the next LoadProject restore from what was
            // just saved.
            context.Preferences = settings;
            status.Text = "Mappings recorded in this model. Save the Revit document to retain them across sessions.";
        }

        private async Task RegisterHost()
        {
            // An existing plumbing registration for this identity is not posted again; reloading
            // selects it instead.
            if (ModelProjectSelection.RegisteredSource(models, context.Identity, "plumbing") != null)
            {
                await LoadProject();
                status.Text = "This plumbing model is already registered. Its project and source are selected.";
                return;
            }
            await api.PlumbingRequestAsync("POST", "revit-models/", new JObject
                { ["project"] = ProjectId, ["identity"] = context.Identity, ["discipline"] = "plumbing", ["display_name"] = context.Name });
            // Reloading after the POST makes the new registration appear in the source box and be
            // selected.
            await LoadProject();
        }

        private async Task RegisterCopy()
        {
            // Reads ProjectId only for its check, so the document is not given a new identity when
            // no project is selected.
            int _ = ProjectId;
            JObject result = await handler.Invoke((app, doc) => new JObject
            {
                ["identity"] = PlumbingScanner.RegisterDistinctCopy(doc)
            });
            // The document's new identity replaces the context's before registration, so
            // RegisterHost posts a fresh plumbing source.
            context.Identity = (string)result["identity"];
            await RegisterHost();
            // Overwrites the message left by RegisterHost's reload with the reminder to save the
            // model.
            status.Text = "Distinct source registered. Save the Revit model to preserve its identity.";
        }

        private async Task RegisterLinks()
        {
            int project = ProjectId;
            // Posts one at a time, only for enabled, loaded links that have no registration yet,
            // each as an architectural model. A failing request ends the loop in Run's catch,
            // leaving earlier posts in place and skipping the reload.
            foreach (PlumbingLinkChoice link in context.Links.Where(l => l.Enabled && l.Loaded && !l.SourceModelId.HasValue))
                await api.PlumbingRequestAsync("POST", "revit-models/", new JObject
                { ["project"] = project, ["identity"] = link.Identity, ["discipline"] = "architectural", ["display_name"] = link.Name });
            await LoadProject();
        }

        private async Task Scan()
        {
            string blocked = ScanBlocked();
            if (blocked != null) throw new InvalidOperationException(blocked);
            int project = ProjectId, source = SourceId;
            // Guards against a source registration that belongs to another model identity before
            // anything is captured.
            if ((string)models.First(m => (int)m["id"] == source)["identity"] != context.Identity)
                throw new InvalidOperationException("The selected registration belongs to a different model identity.");
            string phase = phaseBox.SelectedValue as string ?? throw new InvalidOperationException("Choose the host phase explicitly.");
            if (catalog == null) throw new InvalidOperationException("Reload the room catalog first.");
            staged = null; payload = null; scanPreviewValid = false; rows.Clear();
            status.Text = "Capturing all active plumbing fixture instances…";
            // The catalog revision is passed into the capture, tying the payload to the room
            // catalog it will be checked against.
            string revision = (string)catalog["revision"];
            payload = await handler.Invoke((app, doc) =>
                PlumbingScanner.Scan(doc, project, source, phase, "host", revision, context.Links));
            // A new key per capture means staging this scan creates a new import, while retries of
            // the same scan reuse the key.
            retryKey = Guid.NewGuid().ToString("D");
            JObject preview = await api.PlumbingRequestAsync(
                "POST", $"projects/{project}/plumbing/payload-preview/", payload);
            // Preview results are indexed by element unique id; a repeated id in the preview or a
            // fixture missing from it throws, which Run reports and leaves no rows for the partly
            // read preview.
            Dictionary<string, JToken> resolutions = ((JArray)preview["fixtures"])
                .ToDictionary(r => (string)r["element_unique_id"]);
            foreach (JToken fixture in (JArray)payload["fixtures"])
            {
                JToken resolution = resolutions[(string)fixture["element_unique_id"]];
                int? room = (int?)resolution["room_id"];
                PlumbingReviewRow row = new()
                {
                    UniqueId = (string)fixture["element_unique_id"], Tag = (string)fixture["tag"],
                    Family = (string)fixture["family"], Type = (string)fixture["type_name"],
                    InitialRoomLabel = roomChoices.FirstOrDefault(r => r.Id == room)?.Name ?? "Unresolved",
                    Notes = $"{resolution["unresolved_reason"]} {string.Join("; ", ((JArray)fixture["extraction_warnings"]).Values<string>())}"
                };
                // Initialize receives the preview's room and a not-excluded state; Stage later
                // reads ManualAssignment and ExclusionChanged from each row.
                row.Initialize(room, false);
                // Any later edit to a row marks the review dirty and refreshes the buttons, so
                // Commit waits for a new Stage.
                row.PropertyChanged += (_, __) => { reviewDirty = true; UpdateActions(); };
                rows.Add(row);
            }
            // The fresh scan counts as unreviewed: Stage is enabled, while Commit stays disabled
            // until the review is staged.
            scanPreviewValid = true; reviewDirty = true;
            status.Text = $"{rows.Count} fixtures captured; {rows.Count(r => r.RoomId == null)} unresolved. Review room assignments, nested components and exclusions before staging. Scan errors: {((JArray)payload["scan_errors"]).Count}.";
        }

        /// <summary>
        /// Network capture is separate from the fixture workflow: it needs no room catalog, leaves
        /// payload and staged untouched, and sends a new idempotency key on each call.
        /// </summary>
        private async Task ScanNetwork()
        {
            int project = ProjectId, source = SourceId;
            if ((string)models.First(m => (int)m["id"] == source)["identity"] != context.Identity)
                throw new InvalidOperationException("Select this model's source registration.");
            string phase = phaseBox.SelectedValue as string
                ?? throw new InvalidOperationException("Choose the host phase.");
            JObject networkPayload = await handler.Invoke((app, doc) =>
                PlumbingNetworkScanner.Scan(doc, source, phase));
            JToken session = await api.PlumbingRequestAsync("POST",
                $"projects/{project}/plumbing/network/scans/", new JObject
                {
                    ["payload"] = networkPayload,
                    ["idempotency_key"] = Guid.NewGuid().ToString("D")
                });
            status.Text = $"Network scan #{session["id"]} staged. Open Plumbing > Revit Imports " +
                "on the web to select its root, service, exclusions and review topology. No system has been changed.";
        }

        /// <summary>
        /// Selects the fixture of the chosen row, then zooms the first open view that shows it,
        /// trying the active view first.
        /// </summary>
        private async Task SelectFixture()
        {
            PlumbingReviewRow row = grid.SelectedItem as PlumbingReviewRow
                ?? throw new InvalidOperationException("Select a fixture row.");
            JObject result = await handler.Invoke((app, doc) =>
            {
                Element element = doc.GetElement(row.UniqueId)
                    ?? throw new InvalidOperationException("Fixture no longer exists.");
                UIDocument uidoc = app.ActiveUIDocument;
                uidoc.Selection.SetElementIds(new[] { element.Id });
                // The ordering key is 0 for the active view and 1 for the others, so the current
                // view is tried first.
                foreach (UIView view in uidoc.GetOpenUIViews().OrderBy(v => v.ViewId == uidoc.ActiveView.Id ? 0 : 1))
                {
                    // Templates, sheets and perspective 3D views are skipped, as are views where
                    // the collector cannot iterate elements.
                    if (doc.GetElement(view.ViewId) is not View target || target.IsTemplate || target is ViewSheet) continue;
                    if (target is View3D view3D && view3D.IsPerspective) continue;
                    if (!FilteredElementCollector.IsViewValidForElementIteration(doc, target.Id)) continue;
                    // The element must be among the non-type elements of its category that the
                    // collector returns for the view; otherwise another view is tried.
                    using var visible = new FilteredElementCollector(doc, target.Id).WhereElementIsNotElementType();
                    if (element.Category != null) visible.OfCategoryId(element.Category.Id);
                    if (!visible.Any(candidate => candidate.Id == element.Id)) continue;

                    BoundingBoxXYZ box = element.get_BoundingBox(target);
                    if (box == null) continue;
                    // The eight box corners are transformed into model space and averaged to give
                    // the zoom center.
                    List<XYZ> corners = new();
                    foreach (double x in new[] { box.Min.X, box.Max.X })
                        foreach (double y in new[] { box.Min.Y, box.Max.Y })
                            foreach (double z in new[] { box.Min.Z, box.Max.Z })
                                corners.Add(box.Transform.OfPoint(new XYZ(x, y, z)));
                    XYZ center = new(corners.Average(p => p.X), corners.Average(p => p.Y), corners.Average(p => p.Z));
                    XYZ right = target.RightDirection, up = target.UpDirection;
                    // Half extents are measured along the view's right and up directions with a
                    // margin of 2 in Revit's internal feet; corners spanning 3 ft across give a
                    // half-width of 1.5 + 2 = 3.5.
                    double halfWidth = corners.Max(p => Math.Abs((p - center).DotProduct(right))) + 2;
                    double halfHeight = corners.Max(p => Math.Abs((p - center).DotProduct(up))) + 2;
                    // The target view is made active first when it is not already active.
                    if (uidoc.ActiveView.Id != target.Id) uidoc.ActiveView = target;
                    view.ZoomAndCenterRectangle(
                        center - right.Multiply(halfWidth) - up.Multiply(halfHeight),
                        center + right.Multiply(halfWidth) + up.Multiply(halfHeight));
                    return new JObject { ["message"] = $"Fixture selected and zoomed in {target.Name}." };
                }
                return new JObject { ["message"] = "Fixture selected. Open a plumbing plan or an orthographic 3D view that shows it, then choose Select / zoom fixture again." };
            });
            status.Text = (string)result["message"];
        }

        /// <summary>
        /// Synchronous, returning a completed task so it can run through Run; it writes the
        /// captured JSON only when the dialog is confirmed.
        /// </summary>
        private Task SavePayload()
        {
            if (payload == null) throw new InvalidOperationException("Scan fixtures first.");
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Plumbing scan (*.json)|*.json", FileName = "plumbing-fixtures.json" };
            if (dialog.ShowDialog(this) == true) System.IO.File.WriteAllText(dialog.FileName, payload.ToString());
            return Task.CompletedTask;
        }

        private async Task Stage()
        {
            if (!scanPreviewValid)
                throw new InvalidOperationException(
                    "Scan fixtures against the current shared-room catalog before staging.");
            if (payload == null) throw new InvalidOperationException("Scan fixtures first.");
            // The import is created once per scan with a copy of the payload and the scan's retry
            // key; later calls only resend review changes.
            if (staged == null)
                staged = await api.PlumbingRequestAsync("POST", $"projects/{ProjectId}/plumbing/imports/", new JObject { ["payload"] = payload.DeepClone(), ["idempotency_key"] = retryKey });
            if ((string)staged["status"] != "pending") throw new InvalidOperationException("This scan is no longer pending. Scan again.");
            var changes = new JObject();
            // Only rows with a manual room assignment or a changed exclusion are sent, keyed by
            // unique id; a row moved to room 7 sends {"room_id": 7, "assignment_provenance": …}.
            foreach (PlumbingReviewRow item in rows)
            {
                var change = new JObject();
                if (item.ManualAssignment)
                {
                    change["room_id"] = item.RoomId;
                    change["assignment_provenance"] = "Reviewed in Revit plumbing export against fixture location";
                }
                if (item.ExclusionChanged) change["excluded"] = item.Excluded;
                if (change.Count > 0) changes[item.UniqueId] = change;
            }
            // The review response replaces staged, and its per-fixture results rebuild each row's
            // baseline, action and notes.
            staged = await api.PlumbingRequestAsync("POST", $"projects/{ProjectId}/plumbing/review/{staged["id"]}/", new JObject { ["fixtures"] = changes });
            foreach (JToken change in (JArray)staged["fixtures"])
            {
                // Server results are matched back to rows by unique id; an id with no row throws.
                PlumbingReviewRow item = rows.First(r => r.UniqueId == (string)change["element_unique_id"]);
                item.Change = (string)change["action"];
                item.Initialize((int?)change["room_id"], (bool)change["excluded"]);
                item.Notes = string.Join("; ", ((JArray)change["conflicts"]).Values<string>()) + " " + (string)change["unresolved_reason"];
            }
            // Dirty is cleared last, after the row updates above, so change notifications those
            // updates raise do not leave the review marked dirty.
            grid.Items.Refresh(); reviewDirty = false;
            status.Text = $"Import #{staged["id"]} staged. Review the change column and conflicts. {((JArray)staged["missing_fixture_ids"]).Count} existing fixtures will be marked missing: {string.Join(", ", ((JArray)staged["missing_fixture_ids"]).Values<int>())}. Commit applies this reviewed change set atomically.";
        }

        private async Task Commit()
        {
            // A staged review that was edited after staging must be staged again before it can be
            // committed.
            if (staged == null || reviewDirty) throw new InvalidOperationException("Stage/update the review and inspect its changes before committing.");
            // The review token from the latest Stage response is sent with the commit request.
            JToken result = await api.PlumbingRequestAsync("POST", $"projects/{ProjectId}/plumbing/commit/{staged["id"]}/", new JObject { ["review_token"] = staged["review_token"] });
            // Marking the local copy committed disables Commit when Run refreshes the actions.
            staged["status"] = "committed";
            status.Text = $"Import #{result["session_id"]} committed. Added {result["added"]}, updated {result["updated"]}, missing {result["missing"]}. Open the project's Plumbing workspace to classify fixtures and connect systems.";
        }
    }
}
