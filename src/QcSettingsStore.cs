/*
 * Holds the data shapes used by QC runs and their dialogs, and persists QC settings and the
 * last-used context as JSON files under the user's roaming application-data folder. QcRunResult
 * carries a run's checks and issues, derives pass/fail and severity counts, and proposes a CSV
 * file name. QcSettingsStore maps each project id to its own settings file and keeps a single
 * string dictionary for the last context. Loads fall back to empty objects when a file is missing
 * or reading or parsing fails, while saves skip null input but let write errors propagate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrariVia
{
    /// <summary>
    /// Starts with empty lists and an empty upload status, so grids, counts and IsGtg work on a
    /// fresh instance.
    /// </summary>
    public class QcRunResult
    {
        public string Label { get; set; }

        public string ProjectName { get; set; }

        public string ModelName { get; set; }

        public string ModelGuid { get; set; }

        public DateTime StartedAtUtc { get; set; }

        public DateTime CompletedAtUtc { get; set; }

        public int DurationMs { get; set; }

        public List<QcCheckResult> Checks { get; set; }

        public List<QcIssue> Issues { get; set; }

        public string CsvPath { get; set; }

        public string UploadStatus { get; set; }

        public QcRunResult()
        {
            Checks = new List<QcCheckResult>();
            Issues = new List<QcIssue>();
            UploadStatus = string.Empty;
        }

        /// <summary>
        /// Builds "&lt;date&gt; - &lt;project&gt; - &lt;model&gt; - BrariVia Auto QC.csv" from the
        /// local date and sanitized names, dropping the model part when blank or equal to the
        /// project ignoring case, and using "Model" when both are blank; project Tower with model
        /// tower.rvt gives "&lt;date&gt; - Tower - BrariVia Auto QC.csv".
        /// </summary>
        public string BuildDefaultCsvFileName()
        {
            string dateText = DateTime.Now.ToString(
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture);
            string projectText = SanitizeFileSegment(ProjectName);
            string modelText = SanitizeFileSegment(
                Path.GetFileNameWithoutExtension(ModelName ?? string.Empty));

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(projectText))
            {
                parts.Add(projectText);
            }

            if (!string.IsNullOrWhiteSpace(modelText) &&
                !string.Equals(projectText, modelText, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(modelText);
            }

            if (parts.Count == 0)
            {
                parts.Add("Model");
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} - {1} - BrariVia Auto QC.csv",
                dateText,
                string.Join(" - ", parts));
        }

        /// <summary>
        /// Replaces each character the file system forbids in names with an underscore and
        /// collapses runs of spaces, so "A/B   C" becomes "A_B C" after two collapsing passes.
        /// </summary>
        private static string SanitizeFileSegment(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string text = value.Trim();
            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; i++)
            {
                text = text.Replace(invalidChars[i], '_');
            }

            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }

            return text.Trim();
        }

        /// <summary>
        /// A run passes only with no issues at all, warnings included.
        /// </summary>
        public bool IsGtg
        {
            get
            {
                return Issues.Count == 0;
            }
        }

        public int ErrorCount
        {
            get
            {
                // Severity matches case-insensitively; other severity values count toward neither
                // total.
                return Issues.Count(i => string.Equals(i.Severity, "error", StringComparison.OrdinalIgnoreCase));
            }
        }

        public int WarningCount
        {
            get
            {
                return Issues.Count(i => string.Equals(i.Severity, "warning", StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    public class QcSheetViewContext
    {
        public Autodesk.Revit.DB.ViewSheet Sheet { get; set; }
        public Autodesk.Revit.DB.ViewPlan View { get; set; }
        public string PlanType { get; set; }
    }

    public class QcProgressUpdate
    {
        public int CurrentStep { get; set; }
        public int TotalSteps { get; set; }
        public string Message { get; set; }
    }

    public class QcSettingsDialogResult
    {
        public bool Accepted { get; set; }
        public string ApiUrl { get; set; }
        public DjangoProject Project { get; set; }
        public QcSettings Settings { get; set; }
    }

    public static class QcSettingsStore
    {
        private const string LastContextFileName = "last_context.json";

        /// <summary>
        /// Creates the folder on every read, so callers can write to paths under it without
        /// checking that it exists.
        /// </summary>
        public static string RootFolder
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string folder = Path.Combine(appData, "BrariVia", "QcSettings");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// One file per project: id 42 maps to project_42.json inside RootFolder.
        /// </summary>
        public static string GetProjectSettingsPath(int projectId)
        {
            return Path.Combine(
                RootFolder,
                string.Format(CultureInfo.InvariantCulture, "project_{0}.json", projectId));
        }

        public static string LastContextPath
        {
            get
            {
                return Path.Combine(RootFolder, LastContextFileName);
            }
        }

        public static QcSettings LoadProjectSettings(int projectId)
        {
            QcSettings settings = new QcSettings();
            // Ids of zero or below return defaults without touching the disk.
            if (projectId <= 0)
            {
                return settings;
            }

            string path = GetProjectSettingsPath(projectId);
            return LoadFromPath(path);
        }

        public static QcSettings LoadFromPath(string path)
        {
            // Any failure, including unreadable or malformed JSON, yields default settings instead
            // of an exception; a JSON null deserializes to null and is replaced as well.
            try
            {
                if (!File.Exists(path))
                {
                    return new QcSettings();
                }

                string json = File.ReadAllText(path);
                QcSettings settings = JsonConvert.DeserializeObject<QcSettings>(json);
                return settings ?? new QcSettings();
            }
            catch
            {
                return new QcSettings();
            }
        }

        public static void SaveProjectSettings(int projectId, QcSettings settings)
        {
            // Invalid ids and null settings are ignored silently; write errors from SaveToPath are
            // not caught.
            if (projectId <= 0 || settings == null)
            {
                return;
            }

            string path = GetProjectSettingsPath(projectId);
            SaveToPath(path, settings);
        }

        public static void SaveToPath(string path, QcSettings settings)
        {
            if (string.IsNullOrWhiteSpace(path) || settings == null)
            {
                return;
            }

            string json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            File.WriteAllText(path, json);
        }

        public static Dictionary<string, string> LoadLastContext()
        {
            try
            {
                if (!File.Exists(LastContextPath))
                {
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                string json = File.ReadAllText(LastContextPath);
                Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                return values ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public static void SaveLastContext(Dictionary<string, string> values)
        {
            if (values == null)
            {
                return;
            }

            string json = JsonConvert.SerializeObject(values, Formatting.Indented);
            // Overwrites the whole file, so keys missing from this dictionary are dropped from the
            // saved context.
            File.WriteAllText(LastContextPath, json);
        }
    }
}
