/*
 * Displays the outcome of a QC run: a checks grid, an issues grid, summary and metadata lines,
 * optional guidance text, and buttons to copy an agent prompt, save the issues as CSV or open a
 * selected issue. The constructor stores the result and optional callbacks, wires events, then
 * calls BindResult, which refills every control from the current fields. UpdateFeedback swaps in a
 * newer result and texts, rebinds, and restores the selected issue by its "feedback_key" metadata.
 * Enabling the open button and actually opening both depend on an open action, a selected row and
 * the optional canOpenIssue predicate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using Newtonsoft.Json;

namespace BrariVia
{
    public partial class QcResultsWindow : Window
    {
        /// <summary>
        /// Replaced by UpdateFeedback; the constructor substitutes an empty result for null.
        /// </summary>
        private QcRunResult _result;
        /// <summary>
        /// Optional filter on which issues may be opened; null lets every selected issue through.
        /// </summary>
        private readonly Func<QcIssue, bool> _canOpenIssue;
        /// <summary>
        /// When non-null, BindResult shows it as the summary and switches the grids to the feedback
        /// layout.
        /// </summary>
        private string _summary;
        private string _guidance;
        /// <summary>
        /// Text the copy button puts on the clipboard; the button is hidden while this is blank.
        /// </summary>
        private string _agentPrompt;
        /// <summary>
        /// Navigation callback; when null, opening an issue is refused with a message box.
        /// </summary>
        private readonly Action<QcIssue> _openIssueAction;

        public QcResultsWindow(
            QcRunResult result,
            Action<QcIssue> openIssueAction = null,
            string summary = null,
            string guidance = null,
            string agentPrompt = null,
            Func<QcIssue, bool> canOpenIssue = null)
        {
            InitializeComponent();
            _result = result ?? new QcRunResult();
            _openIssueAction = openIssueAction;
            _summary = summary;
            _guidance = guidance;
            _agentPrompt = agentPrompt;
            _canOpenIssue = canOpenIssue;
            SaveCsvButton.Click += SaveCsvButton_Click;
            OpenIssueButton.Click += OpenIssueButton_Click;
            CloseButton.Click += CloseButton_Click;
            IssuesDataGrid.MouseDoubleClick += IssuesDataGrid_MouseDoubleClick;
            // Each selection change re-evaluates whether the open button is enabled.
            IssuesDataGrid.SelectionChanged += (_, __) => UpdateNavigation();
            CopyAgentPromptButton.Click += (_, __) =>
            {
                // Clipboard.SetText can throw when the clipboard is in use, so the failure is
                // shown in the guidance area instead of escaping the handler.
                try { Clipboard.SetText(_agentPrompt ?? ""); }
                catch (Exception ex) { GuidanceTextBlock.Text = "Could not copy the agent prompt: " + ex.Message; GuidanceTextBlock.Visibility = Visibility.Visible; }
            };
            // Binding comes last so every field above is set before any control reads it.
            BindResult();
        }

        /// <summary>
        /// Rebuilds all displayed values from the fields, which lets UpdateFeedback call it again
        /// after replacing them.
        /// </summary>
        private void BindResult()
        {
            ChecksDataGrid.ItemsSource = _result.Checks;
            IssuesDataGrid.ItemsSource = _result.Issues;

            // A supplied summary wins; otherwise the pass/fail line is derived, e.g. 3 issues give
            // "GTG: FAIL (3 issue(s))".
            SummaryTextBlock.Text = _summary ?? (_result.IsGtg
                ? "GTG: PASS (zero issues found)"
                : string.Format(CultureInfo.InvariantCulture, "GTG: FAIL ({0} issue(s))", _result.Issues.Count));

            // Overwritten further down when a summary is supplied.
            MetaTextBlock.Text = string.Format(
                CultureInfo.InvariantCulture,
                "Errors: {0} | Warnings: {1} | Duration: {2} ms | Started (UTC): {3}",
                _result.ErrorCount,
                _result.WarningCount,
                _result.DurationMs,
                _result.StartedAtUtc.ToString("u", CultureInfo.InvariantCulture));

            UploadTextBlock.Text = string.IsNullOrWhiteSpace(_result.UploadStatus)
                ? "Upload status: n/a"
                : string.Format(CultureInfo.InvariantCulture, "Upload status: {0}", _result.UploadStatus);

            CsvPathTextBlock.Text = string.IsNullOrWhiteSpace(_result.CsvPath)
                ? "CSV: not saved"
                : string.Format(CultureInfo.InvariantCulture, "CSV: {0}", _result.CsvPath);
            GuidanceTextBlock.Text = _guidance ?? "";
            GuidanceTextBlock.Visibility = string.IsNullOrWhiteSpace(_guidance)
                ? Visibility.Collapsed : Visibility.Visible;
            CopyAgentPromptButton.Visibility = string.IsNullOrWhiteSpace(_agentPrompt)
                ? Visibility.Collapsed : Visibility.Visible;

            // A supplied summary selects the feedback layout: the meta line becomes counts with
            // the local update time, upload status is hidden, and grid columns are relabelled,
            // hidden or resized by position, so these indices depend on the column order declared
            // in the window's markup and column 6 must be a DataGridTextColumn for the cast to
            // succeed.
            if (_summary != null)
            {
                MetaTextBlock.Text = $"Checks: {_result.Checks.Count} · Findings: {_result.Issues.Count} · Updated {DateTime.Now:t}";
                UploadTextBlock.Visibility = Visibility.Collapsed;
                ChecksDataGrid.Columns[0].Header = "Requirement";
                ChecksDataGrid.Columns[3].Visibility = Visibility.Collapsed;
                IssuesDataGrid.Columns[1].Width = new System.Windows.Controls.DataGridLength(150);
                IssuesDataGrid.Columns[5].Visibility = Visibility.Collapsed;
                var id = (System.Windows.Controls.DataGridTextColumn)IssuesDataGrid.Columns[6];
                id.Header = "Element UniqueId"; id.Width = new System.Windows.Controls.DataGridLength(135);
                id.Binding = new System.Windows.Data.Binding("ElementUniqueId");
            }
            // Re-evaluated after each bind because the issue list, and with it the selection, may
            // have changed.
            UpdateNavigation();
        }

        /// <summary>
        /// Replaces the shown result while keeping the user's place: the selected issue's
        /// feedback_key is read before rebinding and used afterwards to find the matching issue in
        /// the new list; when none matches, Find returns null and the selection is cleared.
        /// </summary>
        public void UpdateFeedback(PublicationFeedback feedback)
        {
            var selected = IssuesDataGrid.SelectedItem as QcIssue;
            object previousKey = null;
            if (selected != null)
            {
                // Requires Metadata to be non-null on the selected issue.
                selected.Metadata.TryGetValue("feedback_key", out previousKey);
            }

            _result = feedback.Result;
            _summary = feedback.Summary;
            _guidance = feedback.Guidance;
            _agentPrompt = feedback.AgentPrompt;
            BindResult();

            if (previousKey != null)
            {
                IssuesDataGrid.SelectedItem = _result.Issues.Find(
                    i =>
                    {
                        object value;
                        // Static Equals defers to the key's own Equals, so an equal string from
                        // the new result matches even though it is a different instance.
                        return i.Metadata.TryGetValue("feedback_key", out value) &&
                            Equals(value, previousKey);
                    });
            }
        }

        /// <summary>
        /// Keeps the last findings on screen and only marks the texts as stale; with no summary the
        /// title reads "Drawing check results · Update unavailable".
        /// </summary>
        public void ShowFeedbackError(string message)
        {
            SummaryTextBlock.Text = (_summary ?? "Drawing check results") + " · Update unavailable";
            GuidanceTextBlock.Text = message +
                " Last received findings are shown; refresh server status to retry.";
            GuidanceTextBlock.Visibility = Visibility.Visible;
        }

        private void UpdateNavigation()
        {
            var selected = IssuesDataGrid.SelectedItem as QcIssue;
            // Enabled only with an open action, a selected issue and, when a predicate exists, its
            // approval; the tooltip then explains which case applies.
            OpenIssueButton.IsEnabled = _openIssueAction != null && selected != null &&
                (_canOpenIssue == null || _canOpenIssue(selected));
            OpenIssueButton.ToolTip = OpenIssueButton.IsEnabled
                ? "Select the captured element in its source model."
                : "Select a finding with a verified source model, physical placement, phase and UniqueId. Other findings remain available in BrariVia.";
        }

        /// <summary>
        /// Cancelling leaves everything unchanged; a successful write records the path on the
        /// result and in the CSV line, while any build or write failure is reported in a message
        /// box.
        /// </summary>
        private void SaveCsvButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save QC CSV",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = _result.BuildDefaultCsvFileName(),
            };

            bool? dialogResult = dialog.ShowDialog(this);
            // ShowDialog yields null or false when cancelled; both count as no.
            if (!dialogResult.GetValueOrDefault())
            {
                return;
            }

            try
            {
                string csv = BuildCsv(_result);
                File.WriteAllText(dialog.FileName, csv, Encoding.UTF8);
                _result.CsvPath = dialog.FileName;
                CsvPathTextBlock.Text = string.Format(CultureInfo.InvariantCulture, "CSV: {0}", _result.CsvPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    string.Format(CultureInfo.InvariantCulture, "Failed to save CSV: {0}", ex.Message),
                    "Save CSV",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one header row and one row per issue, repeating the run label and ISO start time
        /// on each row, with issue metadata serialized as a JSON object in the last column; with no
        /// issues only the header is produced.
        /// </summary>
        private static string BuildCsv(QcRunResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("run_label,created_at_utc,check_id,check_name,phase,severity,message,recommendation,sheet_number,sheet_name,view_name,element_id,element_unique_id,metadata");

            foreach (QcIssue issue in result.Issues)
            {
                string metadataJson = issue.Metadata != null
                    ? JsonConvert.SerializeObject(issue.Metadata)
                    : "{}";

                // Every field is quoted by Esc, so commas, quotes and line breaks inside messages
                // or JSON stay within one column; the order must match the header above.
                sb.AppendLine(string.Join(",",
                    Esc(result.Label),
                    Esc(result.StartedAtUtc.ToString("o", CultureInfo.InvariantCulture)),
                    Esc(issue.CheckId),
                    Esc(issue.CheckName),
                    Esc(issue.Phase),
                    Esc(issue.Severity),
                    Esc(issue.Message),
                    Esc(issue.Recommendation),
                    Esc(issue.SheetNumber),
                    Esc(issue.SheetName),
                    Esc(issue.ViewName),
                    Esc(issue.ElementId),
                    Esc(issue.ElementUniqueId),
                    Esc(metadataJson)));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Quotes every field and doubles embedded quotes, so null becomes "" and the text 5" pipe
        /// becomes "5"" pipe".
        /// </summary>
        private static string Esc(string value)
        {
            string text = value ?? string.Empty;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenIssueButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedIssueInRevit();
        }

        private void IssuesDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelectedIssueInRevit();
        }

        /// <summary>
        /// Shared by the button and the double-click; checks run in order (no action, no selection,
        /// predicate rejection) and each stops before the callback is called.
        /// </summary>
        private void OpenSelectedIssueInRevit()
        {
            if (_openIssueAction == null)
            {
                MessageBox.Show(
                    this,
                    "Revit navigation is not available in this session.",
                    "Open Issue",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var selected = IssuesDataGrid.SelectedItem as QcIssue;
            if (selected == null)
            {
                MessageBox.Show(this, "Select an issue row first.", "Open Issue", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With no predicate the null-conditional yields null, and null == false is false, so
            // every selection passes.
            if (_canOpenIssue?.Invoke(selected) == false)
            {
                GuidanceTextBlock.Text = "This finding has no verified navigation target in the captured model. Inspect its evidence in BrariVia.";
                GuidanceTextBlock.Visibility = Visibility.Visible;
                return;
            }

            _openIssueAction(selected);
        }
    }
}
