/*
 * Holds the counts of one space-rename run and formats them: 3 updated of 5, with 1 unchanged and
 * 1 blocked, reads "Renamed 3 of 5 space(s); 1 already matched, 1 blocked, 0 missing."
 */
namespace BrariVia
{
    /// <summary>Counts of one "rename spaces from room matches" transaction.</summary>
    public class SpaceRenameResult
    {
        public int RequestedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int NoChangeCount { get; set; }
        public int BlockedCount { get; set; }
        public int MissingCount { get; set; }

        public string Summary =>
            $"Renamed {UpdatedCount} of {RequestedCount} space(s); {NoChangeCount} already matched, " +
            $"{BlockedCount} blocked, {MissingCount} missing.";
    }
}
