/*
 * Decides whether a plumbing model can be scanned for room assignments, and what hint to show
 * before the scan. ScanBlocked runs a fixed sequence of checks over the host document, the
 * registered model list and the shared-room catalogue, and returns the message for the first unmet
 * step. ScanGuidance only advises. Models are plain JSON objects matched on id, project, identity
 * and discipline.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public static class PlumbingWorkflowState
    {
        /// <summary>
        /// Returns null only when every check passes; otherwise it returns the text of the earliest
        /// failing step, so a non-null result means the scan cannot start. The checks run in
        /// dependency order: with no project chosen, for example, the registration is never
        /// examined.
        /// </summary>
        public static string ScanBlocked(PlumbingDocumentContext context, int? project, int? source, string phase,
            JArray models, JObject catalog)
        {
            if (!project.HasValue) return "Choose the BrariVia project.";
            if (!source.HasValue) return "Register this plumbing model in the selected project.";
            // The host model must be registered under this exact id and project, with the
            // document's identity and the plumbing discipline.
            var selected = models.FirstOrDefault(m => (int?)m["id"] == source &&
                (int?)m["project"] == project && (string)m["identity"] == context.Identity &&
                (string)m["discipline"] == "plumbing");
            if (selected == null) return "Select this plumbing model's registration in the current project.";
            if (string.IsNullOrWhiteSpace(phase) ||
                !context.Phases.Any(p => p.Key == phase)) return "Choose the host phase.";
            if (catalog == null || string.IsNullOrWhiteSpace((string)catalog["revision"]))
                return "Refresh the shared-room catalogue.";
            // Only enabled links are checked, so a disabled link may be unloaded or unregistered
            // without blocking the scan.
            var links = context.Links.Where(l => l.Enabled).ToList();
            foreach (var link in links)
            {
                if (!link.Loaded) return "Load or deselect the architectural occurrence: " + link.Name;
                if (!models.Any(m => (int?)m["id"] == link.SourceModelId && (int?)m["project"] == project &&
                    (string)m["identity"] == link.Identity && (string)m["discipline"] == "architectural"))
                    return "Register the selected architectural model: " + link.Name;
                if (string.IsNullOrWhiteSpace(link.OccurrenceKey))
                    return "Enter the reviewed canonical occurrence key for " + link.Name;
                if (string.IsNullOrWhiteSpace(link.PhaseKey) ||
                    !link.Phases.Any(p => p.Key == link.PhaseKey))
                    return "Choose the explicit source phase for " + link.Name;
            }
            // This is reached only after every link has a non-blank key. Two enabled placements of
            // the same source model that share one key block the scan.
            if (links.GroupBy(l => new { l.SourceModelId, l.OccurrenceKey }).Any(g => g.Count() > 1))
                return "Give repeated architectural placements different canonical occurrence keys.";
            return null;
        }

        public static string ScanGuidance(PlumbingDocumentContext context, JObject catalog)
        {
            // A missing catalogue or a missing results array skips the mapping hint.
            var rooms = catalog?["results"] as JArray;
            // This fires only when the catalogue has at least one room and none of them has any
            // source reference; an empty room list falls through to the link check.
            if (rooms != null && rooms.Count > 0 &&
                !rooms.Any(r => ((r["source_references"] as JArray)?.Count ?? 0) > 0))
                return "Shared rooms have no reviewed source mappings. Review room identities in BrariVia to enable automatic assignments; unmatched fixtures remain available for manual review.";
            if (!context.Links.Any(l => l.Enabled))
                return "No architectural occurrence selected: this scan will check host Rooms and Spaces only.";
            return "Ready to scan. Review the detected room assignments before staging.";
        }
    }
}
