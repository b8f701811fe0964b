/*
 * Chooses a project id for a model from JSON arrays of accessible projects and identity
 * registrations. A saved choice is used only when it was saved for the same server origin and user
 * and is still one of the matched projects; otherwise exactly one match is needed.
 * RegisteredSource separately checks a single identity's registration against a discipline.
 */
namespace BrariVia;

using System;
using System.Linq;
using Newtonsoft.Json.Linq;
public static class ModelProjectSelection
{
    public static int? Project(JArray projects, JArray registrations, string identity, JObject saved, string origin, string username)
    {
        // Registrations are counted only for projects in the accessible list, and Distinct merges
        // repeated rows, so two rows for project 7 give one match.
        var accessible = projects.Select(p => (int)p["id"]).ToHashSet();
        var matches = registrations.Where(r => (string)r["identity"] == identity && accessible.Contains((int)r["project"]))
            .Select(r => (int)r["project"]).Distinct().ToArray();
        // The saved id wins even among several matches: with matches {3, 7} and a saved 7, the
        // result is 7. A saved id that is not in matches is ignored.
        if (SavedFor(saved, origin, username) && (int?)saved?["project_id"] is int v && matches.Contains(v)) return v;
        // Returns null when nothing matches or several projects match with no usable saved choice.
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Only the argument origin has trailing slashes trimmed, and the saved value is compared as
    /// stored; both comparisons ignore case.
    /// </summary>
    public static bool SavedFor(JObject saved, string origin, string username) =>
        saved != null
        && string.Equals((string)saved["server_origin"], origin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
        && string.Equals((string)saved["username"], username, StringComparison.OrdinalIgnoreCase);

    /// <summary>Return the exact saved discipline registration for this body. Duplicate rows make ownership
    /// ambiguous, and a different discipline must not be silently coerced onto this Revit model.</summary>
    public static JObject RegisteredSource(JArray registrations, string identity, string discipline)
    {
        var matches = registrations.OfType<JObject>().Where(r => (string)r["identity"] == identity).ToArray();
        if (matches.Length > 1) throw new InvalidOperationException(
            "More than one source registration matches this model. Review its project registrations.");
        // A null result means the identity has no registration, which is not an error here.
        var registered = matches.FirstOrDefault();
        if (registered != null && (string)registered["discipline"] != discipline) throw new InvalidOperationException(
            "This Revit model is registered as " + registered["discipline"] + ". Open the " + discipline +
            " Revit model to use this exporter. Its existing registration will be retained.");
        return registered;
    }
}
