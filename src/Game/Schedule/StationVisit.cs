/*
 * Describes one scheduled call or pass at a station: a From–To window, an optional track, and
 * flags for non-stop, terminus and departed. A direction is exposed only on a train's first visit.
 * Matches tests whether the visit overlaps a station time window. SavedStationVisit copies the
 * private fields and rebuilds the visit through the matching constructor. Equality compares the
 * times, the station's LevelChar, the track by reference or name, and every flag.
 */
using System;
using System.Linq;
using Game.Contract;
using Game.Railroad;
using Game.Train;

namespace Game.Schedule
{
    public class StationVisit
    {
        public TimeSpan From;
        public TimeSpan To;
        public Station Station;
        public Track Track;
        public bool NonStop;
        public bool Terminus;
        private RailroadDirection direction;
        /// <summary>
        /// The getter returns null unless this is a first visit.
        /// </summary>
        public RailroadDirection? Direction
        {
            get { return firstVisit ? (RailroadDirection?) direction : null; }
            set
            {
                // Null clears firstVisit and stores East. Equals and GetHashCode read the raw
                // field, so all non-first visits compare alike on direction.
                if (!value.HasValue)
                {
                    direction = RailroadDirection.East;
                    firstVisit = false;
                }
                else
                {
                    firstVisit = true;
                    direction = (RailroadDirection)value;
                }
            }
        }
        private bool firstVisit;
        public bool Departed;
        
        /// <summary>
        /// A stopping visit. Passing direction marks it as its train's first visit.
        /// </summary>
        public StationVisit(TimeSpan from, TimeSpan to, Station station, Track track, bool terminus, RailroadDirection? direction = null)
        {
            From = from;
            To = to;
            Direction = direction;
            Station = station;
            Track = track;
            Terminus = terminus;
            NonStop = false;
        }

        /// <summary>
        /// A pass: From and To are both the passing time, and it is never a terminus.
        /// </summary>
        public StationVisit(TimeSpan at, Station station, Track track, RailroadDirection? direction = null)
        {
            From = at;
            To = at;
            Direction = direction;
            Station = station;
            Track = track;
            Terminus = false;
            NonStop = true;
        }

        /// <summary>
        /// Looks the track up by number in the station's Tracks, with no membership check
        /// beforehand.
        /// </summary>
        public void ChangeTrackNumber(int newTrackNumber)
        {
            Track = Station.Tracks[newTrackNumber];
        }

        /// <summary>
        /// Open-interval overlap. A visit at 08:00–08:02 matches a window of 08:01–08:10 but not
        /// 08:02–08:10, because To must be strictly after from. A pass at 08:05 matches
        /// 08:00–08:10.
        /// </summary>
        public bool Matches(Station station, TimeSpan from, TimeSpan to)
        {
            return Station == station && To > from && From < to;
        }
        
        [Serializable]
        public class SavedStationVisit
        {
            private readonly TimeSpan from;
            private readonly TimeSpan to;
            private readonly SavedStationReference stationReference ;
            private readonly SavedNodeReference track;
            private readonly RailroadDirection direction;
            private readonly bool firstVisit;
            private readonly bool departed;
            private readonly bool nonStop;
            private readonly bool terminus;
            [NonSerialized]
            private readonly StationVisit original;

            public SavedStationVisit(StationVisit stationVisit)
            {
                from = stationVisit.From;
                to = stationVisit.To;
                stationReference = new SavedStationReference(stationVisit.Station);
                // A visit without a track saves no reference, and Load's null-conditional call
                // then restores a null track.
                if (stationVisit.Track != null)
                {
                    track = new SavedNodeReference(stationVisit.Track);
                }

                direction = stationVisit.direction;
                firstVisit = stationVisit.firstVisit;
                departed = stationVisit.Departed;
                nonStop = stationVisit.NonStop;
                terminus = stationVisit.Terminus;
                original = stationVisit;
            }

            public StationVisit Load()
            {
                // Rebuilding the nullable direction from firstVisit makes the setter restore both
                // private fields.
                RailroadDirection? visitDirection = firstVisit ? (RailroadDirection?) direction : null;
                StationVisit stationVisit;
                // A pass uses the single-time constructor, so the saved to and terminus values are
                // implied, not read.
                if (nonStop)
                {
                    stationVisit = new StationVisit(from, stationReference.Load(), (Track) track?.GetNode(),
                        visitDirection);
                }
                else
                {
                    stationVisit = new StationVisit(from, to, stationReference.Load(), (Track) track?.GetNode(), terminus, visitDirection);
                }

                stationVisit.Departed = departed;
                return stationVisit;
            }
        }

        /// <summary>
        /// Stations are compared by LevelChar. Tracks are equal when they are the same reference,
        /// or both are non-null and EqualsByName agrees.
        /// </summary>
        private bool Equals(StationVisit other)
        {
            return From.Equals(other.From) && To.Equals(other.To) &&
                   Equals(Station.LevelChar, other.Station.LevelChar) &&
                   (ReferenceEquals(Track, other.Track) || (!ReferenceEquals(Track, null) && !ReferenceEquals(other.Track, null) && Track.EqualsByName(other.Track))) 
                   && NonStop == other.NonStop && Terminus == other.Terminus && direction == other.direction 
                   && firstVisit == other.firstVisit && Departed == other.Departed;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((StationVisit) obj);
        }

        /// <summary>
        /// Mixes the same fields as Equals, except the track, with the multiplier 397, so equal
        /// visits hash alike. The direction enum is folded in as an int.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = From.GetHashCode();
                hashCode = (hashCode * 397) ^ To.GetHashCode();
                hashCode = (hashCode * 397) ^ (Station != null ? Station.LevelChar.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ NonStop.GetHashCode();
                hashCode = (hashCode * 397) ^ Terminus.GetHashCode();
                hashCode = (hashCode * 397) ^ (int) direction;
                hashCode = (hashCode * 397) ^ firstVisit.GetHashCode();
                hashCode = (hashCode * 397) ^ Departed.GetHashCode();
                return hashCode;
            }
        }

        public override string ToString()
        {
            return $"{Station}[{Track}]: {From}-{To}";
        }
    }
}
