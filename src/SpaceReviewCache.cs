/*
 * Persists a model's review list to a per-user JSON file and restores it later, keyed by a
 * trimmed, lower-cased snapshot key. GetCachePath hashes that key with SHA-256 to name the file
 * under the local application data folder, and both TryLoad and Save return early when the key is
 * blank. Save maps items to SpaceReviewCacheItem copies and writes them to a temporary file before
 * swapping it in. TryLoad accepts a file only when its schema version and stored key match, then
 * maps the items back. I/O and JSON failures are logged, not thrown, and TryLoad then returns
 * false.
 */
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace BrariVia;

internal static class SpaceReviewCache
{
    /// <summary>
    /// TryLoad requires an exact match with this value, so changing it makes every existing cache
    /// file be ignored.
    /// </summary>
    private const int CurrentSchemaVersion = 2;

    public static bool TryLoad(string snapshotKey, out List<SpaceReviewItem> reviewItems, out DateTime savedAtUtc)
    {
        // Outputs are assigned first, so callers get an empty list and DateTime.MinValue on every
        // false return.
        reviewItems = new List<SpaceReviewItem>();
        savedAtUtc = DateTime.MinValue;

        string cachePath = GetCachePath(snapshotKey);
        if (string.IsNullOrWhiteSpace(cachePath) || !File.Exists(cachePath))
            return false;

        try
        {
            var document = JsonConvert.DeserializeObject<SpaceReviewCacheDocument>(File.ReadAllText(cachePath));
            // The stored ModelKey is also compared, ignoring case, so a file whose hashed name
            // matches but whose stored key differs is rejected.
            if (document is null || document.SchemaVersion != CurrentSchemaVersion ||
                !string.Equals(document.ModelKey, NormalizeModelKey(snapshotKey), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Null entries in the file are dropped. A missing Items array gives an empty list but
            // still counts as a successful load.
            reviewItems = (document.Items ?? new List<SpaceReviewCacheItem>())
                .Where(item => item is not null)
                .Select(item => item.ToReviewItem())
                .ToList();
            savedAtUtc = document.SavedAtUtc;
            return true;
        }
        catch (Exception ex)
        {
            Command.LogMessage("Unable to load the local space review cache: " + ex.Message);
            return false;
        }
    }

    public static void Save(string snapshotKey, IEnumerable<SpaceReviewItem> reviewItems)
    {
        string cachePath = GetCachePath(snapshotKey);
        if (string.IsNullOrWhiteSpace(cachePath))
            return;

        // Writing to a sibling .tmp file first means a failed write leaves the previous cache file
        // untouched.
        string tempPath = cachePath + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

            var document = new SpaceReviewCacheDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                ModelKey = NormalizeModelKey(snapshotKey),
                SavedAtUtc = DateTime.UtcNow,
                Items = (reviewItems ?? Enumerable.Empty<SpaceReviewItem>())
                    .Where(item => item is not null)
                    .Select(SpaceReviewCacheItem.FromReviewItem)
                    .ToList()
            };

            File.WriteAllText(tempPath, JsonConvert.SerializeObject(document, Formatting.Indented), System.Text.Encoding.UTF8);
            // File.Replace needs an existing destination, so the first save for a key uses
            // File.Move instead.
            if (File.Exists(cachePath))
                File.Replace(tempPath, cachePath, null);
            else
                File.Move(tempPath, cachePath);
        }
        catch (Exception ex)
        {
            Command.LogMessage("Unable to save the local space review cache: " + ex.Message);
        }
        finally
        {
            // Removes a temp file left by a failed write or move. Errors here are swallowed, so
            // cleanup cannot replace the logged save failure with a new exception.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns null for a key that is blank after normalization, and both callers then skip the
    /// cache entirely.
    /// </summary>
    private static string? GetCachePath(string snapshotKey)
    {
        string modelKey = NormalizeModelKey(snapshotKey);
        if (string.IsNullOrWhiteSpace(modelKey))
            return null;

        // The hash turns any key into a fixed-length hexadecimal file name. The same key in
        // different casing or with surrounding whitespace maps to the same file.
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(modelKey))).ToLowerInvariant();
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrariVia", "SpaceReviewCache");
        return Path.Combine(root, hash + ".json");
    }

