/*
 * Keeps a two-level selection of zones and their rooms in step for data binding, with every zone
 * and room starting out checked. Setting a zone's IsChecked to true or false pushes that value to
 * each room through SetCheckedFromZone, which stops the rooms from calling back. A room toggled on
 * its own calls its parent's NotifyRoomSelectionChanged, which recomputes the zone as true, false
 * or null (mixed) and raises the count notifications and SelectionChanged. AddRoom raises the
 * count notifications that a direct add to Rooms does not.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace BrariVia
{
    public class ZoneSelectionViewModel : INotifyPropertyChanged
    {
        public string Name { get; }
        public ObservableCollection<RoomSelectionViewModel> Rooms { get; }

        private bool? _isChecked = true;

        public ZoneSelectionViewModel(string name)
        {
            Name = name;
            Rooms = new ObservableCollection<RoomSelectionViewModel>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler SelectionChanged;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Comparing nullable bools treats null as equal to null, so setting the same state
                // twice does nothing.
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                // Setting null, the mixed state, changes only the zone's own flag, and the rooms
                // keep their values.
                if (value.HasValue)
                {
                    foreach (var room in Rooms) room.SetCheckedFromZone(value.Value);
                }

                // Counts are raised here because the rooms were changed with their parent
                // notification suppressed.
                OnPropertyChanged(nameof(SelectedRoomCount));
                OnPropertyChanged(nameof(RoomCountDisplay));
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int SelectedRoomCount => Rooms.Count(r => r.IsChecked);

        public string RoomCountDisplay
        {
            get
            {
                // An empty zone shows nothing rather than "(0/0)". With 3 rooms and 2 checked,
                // this gives "(2/3)".
                if (Rooms.Count == 0) return string.Empty;
                return $"({SelectedRoomCount}/{Rooms.Count})";
            }
        }

        internal void AddRoom(RoomSelectionViewModel room)
        {
            Rooms.Add(room);
            OnPropertyChanged(nameof(SelectedRoomCount));
            OnPropertyChanged(nameof(RoomCountDisplay));
        }

        internal void NotifyRoomSelectionChanged()
        {
            UpdateZoneCheckFromRooms();
            OnPropertyChanged(nameof(SelectedRoomCount));
            OnPropertyChanged(nameof(RoomCountDisplay));
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateZoneCheckFromRooms()
        {
            // All is true for an empty collection, so without this guard a zone with no rooms
            // would count as both all checked and all unchecked.
            if (Rooms.Count == 0) return;

            var allChecked = Rooms.All(r => r.IsChecked);
            var allUnchecked = Rooms.All(r => !r.IsChecked);
            // With 2 of 3 rooms checked, neither All test holds, so the state becomes null.
            var newState = allChecked ? true : (allUnchecked ? false : (bool?)null);

            // Writes the field rather than the setter, so the state is not pushed back to the
            // rooms and SelectionChanged is not raised twice.
            if (_isChecked != newState)
            {
                _isChecked = newState;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class RoomSelectionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// May be null, and then a room's changes reach no zone.
        /// </summary>
        private readonly ZoneSelectionViewModel _parent;
        private bool _isChecked = true;
        private bool _suppressNotify;

        public RoomSelectionViewModel(HvacSpace space, ZoneSelectionViewModel parent)
        {
            Space = space;
            _parent = parent;
        }

        public HvacSpace Space { get; }
        /// <summary>
        /// A blank number shows the name alone, and number 101 with name Office shows "101 -
        /// Office".
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Space.Number) ? Space.Name : $"{Space.Number} - {Space.Name}";

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));

                if (!_suppressNotify)
                {
                    _parent?.NotifyRoomSelectionChanged();
                }
            }
        }

        public void SetCheckedFromZone(bool isChecked)
        {
            // The flag keeps the zone from recomputing its state once per room while it sets all
            // of them.
            _suppressNotify = true;
            IsChecked = isChecked;
            _suppressNotify = false;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
