/*
 * Describes one Space row under review together with its matched room, and derives from them what
 * the list shows and whether the Space would be renamed. DisplayLabel combines the current number
 * and name. IsRenameCandidate requires a selected row with a room match and at least one writable
 * parameter whose value differs from a non-blank room value, ignoring surrounding spaces and case.
 */
using System;

namespace BrariVia
{
    /// <summary>One MEP Space in the exporter's review list (also the cached review row).</summary>
    public class SpaceReviewItem
    {
        public long SpaceElementId { get; set; }
        public string SpaceUniqueId { get; set; }
        public long LevelElementId { get; set; }
        public string LevelName { get; set; }
        public string ZoneName { get; set; }
        public string CurrentSpaceName { get; set; }
        public string CurrentSpaceNumber { get; set; }
        public string InternalNumber { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }
        public double Height { get; set; }
        public RoomMatchInfo RoomMatch { get; set; }
        public bool IsDefaultName { get; set; }
        public bool HasZeroArea { get; set; }
        public bool CanRenameNameParameter { get; set; }
        public bool CanRenameNumberParameter { get; set; }
        public bool IsSelected { get; set; }

        public string MatchedRoomName => RoomMatch?.RoomName ?? string.Empty;

        public string MatchedRoomNumber => RoomMatch?.RoomNumber ?? string.Empty;

        public string DisplayLabel
        {
            get
            {
                // Example: number "101" and name "Office" give "101 - Office". A blank name gives
                // "101", a blank number gives "Office", and both blank give "Unnamed Space".
                bool hasNumber = !string.IsNullOrWhiteSpace(CurrentSpaceNumber);
                bool hasName = !string.IsNullOrWhiteSpace(CurrentSpaceName);
                if (hasNumber && hasName)
                    return $"{CurrentSpaceNumber} - {CurrentSpaceName}";
                if (hasNumber)
                    return CurrentSpaceNumber;
                return hasName ? CurrentSpaceName : "Unnamed Space";
            }
        }

        /// <summary>Selected, matched to a room, and a writable name or number differs from the match.</summary>
        public bool IsRenameCandidate =>
            IsSelected && RoomMatch != null && RoomMatch.HasMatch &&
            ((CanRenameNameParameter && Differs(MatchedRoomName, CurrentSpaceName)) ||
             (CanRenameNumberParameter && Differs(MatchedRoomNumber, CurrentSpaceNumber)));

        /// <summary>
        /// A blank room value never counts as a difference, so an empty room name never blanks a
        /// space name. Values are trimmed and compared ignoring case, so " office " equals
        /// "Office".
        /// </summary>
        private static bool Differs(string target, string current)
        {
            return !string.IsNullOrWhiteSpace(target) &&
                !string.Equals(target.Trim(), (current ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The room a Space is associated with (AssociatedRoomIdentity's result).</summary>
    public class RoomMatchInfo
    {
        public string RoomName { get; set; }
        public string RoomNumber { get; set; }
        public string Department { get; set; }
        public string MatchSource { get; set; }
        public string LinkName { get; set; }

        /// <summary>
        /// JsonIgnore keeps this derived flag out of serialized JSON. A room counts as matched when
        /// either its name or its number is non-blank.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HasMatch => !string.IsNullOrWhiteSpace(RoomName) || !string.IsNullOrWhiteSpace(RoomNumber);
    }
}
