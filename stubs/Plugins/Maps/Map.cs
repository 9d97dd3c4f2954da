// Stand-in for Xamarin.Forms.Maps.Map, written from the app's callers (PageMap, MapExtension).
// There is no map renderer here: the map is a plain View that keeps its pins and the region it was
// last moved to.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public class Map : View
    {
        private MapType _mapType;
        private MapSpan _visibleRegion;
        private bool _isShowingUser;

        public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

        public MapType MapType
        {
            get => _mapType;
            set
            {
                _mapType = value;
                OnPropertyChanged();
            }
        }

        public bool IsShowingUser
        {
            get => _isShowingUser;
            set
            {
                _isShowingUser = value;
                OnPropertyChanged();
            }
        }

        public bool MoveToLastRegionOnLayoutChange { get; set; } = true;

        /// <summary>
        /// Null until the map is first moved. Each change raises PropertyChanged, as panning does
        /// on a device.
        /// </summary>
        public MapSpan VisibleRegion
        {
            get => _visibleRegion;
            private set
            {
                _visibleRegion = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler<MapClickedEventArgs> MapClicked;

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
        }

        /// <summary>
        /// A tap on the map at the given position (made by the host or a test).
        /// </summary>
        public void SendMapClicked(Position position)
        {
            MapClicked?.Invoke(this, new MapClickedEventArgs(position));
        }
    }
}
