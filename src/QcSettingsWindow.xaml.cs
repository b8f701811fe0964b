/*
 * Edits one project's QC settings in a dialog. The constructor loads the stored settings through
 * PublicationQcConfiguration.ForProject and fills three grids: checks, the host's link instances
 * and tag rules. It also builds text boxes at run time for keyword lists and tolerances, each
 * paired with a setter. The settings object changes only on Save, which commits pending grid
 * edits, runs every field setter, copies the rows back, saves through QcSettingsStore and sets
 * DialogResult. Capturing a baseline changes only the link rows, so it is lost unless Save
 * follows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace BrariVia
{
    public partial class QcSettingsWindow : Window
    {
        private readonly int _projectId;
        private readonly QcSettings _settings;
        private readonly List<CheckRow> _checks;
        private readonly List<LinkRow> _links;
        private readonly List<TagRuleRow> _tagRules;
        /// <summary>
        /// Each generated text box is paired with the setter that parses its text into _settings.
        /// Save runs these setters in the order the fields were added.
        /// </summary>
        private readonly List<Tuple<TextBox, Action<string>>> _fields = new List<Tuple<TextBox, Action<string>>>();

        public QcSettingsWindow(Document document, ApiService api, string modelName, int projectId, string projectName)
        {
            InitializeComponent();
            _projectId = projectId;
            _settings = PublicationQcConfiguration.ForProject(
                QcSettingsStore.LoadProjectSettings(projectId), projectId, projectName, ApiService.DrawingPublisherApiUrl);

            HeaderTextBlock.Text = string.Format(
                CultureInfo.InvariantCulture,
                "{0} · {1} · signed in as {2}",
                projectName,
                modelName,
                api != null ? api.AccountUsername : string.Empty);

            // There is one row per catalog entry, in catalog order. A check absent from
            // CheckEnabled starts ticked, as IsCheckEnabled decides.
            _checks = QcEngine.CheckCatalog
                .Select(c => new CheckRow { Id = c.Key, Name = c.Value, Enabled = _settings.IsCheckEnabled(c.Key) })
                .ToList();
            ChecksDataGrid.ItemsSource = _checks;

            var mapped = new HashSet<string>(_settings.StructuralLinkUniqueIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            // Rows cover every link instance in the host, sorted by name. A stored id whose
            // instance is gone gets no row, so the next save drops it from both the mapped ids and
            // the baselines.
            _links = new FilteredElementCollector(document)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .Select(l => new LinkRow
                {
                    Link = l,
                    Name = l.Name,
                    LoadedText = l.GetLinkDocument() != null ? "Yes" : "No",
                    Mapped = mapped.Contains(l.UniqueId),
                    Baseline = _settings.StructuralLinkBaselines.TryGetValue(l.UniqueId, out var baseline) ? baseline : null
                })
                .ToList();
            LinksDataGrid.ItemsSource = _links;

            StrategyColumn.ItemsSource = new[] { "ALL", "SIZE_CHANGE_ONLY" };
            // The four keys are fixed here, and Save writes all four back. A key with no stored
            // rule starts disabled, not required, with strategy ALL.
            _tagRules = new[] { "DUCT", "PIPE", "EQUIPMENT", "TERMINAL" }
                .Select(key =>
                {
                    _settings.TagRules.TryGetValue(key, out var rule);
                    return new TagRuleRow
                    {
                        Key = key,
                        Enabled = rule != null && rule.Enabled,
                        RequireTag = rule != null && rule.RequireTag,
                        Strategy = rule != null && !string.IsNullOrWhiteSpace(rule.Strategy) ? rule.Strategy.Trim().ToUpperInvariant() : "ALL"
                    };
                })
                .ToList();
            TagRulesDataGrid.ItemsSource = _tagRules;

            // A list field shows its keywords joined by ", " and parses them back only at Save.
            AddListField("Pressure plan names contain", _settings.PressurePlanKeywords, v => _settings.PressurePlanKeywords = v);
            AddListField("Gravity plan names contain", _settings.GravityPlanKeywords, v => _settings.GravityPlanKeywords = v);
            AddListField("Ductwork plan names contain", _settings.DuctworkPlanKeywords, v => _settings.DuctworkPlanKeywords = v);
            AddListField("Air balance plan names contain", _settings.AirBalancePlanKeywords, v => _settings.AirBalancePlanKeywords = v);
            AddListField("Zoning plan names contain", _settings.ZoningPlanKeywords, v => _settings.ZoningPlanKeywords = v);
            AddListField("Pressure system classifications", _settings.PressureSystemKeywords, v => _settings.PressureSystemKeywords = v);
            AddListField("Gravity system classifications", _settings.GravitySystemKeywords, v => _settings.GravitySystemKeywords = v);
            AddListField("Vent system classifications", _settings.VentSystemKeywords, v => _settings.VentSystemKeywords = v);
            // A number field shows its value in the current culture, so a user whose decimal
            // separator is a comma types 2,5.
            AddNumberField("Fitting angle tolerance (deg)", _settings.FittingAngleToleranceDegrees, v => _settings.FittingAngleToleranceDegrees = v);
            AddNumberField("Leader angle tolerance (deg)", _settings.LeaderAngleToleranceDegrees, v => _settings.LeaderAngleToleranceDegrees = v);
            AddNumberField("Annotation overlap (%)", _settings.AnnotationOverlapPercent, v => _settings.AnnotationOverlapPercent = v);
            AddNumberField("Air terminal grid tolerance (in)", _settings.GridToleranceInches, v => _settings.GridToleranceInches = v);
            AddNumberField("Duplicate tolerance (in)", _settings.DuplicateToleranceInches, v => _settings.DuplicateToleranceInches = v);
            AddNumberField("Link shift tolerance (in)", _settings.LinkShiftToleranceInches, v => _settings.LinkShiftToleranceInches = v);

            CaptureBaselineButton.Click += CaptureBaselineButton_Click;
            SaveButton.Click += SaveButton_Click;
        }

        private void AddListField(string label, List<string> values, Action<List<string>> apply)
        {
            // Example: "Duct; Supply Air,, " becomes ["Duct", "Supply Air"]. Commas and semicolons
            // both split, items are trimmed, and items that are empty after trimming are dropped.
            // A blank box therefore saves an empty list.
            AddField(label, string.Join(", ", values ?? new List<string>()), text => apply(text
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .Where(v => v.Length > 0)
                .ToList()));
        }

        private void AddNumberField(string label, double value, Action<double> apply)
        {
            AddField(label, value.ToString(CultureInfo.CurrentCulture), text =>
            {
                double number;
                // Unparsable text, zero, negatives and infinities raise FormatException. Save
                // shows its message and stops.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number) || number <= 0d || double.IsInfinity(number))
                {
                    throw new FormatException(label + " must be a positive number.");
                }
                apply(number);
            });
        }

        private void AddField(string label, string text, Action<string> apply)
        {
            // Each call appends an auto-height row with the label in column 0 and the box in
            // column 1, so fields appear in the order they are added.
            var row = FieldsGrid.RowDefinitions.Count;
            FieldsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = new TextBlock { Text = label, Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Text = text, Margin = new Thickness(0, 4, 0, 4) };
            System.Windows.Controls.Grid.SetRow(caption, row);
            System.Windows.Controls.Grid.SetRow(box, row);
            System.Windows.Controls.Grid.SetColumn(box, 1);
            FieldsGrid.Children.Add(caption);
            FieldsGrid.Children.Add(box);
            _fields.Add(Tuple.Create(box, apply));
        }

        private void CaptureBaselineButton_Click(object sender, RoutedEventArgs e)
        {
            // CommitEdit pushes a pending cell edit into its row before the selection is read.
            LinksDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            var selected = LinksDataGrid.SelectedItems.OfType<LinkRow>().ToList();
            if (selected.Count == 0)
            {
                StatusTextBlock.Text = "Select the links whose current position is the baseline.";
                return;
            }

            // Capturing also marks the link mapped, because Save keeps baselines only for mapped
            // rows.
            foreach (var row in selected)
            {
                row.Mapped = true;
                row.Baseline = QcLinkBaseline.Capture(row.Link.GetTotalTransform());
            }
            // Items.Refresh redraws the rows, because LinkRow raises no change notifications.
            LinksDataGrid.Items.Refresh();
            StatusTextBlock.Text = string.Format(CultureInfo.InvariantCulture, "Captured the baseline of {0} link(s). Save to keep it.", selected.Count);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Pending edits in all three grids are committed so that a tick not yet committed
            // reaches its row object.
            LinksDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ChecksDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            TagRulesDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                // The first invalid number stops the save, but the setters that ran before it have
                // already changed _settings in memory.
                foreach (var field in _fields)
                {
                    field.Item2(field.Item1.Text ?? string.Empty);
                }
            }
            catch (FormatException ex)
            {
                StatusTextBlock.Text = ex.Message;
                return;
            }

            foreach (var check in _checks)
            {
                // An entry is written for every catalog check, including enabled ones, so the
                // saved settings list them all.
                _settings.CheckEnabled[check.Id] = check.Enabled;
            }

            // The mapped ids are rebuilt, and the baselines are cleared and refilled from mapped
            // rows, so unmapping a link also discards its baseline.
            _settings.StructuralLinkUniqueIds = _links.Where(l => l.Mapped).Select(l => l.Link.UniqueId).ToList();
            _settings.StructuralLinkBaselines.Clear();
            foreach (var link in _links.Where(l => l.Mapped && l.Baseline != null))
            {
                _settings.StructuralLinkBaselines[link.Link.UniqueId] = link.Baseline;
            }

            foreach (var rule in _tagRules)
            {
                _settings.TagRules[rule.Key] = new QcTagRuleSetting { Enabled = rule.Enabled, RequireTag = rule.RequireTag, Strategy = rule.Strategy };
            }

            try
            {
                // If saving fails, the dialog stays open showing the message. DialogResult is set
                // only after a successful save, which closes a window shown as a dialog.
                QcSettingsStore.SaveProjectSettings(_projectId, _settings);
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Could not save the QC settings: " + ex.Message;
                return;
            }

            DialogResult = true;
        }

        public sealed class CheckRow
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool Enabled { get; set; }
        }

        public sealed class LinkRow
        {
            public RevitLinkInstance Link { get; set; }
            public string Name { get; set; }
            public string LoadedText { get; set; }
            public bool Mapped { get; set; }
            public QcLinkBaseline Baseline { get; set; }

            public string BaselineText
            {
                get
                {
                    // Example: a baseline origin at (1.23456, 0, -2) shows as "(1.235, 0, -2) ft,"
                    // followed by the capture time in UTC.
                    return Baseline == null
                        ? "Not captured"
                        : string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###}) ft, {3:yyyy-MM-dd HH:mm} UTC", Baseline.OriginX, Baseline.OriginY, Baseline.OriginZ, Baseline.CapturedAtUtc);
                }
            }
        }

        public sealed class TagRuleRow
        {
            public string Key { get; set; }
            public bool Enabled { get; set; }
            public bool RequireTag { get; set; }
            public string Strategy { get; set; }
        }
    }
}
