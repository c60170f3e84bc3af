/*
 * Tracks the trains sharing one Track. Each train becomes a TrainSpan: its start and end along the
 * track, measured from EndPoints[0], and its speed, signed positive toward EndPoints[1]. Sorting
 * the spans by Start gives the trains' order on the track. ShallStopBesideTrain uses that order to
 * find the neighbour a running train heads toward. TrainsToMerge uses it to find adjacent pairs
 * that have closed within the safety margin. Both rebuild the spans on every call, so they reflect
 * current positions.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Board;
using Game.Train;

namespace Game.Railroad {
    public class Shunting {
        public static readonly int MaxSpeedKmph = 30;
        /// <summary>
        /// With 30 km/h this gives about 8.33 m/s.
        /// </summary>
        public static readonly float MaxSpeed = MaxSpeedKmph / 3.6f; // Conversion from km/h to m/s

        public Track Track;
        public HashSet<Train.Train> Trains => Track.Trains;

        public Shunting(Track track) {
            Track = track;
        }

        private class NextTrain {
            public readonly TrainSpan trainSpan;
            public readonly float distance;

            public NextTrain(TrainSpan trainSpan, float distance) {
                this.trainSpan = trainSpan;
                this.distance = distance;
            }
        }

        private class TrainSpan {
            public readonly Train.Train Train;
            public readonly float Start;
            public readonly float End;
            public readonly float SpeedTowardsEnd;

            public TrainSpan(Shunting shunting, Train.Train train) {
                Train = train;
                // Walks the train's full length from its head position in the BacksFrom direction;
                // the single segment lying on this track supplies Start and End.
                var segments = Train.Head.SegmentsAhead(Train.Head.Length - Train.HeadPosition, Train.Length, Train.BacksFrom);
                var trackSegment = segments.SingleOrDefault(segment => segment.Node == shunting.Track);

                Start = trackSegment.Start;
                End = trackSegment.End;
                
                // With the head off this track, the first segment at one of the track's end points
                // is the end the train's body moves toward, because segments run from the head
                // backwards.
                var movementEnd = train.Head == shunting.Track ? Train.HeadsTowards : segments.First(segment => shunting.Track.EndPoints.Contains(segment.Node)).Node as Point;
                SpeedTowardsEnd = movementEnd == shunting.Track.EndPoints[1] ? train.CurrentSpeed : -train.CurrentSpeed;
            }
        }

        public enum StopMode {
            NONE,
            BRAKING,
            COLISION,
        }

        /// <summary>
        /// Returns COLISION when the gap to the next train ahead is below the safety margin.
        /// Returns BRAKING when both trains' lookaheads together exceed the gap, for example 40 +
        /// 30 against a 60 gap. Returns NONE otherwise or when nothing lies ahead. A running train
        /// not on this track throws.
        /// </summary>
        public StopMode ShallStopBesideTrain(Train.Train runningTrain) {
            if (!Trains.Contains(runningTrain)) {
                throw new System.NotImplementedException("runningTrain outside managed Track is not supported yet");
            }
            
            var trackAllocation = Trains.ToList().Select(train => new TrainSpan(this, train)).OrderBy(span => span.Start).ToList();

            var nextTrain = ResolveNextTrain(runningTrain, trackAllocation);

            if (nextTrain == null) {
                return StopMode.NONE;
            }

            if (nextTrain.distance < TrainMetrics.SafetyMargin) {
                return StopMode.COLISION;
            }
            
            if (runningTrain.NecessaryLookahead + nextTrain.trainSpan.Train.NecessaryLookahead > nextTrain.distance) {
                return StopMode.BRAKING;
            }
            
            return StopMode.NONE;
        }

        /// <summary>
        /// Compares each span with the one just below it in Start order. It returns the first pair
        /// that lies within the safety margin, is closing in, and is clear of both track ends;
        /// otherwise it returns null. Closing in means the upper span's speed is below the lower
        /// one's, for example -1 against 2.
        /// </summary>
        public Train.Train[] TrainsToMerge() {
            var trackAllocation = Trains.ToList().Select(train => new TrainSpan(this, train)).OrderBy(span => span.Start).ToList();
            
            var emptyList = new List<Train.Train[]>();
            
            // SelectMany's index counts from zero over the skipped sequence, so
            // trackAllocation[idx] is the span directly below t2.
            return trackAllocation.Skip(1).SelectMany((t2, idx) => {
                var t = trackAllocation[idx];
                if (t2.Start - t.End > TrainMetrics.SafetyMargin) {
                    return emptyList;
                }

                if (t2.SpeedTowardsEnd - t.SpeedTowardsEnd >= 0) {
                    return emptyList;
                }

                // Merging only midtrack, where neither train reaches an end of the track. The upper
                // span's End is summed in floats, so it meets the track's length within a millimetre.
                if (t.Start == 0 || t2.End >= Track.Length - 0.001f) {
                    return emptyList;
                }

                return new List<Train.Train[]> {new[] { t.Train, t2.Train }};
            }).FirstOrDefault();
        }

        /// <summary>
        /// Finds the nearest train the running train heads toward and the free distance to it. With
        /// its head on the track, that is the adjacent span in the heading direction. Otherwise it
        /// is the first or last span, depending on which end the train reaches within its
        /// lookahead.
        /// </summary>
        private NextTrain ResolveNextTrain(Train.Train runningTrain, List<TrainSpan> trackAllocation) {
            if (!trackAllocation.Any()) {
                return null;
            }
            var trains = trackAllocation.Select(trainSpan => trainSpan.Train).ToList();
            
            if (runningTrain.Head == Track) {
                int trainIndex = trains.IndexOf(runningTrain);
                if (runningTrain.HeadsTowards == Track.EndPoints[1]) {
                    if (runningTrain == trackAllocation.Last().Train) {
                        return null;
                    } else {
                        // Heading toward EndPoints[1] means the next span in Start order. The gap
                        // is that span's Start minus this span's End, for example 120 - 95 = 25.
                        var nextTrain = trackAllocation[trainIndex + 1];
                        var dist = nextTrain.Start - trackAllocation[trainIndex].End;
                        return new NextTrain(nextTrain, dist);
                    }
                } else if (runningTrain.HeadsTowards == Track.EndPoints[0]) {
                    if (trainIndex == 0) {
                        return null;
                    } else {
                        // Heading toward EndPoints[0] mirrors this: the gap is this span's Start
                        // minus the previous span's End.
                        var nextTrain = trackAllocation[trainIndex - 1];
                        var dist = trackAllocation[trainIndex].Start - nextTrain.End;
                        return new NextTrain(nextTrain, dist);
                    }
                } else {
                    throw new UnityEngine.Assertions.AssertionException("Error in code - conditions shall be complementary but are not", null);
                }
            } else {
                // no part of the runningTrain is on this track
                if (runningTrain.occupiedNodes.Contains(Track)) {
                    return null;
                }
                
                // search points only up to lookahead
                var segmentsAhead = runningTrain.SegmentsAhead(runningTrain.NecessaryLookahead);
                var firstSegmentToApproach = segmentsAhead.FirstOrDefault(segment => Track.EndPoints.Contains(segment.Node as Point));
                if (firstSegmentToApproach == null) {
                    return null;
                }
                
                // the distance until arrival is distance on segments ahead plus distance on track
                var distance = segmentsAhead.TakeWhile(segment => segment != firstSegmentToApproach).Sum(segment => segment.Length);
                
                float distanceToLastSegmentEndpoint;
                TrainSpan nextTrainSpan;
                
                // Entering through EndPoints[0] meets the lowest span first, at its Start.
                // Entering through EndPoints[1] meets the highest span, Track.Length - End away.
                // For example, 50 m of segments before the track plus a Start of 12 gives 62.
                if (firstSegmentToApproach.Node as Point == Track.EndPoints[0]) {
                    nextTrainSpan = trackAllocation.First();
                    distanceToLastSegmentEndpoint = nextTrainSpan.Start;
                } else {
                    nextTrainSpan = trackAllocation.Last();
                    distanceToLastSegmentEndpoint = Track.Length - nextTrainSpan.End;
                }
                distance += distanceToLastSegmentEndpoint;
                return new NextTrain(nextTrainSpan, distance);
            }
        }
    }
}
