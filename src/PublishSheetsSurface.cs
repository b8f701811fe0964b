/*
 * Builds the publish pane as a WPF DockPanel whose public controls are wired and driven by outside
 * code. The constructor stacks the project, account, filter, PDF, advanced and Mark-review
 * sections in a top header, with progress, status and action buttons in a bottom footer, and the
 * sheet grid filling the space between them. The public Set methods later switch parts of the pane
 * on or off as project, package, Mark-check and busy state change. ReadPdfSettings and
 * LoadPdfSettings convert between the PDF controls and a JSON object, passing it through
 * PublicationPdfSettings.Validate in both directions.
 */
namespace BrariVia;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Data;
using Newtonsoft.Json.Linq;

/// <summary>Native Revit WPF source review, filtering, selection, packet, and publish state.</summary>
public sealed class PublishSheetsSurface : DockPanel
{
    /// <summary>Exposes the Project value to callers.</summary>
    public readonly ComboBox Project = new() { MinWidth = 210, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>Exposes the Target value to callers.</summary>
    public readonly ComboBox Target = new() { MinWidth = 260, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>Exposes the Source value to callers.</summary>
    public readonly ComboBox Source = new() { MinWidth = 260, DisplayMemberPath = "Name", SelectedValuePath = "Id" };
    /// <summary>Exposes the RegistrationDiscipline value to callers.</summary>
    public readonly ComboBox RegistrationDiscipline = new()
    {
        MinWidth = 135,
        ItemsSource = new[] { "mechanical", "plumbing", "architectural", "other" }
    };
    /// <summary>Exposes the Search value to callers.</summary>
    public readonly TextBox Search = new() { MinWidth = 200 };
    /// <summary>Exposes the Discipline value to callers.</summary>
    public readonly ComboBox Discipline = new() { MinWidth = 140 };
    /// <summary>Exposes the SheetSet value to callers.</summary>
    public readonly ComboBox SheetSet = new() { MinWidth = 160 };
    /// <summary>Exposes the PackagePicker value to callers.</summary>
    public readonly ComboBox PackagePicker = new() { MinWidth = 180, MaxWidth = 260, DisplayMemberPath = nameof(PublicationChoice.Name) };
    /// <summary>Exposes the SetPackage value to callers.</summary>
    public readonly Button SetPackage = Button("Set for selected");
    /// <summary>Exposes the package selector shown beside sheet actions.</summary>
    public readonly WrapPanel PackageControls = new() { Visibility = Visibility.Collapsed };
    /// <summary>Exposes the PackageColumn value to callers.</summary>
    public readonly DataGridTemplateColumn PackageColumn = new() { Header = "Package", Width = 190, Visibility = Visibility.Collapsed };
    /// <summary>Exposes the Sheets value to callers.</summary>
    public readonly DataGrid Sheets = Grid(), Links = Grid(), Preflight = Grid();
    /// <summary>Exposes the IncludeModel value to callers.</summary>
    public readonly CheckBox IncludeModel = new() { Content = "Include model data", IsChecked = true },
        RunQc = new() { Content = "Run model QC", IsChecked = true }, LocalOnly = new() { Content = "Save locally instead of uploading" };
    /// <summary>Exposes the Proceed value to callers.</summary>
    public readonly CheckBox Proceed = new() { Content = "Publish with these unmatched Marks", Visibility = Visibility.Collapsed,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>Exposes the Folder value to callers.</summary>
    public readonly TextBox Folder = new() { MinWidth = 280, IsReadOnly = true };
    /// <summary>Exposes the Status value to callers.</summary>
    public readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 22,
        MaxHeight = 64, Margin = new Thickness(0, 8, 0, 4) },
        Selection = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) },
        HistorySummary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) },
        PublishBlocked = new() { TextWrapping = TextWrapping.Wrap, Foreground =
            new SolidColorBrush(Color.FromRgb(238, 190, 100)), Margin = new Thickness(0, 5, 0, 0) };
    /// <summary>Exposes the Advanced value to callers.</summary>
    public readonly Expander Advanced = new() { Header = "Advanced", Margin = new Thickness(0, 4, 0, 6) };
    /// <summary>Exposes the PdfSettings value to callers.</summary>
    public readonly Expander PdfSettings = new() { Header = "PDF settings · Sheet size · Color · Vector", Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>Exposes the Paper value to callers.</summary>
    public readonly ComboBox Paper = new() { MinWidth = 160, ItemsSource = PublicationPdfSettings.Papers },
        Orientation = new() { MinWidth = 115, ItemsSource = PublicationPdfSettings.Orientations },
        PdfScale = new() { MinWidth = 110, ItemsSource = new[] { "100%", "Fit to page", "50%", "25%", "200%" } },
        PdfColor = new() { MinWidth = 115, ItemsSource = PublicationPdfSettings.Colors },
        PdfQuality = new() { MinWidth = 100, ItemsSource = PublicationPdfSettings.Qualities },
        RasterQuality = new() { MinWidth = 115, ItemsSource = PublicationPdfSettings.Rasters };
    /// <summary>Exposes the Rasterize value to callers.</summary>
    public readonly CheckBox Rasterize = new() { Content = "Raster processing" },
        HideCrops = new() { Content = "Hide crop boundaries", IsChecked = true },
        HideScopes = new() { Content = "Hide scope boxes", IsChecked = true },
        HideReferences = new() { Content = "Hide reference planes", IsChecked = true },
        HideUnreferenced = new() { Content = "Hide unreferenced view tags", IsChecked = true };
    /// <summary>Exposes the SavePdfDefaults value to callers.</summary>
    public readonly Button SavePdfDefaults = Button("Save PDF defaults");
    /// <summary>Exposes the Sources value to callers.</summary>
    public readonly Expander Sources = new() { Header = "Linked models and source options", Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>Exposes the Registration value to callers.</summary>
    public readonly WrapPanel Registration = new() { Visibility = Visibility.Collapsed };
    /// <summary>Exposes the SourceStatus value to callers.</summary>
    public readonly TextBlock SourceStatus = new() { Text = "Choose a project to load this model's registration.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) },
        MarkStatus = new() { Text = "Equipment Marks will be checked before capture.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0), MaxWidth = 540 };
    /// <summary>Exposes the PacketOptions value to callers.</summary>
    public readonly Expander PacketOptions = new() { Header = "Saved packets and folder", Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>Exposes the Progress value to callers.</summary>
    public readonly ProgressBar Progress = new()
    {
        Minimum = 0,
        Maximum = 1,
        Height = 4,
        Margin = new Thickness(0, 6, 0, 0),
        Visibility = Visibility.Collapsed
    };
    /// <summary>Exposes the MarkReview value to callers.</summary>
    public readonly Expander MarkReview = new() { Header = "Review unmatched equipment", Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
    /// <summary>Exposes the Publish value to callers.</summary>
    public readonly Button Publish = Button("Publish sheets"), Cancel = Button("Cancel"), CheckMarks = Button("Check Marks"),
        ModelQcSettings = Button("Model QC settings"), Refresh = Button("Reload sheets"),
        RegisterHost = Button("Register this model"), DistinctCopy = Button("Register distinct copy"), RegisterLinks = Button("Register included links"), SaveMappings = Button("Save mappings"), SelectShown = Button("Select shown"),
        Clear = Button("Clear selection"), SelectElement = Button("Select in Revit"), Browse = Button("Choose folder"),
        Resume = Button("Open saved packet"), NewCapture = Button("New capture"),
        SignIn = Button("Sign in"), SignOut = Button("Sign out");
    /// <summary>Exposes the AccountStatus value to callers.</summary>
    public readonly TextBlock AccountStatus = new() { Text = "Account / sign in", TextWrapping = TextWrapping.Wrap };
    /// <summary>Exposes the RefreshStatus value to callers.</summary>
    public readonly Button RefreshStatus = Button("Refresh server status"), OpenWorkspace = Button("Open in BrariVia"), ViewChecks = Button("View checks");
    /// <summary>Exposes the Editing value to callers.</summary>
    public readonly List<Control> Editing = new();

    /// <summary>Initializes the surface and wires its event handlers.</summary>
    /// <param name="model">Publishable Revit model name.</param>
    /// <param name="origin">Server origin used for the environment label.</param>
    public PublishSheetsSurface(string model, string? origin = null)
    {
        // LastChildFill lets the last child added, the Sheets grid, take all the space left
        // between the top header and the bottom footer. This is why Sheets is added to Children
        // after the footer.
        this.Margin = new Thickness(16);
        LastChildFill = true;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Publish sheets", FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = model, Margin = new Thickness(0, 3, 0, 6) });
        // When no origin is supplied, the environment label is computed from a fixed default
        // origin rather than left empty.
        header.Children.Add(new TextBlock { Text = AddinSessionClient.EnvironmentLabel(origin ?? "https://www.brarivia.example"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        var projectPanel = new WrapPanel();
        header.Children.Add(projectPanel);
        Field(projectPanel, "Project", Project);
        var accountPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) };
        AccountStatus.MaxWidth = 370;
        AccountStatus.VerticalAlignment = VerticalAlignment.Center;
        AccountStatus.Margin = new Thickness(0, 0, 12, 0);
        accountPanel.Children.Add(AccountStatus);
        // This replaces the "Sign in" label set in the field initializer, because the button shown
        // in the account row is used to switch accounts.
        SignIn.Content = "Switch account";
        accountPanel.Children.Add(SignIn);
        accountPanel.Children.Add(SignOut);
        projectPanel.Children.Add(accountPanel);
        header.Children.Add(SourceStatus);

        var stack = new StackPanel();
        // The scroll viewer caps the Advanced section at 200 pixels, so a long list of linked
        // models cannot push the sheet grid out of a narrow pane.
        Advanced.Content = new ScrollViewer { Content = stack, MaxHeight = 200,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var topFields = new WrapPanel();
        Field(topFields, "Publish to", Target);
        Field(topFields, "Model source (automatic)", Source);
        Field(topFields, "Model discipline", RegistrationDiscipline);
        stack.Children.Add(topFields);
        var sources = new StackPanel();
        Sources.Content = sources;
        stack.Children.Add(Sources);
        var registration = new WrapPanel();
        sources.Children.Add(registration);
        // These buttons go into this local panel, not into the Registration field.
        foreach (var b in new[] { RegisterHost, RegisterLinks, SaveMappings, DistinctCopy }) registration.Children.Add(b);
        sources.Children.Add(new TextBlock { Text = "Include only links whose registered source and physical occurrence key you have reviewed. Phases follow the displayed Revit views.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) });
        Links.MaxHeight = 145;
        Links.ItemsSource = null;
        // Each link row is bound two-way by property name: Included, ModelId, Occurrence and
        // Discipline are written back to the row object as soon as they change.
        Links.Columns.Add(new SingleClickCheckBoxColumn { Header = "Include", Binding = TwoWay("Included") });
        Links.Columns.Add(Column("Linked model", "Name", 230, false));
        Links.Columns.Add(Column("State", "State", 80, false));
        Links.Columns.Add(new DataGridComboBoxColumn { Header = "Registered source", SelectedValueBinding = TwoWay("ModelId"), DisplayMemberPath = "Name", SelectedValuePath = "Id", Width = 240 });
        Links.Columns.Add(new DataGridTextColumn { Header = "Physical occurrence key", Binding = TwoWay("Occurrence"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        Links.Columns.Add(new DataGridComboBoxColumn { Header = "Register link as", SelectedItemBinding = TwoWay("Discipline"), ItemsSource = new[]{"architectural","mechanical","plumbing","other"}, Width = 140 });
        sources.Children.Add(Links);
        var filters = new WrapPanel();
        header.Children.Add(filters);
        Field(filters, "Find sheet number or title", Search);
        Field(filters, "Discipline", Discipline);
        Field(filters, "Sheet set", SheetSet);
        // Selection is the text block placed after the filter buttons in the same wrap row.
        foreach (var b in new[] { SelectShown, Clear, Refresh }) filters.Children.Add(b);
        filters.Children.Add(Selection);

        // The package picker and its bulk-apply button share the filter row, and they stay
        // collapsed until SetPackages receives at least one choice in editable mode.
        Field(PackageControls, "Package", PackagePicker);
        PackageControls.Children.Add(SetPackage);
        filters.Children.Add(PackageControls);
        SetPackage.ToolTip = "Apply this package to sheets checked for publishing.";
        SetPackage.Click += (_, __) => ApplyPackageToSelected();
        header.Children.Add(HistorySummary);

        var pdf = new StackPanel();
        PdfSettings.Content = pdf;
        header.Children.Add(PdfSettings);
        // The raw paper names are wrapped as Id/Name pairs so that SelectedValue stays the raw Id
        // while the display is friendlier. For example, "Default" is shown as "Use sheet size",
        // and underscores become spaces.
        Paper.ItemsSource = PublicationPdfSettings.Papers
            .Select(p => new PublicationHistoryChoice { Id = p, Name = p == "Default" ? "Use sheet size" : p.Replace('_', ' ') }).ToList();
        Paper.DisplayMemberPath = "Name"; Paper.SelectedValuePath = "Id";
        // Color ids are mapped the same way: "BlackLine" is shown as "Black and white",
        // "GrayScale" as "Grayscale", and any other id as "Color". SelectedValue still returns the
        // raw id.
        PdfColor.ItemsSource = PublicationPdfSettings.Colors
            .Select(p => new PublicationHistoryChoice { Id = p, Name = p == "BlackLine" ? "Black and white" : p == "GrayScale" ? "Grayscale" : "Color" }).ToList();
        PdfColor.DisplayMemberPath = "Name"; PdfColor.SelectedValuePath = "Id";
        var pdfRow = new WrapPanel();
        Field(pdfRow, "Paper size", Paper); Field(pdfRow, "Orientation", Orientation); Field(pdfRow, "Scale", PdfScale);
        Field(pdfRow, "Color", PdfColor); Field(pdfRow, "Quality (DPI)", PdfQuality); Field(pdfRow, "Raster quality", RasterQuality);
        pdf.Children.Add(pdfRow);
        var pdfFlags = new WrapPanel();
        foreach (var c in new[] { Rasterize, HideCrops, HideScopes, HideReferences, HideUnreferenced })
        { c.Margin = new Thickness(0, 4, 14, 4); pdfFlags.Children.Add(c); }
        pdf.Children.Add(pdfFlags);
        pdf.Children.Add(SavePdfDefaults);
        SavePdfDefaults.HorizontalAlignment = HorizontalAlignment.Left;
        // priorPaper is captured by the handler below so that it can tell a switch away from
        // "Default" apart from a switch between two explicit sizes.
        string priorPaper = "Default";
        // With "Default" (sheet size), orientation and scale are disabled and forced back to 100%
        // and Auto. When leaving Default for an explicit size such as A3, the scale jumps to "Fit
        // to page". Moving from A3 to A4 keeps whatever scale the user had chosen.
        Paper.SelectionChanged += (_, __) => {
            string p = Paper.SelectedValue as string ?? "Default";
            bool changesSize = p != "Default";
            Orientation.IsEnabled = PdfScale.IsEnabled = changesSize;
            if (changesSize && priorPaper == "Default") PdfScale.SelectedItem = "Fit to page";
            if (!changesSize) { PdfScale.SelectedItem = "100%"; Orientation.SelectedItem = "Auto"; }
            priorPaper = p;
        };
        // The initial load runs before the summary handlers below are attached. The expander
        // header therefore keeps its initializer text until the first change made by the user or
        // by a later LoadPdfSettings call.
        LoadPdfSettings(PublicationPdfSettings.Defaults());
        foreach (var combo in new[] { Paper, Orientation, PdfScale, PdfColor, PdfQuality, RasterQuality })
            combo.SelectionChanged += (_, __) => UpdatePdfSummary();
        Rasterize.Checked += (_, __) => UpdatePdfSummary(); Rasterize.Unchecked += (_, __) => UpdatePdfSummary();

        header.Children.Add(Advanced);
        // PdfSettings, Advanced and MarkReview each collapse the other two when they open, so only
        // one of these tall sections takes header space at a time.
        PdfSettings.Expanded += (_, __) => { Advanced.IsExpanded = false; MarkReview.IsExpanded = false; };
        Advanced.Expanded += (_, __) => { PdfSettings.IsExpanded = false; MarkReview.IsExpanded = false; };

        // Sheet selection is the publish task. In narrow Revit dockable panes, keep it
        // intentionally narrow: secondary options remain behind disclosures.
        Sheets.ToolTip = "Double-click a sheet's discipline to edit its published label. Blank is allowed.";

        var marks = new WrapPanel();
        header.Children.Add(marks);
        marks.Children.Add(CheckMarks);
        marks.Children.Add(MarkStatus);
        marks.Children.Add(Proceed);
        var markReview = new StackPanel();
        MarkReview.Content = markReview;
        header.Children.Add(MarkReview);
        SelectElement.HorizontalAlignment = HorizontalAlignment.Left;
        MarkReview.Expanded += (_, __) => { Advanced.IsExpanded = false; PdfSettings.IsExpanded = false; };
        markReview.Children.Add(SelectElement);
        Preflight.MaxHeight = 120;
        // The preflight columns bind to lowercase property paths (mark, family, type, note), which
        // differ from the PascalCase names used by the sheet rows.
        Preflight.Columns.Add(Column("Mark", "mark", 130)); Preflight.Columns.Add(Column("Family", "family", 240));
        Preflight.Columns.Add(Column("Type", "type", 180)); Preflight.Columns.Add(Column("Review", "note", 1, true));
        markReview.Children.Add(Preflight);

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        Children.Add(footer);

        var runOptions = new WrapPanel();
        foreach (var c in new[] { IncludeModel, RunQc, LocalOnly }) { c.Margin = new Thickness(0, 6, 18, 6); runOptions.Children.Add(c); }
        runOptions.Children.Add(ModelQcSettings);
        stack.Children.Add(runOptions);
        var folderRow = new WrapPanel();
        Field(folderRow, "Packet folder", Folder);
        folderRow.Children.Add(Browse);
        folderRow.Children.Add(Resume);
        PacketOptions.Content = folderRow;
        stack.Children.Add(PacketOptions);
        // Opening the packet options collapses the link sources and the Mark review, but it leaves
        // PdfSettings and Advanced open.
        PacketOptions.Expanded += (_, __) => { Sources.IsExpanded = false; MarkReview.IsExpanded = false; };
        footer.Children.Add(Progress);
        footer.Children.Add(Status);
        footer.Children.Add(PublishBlocked);
        // Publish can be disabled by SetPublishBlocked. Showing tooltips on disabled controls
        // keeps the blocking reason readable on hover.
        ToolTipService.SetShowOnDisabled(Publish, true);
        AutomationProperties.SetName(PublishBlocked, "Publish blocked reason");
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Publish.Background = new SolidColorBrush(Color.FromRgb(37, 99, 177));
        Publish.Foreground = Brushes.White;
        Publish.FontWeight = FontWeights.SemiBold;
        Publish.MinWidth = 150;
        // IsDefault makes Enter trigger Publish. Cancel starts disabled and is enabled only
        // through SetBusy.
        Publish.IsDefault = true; Cancel.IsEnabled = false; NewCapture.Content = "Publish more sheets"; NewCapture.Visibility = Visibility.Collapsed;
        // The status, checks and workspace buttons start collapsed, so outside code must make them
        // visible when they apply.
        RefreshStatus.Visibility = ViewChecks.Visibility = OpenWorkspace.Visibility = Cancel.Visibility = Visibility.Collapsed;
        foreach (var b in new[] { RefreshStatus, ViewChecks, OpenWorkspace, NewCapture, Cancel, Publish }) buttons.Children.Add(b);
        footer.Children.Add(buttons);

        // Sheet rows are PublicationSheetRow objects. Column order matters because SetPackages
        // addresses the Title column by index 2.
        Sheets.Columns.Add(new SingleClickCheckBoxColumn { Header = "Publish", Binding = TwoWay(nameof(PublicationSheetRow.Selected)), Width = 65 });
        Sheets.Columns.Add(Column("Sheet", nameof(PublicationSheetRow.Number), 110));
        Sheets.Columns.Add(Column("Title", nameof(PublicationSheetRow.Title), 1, true));
        // Each row gets its own revision-history combo, filled from that row's Histories and
        // writing the chosen Id back to HistoryId. A FrameworkElementFactory is used because the
        // template is built in code.
        var historyFactory = new FrameworkElementFactory(typeof(ComboBox));
        historyFactory.SetBinding(ComboBox.ItemsSourceProperty, new Binding(nameof(PublicationSheetRow.Histories)));
        historyFactory.SetValue(ComboBox.DisplayMemberPathProperty, "Name");
        historyFactory.SetValue(Selector.SelectedValuePathProperty, "Id");
        historyFactory.SetBinding(Selector.SelectedValueProperty, TwoWay(nameof(PublicationSheetRow.HistoryId)));
        historyFactory.SetValue(AutomationProperties.NameProperty, "Sheet revision history");
        Sheets.Columns.Add(new DataGridTemplateColumn { Header = "Revision history", Width = 225,
            CellTemplate = new DataTemplate { VisualTree = historyFactory } });
        Sheets.Columns.Add(PackageColumn);
        // The editing style limits a published discipline label to 100 characters and draws the
        // edit box in the dark theme colors. A blank value is still accepted.
        var disciplineEditor = new Style(typeof(TextBox));
        disciplineEditor.Setters.Add(new Setter(TextBox.MaxLengthProperty, 100));
        disciplineEditor.Setters.Add(new Setter(TextBox.BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(31, 41, 55))));
        disciplineEditor.Setters.Add(new Setter(TextBox.ForegroundProperty, Brushes.Gainsboro));
        disciplineEditor.Setters.Add(new Setter(TextBox.BorderBrushProperty,
            new SolidColorBrush(Color.FromRgb(91, 164, 232))));
        disciplineEditor.Setters.Add(new Setter(TextBox.BorderThicknessProperty, new Thickness(1)));
        disciplineEditor.Setters.Add(new Setter(TextBox.PaddingProperty, new Thickness(2, 0, 2, 0)));
        Sheets.Columns.Add(new DataGridTextColumn { Header = "Discipline", Binding = TwoWay(nameof(PublicationSheetRow.Discipline)), EditingElementStyle = disciplineEditor, IsReadOnly = false, Width = 150 });
        // The status cell repeats its own text as a tooltip, so messages cut off at the 190-pixel
        // width can still be read in full.
        var status = Column("Status", nameof(PublicationSheetRow.Status), 190);
        status.ElementStyle = new Style(typeof(TextBlock));
        status.ElementStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(PublicationSheetRow.Status))));
        Sheets.Columns.Add(status);
        Children.Add(Sheets);
        // Disable controls that would mutate or reselect while a packet is active.
        Editing.AddRange(new Control[] { Project, Target, Source, RegistrationDiscipline, Links, Sheets, Search, Discipline, SheetSet, IncludeModel, RunQc, ModelQcSettings, LocalOnly, Browse, RegisterHost, DistinctCopy, RegisterLinks, SaveMappings, CheckMarks, Proceed,
            Refresh, SelectShown, Clear, SignIn, SignOut, Resume, NewCapture, RefreshStatus, SelectElement });
        // PdfSettings, Advanced, SavePdfDefaults and the package controls join the list that
        // SetBusy disables. Publish and Cancel are left out because SetBusy sets them explicitly.
        Editing.AddRange(new Control[] { PdfSettings, Advanced, SavePdfDefaults });
        Editing.AddRange(new Control[] { PackagePicker, SetPackage });
    }

    /// <summary>Populates a sheet's publication package choice in the shared list.</summary>
    /// <param name="choices">Applicable Revit package choices.</param>
    /// <param name="readOnly">Indicates whether issued sheet data must remain read-only.</param>
    public void SetPackages(IReadOnlyList<PublicationChoice> choices, bool readOnly = false)
    {
        // An empty choice list hides both the package column and the bulk controls, and it leaves
        // the picker with no selection (index -1).
        bool any = choices.Count > 0;
        PackageColumn.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // Index 2 is the Title column. Its minimum width is raised to 180 when the package column
        // shares the row, and relaxed to 20 when it does not.
        Sheets.Columns[2].MinWidth = any ? 180 : 20;
        PackageColumn.IsReadOnly = readOnly;
        // Read-only mode still shows the column but hides the bulk picker, so issued sheets show
        // their package without offering any way to change it.
        PackageControls.Visibility = any && !readOnly ? Visibility.Visible : Visibility.Collapsed;
        PackagePicker.ItemsSource = choices;
        PackagePicker.SelectedIndex = any ? 0 : -1;
        // The cell template is rebuilt on each call. In read-only mode it is a TextBlock bound to
        // PackageLabel. Otherwise it is a ComboBox listing the row's Packages and writing the
        // selection back to Package.
        var factory = new FrameworkElementFactory(readOnly ? typeof(TextBlock) : typeof(ComboBox));
        if (readOnly) factory.SetBinding(TextBlock.TextProperty, new Binding("PackageLabel"));
        else
        {
            factory.SetBinding(ComboBox.ItemsSourceProperty, new Binding("Packages"));
            factory.SetValue(ComboBox.DisplayMemberPathProperty, "Name");
            factory.SetBinding(Selector.SelectedItemProperty, TwoWay("Package"));
            factory.SetValue(AutomationProperties.NameProperty, "Sheet package");
        }
        PackageColumn.CellTemplate = new DataTemplate { VisualTree = factory };
    }

    /// <summary>Applies selected value to each selected row.</summary>
    public void ApplyPackageToSelected()
    {
        // The method does nothing when the bulk controls are hidden, when SetPackage is disabled
        // (for example while SetBusy(true) is in effect), or when the picker holds no
        // PublicationChoice.
        if (PackageControls.Visibility != Visibility.Visible || !SetPackage.IsEnabled ||
            PackagePicker.SelectedItem is not PublicationChoice choice) return;
        // Commit any in-progress cell edit before iterating,
        // so a bulk set cannot bypass or lose a pending combo selection.
        if (!Sheets.CommitEdit(DataGridEditingUnit.Cell, true) ||
            !Sheets.CommitEdit(DataGridEditingUnit.Row, true)) return;
        // Only rows whose Publish box is checked receive the chosen package. Rows that are merely
        // highlighted in the grid are not affected.
        foreach (var row in Sheets.ItemsSource.OfType<PublicationSheetRow>().Where(r => r.Selected)) row.Package = choice;
    }

    /// <summary>Controls the visible source mode after project resolution.</summary>
    /// <param name="hasProject">True when a project has been chosen.</param>
    /// <param name="registered">True when the host model is registered for publishing.</param>
    public void SetSourceState(bool hasProject, bool registered)
    {
        // The source combo can be used only once a project exists. The status line then tells the
        // user whether the host model is already registered or will be linked to the project at
        // publish time.
        Source.IsEnabled = hasProject;
        Registration.Visibility = Visibility.Collapsed;
        SourceStatus.Text = !hasProject ? "Choose a project to load this model's registration."
            : (registered ? "Select sheets and publish. Existing sheet histories and issued sets are retained."
                          : "This model will be linked to the selected project automatically when you publish.");
    }

    /// <summary>Summarizes equipment Mark review and exposes the proceed choice.</summary>
    /// <param name="unmatched">Count of unmatched Revit Marks.</param>
    /// <param name="emptyCatalog">True when no equipment catalog is available.</param>
    public void SetMarkReview(int unmatched, bool emptyCatalog)
    {
        // With 0 unmatched, the text reports that all Marks match. With 3 unmatched and an empty
        // catalog, it reads "3 unmatched · this project has no terminal units or AHUs to match
        // against".
        MarkStatus.Text = unmatched == 0 ? "Equipment Marks checked · all match."
            : emptyCatalog ? $"{unmatched} unmatched · this project has no terminal units or AHUs to match against."
            : $"{unmatched} unmatched equipment Marks · review them or acknowledge below.";
        // The proceed checkbox and the review expander appear only for a positive count, so a
        // count of zero (or less) hides both.
        Proceed.Visibility = unmatched > 0 ? Visibility.Visible : Visibility.Collapsed;
        MarkReview.Visibility = unmatched > 0 ? Visibility.Visible : Visibility.Collapsed;
        MarkReview.Header = $"Review {unmatched} unmatched equipment Marks";
    }

    /// <summary>Shows packet progress and the current stage.</summary>
    /// <param name="completed">Number of completed work items.</param>
    /// <param name="total">Total work item count.</param>
    /// <param name="stage">Human-readable operation stage.</param>
    public void SetProgress(int completed, int total, string stage)
    {
        // The bar is made visible here but is never hidden by this class.
        Progress.Visibility = Visibility.Visible;
        // The maximum is kept at least 1, so a total of 0 still gives a valid range. For example,
        // 3 of 10 fills 30%, and 0 of 0 shows an empty bar.
        Progress.Maximum = Math.Max(1, total);
        Progress.Value = completed;
        Status.Text = stage;
    }

    /// <summary>Disables mutation while packet work runs and shows cancellation.</summary>
    /// <param name="busy">True while publication work is in progress.</param>
    public void SetBusy(bool busy)
    {
        // Every control in Editing follows the busy flag, which keeps the project, sheets and
        // settings fixed while packet work runs.
        foreach (var c in Editing) c.IsEnabled = !busy;
        // Publish is enabled again on SetBusy(false) whatever reason SetPublishBlocked showed
        // earlier. A block stays in force only if SetPublishBlocked is called again after this.
        Publish.IsEnabled = !busy;
        Cancel.IsEnabled = busy;
        Cancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Explains and disables Publish when a selected sheet/package cannot be published exactly.</summary>
    /// <param name="reason">Blocking reason, or null when Publish is available.</param>
    public void SetPublishBlocked(string? reason)
    {
        // Publish is enabled when the reason is null, empty or whitespace. Only a null reason
        // hides the warning line and restores the default tooltip.
        Publish.IsEnabled = string.IsNullOrWhiteSpace(reason);
        PublishBlocked.Text = reason is null ? "" : "Publish blocked: " + reason;
        PublishBlocked.Visibility = reason is null ? Visibility.Collapsed : Visibility.Visible;
        Publish.ToolTip = reason ?? "Publish the selected sheets to BrariVia";
    }

    /// <summary>Reads the current PDF options with their defaults.</summary>
    public JObject ReadPdfSettings()
    {
        // Missing selections fall back to Default paper, Auto orientation, 100%, Color, 300 DPI
        // and High raster quality. For scale, "Fit to page" gives zoom_mode fit with zoom_percent
        // 100, while "50%" gives actual with 50. Vector is true unless Raster processing is
        // checked.
        return PublicationPdfSettings.Validate(new JObject
        {
            ["paper_format"] = Paper.SelectedValue as string ?? "Default",
            ["orientation"] = Orientation.SelectedItem as string ?? "Auto",
            ["zoom_mode"] = PdfScale.SelectedItem as string == "Fit to page" ? "fit" : "actual",
            ["zoom_percent"] = PdfScale.SelectedItem as string == "Fit to page" ? 100 : int.Parse((PdfScale.SelectedItem as string ?? "100%").TrimEnd('%')),
            ["color"] = PdfColor.SelectedValue as string ?? "Color",
            ["quality_dpi"] = (PdfQuality.SelectedItem as int?) ?? 300,
            ["raster_quality"] = RasterQuality.SelectedItem as string ?? "High",
            ["vector"] = !(Rasterize.IsChecked ?? false),
            ["hide_crop_boundaries"] = HideCrops.IsChecked == true,
            ["hide_scope_boxes"] = HideScopes.IsChecked == true,
            ["hide_reference_planes"] = HideReferences.IsChecked == true,
            ["hide_unreferenced_view_tags"] = HideUnreferenced.IsChecked == true
        });
    }

    /// <summary>Loads a canonical PDF-option object into the native controls.</summary>
    public void LoadPdfSettings(JObject supplied)
    {
        // Paper is set first, so its change handler may reset orientation and scale. Orientation
        // and scale are assigned after it, so the loaded values win. For scale, zoom_mode "fit"
        // selects "Fit to page", and a zoom_percent of 25 selects "25%".
        var s = PublicationPdfSettings.Validate(supplied);
        Paper.SelectedValue = (string)s["paper_format"]!;
        Orientation.SelectedItem = (string)s["orientation"]!;
        PdfScale.SelectedItem = (string)s["zoom_mode"]! == "fit" ? "Fit to page" : s["zoom_percent"]?.ToString() + "%";
        PdfColor.SelectedValue = (string)s["color"]!;
        PdfQuality.SelectedItem = (int)s["quality_dpi"]!;
        RasterQuality.SelectedItem = (string)s["raster_quality"]!;
        Rasterize.IsChecked = !(bool)s["vector"]!;
        HideCrops.IsChecked = (bool)s["hide_crop_boundaries"]!;
        HideScopes.IsChecked = (bool)s["hide_scope_boxes"]!;
        HideReferences.IsChecked = (bool)s["hide_reference_planes"]!;
        HideUnreferenced.IsChecked = (bool)s["hide_unreferenced_view_tags"]!;
    }

    /// <summary>
    /// PropertyChanged makes checkbox and combo changes reach the bound row immediately rather than
    /// when focus leaves the cell.
    /// </summary>
    private static Binding TwoWay(string path) => new(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
    /// <summary>
    /// The same grid settings are shared by Sheets, Links and Preflight: no generated columns, no
    /// added or deleted rows, fixed 28-pixel rows, and extended multi-row selection.
    /// </summary>
    private static DataGrid Grid() => new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
        RowHeight = 28, HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        SelectionMode = DataGridSelectionMode.Extended, EnableRowVirtualization = true, MinHeight = 60,
        Background = new SolidColorBrush(Color.FromRgb(17, 24, 39)), Foreground = Brushes.Gainsboro, BorderThickness = new Thickness(0) };
    /// <summary>
    /// The width is read as pixels unless stretch is set. For example, width 1 with stretch gives
    /// 1*, so that column takes the remaining grid width.
    /// </summary>
    private static DataGridTextColumn Column(string name, string path, double width, bool stretch = false) =>
        new() { Header = name, Binding = new Binding(path), IsReadOnly = true, Width = new DataGridLength(width, stretch ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel) };
    /// <summary>
    /// This factory is named after the Button type and is called by the field initializers, giving
    /// every button the same margin, padding and minimum height.
    /// </summary>
    private static Button Button(string label) => new() { Content = label, Margin = new Thickness(0, 5, 8, 5), Padding = new Thickness(10, 6, 10, 6), MinHeight = 30, VerticalAlignment = VerticalAlignment.Bottom };
    /// <summary>
    /// The label is stacked above the control, and the same title becomes the control's automation
    /// name, so screen readers announce the visible label.
    /// </summary>
    private static void Field(Panel panel, string title, Control control)
    {
        var group = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
        group.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 3) });
        group.Children.Add(control);
        panel.Children.Add(group);
        AutomationProperties.SetName(control, title);
    }
    /// <summary>Applies the dark publisher theme to a window.</summary>
    public static void ApplyTheme(Window window)
    {
        window.Background = new SolidColorBrush(Color.FromRgb(17, 24, 39));
        window.Foreground = Brushes.Gainsboro;
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 12;
        var controlStyle = new Style(typeof(Control));
        controlStyle.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Segoe UI")));
        controlStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        window.Resources.Add(typeof(Control), controlStyle);
        foreach (var t in new[] { typeof(TextBox), typeof(PasswordBox), typeof(Button), typeof(ComboBox), typeof(DatePicker) })
        {
            // Each per-type style is based on the shared font style, so inputs and buttons keep
            // Segoe UI at 12 while getting the dark fill, border and a 28-pixel minimum height.
            var s = new Style(t, controlStyle);
            s.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(31, 41, 55))));
            s.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Gainsboro));
            s.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(71, 85, 105))));
            s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            s.Setters.Add(new Setter(Control.MinHeightProperty, 28.0));
            s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 3, 5, 3)));
            window.Resources.Add(t, s);
        }
        var header = new Style(typeof(DataGridColumnHeader));
        header.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(31, 41, 55))));
        header.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Gainsboro));
        header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
        window.Resources.Add(typeof(DataGridColumnHeader), header);
        var grid = new Style(typeof(DataGrid));
        grid.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(17, 24, 39))));
        grid.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Gainsboro));
        grid.Setters.Add(new Setter(DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.Column));
        grid.Setters.Add(new Setter(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.Horizontal));
        grid.Setters.Add(new Setter(DataGrid.HorizontalGridLinesBrushProperty, new SolidColorBrush(Color.FromRgb(51, 65, 85))));
        window.Resources.Add(typeof(DataGrid), grid);
        var cell = new Style(typeof(DataGridCell));
        cell.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        cell.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cell.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        // Selected cells switch to a blue fill with white text. Unselected cells stay transparent
        // so the dark row background shows through.
        var cellSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        cellSelected.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(30, 64, 107))));
        cellSelected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        cell.Triggers.Add(cellSelected);
        window.Resources.Add(typeof(DataGridCell), cell);
        var row = new Style(typeof(DataGridRow));
        row.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(17, 24, 39))));
        row.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Gainsboro));
        window.Resources.Add(typeof(DataGridRow), row);
        // Entries from PublisherTheme.xaml are copied last through the indexer, so any key they
        // share with the styles added above replaces that style.
        var theme = new ResourceDictionary { Source = new Uri("/BrariVia;component/PublisherTheme.xaml", UriKind.Relative) };
        foreach (var key in theme.Keys) window.Resources[key] = theme[key];
    }

    private void UpdatePdfSummary()
    {
        // The summary uses the raw paper id and the friendly color name. For example, Default
        // paper, black-and-white color and Raster processing produce "PDF settings · Sheet size ·
        // Black and white · Raster".
        string size = Paper.SelectedValue as string ?? "Default";
        string color = (PdfColor.SelectedItem as PublicationHistoryChoice)?.Name ?? "Color";
        PdfSettings.Header = $"PDF settings · {(size == "Default" ? "Sheet size" : size.Replace('_', ' '))} · {color} · {((Rasterize.IsChecked ?? false) ? "Raster" : "Vector")}";
    }
}