    /// <summary>
    /// Null becomes empty. For example, "  Tower-A " normalizes to "tower-a".
    /// </summary>
    private static string NormalizeModelKey(string? snapshotKey)
    {
        return (snapshotKey ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Root JSON object; its property names define the on-disk format that TryLoad checks.
    /// </summary>
    private sealed class SpaceReviewCacheDocument
    {
        public int SchemaVersion { get; set; }
        public string? ModelKey { get; set; }
        public DateTime SavedAtUtc { get; set; }
        public List<SpaceReviewCacheItem>? Items { get; set; }
    }

    /// <summary>
    /// Mirrors SpaceReviewItem field by field. A field added to the review item must also be added
    /// here and in both mapping methods, or it will not survive a save and load.
    /// </summary>
    private sealed class SpaceReviewCacheItem
    {
        public long SpaceElementId { get; set; }
        public string? SpaceUniqueId { get; set; }
        public long LevelElementId { get; set; }
        public string? LevelName { get; set; }
        public string? ZoneName { get; set; }
        public string? CurrentSpaceName { get; set; }
        public string? CurrentSpaceNumber { get; set; }
        public string? InternalNumber { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Height { get; set; }
        public RoomMatchInfo? RoomMatch { get; set; }
        public bool IsDefaultName { get; set; }
        public bool HasZeroArea { get; set; }
        public bool CanRenameNameParameter { get; set; }
        public bool CanRenameNumberParameter { get; set; }
        public bool IsSelected { get; set; }

        public static SpaceReviewCacheItem FromReviewItem(SpaceReviewItem item)
        {
            return new SpaceReviewCacheItem
            {
                SpaceElementId = item.SpaceElementId,
                SpaceUniqueId = item.SpaceUniqueId,
                LevelElementId = item.LevelElementId,
                LevelName = item.LevelName,
                ZoneName = item.ZoneName,
                CurrentSpaceName = item.CurrentSpaceName,
                CurrentSpaceNumber = item.CurrentSpaceNumber,
                InternalNumber = item.InternalNumber,
                Area = item.Area,
                Volume = item.Volume,
                Height = item.Height,
                RoomMatch = CloneRoomMatch(item.RoomMatch),
                IsDefaultName = item.IsDefaultName,
                HasZeroArea = item.HasZeroArea,
                CanRenameNameParameter = item.CanRenameNameParameter,
                CanRenameNumberParameter = item.CanRenameNumberParameter,
                IsSelected = item.IsSelected
            };
        }

        public SpaceReviewItem ToReviewItem()
        {
            return new SpaceReviewItem
            {
                SpaceElementId = SpaceElementId,
                SpaceUniqueId = SpaceUniqueId,
                LevelElementId = LevelElementId,
                LevelName = LevelName,
                ZoneName = ZoneName,
                CurrentSpaceName = CurrentSpaceName,
                CurrentSpaceNumber = CurrentSpaceNumber,
                InternalNumber = InternalNumber,
                Area = Area,
                Volume = Volume,
                Height = Height,
                RoomMatch = CloneRoomMatch(RoomMatch),
                IsDefaultName = IsDefaultName,
                HasZeroArea = HasZeroArea,
                CanRenameNameParameter = CanRenameNameParameter,
                CanRenameNumberParameter = CanRenameNumberParameter,
                IsSelected = IsSelected
            };
        }

        /// <summary>
        /// Copies match info in both directions, so cached and live items never share a
        /// RoomMatchInfo instance. A null match becomes one with MatchSource "none", so every
        /// loaded item has a RoomMatch.
        /// </summary>
        private static RoomMatchInfo? CloneRoomMatch(RoomMatchInfo? source)
        {
            if (source is null)
                return new RoomMatchInfo { MatchSource = "none" };
            return new RoomMatchInfo
            {
                RoomName = source.RoomName,
                RoomNumber = source.RoomNumber,
                MatchSource = source.MatchSource,
                LinkName = source.LinkName,
                Department = source.Department
            };
        }
    }
}
