/*
 * Records a per-document change generation on each Revit DocumentChanged event. Stamp captures the
 * identity, key and current generation of the active document and of every bound linked model, and
 * AssertUnchanged compares a fresh stamp with an earlier one so sheets captured across a model
 * change are rejected. ExportWithoutModelChanges runs a PDF export inside a transaction group that
 * is always rolled back, while the tracker holds a temporary-change scope for that document.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVia;

/// <summary>
/// Shares one active-Document snapshot between view selection, artifact capture and an approved upload.
/// </summary>
public static class SheetPublicationSession
{
    private static readonly PublicationGenerationTracker Generations = new();
    public static void Changed(Autodesk.Revit.DB.Events.DocumentChangedEventArgs args)
    {
        // The tracker receives a readable summary of the change, such as "Move Walls (added 0,
        // modified 3, deleted 0)", which LastChange can later include in the failure message.
        Generations.Changed(Key(args.GetDocument()), string.Join(", ", args.GetTransactionNames()) + $" (added {args.GetAddedElementIds().Count}, modified {args.GetModifiedElementIds().Count}, deleted {args.GetDeletedElementIds().Count})");
    }
    /// <summary>Isolates temporary view selection and the actual Revit PDF write in a rolled-back transaction.</summary>
    internal static bool ExportWithoutModelChanges(Document doc, Func<bool> export, Action<string>? progress)
    {
        using PublicationGenerationTracker.TemporaryChanges publicationChange = Generations.TrackTemporaryChanges(Key(doc));
        using TransactionGroup group = new(doc, "BrariVia temporary PDF export");
        // If the group cannot start, the export callback never runs.
        if (group.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("Revit could not isolate PDF export from model changes.");
        try
        {
            // The export result is returned only if the rollback in finally succeeds, because an
            // exception thrown there replaces it.
            return export();
        }
        finally
        {
            // Rollback is mandatory and must not hide API failures.
            if (group.RollBack() != TransactionStatus.RolledBack)
                throw new InvalidOperationException("Revit could not restore the model after PDF export. No packet was uploaded.");
            // This is reached only after a successful rollback, because a failed rollback throws
            // before it.
            publicationChange.ConfirmRolledBack();
            progress?.Invoke("PDF exported; temporary Revit export changes restored");
        }
    }

    public static Newtonsoft.Json.Linq.JObject Stamp(Document doc, IReadOnlyList<PublicationModelBinding> bindings)
    {
        Newtonsoft.Json.Linq.JArray links = new();
        // Ordinal ordering by LinkUniqueId makes the links array independent of the order of the
        // bindings, so DeepEquals does not fail just because bindings were reordered.
        foreach (PublicationModelBinding binding in bindings.OrderBy(b => b.LinkUniqueId, StringComparer.Ordinal))
        {
            // A missing, unloaded or non-link element throws instead of producing a partial stamp.
            if (doc.GetElement(binding.LinkUniqueId) is not RevitLinkInstance link || link.GetLinkDocument() is not { } linked)
                throw new InvalidOperationException("Load the mapped linked model before publishing: " + binding.LinkUniqueId);
            string key = Key(linked);
            links.Add(new Newtonsoft.Json.Linq.JObject
            {
                ["uid"] = binding.LinkUniqueId,
                ["identity"] = PlumbingScanner.Identity(linked),
                ["document_key"] = key,
                ["generation"] = Generations.Read(key),
            });
        }
        string activeKey = Key(doc);
        return new Newtonsoft.Json.Linq.JObject { ["identity"] = PlumbingScanner.Identity(doc), ["document_key"] = activeKey, ["generation"] = Generations.Read(activeKey), ["links"] = links };
    }

    public static void AssertUnchanged(Document doc, IReadOnlyList<PublicationModelBinding> bindings, Newtonsoft.Json.Linq.JObject stamp)
    {
        // The whole stamp is compared: identity, key and generation of the active document and of
        // each link, so any tracked change to any of them fails the check.
        if (!Newtonsoft.Json.Linq.JToken.DeepEquals(stamp, Stamp(doc, bindings)))
            throw new InvalidOperationException("The Revit model changed during capture. " + Generations.LastChange(Key(doc)) + " Start a new publication so all sheets represent the same model state. No packet was uploaded.");
    }
    /// <summary>
    /// The key is the CreationGUID in "D" format, then a unit-separator character, then the
    /// upper-cased path, and a null path counts as empty.
    /// </summary>
    private static string Key(Document doc) => doc.CreationGUID.ToString("D") + "\u001F" + (doc.PathName ?? "").ToUpperInvariant();
}
