/*
 * Picks which server project a model belongs to, or null when there is no confident choice. The
 * first source is a per-instance memory keyed by origin, user and model, filled through Remember.
 * Next comes a project id saved in the model's preferences, used when SavedFor accepts them for
 * this origin and user. Last comes a file-name match, used only when exactly one project matches.
 * An id from any of these sources is returned only if it is among the offered projects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrariVia {
    public sealed class RiserProjectSelection {
        /// <summary>
        /// Keys ignore case, so origins or model keys that differ only in letter case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, int> remembered =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public int? Choose(IEnumerable<DjangoProject> projects, string modelKey,
            string modelFileName, JObject modelPreferences, string origin, string username) {
            // A null project list, or null entries in it, are treated as absent.
            var available = (projects ?? Enumerable.Empty<DjangoProject>())
                .Where(project => project != null).ToList();
            var availableIds = available.Select(project => project.Id).ToHashSet();
            var key = Key(modelKey, origin, username);
            // A remembered id that is no longer offered is skipped rather than returned.
            if (key != null && remembered.TryGetValue(key, out var rememberedProjectId) &&
                availableIds.Contains(rememberedProjectId)) {
                return rememberedProjectId;
            }
            if (ModelProjectSelection.SavedFor(modelPreferences, origin ?? "", username)) {
                // project_id may arrive as a string or a number. A value that does not parse, or
                // is not offered, falls through to the file-name match.
                if (int.TryParse(modelPreferences?["project_id"]?.ToString(), out var savedProjectId) &&
                    availableIds.Contains(savedProjectId)) return savedProjectId;
            }
            var fileName = NormalizeFileName(modelFileName);
            if (fileName.Length == 0) return null;
            // Distinct folds repeated entries with the same id, and Take(2) is enough to tell one
            // match from several. Two different ids give null rather than a guess.
            var matches = available.Where(project => NormalizeFileName(project.RevitFileName) == fileName)
                .Select(project => project.Id).Distinct().Take(2).ToArray();
            return matches.Length == 1 ? matches[0] : default(int?);
        }

        public void Remember(int projectId, string modelKey, string origin, string username) {
            var key = Key(modelKey, origin, username);
            // Incomplete keys and ids of zero or below are not stored; a later call replaces an
            // earlier one.
            if (key != null && projectId > 0) remembered[key] = projectId;
        }

        private static string Key(string modelKey, string origin, string username) {
            // Any blank part gives null, which turns off both storing and lookup. Trimming the
            // trailing slash makes an origin give the same key with or without one. The separator
            // character keeps the three parts from running together.
            return string.IsNullOrWhiteSpace(modelKey) || string.IsNullOrWhiteSpace(origin) ||
                string.IsNullOrWhiteSpace(username) ? null :
                origin.TrimEnd('/') + "\u001F" + username + "\u001F" + modelKey;
        }

        private static string NormalizeFileName(string value) {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // The directory is dropped, .rvt is added if missing, and the name is lower-cased. So
            // C:\Jobs\Tower and Tower.RVT both give tower.rvt.
            var name = Path.GetFileName(value.Trim());
            if (!name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) name += ".rvt";
            return name.ToLowerInvariant();
        }
    }
}
