using System;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace BrariVia;
/// <summary>Per-run cache for the expensive publication QC checks. Other checks run on every call.</summary>
public sealed class PublicationQcCache
{
    readonly Dictionary<string, string> results = new(StringComparer.Ordinal);
    public List<QcIssue> Run(string checkId, Func<List<QcIssue>> execute)
    {
        // Only these two checks are cached; every other check runs on each call.
        if (checkId != "unreferenced_views" && checkId != "link_positioning_shifted")
            return execute();
        if (!results.TryGetValue(checkId, out var json))
        {
            // A null result is cached as an empty list.
            json = JsonConvert.SerializeObject(execute() ?? new());
            results.Add(checkId, json);
        }
        // Deserializing on each call hands back a new list, so a caller changing it cannot alter
        // the cached result.
        return JsonConvert.DeserializeObject<List<QcIssue>>(json);
    }
}
