/*
 * Decides, from catalog JSON and user picks, which revision history each sheet publication updates
 * and whether publishing may start. A bound sheet takes its binding's history; an unbound one
 * takes a unique number match among PDF history sheets. Histories builds the choice list and
 * HistoryConflict checks the picks. Blocked reports the first obstacle, or null when there is
 * none.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace BrariVia;
public static class PublicationPlanning
{
    /// <summary>
    /// Comparison key for sheet numbers: the text is uppercased and everything but letters and
    /// digits is dropped, so "m-101.a" and "M101A" both give "M101A". Null gives an empty key.
    /// </summary>
    public static string NumberKey(string value) => new((value ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    public static int? Project(JArray projects, JArray registrations, string identity, JObject saved, string origin, string username) =>
        ModelProjectSelection.Project(projects, registrations, identity, saved, origin, username);
    public static bool SavedFor(JObject saved, string origin, string username) =>
        ModelProjectSelection.SavedFor(saved, origin, username);
    public static string History(JObject catalog, string uid, string number)
    {
        var binding = (catalog?["bindings"] as JArray)?.FirstOrDefault(b => (string)b["unique_id"] == uid);
        if (binding is not null)
            return (string)binding["sheet_id"];
        var matches = (catalog?["sheets"] as JArray ?? new()).Where(s => (bool?)s["pdf_history"] == true && NumberKey((string)s["number"]) == NumberKey(number)).ToArray();
        // Zero matches and several matches both fall back to "new", so an ambiguous number never
        // picks a history by guess.
        return matches.Length == 1 ? (string)matches[0]["id"] : "new";
    }
    public static List<PublicationHistoryChoice> Histories(JObject catalog, string uid)
    {
        var binding = (catalog?["bindings"] as JArray)?.FirstOrDefault(b => (string)b["unique_id"] == uid);
        var choices = new List<PublicationHistoryChoice>();
        // Only unbound sheets are offered a separate new sheet; a bound sheet chooses among
        // existing histories.
        if (binding is null)
            choices.Add(new PublicationHistoryChoice { Id = "new", Name = "Create a separate sheet" });
        foreach (var sheet in catalog?["sheets"] as JArray ?? new())
            choices.Add(new PublicationHistoryChoice
            {
                Id = (string)sheet["id"],
                Name = $"Update {sheet["number"]} · {sheet["title"]}"
            });
        // A binding whose sheet is missing from the catalog list stays selectable, appended after
        // the catalog sheets.
        if (binding is not null && !choices.Any(h => h.Id == (string)binding["sheet_id"]))
            choices.Add(new PublicationHistoryChoice
            {
                Id = (string)binding["sheet_id"],
                Name = $"Update linked {binding["number"]}"
            });
        return choices;
    }
    public static string HistoryConflict(IEnumerable<string> selected)
    {
        var values = selected.ToArray();
        if (values.Any(string.IsNullOrWhiteSpace))
            return "Choose a revision history for every selected sheet.";
        // "new" may repeat because each one creates its own sheet; any other id chosen twice
        // conflicts. For example, ["7","new","new"] passes but ["7","7"] fails.
        if (values.Where(h => h != "new").GroupBy(h => h).Any(g => g.Count() > 1))
            return "Two selected sheets cannot update the same revision history. Review their Revision history choices.";
        return null;
    }
    public static int SourceCount(JArray registrations, string identity) =>
        registrations.Count(r => (string)r["identity"] == identity);
    public static string Discipline(IEnumerable<string> labels, string modelName)
    {
        var value = string.Join(" ", labels.Append(modelName ?? "")).ToLowerInvariant();
        // Order decides overlaps: labels containing both "plumb" and "hvac" are classed as
        // plumbing, and the model name counts the same as any label.
        if (value.Contains("plumb"))
            return "plumbing";
        if (value.Contains("mechan") || value.Contains("hvac") || value.Contains("mech"))
            return "mechanical";
        if (value.Contains("arch"))
            return "architectural";
        return "other";
    }
    /// <summary>
    /// Checks run in order and only the first failure is reported; null lets publishing go ahead.
    /// Unmatched Marks block only until they are acknowledged.
    /// </summary>
    public static string Blocked(bool signedIn, bool project, bool sourceAmbiguous, bool target, int selected, bool marksChecked, int unmatched, bool acknowledged)
    {
        if (!signedIn)
            return "Sign in to BrariVia to publish.";
        if (!project)
            return "Choose the destination project.";
        if (sourceAmbiguous)
            return "Choose this model's registered source under Advanced.";
        if (!target)
            return "Choose the destination change request under Advanced.";
        if (selected == 0)
            return "Select at least one sheet to publish.";
        if (!marksChecked)
            return "Check equipment Marks before publishing.";
        if (unmatched > 0 && !acknowledged)
            return $"Review or acknowledge {unmatched} unmatched equipment Marks above.";
        return null;
    }
}
public sealed class PublicationHistoryChoice
{
    public string Id { get; set; }
    public string Name { get; set; }
}
