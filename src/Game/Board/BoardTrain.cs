/*
 * Moves a train along its nodes and draws it on the board. Move turns speed times the frame delta
 * into a step, advances HeadPosition within the head node or carries the leftover into the next
 * node, then updates HeadsTowards and the list of occupied nodes. Refresh turns the occupied nodes
 * into track overlays, one polyline per run of same-type vehicles. It puts the object at the
 * train's front and makes the overlays relative to it. It triangulates the mesh only when the
 * overlays differ from the cached ones, and places the reporting number and lights. TrainMetrics
 * holds the shared sizes in board units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using AutoBlock = Game.Railroad.AutoBlock;

namespace Game.Board {
    /// <summary>
    /// SafetyMargin and Elevator copy PieceLength and Elevation during static initialization;
    /// changing those fields later does not update them.
    /// </summary>
    public static class TrainMetrics {
        public static float TrainHeight = 40f;

        public static float Elevation = -2f;

        /// <summary>
        /// Length of one vehicle along the track, used to space the overlays in TrackOverlays.
        /// </summary>
        public static float PieceLength = 40f;
        public static float SafetyMargin = PieceLength;

        public static Vector3 Elevator = new Vector3(0f, 0f, Elevation);
    }

    public class BoardTrain : MonoBehaviour {
        public Train.Train Train;
        public Transform LightHolder;

        public TrainMesh TrainMesh;
        public TextMeshPro TrainText;

        private bool isHighlighted;
        /// <summary>
        /// The last overlays drawn; null forces the next Refresh to triangulate again.
        /// </summary>
        private List<TrackOverlay> previousTrackOverlays;

        public bool IsHighlighted {
            get => isHighlighted;
            set {
                // Unity reports a destroyed object as equal to null, so a destroyed train ignores
                // the change.
                if (Equals(null)) {
                    return;
                }

                isHighlighted = value;
                // Highlighting changes the mesh colors, so the cache is cleared first or Refresh
                // would skip triangulation for unchanged overlays.
                ForceColorChange();
                Refresh();
            }
        }

        public void ForceColorChange() {
            previousTrackOverlays = null;
        }

        public void Refresh() {
            var trackOverlays = TrackOverlays();

            var position = DeterminePosition(trackOverlays);
            if (position == null) {
                // Without overlays the train has no front and its transform falls back to the
                // origin.
                transform.localPosition = Vector3.zero;
            } else {
                transform.localPosition = position.Value;
                foreach (var overlay in trackOverlays) {
                    // The overlay points are shifted in place to be relative to the front before
                    // comparison, so the cache holds relative points.
                    overlay.TransformRelativeTo(position.Value);
                }
            }

            // SequenceEqual uses TrackOverlay.Equals, which compares the vehicle prototype and
            // every point.
            if (previousTrackOverlays == null || !previousTrackOverlays.SequenceEqual(trackOverlays)) {
                var lastVehicleBoundsInRelativeSystem = TrainMesh.Triangulate(trackOverlays, IsHighlighted);
                previousTrackOverlays = trackOverlays;
                if (!Train.InSink) {
                    if (Train.Direction == RailroadDirection.West) {
                        TrainText.alignment = TextAlignmentOptions.TopLeft;

                        // center minus extents is the minimum corner of the last vehicle's bounds.
                        // A west-bound train keeps its left edge, and every other direction moves
                        // x to the right edge.
                        Vector3 textCenter = lastVehicleBoundsInRelativeSystem.center -
                                             lastVehicleBoundsInRelativeSystem.extents;
                        textCenter.x = lastVehicleBoundsInRelativeSystem.center.x -
                                       lastVehicleBoundsInRelativeSystem.extents.x;
                        TrainText.transform.localPosition = textCenter;
                    } else {
                        TrainText.alignment = TextAlignmentOptions.TopRight;

                        Vector3 textCenter = lastVehicleBoundsInRelativeSystem.center -
                                             lastVehicleBoundsInRelativeSystem.extents;
                        textCenter.x = lastVehicleBoundsInRelativeSystem.center.x +
                                       lastVehicleBoundsInRelativeSystem.extents.x;
                        TrainText.transform.localPosition = textCenter;
                    }

                    if (Train.Direction == RailroadDirection.East) {
                        // Any direction other than East is drawn with a leading left arrow.
                        TrainText.text = Train.Schedule.ReportingNumber + " >";
                    } else {
                        TrainText.text = "< " + Train.Schedule.ReportingNumber;
                    }

                    if (trackOverlays.Any()) {
                        var points = trackOverlays.First().Overlay;
                        if (points.Count >= 2) {
                            // The lights sit at the first overlay point and face along the first
                            // segment, turned -90 degrees about y.
                            var rotationXZ = Quaternion.LookRotation(points[0] - points[1]);
                            rotationXZ *= Quaternion.Euler(0, -90, 0);
                            LightHolder.transform.localPosition =
                                points.First();
                            LightHolder.transform.rotation = rotationXZ;
                        }
                    }
                } else {
                    // In a sink only the text component is disabled, and the light holder is
                    // hidden.
                    TrainText.enabled = false;
                    LightHolder.gameObject.SetActive(false);
                }
            }

            // Runs on every refresh; the lights stay hidden for a train in a sink.
            if (Train.Head is AutoBlock) {
                TrainText.gameObject.SetActive(false);
                LightHolder.gameObject.SetActive(false);
            } else {
                TrainText.gameObject.SetActive(true);
                LightHolder.gameObject.SetActive(!Train.InSink);
            }
        }

        private Vector3? DeterminePosition(List<TrackOverlay> trackOverlays) {
            // An east-bound train's front is the last point of the last overlay; any other
            // direction uses the first point of the first overlay.
            Vector3? trainFront = null;
            if (!trackOverlays.Any()) {
                return trainFront;
            }

            var frontOverlay = Train.Direction == RailroadDirection.East
                ? trackOverlays.LastOrDefault()
                : trackOverlays.FirstOrDefault();

            if (frontOverlay != null && frontOverlay.Overlay.Any()) {
                trainFront = Train.Direction == RailroadDirection.East
                    ? frontOverlay.Overlay.LastOrDefault()
                    : frontOverlay.Overlay.FirstOrDefault();
            }

            return trainFront;
        }

        public void Move() {
            Train.Move();
            // For example, speed 20 and a time delta of 0.5 give a step of 10.
            var stepLength = Train.CurrentSpeed * GameController.Current.TimeController.TimeDelta;

            Move(stepLength);
        }

        public void Move(float stepLength) {
            var oldHead = Train.Head;
            // The last node reached by the step becomes the new head.
            var tillConnection = Train.NodesAhead(stepLength).ToList();
            if (!tillConnection.Any()) {
                return;
            }

            var newHead = tillConnection.Last();

            Connection newConnectionHead = newHead as Connection;
            Sink newSinkHead = newHead as Sink;

            // If the step crosses more than two tracks, the train does not move this frame.
            if (tillConnection.OfType<Track>().Count() > 2) {
                Debug.Log("Frame step too long - skipped");
                return;
            }

            // A single node means the head stays where it is; an auto block head is told the new
            // position.
            if (tillConnection.Count == 1) {
                Train.HeadPosition += stepLength;

                var autoBlock = oldHead as AutoBlock;
                if (autoBlock != null) {
                    autoBlock.UpdateTrainPosition(Train);
                }
            } else {
                // A switch passed during the step handles the run-through; SingleOrDefault throws
                // if the step passed more than one switch.
                var oldSwitch = tillConnection.OfType<Switch>().SingleOrDefault();
                if (oldSwitch != null) {
                    oldSwitch.HandleRunThrough(Train);
                }

                // The leftover carries into the new head, e.g. old length 100, HeadPosition 95 and
                // step 10 leave 5 to spare, so the new HeadPosition is 5.
                Train.HeadPosition = stepLength - (oldHead.Length - Train.HeadPosition);

                // From here on oldHead refers to the new head, and the occupied-node walk below
                // uses it.
                oldHead = newHead;

                if (newConnectionHead != null) {
                    Train.HeadsTowards =
                        newConnectionHead.GetNextInPath((Point) tillConnection[tillConnection.Count - 2]);
                } else if (newSinkHead != null) {
                    Train.HeadsTowards = newSinkHead;
                } else {
                    throw new NotImplementedException(oldHead.GetType().Name);
                }
            }

            if (newConnectionHead != null) {
                // Walks Train.Length from oldHead.Length minus HeadPosition toward the point
                // opposite HeadsTowards, so the list covers the nodes behind the head.
                var currentHeadPosition = oldHead.Length - Train.HeadPosition;
                var oppositePoint = newConnectionHead.OppositePoint(Train.HeadsTowards);
                Train.OccupiedNodes = oldHead.NodesAhead(currentHeadPosition, Train.Length, oppositePoint);
            } else if (newSinkHead != null) {
                var connectionBehind = newSinkHead.Connections.First();
                var oppositeConnectionPoint = connectionBehind.OppositePoint(newSinkHead);
                // A train entering a sink has only the part outside the sink placed on the
                // connection behind it, starting at that connection's start.
                var newOccupy = connectionBehind.NodesAhead(0f, Train.Length - Train.HeadPosition,
                    oppositeConnectionPoint);
                Train.OccupiedNodes = new List<Node> {newSinkHead}.Concat(newOccupy).ToList();
            } else {
                throw new NotImplementedException(oldHead.GetType().Name);
            }

            Refresh();
        }

        /// <summary>
        /// Returns an empty list when there is no train or no occupied connection.
        /// </summary>
        private List<TrackOverlay> TrackOverlays() {
            if (Train == null || Train.OccupiedNodes == null || !Train.OccupiedNodes.OfType<Connection>().Any()) {
                return new List<TrackOverlay>();
            }

            var overlayDirection = Train.BacksFrom;
            // The overlay offset is measured from the far end of the first occupied node back to
            // the head.
            var offset = Train.OccupiedNodes[0].Length - Train.HeadPosition;

            var trackOverlays = new List<TrackOverlay>();

            var vehicles = Train.Vehicles;
            var counter = 0;
            for (var i = 0; i < vehicles.Count; ++i) {
                ++counter;
                // Groups runs of same-type vehicles. For example, Loco, Car, Car, Loco with
                // PieceLength 40 gives starts offset, +40 and +120 with lengths 40, 80 and 40.
                if (i == vehicles.Count - 1 || vehicles[i].GetType() != vehicles[i + 1].GetType()) {
                    var overlayStart = offset + (i - counter + 1) * TrainMetrics.PieceLength;
                    var overlayLength = counter * TrainMetrics.PieceLength;

                    var overlay = ConstructTrackOverlay(
                        Train.OccupiedNodes,
                        overlayStart,
                        overlayLength,
                        overlayDirection);

                    if (overlay != null) {
                        // Groups fully hidden in an auto block or sink give null and are skipped;
                        // each overlay is tagged with the group's last vehicle.
                        trackOverlays.Add(new TrackOverlay(vehicles[i], overlay));
                    }

                    counter = 0;
                }
            }

            return trackOverlays;
        }

        public void Clear() {
            Destroy(TrainMesh);
            Destroy(Train);
            Destroy(gameObject);
        }

        private List<Vector3> ConstructTrackOverlay(List<Node> nodesToOverlay, float offset, float length,
            Point overlayDirection) {
            var autoBlock = nodesToOverlay.First() as AutoBlock;
            if (autoBlock != null) {
                // If the run starts inside the auto block, that part is cut off and the overlay
                // starts at the track after it; otherwise the offset is moved past the auto block.
                if (autoBlock.Length > offset) {
                    // For example, an auto block of length 30 with offset 10 and length 40 leaves
                    // length 20 from offset 0, and offset 50 becomes 20.
                    length = length - (autoBlock.Length - offset);
                    offset = 0f;
                } else {
                    offset = offset - autoBlock.Length;
                }
                // Drops the auto block and the node after it, and steps overlayDirection through
                // the path so it stays valid for the following track.
                nodesToOverlay = nodesToOverlay.Skip(2).ToList();
                overlayDirection = overlayDirection.GetNextInPath(autoBlock).GetNextInPath(overlayDirection);
                // A negative length means the whole group lies inside the auto block.
                if (length < 0) {
                    return null;
                }
            }

            var sink = nodesToOverlay.First() as Sink;
            if (sink != null) {
                // For example, a sink of length 50 with offset 10 and length 30 ends at 40, still
                // inside the sink.
                if (offset + length < sink.Length) {
                    // train part is not on the track nor on the curve
                    // we do not overlay in this case
                    return null;
                }

                nodesToOverlay = nodesToOverlay.Skip(1).ToList();
                if (sink.Length > offset) {
                    length = length - (sink.Length - offset);
                    offset = 0f;
                } else {
                    offset = offset - sink.Length;
                }
            }

            // Only track nodes are joined; other nodes between tracks add no points.
            var coveredTracks = nodesToOverlay.OfType<Track>().ToList();

            var pointsToOverlay = BoardTrack.JoinedTrackPoints(coveredTracks, overlayDirection);
            // Cuts the stretch from offset to offset plus length out of the joined polyline.
            return BoardConnection.Overlay(pointsToOverlay, offset, length);
        }

        /// <summary>
        /// Vehicle prototype and overlay points for one group; equality lets Refresh detect an
        /// unchanged train.
        /// </summary>
        public class TrackOverlay {
            [NotNull] public readonly Vehicle Prototype;
            [NotNull] public readonly List<Vector3> Overlay;

            public TrackOverlay([NotNull] Vehicle prototype, [NotNull] List<Vector3> overlay) {
                if (prototype == null) throw new ArgumentNullException(nameof(prototype));
                if (overlay == null) throw new ArgumentNullException(nameof(overlay));
                Prototype = prototype;
                Overlay = overlay;
            }

            public void TransformRelativeTo(Vector3 position) {
                for (var i = 0; i < Overlay.Count; i++) {
                    // Mutates the list in place, so the same list object holds relative points
                    // afterwards.
                    Overlay[i] = Overlay[i] - position;
                }
            }

            protected bool Equals(TrackOverlay other) {
                bool overlayEquals = Overlay.SequenceEqual(other.Overlay);
                return Prototype.Equals(other.Prototype) && overlayEquals;
            }

            public override bool Equals(object obj) {
                if (obj == null) {
                    return false;
                }

                if (ReferenceEquals(this, obj)) {
                    return true;
                }

                if (obj.GetType() != GetType()) {
                    return false;
                }

                return Equals((TrackOverlay) obj);
            }

            public override int GetHashCode() {
                unchecked {
                    // Combines both hashes with the multiplier 397 inside unchecked so overflow
                    // wraps around.
                    return (Prototype.GetHashCode() * 397) ^ Overlay.GetHashCode();
                }
            }
        }
    }
}
