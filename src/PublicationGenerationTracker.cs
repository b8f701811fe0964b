/*
 * Counts changes per document key and lets one temporary scope per key hold changes apart from the
 * stored count. Read registers a key at zero, and Changed ignores keys that were never registered.
 * While a scope is open, Changed adds to the scope and Read reports the stored count plus the
 * scope count. Disposing the scope drops its changes if ConfirmRolledBack was called and otherwise
 * folds them into the stored count.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BrariVia;

internal sealed class PublicationSpatialView
{
    public View View;
    public List<PublicationSource> Sources;
    public List<PublicationRegion> Regions;
}

/// <summary>
/// Thread-safe revision counters per document key, with support for
/// temporary changes that are discarded once confirmed as rolled back.
/// </summary>
public sealed class PublicationGenerationTracker
{
    private readonly Dictionary<string, long> values =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, TemporaryChanges> temporary =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> descriptions =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Shared with TemporaryChanges.Dispose. Monitor locks are re-entrant, so the nested Read call
    /// inside TrackTemporaryChanges does not deadlock.
    /// </summary>
    private readonly object gate = new();

    public long Read(string key)
    {
        lock (gate)
        {
            if (!values.TryGetValue(key, out var value)) values[key] = value = 0;
            return value + (temporary.TryGetValue(key, out var t) ? t.Count : 0);
        }
    }

    public string LastChange(string key)
    {
        lock (gate)
            return descriptions.TryGetValue(key, out var description) ? description : "";
    }

    public void Changed(string key, string description = "")
    {
        lock (gate)
        {
            // Keys never passed to Read are not counted at all.
            if (!values.ContainsKey(key)) return;
            if (temporary.TryGetValue(key, out var change))
            {
                change.Count++;
                change.Description = description;
            }
            else
            {
                values[key]++;
                descriptions[key] = description;
            }
        }
    }

    public TemporaryChanges TrackTemporaryChanges(string key)
    {
        lock (gate)
        {
            // Registers the key first, because Changed drops changes for unregistered keys.
            Read(key);
            if (temporary.ContainsKey(key))
                throw new InvalidOperationException("An isolated export is already active.");
            var changes = new TemporaryChanges(this, key);
            temporary.Add(key, changes);
            return changes;
        }
    }

    public sealed class TemporaryChanges : IDisposable
    {
        private readonly PublicationGenerationTracker owner;
        private readonly string key;
        private bool restored;
        private bool disposed;

        internal int Count;
        internal string Description;

        internal TemporaryChanges(PublicationGenerationTracker tracker,
            string documentKey) { owner = tracker; key = documentKey; }

        public void ConfirmRolledBack() => restored = true;

        public void Dispose()
        {
            lock (owner.gate)
            {
                // A second Dispose does nothing, so a scope's count is never folded in twice.
                if (disposed) return;
                disposed = true;
                owner.temporary.Remove(key);
                // Example: with a stored count of 5, two changes in the scope make Read return 7.
                // After ConfirmRolledBack and Dispose, Read returns 5; without the confirmation it
                // returns 7.
                if (!restored && Count > 0)
                {
                    owner.values[key] += Count;
                    owner.descriptions[key] = Description;
                }
            }
        }
    }
}
