/*
 * Holds the grid row of one reviewed plumbing element and raises change notifications for RoomId
 * and Excluded. ManualAssignment and ExclusionChanged compare those two values with the baseline
 * that Initialize records.
 */
using System.ComponentModel;

namespace BrariVia
{
    public sealed class PlumbingReviewRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public string UniqueId { get; set; }
        public string Tag { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string InitialRoomLabel { get; set; }
        public string Notes { get; set; }
        public string Change { get; set; }
        public int? RoomId { get => roomId; set { if (roomId == value) return; roomId = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RoomId))); } }
        public bool Excluded { get => excluded; set { if (excluded == value) return; excluded = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Excluded))); } }
        public bool ManualAssignment => roomId != baselineRoomId;
        public bool ExclusionChanged => excluded != baselineExcluded;
        /// <summary>
        /// The baseline is stored before the properties are set, so right after Initialize both
        /// ManualAssignment and ExclusionChanged are false.
        /// </summary>
        public void Initialize(int? room, bool exclude) { baselineRoomId = room; baselineExcluded = exclude; RoomId = room; Excluded = exclude; }
        int? roomId, baselineRoomId; bool excluded, baselineExcluded;
    }
}
