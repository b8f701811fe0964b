/*
 * Drives a Revit window that captures selected sheets into a sealed local packet and uploads that
 * packet to the BrariVia drawing publisher. The constructor wires the UI events, and nearly every
 * action goes through Run, which allows one operation at a time behind the busy flag and gives
 * each one its own cancellation source. Signing in loads the projects. Choosing a project loads
 * its model registrations, open change requests, existing sheet histories and an equipment Mark
 * preflight. Publish validates the choices, captures each selected sheet through the Revit
 * external event, seals packet.json and then uploads it. Once a packet exists, the planning inputs
 * are locked and a timer polls the server's processing and checks until they reach a terminal
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia;

/// <summary>
/// The window has two modes. While packet is null it is planning a capture, and user edits drive
/// the history and package defaults. Once packet is set, by a finished capture or by OpenPacket,
/// the UI shows that saved packet, and Publish uploads its exact files instead of capturing again.
/// </summary>
public sealed class PublishSheetsWindow : Window
{
    private readonly PlumbingDocumentContext context;
    private readonly PlumbingExternalEvent handler;
    /// <summary>
    /// The API client is configured for the drawing publisher endpoint. It is used for the project,
    /// registration, change-request, publication and upload calls, and for sign-in and sign-out.
    /// </summary>
    private readonly ApiService api = new() { UseDrawingPublisherEndpoint = true };
    private readonly PublishSheetsSurface ui;
    private readonly ObservableCollection<PublicationSheetRow> rows = new();
    /// <summary>
    /// Discipline edits are kept here, keyed by sheet unique id with ordinal comparison. LoadSheets
    /// rebuilds rows from the catalog, and this map lets an edited discipline survive a catalog
    /// refresh or a new capture.
    /// </summary>
    private readonly Dictionary<string, string> disciplineOverrides = new(StringComparer.Ordinal);
    private readonly ObservableCollection<PublicationLinkRow> links = new();
    /// <summary>
    /// Holds every registration in the selected project, including other model identities. It feeds
    /// the registration column of the link grid, while the Source combo is filtered down to this
    /// model's identity.
    /// </summary>
    private readonly ObservableCollection<PublicationChoice> sourceChoices = new();
    private JObject catalog;
    /// <summary>
    /// Holds the registrations of the selected project, filled by LoadProject. modelRegistrations
    /// holds every registration of this model's identity across projects, and LoadProjects uses it
    /// to choose a default project.
    /// </summary>
    private JArray registrations = new();
    private JArray modelRegistrations = new();
    /// <summary>
    /// Null means the sheet histories for the current project and source have not loaded yet.
    /// UpdatePublishState then shows a loading block, and Publish refuses to start.
    /// </summary>
    private JObject revisionTargets;
    /// <summary>
    /// Set while code, rather than the user, assigns history or package values to rows. While it is
    /// set, the row change handler neither records a package choice nor re-derives a package
    /// default.
    /// </summary>
    private bool applyingPackages;
    private readonly PublicationPackages packages = new();
    private int unmatchedMarks;
    private JObject packet;
    private string packetFolder, workspace;
    private PublicationCaptureLog captureLog;
    /// <summary>
    /// Holds the project, source identity and preflight result of the last Mark check. Preflight
    /// compares a new check against it so that an acknowledgement given for one result does not
    /// carry over to a different one.
    /// </summary>
    private JObject reviewedMarks;
    /// <summary>
    /// polling stops a timer tick from starting a second status read while an earlier one is still
    /// awaiting the server.
    /// </summary>
    private bool busy, polling, closed;
    /// <summary>
    /// StopFeedbackWatch increments this counter. A poll that began before the stop sees a
    /// different value when it finishes and leaves the timer interval alone.
    /// </summary>
    private int watchGeneration;
    /// <summary>
    /// cancellation exists only while Run is executing an action. feedbackCancellation exists only
    /// while status polling is active.
    /// </summary>
    private CancellationTokenSource cancellation, feedbackCancellation;
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private PublicationFeedback feedback;
    private QcResultsWindow checksWindow;
    /// <summary>
    /// Records the session owner shown most recently. Activated compares it with the live session
    /// so that a sign-in or sign-out that happened while the window was inactive reloads or clears
    /// the account's projects.
    /// </summary>
    private string displayedAccount;

    public PublishSheetsWindow(PlumbingDocumentContext documentContext, JObject sheetCatalog, PlumbingExternalEvent external)
    {
        context = documentContext;
        catalog = sheetCatalog;
        handler = external;
        Title = "BrariVia — Publish Sheets";
        Width = 1240;
        Height = 870;
        MinWidth = 1020;
        MinHeight = 740;
        PublishSheetsSurface.ApplyTheme(this);
        ui = new(context.Name, ApiService.DrawingPublisherApiUrl);
        Content = ui;
        ui.Sheets.ItemsSource = rows;
        // Column index 3 of the link grid is a combo column, and its choices are all of the
        // project's registrations in sourceChoices. The DistinctCopy button is hidden for cloud
        // documents.
        ui.Links.ItemsSource = links;
        ((DataGridComboBoxColumn)ui.Links.Columns[3]).ItemsSource = sourceChoices;
        ui.DistinctCopy.Visibility = context.Cloud ? Visibility.Collapsed : Visibility.Visible;
        // Each link in the document becomes a row. Its State text, either "Loaded" or "Unloaded",
        // is compared literally later by LoadMappings, Bindings and RegisterLinks.
        foreach (var choice in context.Links)
            links.Add(new PublicationLinkRow { UniqueId = choice.ElementUniqueId, Identity = choice.Identity, Name = choice.Name, State = choice.Loaded ? "Loaded" : "Unloaded" });
        ui.SetSourceState(false, false);
        LoadSheets();
        // The filter is attached after LoadSheets has filled the rows. Search, discipline and
        // sheet-set changes only refresh the view; they do not rebuild the rows.
        CollectionViewSource.GetDefaultView(rows).Filter = item => Filter((PublicationSheetRow)item);
        ui.Search.TextChanged += (_, _) => RefreshFilter();
        ui.Discipline.SelectionChanged += (_, _) => RefreshFilter();
        ui.SheetSet.SelectionChanged += (_, _) => RefreshFilter();
        // ui.Sheets.Items is the filtered view, so Select shown selects only the rows that pass
        // the current filter. Clear, below, walks every row, including hidden ones.
        ui.SelectShown.Click += (_, _) =>
        {
            foreach (PublicationSheetRow sheet in ui.Sheets.Items) sheet.Selected = true;
            UpdateSelection();
        };
        ui.Clear.Click += (_, _) =>
        {
            foreach (PublicationSheetRow sheet in rows) sheet.Selected = false;
            UpdateSelection();
        };
        // Clearing the project empties the package choices. A new project is loaded only when
        // idle, because LoadProjects sets SelectedValue while busy and then calls LoadProject
        // itself; the busy check stops that selection change from triggering a second load.
        ui.Project.SelectionChanged += async (_, _) =>
        {
            if (ui.Project.SelectedValue is not int) { ui.SetPackages(Array.Empty<PublicationChoice>(), false); return; }
            if (!busy) await Run(LoadProject);
        };
        // A source change reloads open change requests, histories and the Mark preflight, but only
        // in planning mode. With a packet loaded, the source is fixed to the packet's.
        ui.Source.SelectionChanged += async (_, _) =>
        { if (!busy && packet is null) await Run(async () => { await LoadTargets(); await LoadRevisionTargets(); await Preflight(); }); };
        ui.Target.SelectionChanged += (_, _) => UpdatePublishState();
        ui.Proceed.Checked += (_, _) => UpdatePublishState();
        ui.Proceed.Unchecked += (_, _) => UpdatePublishState();
        ui.SavePdfDefaults.Click += async (_, _) => await Run(() => { SavePdfDefaults(); ui.Status.Text = "PDF defaults saved for this BrariVia account."; return Task.CompletedTask; });
        ui.Publish.Click += async (_, _) => await Run(Publish);
        // Cancel only signals the token. The Revit call already running completes, and files that
        // were already written remain on disk.
        ui.Cancel.Click += (_, _) => { cancellation?.Cancel(); ui.Status.Text = "Cancelling after the current Revit operation; completed packet files remain available."; };
        // Refresh reads the catalog again from the document through the external event. LoadSheets
        // keeps the selection and the discipline overrides, and the histories are then re-resolved
        // against the new rows.
        ui.Refresh.Click += async (_, _) => await Run(async () =>
        {
            catalog = await handler.Invoke((_, document) => SheetPublicationCapture.Catalog(document));
            LoadSheets();
            await LoadRevisionTargets();
        });
        ui.RegisterHost.Click += async (_, _) => await Run(() => RegisterHost(false));
        ui.DistinctCopy.Click += async (_, _) => await Run(() => RegisterHost(true));
        ui.RegisterLinks.Click += async (_, _) => await Run(RegisterLinks);
        ui.SaveMappings.Click += async (_, _) => await Run(() =>
        {
            SaveMappings();
            ui.Status.Text = "Reviewed physical occurrence mappings saved for this model and project.";
            return Task.CompletedTask;
        });
        ui.CheckMarks.Click += async (_, _) => await Run(async () => await Preflight());
        ui.ModelQcSettings.Click += async (_, _) => await Run(async () =>
        {
            // QC settings can change only before a capture, because a sealed packet records the QC
            // results it was captured with.
            if (packet is not null)
                throw new InvalidOperationException("Start a new capture before changing its immutable QC results.");
            int project = ProjectId;
            string name = (ui.Project.SelectedItem as PublicationChoice)?.Name ?? "Project #" + project;
            // The settings dialog is opened inside handler.Invoke, so it runs in the external
            // event with the active document. The JObject carries back whether the user saved.
            JObject result = await handler.Invoke((_, document) =>
            {
                QcSettingsWindow window = new(document, api, context.Name, project, name) { Owner = this };
                return new JObject { ["saved"] = window.ShowDialog() == true };
            });
            ui.Status.Text = (bool)result["saved"]
                ? "Model QC settings saved for " + name + ". They apply to the next sheet capture."
                : "Model QC settings unchanged.";
        });
        // The Sources and Mark review expanders are mutually exclusive; opening one collapses the
        // other.
        ui.Sources.Expanded += (_, _) => ui.MarkReview.IsExpanded = false;
        ui.MarkReview.Expanded += (_, _) => ui.Sources.IsExpanded = false;
        ui.SelectElement.Click += async (_, _) => await Run(SelectElement);
        ui.Browse.Click += (_, _) => ChooseFolder();
        ui.Resume.Click += async (_, _) => await Run(OpenPacket);
        // New capture discards the packet, the feedback watch and the log, re-reads the catalog
        // and reloads the projects, which returns the window to planning mode.
        ui.NewCapture.Click += async (_, _) => await Run(async () =>
        {
            ResetFeedback(); captureLog = null; packet = null; packetFolder = workspace = null;
            ui.Publish.Content = "Publish sheets";
            catalog = await handler.Invoke((_, document) => SheetPublicationCapture.Catalog(document));
            rows.Clear(); LoadSheets(); await LoadProjects(); ui.Status.Text = "Select sheets and publish.";
        });
        ui.SignIn.Click += async (_, _) => await Run(async () =>
        {
            // After a successful sign-in in planning mode, the projects are reloaded, and clearing
            // them first happens only when the signed-in account differs from the displayed one.
            // With a packet loaded, only the saved target is redisplayed, because the packet fixes
            // project, source and change request.
            if (ShowSharedSignIn())
            {
                if (packet is null)
                {
                    if (displayedAccount != api.SessionOwner)
                        ClearAccountProjects();
                    await LoadProjects();
                }
                else
                {
                    ShowPacketTarget();
                    ui.Status.Text = "Signed in. The saved packet retains its original project, source and change request.";
                }
            }
        });
        ui.SignOut.Click += async (_, _) => await Run(async () =>
        {
            ResetFeedback();
            bool confirmed = await api.LogoutAsync();
            // Project data is cleared only in planning mode; a loaded packet stays visible so it
            // can be uploaded after signing in again.
            if (packet is null)
                ClearAccountProjects();
            ui.Status.Text = confirmed
                ? "Signed out of every BrariVia add-in tool."
                : "Signed out on this computer. Server sign-out could not be confirmed.";
        });
        // When the window regains focus and the session owner has changed, it clears feedback and
        // either redisplays the packet target or reloads the projects for the new session. Nothing
        // happens while busy.
        Activated += async (_, _) =>
        {
            if (!busy && displayedAccount != api.SessionOwner)
                await Run(async () =>
                {
                    ResetFeedback();
                    if (packet is not null) ShowPacketTarget();
                    else
                    {
                        ClearAccountProjects();
                        if (api.HasSavedSession) await LoadProjects();
                    }
                });
        };
        ui.RefreshStatus.Click += async (_, _) => await Run(RefreshStatus);
        ui.ViewChecks.Click += (_, _) => OpenChecks();
        statusTimer.Tick += async (_, _) => await PollStatus();
        // Closed sets the closed flag that ReadStatus and PollStatus check after each await, so a
        // late response does not update a closed window.
        Closed += (_, _) => { closed = true; StopFeedbackWatch(); checksWindow?.Close(); };
        ui.OpenWorkspace.Click += (_, _) =>
        { if (workspace is not null) Process.Start(new ProcessStartInfo(workspace) { UseShellExecute = true }); };
        // The window cannot close while an operation runs. Closing cancels that operation and asks
        // the user to close again afterwards.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true; cancellation?.Cancel();
            ui.Status.Text = "Cancelling. Close the publisher after the active operation finishes.";
        };
        // On first load, sign-in is offered only when there is no saved session. If the user
        // cancels the dialog, nothing loads.
        Loaded += async (_, _) => await Run(async () =>
        {
            if (!api.HasSavedSession && !ShowSharedSignIn()) return;
            if (api.HasSavedSession) await LoadProjects();
        });
        ui.Status.Text = "Select sheets and publish to BrariVia.";
        UpdatePublishState();
    }

    /// <summary>
    /// These properties throw when nothing is selected. Callers rely on that exception reaching
    /// Run, which shows its text as the status.
    /// </summary>
    private int ProjectId => ui.Project.SelectedValue as int? ?? throw new InvalidOperationException("Choose the project explicitly.");
    private int SourceId => ui.Source.SelectedValue as int? ?? throw new InvalidOperationException("Register and select this model's source.");
    private bool ShowSharedSignIn()
    {
        LoginWindow login = new(api, ApiService.DrawingPublisherApiUrl) { Owner = this };
        login.ShowDialog();
        return login.IsLoginSuccessful;
    }

    private void ClearAccountProjects()
    {
        ui.Project.ItemsSource = ui.Source.ItemsSource = ui.Target.ItemsSource = null;
        packages.Clear();
        ui.SetPackages(Array.Empty<PublicationChoice>(), false);
        registrations = new();
        modelRegistrations = new();
        revisionTargets = null;
        sourceChoices.Clear();
        ResetMarkReview();
        ui.SetSourceState(false, false);
    }

    private void DisplayAccount()
    {
        displayedAccount = api.SessionOwner;
        ui.AccountStatus.Text = "Account · " + api.AccountDescription;
        ui.SignOut.IsEnabled = !busy && api.HasSavedSession;
        ui.SignIn.Content = api.HasSavedSession ? "Switch account" : "Sign in";
    }

    /// <summary>
    /// The preferences file is named after the SHA-256 hash of the model identity, as 64 lowercase
    /// hex characters. Each model identity therefore gets its own mappings file, and a new identity
    /// from RegisterHost(true) starts with a different one.
    /// </summary>
    private string PreferencesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrariVia", $"sheet-publisher-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context.Identity))).ToLowerInvariant()}.json");
    /// <summary>
    /// PDF defaults are keyed by a hash of the server URL, without its trailing slash, joined by
    /// "|" to the account username. Each server and account pair keeps its own defaults.
    /// </summary>
    private string PdfDefaultsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrariVia", $"publisher-pdf-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ApiService.DrawingPublisherApiUrl.TrimEnd('/') + "|" + api.AccountUsername))).ToLowerInvariant()}.json");

    private void LoadSheets()
    {
        // Selection is captured by unique id before the rows are cleared, so sheets that still
        // exist in the new catalog stay selected.
        var selected = rows.Where(row => row.Selected).Select(row => row.UniqueId).ToHashSet();
        rows.Clear();
        foreach (var sheet in (JArray)catalog["sheets"])
        {
            // A discipline override for the sheet wins over the catalog value, and a missing
            // catalog value becomes an empty string so the discipline filter list can skip it.
            var row = new PublicationSheetRow
            {
                UniqueId = (string)sheet["uid"], Number = (string)sheet["number"], Title = (string)sheet["title"],
                Discipline = disciplineOverrides.TryGetValue((string)sheet["uid"], out string discipline) ? discipline : (string)sheet["discipline"] ?? ""
            };
            row.Selected = selected.Contains((string)sheet["uid"]);
            // The row handler keeps the discipline override and, in planning mode, records the
            // user's package choice. A new history re-derives the package default, but only once
            // histories have loaded and no programmatic assignment is in progress.
            row.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName == nameof(PublicationSheetRow.Discipline)) disciplineOverrides[row.UniqueId] = row.Discipline;
                if (!applyingPackages && packet is null)
                {
                    if (change.PropertyName == nameof(PublicationSheetRow.Package)) packages.Remember(row.UniqueId, row.PackageId);
                    if (change.PropertyName == nameof(PublicationSheetRow.HistoryId) && revisionTargets is not null) ApplyPackageDefault(row);
                }
                UpdateSelection();
            };
            rows.Add(row);
        }
        // Index 0 of both filter lists is an "All" entry, and Filter treats SelectedIndex 0 as no
        // filter. The discipline list is the distinct non-empty row disciplines in sorted order.
        ui.Discipline.ItemsSource = new[] { "All disciplines" }.Concat(rows.Select(row => row.Discipline).Where(value => value.Length > 0).Distinct().OrderBy(value => value)).ToList();
        ui.Discipline.SelectedIndex = 0;
        ui.SheetSet.ItemsSource = new[] { "All sheets" }.Concat(((JObject)catalog["sets"]).Properties().Select(property => property.Name)).ToList();
        ui.SheetSet.SelectedIndex = 0;
        UpdateSelection();
    }

    private bool Filter(PublicationSheetRow row)
    {
        // The search matches case-insensitively against "Number Title". For example, "m-101 level"
        // matches a sheet numbered M-101 titled "Level 1 Plan".
        string search = ui.Search.Text.Trim();
        if (search.Length > 0 && !(row.Number + " " + row.Title).Contains(search, StringComparison.OrdinalIgnoreCase)) return false;
        if (ui.Discipline.SelectedIndex > 0 && row.Discipline != (string)ui.Discipline.SelectedItem) return false;
        // Sheet-set filtering looks the chosen name up in catalog["sets"] and keeps only rows
        // whose unique id appears in that set's array.
        if (ui.SheetSet.SelectedIndex > 0 && !((JArray)catalog["sets"][(string)ui.SheetSet.SelectedItem]).Values<string>().Contains(row.UniqueId)) return false;
        return true;
    }
    private void RefreshFilter() => CollectionViewSource.GetDefaultView(rows)?.Refresh();
    private void UpdateSelection()
    {
        int selected = rows.Count(row => row.Selected);
        // A selected row counts as existing when it has a history other than "new". For example, 5
        // selected sheets with 3 existing histories give "3 existing sheet histories updated · 2
        // new sheets".
        int existing = rows.Count(row => row.Selected && row.HistoryId != "new" && row.HistoryId is not null);
        ui.Selection.Text = selected + " selected · " + rows.Count + " sheets";
        ui.HistorySummary.Text = selected == 0 ? "" : $"{existing} existing sheet histories updated · {selected - existing} new sheets. Issued sets stay unchanged.";
        UpdatePublishState();
    }

    private void UpdatePublishState()
    {
        // The surface can be null here because this method can be reached while the constructor is
        // still running, before ui is assigned.
        if (ui is null) return;
        if (busy)
        {
            ui.Publish.IsEnabled = false; ui.PublishBlocked.Visibility = Visibility.Collapsed; return;
        }
        // A loaded packet only needs a session to upload. When the feedback is terminal, Publish
        // is disabled and its label reports whether the change request was merged or closed.
        if (packet is not null)
        {
            ui.SetPublishBlocked(api.HasSavedSession ? null : "Sign in to upload this saved packet.");
            if (feedback?.Terminal == true)
            {
                ui.Publish.IsEnabled = false; ui.PublishBlocked.Visibility = Visibility.Collapsed;
                ui.Publish.Content = feedback.State == "merged" ? "Published" : "Change request closed";
            }
            return;
        }
        // The shared planning rules are checked first, then loading histories, then history
        // conflicts; the first message found blocks Publish. The source check applies only when a
        // registration for this identity exists but none is selected, because with none registered
        // EnsureSource creates one.
        string blocked = PublicationPlanning.Blocked(api.HasSavedSession, ui.Project.SelectedValue is int,
            PublicationPlanning.SourceCount(registrations, context.Identity) > 0 && ui.Source.SelectedValue is not int, ui.Target.SelectedValue is int,
            rows.Count(row => row.Selected), reviewedMarks is not null, unmatchedMarks, ui.Proceed.IsChecked == true);
        if (blocked is null && revisionTargets is null) blocked = "Loading the existing sheet histories.";
        blocked ??= PublicationPlanning.HistoryConflict(rows.Where(r => r.Selected).Select(r => r.HistoryId));
        ui.SetPublishBlocked(blocked);
        // The label counts the selected rows, for example "Publish 1 sheet" or "Publish 3 sheets".
        if (blocked is null) ui.Publish.Content = "Publish " + rows.Count(row => row.Selected) + " sheet" + (rows.Count(row => row.Selected) == 1 ? "" : "s");
    }
    private void ApplyPacketState()
    {
        // QC settings are editable only when idle, without a packet, and with a project chosen.
        ui.ModelQcSettings.IsEnabled = !busy && packet is null && ui.Project.SelectedValue is int;
        ui.SetSourceState(ui.Project.SelectedValue is int, ui.Source.SelectedValue is int);
        // With a packet loaded, every control that could change the capture is disabled, including
        // the link grid, options, registration buttons and sheet grid. New capture becomes visible
        // as the way back to planning mode.
        if (packet is not null)
            foreach (Control control in new Control[] { ui.Project, ui.Target, ui.Source, ui.RegistrationDiscipline, ui.Sheets, ui.Links, ui.IncludeModel, ui.RunQc, ui.LocalOnly, ui.Browse, ui.RegisterHost, ui.RegisterLinks, ui.DistinctCopy, ui.SaveMappings, ui.Refresh, ui.SelectShown, ui.Clear, ui.CheckMarks, ui.Proceed, ui.SelectElement })
                control.IsEnabled = false;
        ui.OpenWorkspace.IsEnabled = workspace is not null;
        // Refresh status is available only after the server has assigned a publication id, and
        // View checks only once feedback has been read.
        ui.RefreshStatus.IsEnabled = packet?["publication_id"] is not null;
        ui.ViewChecks.IsEnabled = feedback is not null;
        ui.OpenWorkspace.Visibility = workspace is null ? Visibility.Collapsed : Visibility.Visible;
        ui.ViewChecks.Visibility = feedback is null ? Visibility.Collapsed : Visibility.Visible;
        ui.RefreshStatus.Visibility = packet?["publication_id"] is null ? Visibility.Collapsed : Visibility.Visible;
        ui.NewCapture.Visibility = packet is null ? Visibility.Collapsed : Visibility.Visible;
        if (packet is not null) { ui.PdfSettings.IsEnabled = ui.Advanced.IsEnabled = false; }
        UpdatePublishState();
    }

    private void ShowPacketTarget()
    {
        // Replaces each combo's choices with the single value saved in the packet, so the display
        // matches what will be uploaded even when the current account cannot list that project.
        int project = (int)packet["project_id"], model = (int)packet["request"]["model_id"];
        JObject request = (JObject)packet["request"];
        ui.Project.ItemsSource = new[] { new PublicationChoice { Id = project, Name = (string)packet["project_name"] ?? "Saved project #" + project } };
        ui.Project.SelectedValue = project;
        ui.Source.ItemsSource = new[] { new PublicationChoice { Id = model, Name = (string)packet["source_name"] ?? (string)packet["model_name"] + " · #" + model } };
        ui.Source.SelectedValue = model;
        JToken reference = PublicationTarget.Reference(request);
        // A target reference that is not an integer, such as "new", is shown under id 0, the same
        // id LoadTargets uses for a new change request.
        int target = reference.Type == JTokenType.Integer ? (int)reference : 0;
        ui.Target.ItemsSource = new[] { new PublicationChoice { Id = target, Name = PublicationTarget.Label(packet) } };
        ui.Target.SelectedValue = target;
        ui.IncludeModel.IsChecked = (bool)request["options"]["include_model_data"];
        ui.RunQc.IsChecked = (bool)request["options"]["run_model_qc"];
        ui.LocalOnly.IsChecked = false;
        var chosen = PublicationPackages.SavedChoices(packet);
        ui.SetPackages(chosen, true);
        // The rows are rebuilt from the packet's request sheets rather than the live catalog.
        // Every row is selected, and each offers only its saved history as a choice.
        rows.Clear();
        foreach (JToken sheet in (JArray)request["sheets"])
            rows.Add(new PublicationSheetRow
            {
                UniqueId = (string)sheet["unique_id"], Number = (string)sheet["number"], Title = (string)sheet["title"],
                Discipline = (string)sheet["discipline"] ?? "", Selected = true, Status = "Saved packet",
                HistoryId = (string)sheet["sheet_id"] ?? "new", Packages = chosen,
                Package = chosen.FirstOrDefault(p => p.Id == (int?)sheet["package_id"]),
                Histories = new List<PublicationHistoryChoice>
                {
                    new PublicationHistoryChoice { Id = (string)sheet["sheet_id"] ?? "new", Name = sheet["sheet_id"] is null ? "New source sheet" : "Update " + sheet["number"] }
                }
            });
        JObject printSettings = (JObject)request["options"]["pdf"];
        ui.LoadPdfSettings(printSettings);
        UpdateSelection();
        ui.Sources.IsExpanded = ui.MarkReview.IsExpanded = false;
    }

    /// <summary>
    /// Runs one UI operation at a time. A second call while busy returns without doing anything,
    /// and the feedback watch is stopped so a poll cannot overlap the operation.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return;
        StopFeedbackWatch();
        // The finally block disposes the token, clears busy, reapplies the packet-dependent
        // enablement, refreshes the account display and restarts the status watch. Every outcome
        // therefore leaves the window usable.
        busy = true; ui.SetBusy(true); cancellation = new();
        // A cancellation requested through this operation's token is reported as a user cancel.
        // Any other OperationCanceledException is reported as a timeout. Other exceptions show
        // their message, with the packet folder added when a packet exists, and are logged when a
        // capture log is open.
        try { await action(); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { ui.Status.Text = packet is null ? "Capture cancelled. Start a new publication when ready." : "Upload cancelled. The exact saved packet can be retried."; }
        catch (OperationCanceledException ex) { captureLog?.Record("", "Request timed out: " + ex.Message); ui.Status.Text = "The drawing request timed out. Retry the saved packet; received sheets will be kept."; }
        catch (Exception ex) { captureLog?.Record("", "Stopped: " + ex.Message); ui.Status.Text = ex.Message + (packet is null ? "" : " Saved packet: " + packetFolder); }
        finally { cancellation.Dispose(); cancellation = null; busy = false; ui.SetBusy(false); ApplyPacketState(); DisplayAccount(); StartFeedbackWatch(); }
    }

    private async Task LoadProjects()
    {
        ui.Status.Text = "Loading available projects…";
        // The project catalog must be a JSON array; any other shape stops loading with an error.
        JToken result = await api.DrawingRequestAsync("GET", "projects/", null, cancellation.Token);
        if (result is not JArray projectsArray) throw new InvalidOperationException("The server returned an unsupported project catalog.");
        ui.Project.ItemsSource = projectsArray.Select(project => new PublicationChoice { Id = (int)project["id"], Name = (string)project["name"] }).ToList();
        modelRegistrations = await api.PlumbingListAsync("revit-models/?identity=" + Uri.EscapeDataString(context.Identity), cancellation.Token);
        // The default project is chosen from the server projects, this identity's registrations
        // and the saved preferences for this server and account. A null result leaves the choice
        // to the user.
        int? selected = PublicationPlanning.Project(projectsArray, modelRegistrations, context.Identity, ReadPreferences(),
            ApiService.DrawingPublisherApiUrl, api.AccountUsername);
        LoadPdfDefaults();
        ui.Project.SelectedValue = selected;
        // LoadProject is called directly because the SelectionChanged handler ignores changes made
        // while busy.
        if (selected is not null) await LoadProject();
        else ui.Status.Text = "Choose the BrariVia project for this model. It will be remembered after publishing.";
    }
    private async Task LoadProject()
    {
        // Switching project resets everything that belongs to the previous one: packages,
        // histories, feedback, Mark review, log and any packet.
        int project = ProjectId;
        packages.SelectProject(project);
        ui.SetPackages(Array.Empty<PublicationChoice>(), false);
        revisionTargets = null;
        ResetFeedback();
        ResetMarkReview(); captureLog = null;
        packet = null; workspace = null; ui.Publish.Content = "Publish sheets";
        ui.Target.ItemsSource = Array.Empty<PublicationChoice>();
        // The Source combo lists only registrations whose identity equals this model's. It
        // preselects one only when exactly one such registration exists; with two or more, the
        // user must choose.
        registrations = await api.PlumbingListAsync($"revit-models/?project={project}", cancellation.Token);
        sourceChoices.Clear();
        foreach (JToken source in registrations)
            sourceChoices.Add(new PublicationChoice { Id = (int)source["id"], Name = (string)source["display_name"] + " · #" + source["id"] });
        ui.Source.ItemsSource = sourceChoices.Where(source => registrations.Any(r => (int)r["id"] == source.Id && (string)r["identity"] == context.Identity)).ToList();
        var sameIdentity = registrations.Where(r => (string)r["identity"] == context.Identity).ToList();
        ui.Source.SelectedValue = sameIdentity.Count == 1 ? (int?)sameIdentity[0]["id"] : null;
        // Saved mappings may override the source selection. That is why targets and histories load
        // afterwards, against the final source.
        LoadMappings(project);
        await LoadTargets();
        await LoadRevisionTargets();
        ui.Links.Items.Refresh();
        ui.SetSourceState(true, ui.Source.SelectedValue is int);
        ui.RegistrationDiscipline.SelectedItem = PublicationPlanning.Discipline(rows.Select(r => r.Discipline), context.Name);
        await Preflight();
        // When Marks are unmatched, the preflight's review message is left in place instead of the
        // ready message.
        if (unmatchedMarks == 0) ui.Status.Text = "Select sheets and publish.";
    }

    private JObject ReadPreferences()
    {
        if (!File.Exists(PreferencesPath)) return null;
        // A preferences file that is not valid JSON is treated as absent.
        try { return JObject.Parse(File.ReadAllText(PreferencesPath)); } catch (JsonException) { return null; }
    }

    private void LoadPdfDefaults()
    {
        if (!File.Exists(PdfDefaultsPath))
        {
            ui.LoadPdfSettings(PublicationPdfSettings.Defaults());
            return;
        }
        // Unreadable PDF defaults fall back to the built-in defaults, and the status explains the
        // fallback.
        try { ui.LoadPdfSettings(JObject.Parse(File.ReadAllText(PdfDefaultsPath))); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        { ui.LoadPdfSettings(PublicationPdfSettings.Defaults()); ui.Status.Text = "Saved PDF defaults could not be read. Sheet-size defaults are being used."; }
    }

    private void SavePdfDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PdfDefaultsPath));
        SheetPublicationPacket.WriteJson(PdfDefaultsPath, ui.ReadPdfSettings());
    }

    private async Task LoadRevisionTargets()
    {
        if (ui.Project.SelectedValue is not int) return;
        // Histories are filtered by source only when a source is selected; otherwise the
        // project-wide targets are requested.
        string query = ui.Source.SelectedValue is int model ? "?model_id=" + model : "";
        revisionTargets = (JObject)await api.DrawingRequestAsync("GET", $"projects/{ProjectId}/drawings/publication-targets/{query}", null, cancellation.Token);
        // The flag stays set while every row receives histories, a matched history and a package
        // default. The row handlers therefore do not record these values as user choices, and the
        // finally block clears it even if a row throws.
        applyingPackages = true;
        try
        {
            packages.Load(ProjectId, revisionTargets);
            foreach (PublicationSheetRow row in rows)
            {
                row.Histories = PublicationPlanning.Histories(revisionTargets, row.UniqueId);
                row.HistoryId = PublicationPlanning.History(revisionTargets, row.UniqueId, row.Number);
                row.Packages = packages.Choices;
                ApplyPackageDefault(row);
            }
            ui.SetPackages(packages.Choices, false);
            ui.Sheets.Items.Refresh();
        }
        finally { applyingPackages = false; }
        UpdateSelection();
    }

    private void ApplyPackageDefault(PublicationSheetRow row)
    {
        // The previous flag value is restored, not simply cleared, because this method also runs
        // inside LoadRevisionTargets, which must keep the flag set for its remaining rows.
        bool previous = applyingPackages;
        applyingPackages = true;
        try
        {
            int? id = packages.ForSheet(revisionTargets, row.UniqueId, row.HistoryId);
            // When the remembered or derived package is not among the row's choices, the first
            // choice is used. With no choices, Package becomes null.
            row.Package = row.Packages.FirstOrDefault(p => p.Id == id) ?? row.Packages.FirstOrDefault();
        }
        finally { applyingPackages = previous; }
    }
    private async Task EnsureSource()
    {
        // A source is registered automatically only when none is selected and none exists for this
        // identity. If any exists, the user must pick one rather than create a duplicate.
        if (ui.Source.SelectedValue is int) return;
        if (PublicationPlanning.SourceCount(registrations, context.Identity) > 0)
            throw new InvalidOperationException("Choose the matching model source under Advanced.");
        string discipline = ui.RegistrationDiscipline.SelectedItem as string ?? PublicationPlanning.Discipline(rows.Select(r => r.Discipline), context.Name);
        JToken registered = await api.PlumbingRequestAsync("POST", "revit-models/", new JObject
        {
            ["project"] = ProjectId, ["identity"] = context.Identity,
            ["discipline"] = discipline, ["display_name"] = context.Name
        }, cancellation.Token);
        // The new registration is added to the local list so the identity check in Publish and
        // later lookups can find it without reloading.
        registrations.Add(registered.DeepClone());
        sourceChoices.Add(new PublicationChoice { Id = (int)registered["id"], Name = context.Name });
        ui.Source.ItemsSource = sourceChoices;
        ui.Source.SelectedValue = (int)registered["id"];
        ui.SetSourceState(true, true);
    }
    private async Task LoadTargets()
    {
        ui.Target.ItemsSource = Array.Empty<PublicationChoice>();
        // Id 0 stands for a new change request. The server's open change requests for the selected
        // source follow it, keyed by number.
        List<PublicationChoice> choices = new() { new PublicationChoice { Id = 0, Name = "Current · New change request" } };
        if (ui.Source.SelectedValue is int source)
            for (int offset = 0; ; )
            {
                // The server must echo the requested model_id. A response without it is treated as
                // a server that lacks source-aware publishing.
                JToken page = await api.DrawingRequestAsync("GET", $"projects/{ProjectId}/drawings/change-requests/?state=open&model_id={source}&offset={offset}", null, cancellation.Token);
                if ((int?)page["model_id"] != source) throw new InvalidOperationException("This server needs the current sheet-publisher update before source-aware publishing is available.");
                choices.AddRange(((JArray)page["change_requests"]).Select(r => new PublicationChoice { Id = (int)r["number"], Name = "Current · Update #" + r["number"] }));
                int? next = (int?)page["next_offset"];
                if (next is null) break;
                // Paging continues while next_offset is returned. An offset that does not grow, or
                // that exceeds 100000, stops with an error instead of looping. For example,
                // offsets 0, 50 and 100 are accepted; 50 followed by 50 is rejected.
                if (next <= offset || next > 100000) throw new InvalidOperationException("The open change request catalog was incomplete.");
                offset = next.Value;
            }
        ui.Target.ItemsSource = choices;
        // The first open change request, when there is one, is preselected over creating a new
        // one.
        ui.Target.SelectedIndex = choices.Count > 1 ? 1 : 0;
    }

    private void LoadMappings(int project)
    {
        JObject saved = ReadPreferences();
        // Saved preferences apply only when they belong to the same server, account and project.
        // Otherwise the preferences stored with the document are used, if their project matches.
        if (!PublicationPlanning.SavedFor(saved, ApiService.DrawingPublisherApiUrl, api.AccountUsername)) saved = null;
        if ((int?)saved?["project_id"] != project) saved = null;
        if (saved is null && (int?)context.Preferences["project_id"] == project) saved = context.Preferences;
        // A saved source is reapplied only if a registration with that id still exists for this
        // identity.
        if (saved?["model_id"]?.Type == JTokenType.Integer && registrations.Any(r => (int)r["id"] == (int)saved["model_id"] && (string)r["identity"] == context.Identity))
            ui.Source.SelectedValue = (int)saved["model_id"];
        foreach (PublicationLinkRow row in links)
        {
            JToken[] matches = registrations.Where(r => (string)r["identity"] == row.Identity).ToArray();
            // Each link first defaults to its registration when exactly one matches its identity,
            // and starts excluded with no occurrence key. A saved entry may then restore the model
            // id, provided it is one of those matches.
            row.ModelId = matches.Length == 1 ? (int?)matches[0]["id"] : null;
            row.Included = false;
            row.Occurrence = "";
            row.Discipline = matches.Length == 1 ? (string)matches[0]["discipline"] : null;
            JToken entry = (saved?["links"] as JArray)?.FirstOrDefault(l => (string)l["uid"] == row.UniqueId && (string)l["identity"] == row.Identity);
            if (entry is not null)
            {
                int? model = (int?)entry["model_id"];
                if (model is int savedModel && matches.Any(m => (int)m["id"] == savedModel)) row.ModelId = savedModel;
                // A link is included only when saved as enabled and currently loaded, so an
                // unloaded link is never silently published.
                row.Included = (bool?)entry["enabled"] == true && row.State == "Loaded";
                row.Occurrence = (string)entry["occurrence"] ?? "";
                row.Discipline = (string)entry["discipline"] ?? row.Discipline;
            }
        }
    }

    private List<PublicationModelBinding> Bindings()
    {
        // Pending cell and row edits in the link grid are committed first, so a value still being
        // typed is validated and saved.
        ui.Links.CommitEdit(DataGridEditingUnit.Cell, true); ui.Links.CommitEdit(DataGridEditingUnit.Row, true);
        List<PublicationModelBinding> bindings = new();
        foreach (PublicationLinkRow row in links.Where(l => l.Included))
        {
            // Each included link must be loaded, must point to a registration with its own
            // identity, and must have a non-blank occurrence key of at most 255 characters,
            // measured before trimming.
            if (row.State != "Loaded") throw new InvalidOperationException("A selected linked model is unloaded: " + row.Name);
            if (registrations.FirstOrDefault(r => (int?)r["id"] == row.ModelId && (string)r["identity"] == row.Identity) is null)
                throw new InvalidOperationException("Select the registration matching the actual linked model: " + row.Name);
            if (string.IsNullOrWhiteSpace(row.Occurrence) || row.Occurrence.Length > 255)
                throw new InvalidOperationException("Enter the reviewed physical occurrence key for " + row.Name + ". Reuse the key used by your shared room mapping.");
            // A link bound to the host's own source registration cannot use the key "host", which
            // keeps it distinct from the host placement.
            if (row.ModelId == ui.Source.SelectedValue as int? && row.Occurrence.Trim() == "host")
                throw new InvalidOperationException("A linked physical placement needs an occurrence key distinct from the host model.");
            bindings.Add(new PublicationModelBinding { LinkUniqueId = row.UniqueId, Identity = row.Identity, ModelId = row.ModelId.Value, OccurrenceKey = row.Occurrence.Trim() });
        }
        // Two included links with the same model id and trimmed key, for example model 7 with key
        // "north" twice, are rejected.
        if (bindings.GroupBy(b => (b.ModelId, b.OccurrenceKey)).Any(group => group.Count() > 1))
            throw new InvalidOperationException("Two physical placements cannot share the same source model and occurrence key.");
        return bindings;
    }

    private void SaveMappings()
    {
        // Validating the bindings first means invalid mappings are never written to disk.
        Bindings();
        int project = ProjectId;
        // Every link row is saved, including excluded ones, with the server origin and username
        // that LoadMappings checks before reusing the file.
        JObject preferences = new()
        {
            ["project_id"] = project, ["model_id"] = ui.Source.SelectedValue as int?,
            ["server_origin"] = ApiService.DrawingPublisherApiUrl.TrimEnd('/'),
            ["username"] = api.AccountUsername,
            ["links"] = new JArray(links.Select(l => new JObject
            {
                ["uid"] = l.UniqueId, ["identity"] = l.Identity, ["model_id"] = l.ModelId, ["enabled"] = l.Included,
                ["occurrence"] = l.Occurrence, ["discipline"] = l.Discipline
            }))
        };
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath));
        SheetPublicationPacket.WriteJson(PreferencesPath, preferences);
    }
    private async Task RegisterHost(bool copy)
    {
        int project = ProjectId;
        string discipline = ui.RegistrationDiscipline.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(discipline))
            throw new InvalidOperationException("Choose the model discipline above, then select Register this model.");
        // A distinct copy first asks the document for a new source identity. context.Identity
        // changes, so the registration, PreferencesPath and later lookups all use the new value.
        if (copy)
        {
            var result = await handler.Invoke((_, document) => new JObject { ["identity"] = PlumbingScanner.RegisterDistinctCopy(document) });
            context.Identity = (string)result["identity"];
        }
        await api.PlumbingRequestAsync("POST", "revit-models/", new JObject
        { ["project"] = project, ["identity"] = context.Identity, ["discipline"] = discipline, ["display_name"] = context.Name }, cancellation.Token);
        // Reloading the project makes the new registration selectable and re-runs targets,
        // histories and the preflight.
        await LoadProject();
        if (copy) ui.Status.Text = "Distinct model copy registered. Save the Revit document to retain this source identity.";
    }
    private async Task RegisterLinks()
    {
        int project = ProjectId;
        var linked = links.Where(l => l.Included && l.State == "Loaded").ToArray();
        // Only included, loaded links with no registration for their identity are registered, and
        // each of them must have a discipline first.
        var unregistered = linked.Where(l => !registrations.Any(r => (string)r["identity"] == l.Identity)).ToArray();
        if (unregistered.Any(l => string.IsNullOrWhiteSpace(l.Discipline))) throw new InvalidOperationException("Choose Register link as for each included unregistered model.");
        foreach (var link in unregistered)
            await api.PlumbingRequestAsync("POST", "revit-models/", new JObject
            { ["project"] = project, ["identity"] = link.Identity, ["discipline"] = link.Discipline, ["display_name"] = link.Name }, cancellation.Token);
        await LoadProject();
        ui.Sources.IsExpanded = true;
        ui.Status.Text = "Link registrations loaded. Review each physical occurrence key and include it explicitly before publishing.";
    }
    private void ResetMarkReview()
    {
        // Clearing the review also unchecks Proceed, so every new review needs a fresh
        // acknowledgement.
        unmatchedMarks = 0; reviewedMarks = null; ui.Proceed.IsChecked = false;
        ui.Proceed.Visibility = Visibility.Collapsed; ui.Preflight.ItemsSource = null;
        ui.MarkReview.IsExpanded = false; ui.MarkReview.Visibility = Visibility.Collapsed;
        ui.MarkStatus.Text = "Equipment Marks will be checked before capture.";
    }
    private async Task<bool> Preflight()
    {
        ui.Status.Text = "Checking equipment Marks against this project's terminal units and AHUs…";
        // The project's terminal unit and AHU labels are fetched and passed to the document check,
        // which reports equipment whose Marks have no matching label.
        JArray terminal = await api.DrawingTargetsAsync(ProjectId, "terminal_unit", cancellation.Token);
        JArray ahu = await api.DrawingTargetsAsync(ProjectId, "ahu", cancellation.Token);
        JObject current = await handler.Invoke((_, document) => SheetPublicationCapture.Preflight(document,
            terminal.Select(target => (string)target["label"]), ahu.Select(target => (string)target["label"])));
        JObject currentReview = new() { ["project"] = ProjectId, ["source"] = context.Identity, ["result"] = current.DeepClone() };
        // The stored review is compared with the new one. If project, source or result differ, the
        // acknowledgement is withdrawn.
        if (!JToken.DeepEquals(currentReview, reviewedMarks)) ui.Proceed.IsChecked = false;
        reviewedMarks = currentReview;
        JArray unmatched = (JArray)current["unmatched"];
        ui.Preflight.ItemsSource = unmatched; unmatchedMarks = unmatched.Count;
        ui.SetMarkReview(unmatched.Count, terminal.Count == 0 && ahu.Count == 0);
        ui.Status.Text = unmatched.Count > 0
            ? "Review the unmatched Marks, then acknowledge them above to continue."
            : "Equipment Marks checked. Ready to publish.";
        // Returns true when nothing is unmatched or the current unmatched set has been
        // acknowledged. Publish stops quietly on false, leaving the review message shown.
        return unmatched.Count == 0 || ui.Proceed.IsChecked == true;
    }

    private async Task SelectElement()
    {
        JToken row = ui.Preflight.SelectedItem as JToken;
        if (row is null) throw new InvalidOperationException("Choose an unmatched equipment row.");
        string uid = (string)row["uid"];
        await handler.Invoke((app, document) =>
        {
            // The element is looked up by unique id inside the Revit call. A deleted element
            // reports that the preflight should be run again.
            Element element = document.GetElement(uid) ?? throw new InvalidOperationException("This element no longer exists. Run the preflight again.");
            app.ActiveUIDocument.Selection.SetElementIds(new[] { element.Id });
            app.ActiveUIDocument.ShowElements(element.Id);
            return new JObject();
        });
    }

    private void ChooseFolder()
    {
        OpenFolderDialog dialog = new() { Title = "Choose the parent folder for local publication packets" };
        if (dialog.ShowDialog(this) == true) ui.Folder.Text = dialog.FolderName;
    }

    private async Task Publish()
    {
        // With a packet loaded, Publish only uploads it; nothing is captured again.
        if (packet is not null) { await Upload(); return; }
        int project = ProjectId;
        // Pending sheet grid edits, such as a discipline or history just typed, are committed
        // before the selection is read.
        ui.Sheets.CommitEdit(DataGridEditingUnit.Cell, true); ui.Sheets.CommitEdit(DataGridEditingUnit.Row, true);
        var selected = rows.Where(row => row.Selected).ToList();
        // Between 1 and 1,000 sheets may be selected.
        if (selected.Count < 1 || selected.Count > 1000) throw new InvalidOperationException("Select between one and 1,000 sheets.");
        int? target = ui.Target.SelectedValue as int?;
        if (target is null) throw new InvalidOperationException("Choose a change request against Current.");
        if (revisionTargets is null) throw new InvalidOperationException("Wait for the existing sheet histories to load.");
        string historyConflict = PublicationPlanning.HistoryConflict(selected.Select(r => r.HistoryId));
        if (historyConflict is not null) throw new InvalidOperationException(historyConflict);
        // Each selected row's history must be one of its own history choices, which guards against
        // a stale value after histories reload.
        if (selected.Any(r => !r.Histories.Any(h => h.Id == r.HistoryId))) throw new InvalidOperationException("Choose a valid revision history for every selected sheet.");
        var bindings = Bindings();
        // The bindings are validated and the preflight re-run before the source is registered or
        // anything is written.
        if (!await Preflight()) return;
        bool model = ui.IncludeModel.IsChecked == true, qc = ui.RunQc.IsChecked == true, local = ui.LocalOnly.IsChecked == true;
        JObject printSettings = ui.ReadPdfSettings();
        await EnsureSource();
        int source = SourceId;
        // The chosen source registration must carry this model's identity. A source belonging to
        // another model cannot be published from here.
        if ((string)registrations.FirstOrDefault(r => (int)r["id"] == source)?["identity"] != context.Identity) throw new InvalidOperationException("The source registration must match this model identity.");
        // Mappings are saved before capture, so the bindings used are remembered even if the
        // capture fails.
        SaveMappings();

        string key = Guid.NewGuid().ToString("D");
        // Each capture gets a new folder named by a GUID under the chosen parent. With no folder
        // chosen, the parent is BrariVia\sheet-publications in local application data. The GUID is
        // also the request key.
        string parent = string.IsNullOrWhiteSpace(ui.Folder.Text)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariVia", "sheet-publications")
            : ui.Folder.Text;
        string folder = Path.Combine(parent, key);
        Directory.CreateDirectory(folder);
        captureLog = new PublicationCaptureLog(folder);
        captureLog.Record("", "Starting capture");
        QcEngine publicationQc = null;
        // One QC engine is built with the project's settings and reused for every sheet. The stamp
        // records the document and link state that each capture is checked against.
        JObject stamp = await handler.Invoke((_, document) =>
        {
            if (qc) publicationQc = new QcEngine(document, QcSettingsStore.LoadProjectSettings(project));
            return SheetPublicationSession.Stamp(document, bindings);
        });
        // The request records the source, identity, add-in and Revit versions, options and target.
        // Sheets are added one per capture. A target of 0 is sent as "new", otherwise as the
        // change request number.
        JObject request = new()
        {
            ["key"] = key, ["schema_version"] = 1, ["model_id"] = source, ["model_identity"] = context.Identity,
            ["addin_version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            ["revit_version"] = (string)catalog["revit_version"], ["revit_user_name"] = (string)catalog["revit_user_name"] ?? "",
            ["options"] = new JObject { ["include_model_data"] = model, ["run_model_qc"] = qc, ["pdf"] = printSettings.DeepClone() },
            ["sheets"] = new JArray(),
            ["change_request_id"] = target == 0 ? new JValue("new") : new JValue(target.Value)
        };
        JArray files = new();
        for (int index = 0; index < selected.Count; index++)
        {
            // Cancellation is checked between sheets. The external call for the current sheet is
            // not interrupted here, but it receives the token.
            cancellation.Token.ThrowIfCancellationRequested();
            PublicationSheetRow row = selected[index]; row.Status = "Capturing";
            ui.SetProgress(index, selected.Count, $"Capturing {index + 1} of {selected.Count} · {row.Number} · elapsed {captureLog.ElapsedText}. Revit is busy reading model data, checking QC and exporting the PDF.");
            captureLog.Record(row.Number, "Starting sheet");
            // Yielding at background priority lets the progress text render before Revit becomes
            // busy with the sheet.
            await Dispatcher.Yield(DispatcherPriority.Background);
            try
            {
                // Each sheet's files get a fresh GUID name, so sheet numbers never become file
                // names and cannot collide.
                string name = Guid.NewGuid().ToString("N"), pdf = Path.Combine(folder, name + ".pdf");
                JObject captured = await handler.Invoke((_, document) =>
                {
                    // Every capture first asserts that the document and links still match the
                    // stamp, so one packet is never mixed from different model states.
                    SheetPublicationSession.AssertUnchanged(document, bindings, stamp);
                    return SheetPublicationCapture.Capture(document, row.UniqueId, source, context.Identity, bindings,
                        pdf, model, qc, project, cancellation.Token, publicationQc, stage => captureLog.Record(row.Number, stage),
                        printSettings);
                });
                captureLog.Record(row.Number, "Normalizing PDF coordinates and writing files");
                // PDF normalization and model writing run on the thread pool, off the UI thread
                // and outside the Revit call.
                JObject normalized = await Task.Run(() => SheetPublicationPacket.Normalize(captured, pdf, printSettings), cancellation.Token);
                JObject sheet = (JObject)normalized["sheet"].DeepClone();
                sheet["discipline"] = row.Discipline.Trim();
                // An existing history adds its sheet id and category; a "new" history sends
                // neither, and the server creates a new sheet.
                if (row.HistoryId != "new" && row.HistoryId is not null) sheet["sheet_id"] = row.HistoryId;
                var history = (revisionTargets?["sheets"] as JArray)?.FirstOrDefault(s => (string)s["id"] == row.HistoryId);
                if (history is not null) sheet["category"] = (string)history["category"] ?? "";
                // The package chosen for the row is written into the sheet entry.
                packages.WriteSheet(sheet, row.PackageId);
                ((JArray)request["sheets"]).Add(sheet);
                string modelPath = null;
                if (model || qc)
                {
                    modelPath = Path.Combine(folder, name + ".json.gz");
                    await Task.Run(() => SheetPublicationPacket.WriteModel(modelPath, normalized), cancellation.Token);
                }
                // Each file entry records the base file names and their SHA-256 hashes. Upload
                // sends the hashes with each file. The model file exists only when model data or
                // QC was requested.
                files.Add(new JObject { ["unique_id"] = row.UniqueId, ["pdf"] = Path.GetFileName(pdf), ["pdf_sha256"] = SheetPublicationPacket.Sha256(pdf), ["model"] = modelPath == null ? null : Path.GetFileName(modelPath), ["model_sha256"] = modelPath == null ? null : SheetPublicationPacket.Sha256(modelPath) });
                row.Status = "Captured"; captureLog.Record(row.Number, "Sheet complete");
                ui.SetProgress(index + 1, selected.Count, $"{index + 1} of {selected.Count} sheets captured · elapsed {captureLog.ElapsedText}.");
            }
            catch (OperationCanceledException) { row.Status = "Capture cancelled"; throw; }
            catch (Exception ex) { row.Status = "Export failed: " + ex.Message; throw new InvalidOperationException(row.Number + ": " + ex.Message, ex); }
        }
        // A final check after the last sheet confirms that the model did not change while the loop
        // ran.
        await handler.Invoke((_, document) =>
        {
            SheetPublicationSession.AssertUnchanged(document, bindings, stamp);
            return new JObject();
        });
        captureLog.Record("", "All sheet captures complete; sealing packet");
        // The packet stores everything needed to upload later without the document: the server
        // origin, project, request, file list, display names and the link bindings used for
        // navigation.
        packet = new JObject
        {
            ["packet_version"] = 1, ["project_id"] = project, ["server_origin"] = ApiService.DrawingPublisherApiUrl.TrimEnd('/'), ["request"] = request, ["files"] = files,
            ["model_name"] = context.Name, ["project_name"] = (ui.Project.SelectedItem as PublicationChoice)?.Name,
            ["source_name"] = (ui.Source.SelectedItem as PublicationChoice)?.Name,
            ["target_name"] = (ui.Target.SelectedItem as PublicationChoice)?.Name,
            ["captured_at"] = DateTime.UtcNow.ToString("O"),
            ["navigation"] = new JObject { ["links"] = new JArray(bindings.Select(b => new JObject { ["link_unique_id"] = b.LinkUniqueId, ["identity"] = b.Identity, ["model_id"] = b.ModelId, ["occurrence_key"] = b.OccurrenceKey })) }
        };
        if (packages.Choices.Count > 0) packet["packages"] = packages.Catalog.DeepClone();
        packetFolder = folder;
        // The packet is sealed before it is written as packet.json.
        SheetPublicationPacket.Seal(packet);
        SheetPublicationPacket.WriteJson(Path.Combine(folder, "packet.json"), packet);
        // ShowPacketTarget switches the window to the packet's saved state. If an upload follows
        // and fails, the label already offers a retry.
        ShowPacketTarget(); ui.Publish.Content = "Retry saved packet";
        // Local-only captures stop here. OpenPacket can upload the same files later.
        if (local)
        {
            ui.Publish.Content = "Upload saved packet";
            ui.Status.Text = "Complete local packet saved: " + folder + ". Open this packet to upload these exact files later.";
            return;
        }
        captureLog.Record("", "Capture complete; starting upload");
        await Upload();
    }

    private Task OpenPacket()
    {
        OpenFolderDialog dialog = new() { Title = "Open a saved BrariVia publication packet" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        JObject opened = SheetPublicationPacket.Open(dialog.FolderName);
        // A packet captured against another server origin is refused, because its project and
        // registration ids would not match.
        if ((string)opened["server_origin"] != ApiService.DrawingPublisherApiUrl.TrimEnd('/')) throw new InvalidOperationException("This packet targets another BrariVia server. Use the matching add-in environment.");
        ResetFeedback();
        packet = opened; packetFolder = dialog.FolderName; captureLog = new PublicationCaptureLog(packetFolder);
        captureLog.Record("", "Opened saved packet for upload");
        workspace = null; ui.Publish.Content = "Upload saved packet";
        ShowPacketTarget();
        ui.Status.Text = $"Saved packet: {opened["model_name"]} · project #{opened["project_id"]} · {((JArray)opened["files"]).Count} sheets. The upload keeps its original project, Current change request and source identity.";
        return Task.CompletedTask;
    }

    private async Task Upload()
    {
        // The packet is re-read from its folder before each upload, so uploads always use the
        // saved packet on disk.
        packet = await Task.Run(() => SheetPublicationPacket.Open(packetFolder), cancellation.Token);
        int project = (int)packet["project_id"];
        string publication = (string)packet["publication_id"];
        JToken created = await api.DrawingRequestAsync("POST", $"projects/{project}/drawings/publications/",
            (JObject)packet["request"], cancellation.Token);
        string serverKey = (string)created["id"];
        // Posting the same request returns the server's publication id. A saved id that differs
        // from it means the packet belongs to another publication, and the upload stops.
        if (string.IsNullOrWhiteSpace(serverKey) || (publication is not null && publication != serverKey))
            throw new InvalidOperationException("The saved packet key belongs to a different publication. Restore the original packet before retrying.");
        publication = serverKey;
        // The publication and change request ids are written back to packet.json at once, so a
        // retry, or opening the folder later, resumes the same publication.
        packet["publication_id"] = publication;
        packet["change_request_id"] = created["change_request_id"]?.DeepClone();
        packet["change_request_number"] = created["change_request_number"]?.DeepClone();
        SheetPublicationPacket.WriteJson(Path.Combine(packetFolder, "packet.json"), packet);
        JToken existing = await api.DrawingRequestAsync("GET", $"projects/{project}/drawings/publications/{publication}/", null, cancellation.Token);
        // The sheets the server already holds are skipped, which lets an interrupted upload resume
        // without sending them again.
        HashSet<string> received = PublicationUploadPlan.ReceivedSheets(packet, existing);
        JArray files = (JArray)packet["files"];
        for (int index = 0; index < files.Count; index++)
        {
            cancellation.Token.ThrowIfCancellationRequested();
            JToken file = files[index];
            string uid = (string)file["unique_id"];
            // Request sheets and file entries were appended together in one loop, so the same
            // index gives a file's sheet number.
            string sheet = (string)packet["request"]["sheets"][index]["number"];
            if (received.Contains(uid))
            {
                PublicationSheetRow done = rows.FirstOrDefault(r => r.UniqueId == uid);
                if (done is not null) done.Status = "Received";
                ui.SetProgress(index + 1, files.Count, $"Already received {index + 1} of {files.Count} · {sheet}");
                captureLog?.Record(sheet, "Already received; file checksums verified");
                continue;
            }
            ui.SetProgress(index, files.Count, $"Uploading {index + 1} of {files.Count} · {sheet}");
            captureLog?.Record(sheet, "Uploading");
            // A model file is sent only when the entry names one. The stored hashes go with the
            // files.
            await api.DrawingUploadSheetAsync(project, publication, uid,
                SheetPublicationPacket.PacketFile(packetFolder, (string)file["pdf"]),
                file["model"]?.Type == JTokenType.String ? SheetPublicationPacket.PacketFile(packetFolder, (string)file["model"]) : null,
                cancellation.Token, (string)file["pdf_sha256"], (string)file["model_sha256"]);
            PublicationSheetRow uploaded = rows.FirstOrDefault(r => r.UniqueId == uid);
            if (uploaded is not null) uploaded.Status = "Received";
        }
        ui.SetProgress(files.Count, files.Count, "Files uploaded · starting server checks");
        captureLog?.Record("", "Uploads complete; finalizing publication");
        // After all files are present, finalize starts server processing, and the first status
        // read follows immediately.
        JToken result = await api.DrawingRequestAsync("POST", $"projects/{project}/drawings/publications/{publication}/finalize/", new JObject(), cancellation.Token);
        SetServerStatus(result);
        await ReadStatus(cancellation.Token);
        ui.Publish.Content = "Retry / check packet";
    }

    private async Task RefreshStatus()
    {
        if (packet?["publication_id"] is null) throw new InvalidOperationException("Upload a saved publication before checking server processing.");
        await ReadStatus(cancellation.Token);
    }

    private async Task ReadStatus(CancellationToken token)
    {
        JObject saved = packet;
        // The packet reference is captured before each await. If a new capture or another packet
        // replaced it, or the window closed, the response is dropped.
        JToken result = await api.DrawingRequestAsync("GET", $"projects/{(int)saved["project_id"]}/drawings/publications/{saved["publication_id"]}/", null, token);
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(packet, saved) || closed) return;
        SetServerStatus(result);
        // The change request id comes from the publication status, falling back to the one saved
        // at upload. Without one, no checks are read.
        string checkRequest = (string)result["change_request_id"] ?? (string)saved["change_request_id"];
        if (string.IsNullOrWhiteSpace(checkRequest)) return;
        JToken checkResult = await api.DrawingRequestAsync("GET", $"projects/{(int)saved["project_id"]}/drawings/change-requests/{Uri.EscapeDataString(checkRequest)}/status/", null, token);
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(packet, saved) || closed) return;
        feedback = PublicationFeedback.Read(checkResult);
        ui.Status.Text = feedback.Summary + ". " + feedback.Guidance;
        ui.Status.ToolTip = "Captured local packet: " + packetFolder;
        ui.ViewChecks.IsEnabled = true;
        checksWindow?.UpdateFeedback(feedback);
        // Polling stops once the checks reach a terminal state. StartFeedbackWatch will not
        // restart it either.
        if (feedback.Terminal) statusTimer.Stop();
    }

    private void StopFeedbackWatch()
    {
        // Incrementing the generation invalidates any poll already in flight. The timer and its
        // token are cleared together.
        statusTimer.Stop(); watchGeneration++;
        feedbackCancellation?.Cancel(); feedbackCancellation?.Dispose(); feedbackCancellation = null;
    }
    private void StartFeedbackWatch()
    {
        // Polling starts only when idle, open, uploaded and not yet terminal. An existing token is
        // kept, and the interval restarts at 10 seconds.
        if (closed || busy || packet?["publication_id"] is null || feedback?.Terminal == true) return;
        feedbackCancellation ??= new();
        statusTimer.Interval = TimeSpan.FromSeconds(10);
        statusTimer.Start();
    }
    private void ResetFeedback()
    {
        // Closing the checks window and dropping feedback hides the results of a previous packet
        // or account.
        StopFeedbackWatch(); feedback = null;
        ui.ViewChecks.IsEnabled = false; ui.Progress.Visibility = Visibility.Collapsed;
        checksWindow?.Close(); checksWindow = null;
    }
    private async Task PollStatus()
    {
        // A tick is ignored while an operation runs, a poll is in flight, the window is closed or
        // the watch is stopped.
        if (busy || polling || closed || feedbackCancellation is null) return;
        polling = true;
        // The generation and token are read before awaiting, so a stop during the read is detected
        // afterwards.
        int generation = watchGeneration;
        CancellationToken token = feedbackCancellation.Token;
        try
        {
            await ReadStatus(token);
            // Each successful poll lengthens the interval by 5 seconds up to 30, for example 10,
            // 15, 20, 25, 30 and then 30. Polls from a stopped watch do not change it.
            if (generation == watchGeneration)
                statusTimer.Interval = TimeSpan.FromSeconds(Math.Min(30, statusTimer.Interval.TotalSeconds + 5));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A failed poll shows the error, tells the checks window about it, and waits 30
            // seconds before the next try. Errors from a stopped watch or closed window are
            // ignored.
            if (generation == watchGeneration && !closed)
            {
                ui.Status.Text = (feedback?.Summary ?? "Publication status") + " · Update unavailable. " + ex.Message + " Retrying in 30 seconds.";
                checksWindow?.ShowFeedbackError(ex.Message);
                statusTimer.Interval = TimeSpan.FromSeconds(30);
            }
        }
        finally { polling = false; }
    }

    private void OpenChecks()
    {
        if (feedback is null) return;
        if (checksWindow is not null) { checksWindow.Activate(); return; }
        // The checks window receives a navigation action that runs through Run and selects the
        // finding's element in the captured source model. It also receives a predicate, so it can
        // tell which findings have a target in this packet.
        checksWindow = new QcResultsWindow(feedback.Result, issue => Run(async () =>
        {
            PublicationNavigationTarget target = PublicationNavigationTarget.Resolve(issue, packet)
                ?? throw new InvalidOperationException("This finding has no verified target in the captured model. Inspect its evidence in BrariVia.");
            await handler.Invoke((app, document) =>
            {
                QcIssueNavigationHandler.NavigatePublication(app, document, target);
                return new JObject();
            });
            ui.Status.Text = "Selected the reported element in its captured source model and phase.";
        }), feedback.Summary, feedback.Guidance, feedback.AgentPrompt,
            issue => PublicationNavigationTarget.Resolve(issue, packet) is not null)
        {
            Owner = this, Title = "BrariVia — Drawing checks"
        };
        PublishSheetsSurface.ApplyTheme(checksWindow);
        // Clearing the reference on close makes the next View checks open a new window instead of
        // activating a closed one.
        checksWindow.Closed += (_, _) => checksWindow = null;
        checksWindow.Show();
    }

    private void SetServerStatus(JToken result)
    {
        // Each row's status becomes the server's status and alignment text, matched by unique id.
        // Sheets without a matching row are ignored.
        foreach (JToken sheet in (JArray)result["sheets"])
        {
            PublicationSheetRow row = rows.FirstOrDefault(r => r.UniqueId == (string)sheet["unique_id"]);
            if (row is not null) row.Status = (string)sheet["status"] + " · " + (string)sheet["alignment"];
        }
        // Only a workspace path beginning with "/?" is used; the first one found is prefixed with
        // the server URL. With none, the Open workspace button stays hidden.
        workspace = ((JArray)result["sheets"]).Select(s => (string)s["workspace_url"])
            .FirstOrDefault(s => s is string value && value.StartsWith("/?"));
        workspace = workspace is null ? null : ApiService.DrawingPublisherApiUrl.TrimEnd('/') + workspace;
        // Sheets with a non-blank error are listed as "number: error" in the status line.
        string[] trackedErrors = ((JArray)result["sheets"]).Where(s => !string.IsNullOrWhiteSpace((string)s["error"])).Select(s => s["number"] + ": " + s["error"]).ToArray();
        // Change request details appear only when the number is an integer, before the publication
        // status and sheet count.
        string change = result["change_request_number"]?.Type != JTokenType.Integer ? "" : $"Current · Change request #{result["change_request_number"]} · {result["change_request_state"]} · Checks: {result["checks_state"]}. ";
        ui.Status.Text = $"{change}Publication {result["status"]} · {((JArray)result["sheets"]).Count} sheets. {(trackedErrors.Length > 0 ? string.Join("; ", trackedErrors) : "Refresh server status to see rendering and alignment results.")} Local packet: {packetFolder}";
    }

}
