/*
 * Draws one railroad track on the board from a list of grid points and keeps its look in step with
 * the track's state. InitTrack stores the points, places the object at the first scaled point,
 * sums the polyline length and drops old colliders and conflicts. Refresh then rebuilds the mesh,
 * places the platform number and price label at the midpoint, picks the color and z elevation from
 * the visual state, and builds one box collider per segment if none exist. Pointer enter and exit
 * move the track between plain and highlighted states and swap the label text. The static helpers
 * join several tracks' points into one ordered polyline for train overlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Hud;
using Game.Railroad;
using Game.Train;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Game.Board {
    /// <summary>
    /// Game board representation of track
    /// </summary>
    [SelectionBase]
    public class BoardTrack : BoardConnection, ISerializationCallbackReceiver {
        /// <summary>
        /// Track, which is represented by this Game Object.
        /// </summary>
        public Railroad.Track Track;

        /// <summary>
        /// Sum of the segment lengths in scaled board units, set by InitTrack.
        /// </summary>
        public float Length { get; private set; }
        /// <summary>
        /// Unscaled grid coordinates; null until InitTrack has run.
        /// </summary>
        public List<Vector2> GridTrackPoints { get; private set; }

        public TrackMesh TrackMesh;
        public TextMeshPro PlatformText;
        public TitlePanel Price;
        /// <summary>
        /// Filled from GridTrackPoints by OnBeforeSerialize.
        /// </summary>
        public List<Vector2> GridTrackPointsExported;

        /// <summary>
        /// Recomputed on every access, so each read scales all points again and returns a new list.
        /// </summary>
        public List<Vector3> TrackPoints => GridTrackPoints.Select(point => GameBoard.ScalePoint(point)).ToList();

        protected override Connection Connection => Track;

        public void Awake() {
            // The price label starts hidden and appears only after ShowLabel.
            Colors = GameController.Current.Colors;
            HideLabel();
        }

        /// <summary>
        /// Sets points of GameBoard. Warn: This function call Destroy()
        /// </summary>
        public void InitTrack(List<Vector2> trackPoints) {
            // The object's origin is the first point, so an empty list throws here.
            transform.position = GameBoard.ScalePoint(trackPoints.First());
            GridTrackPoints = trackPoints;
            var scaledPoints = trackPoints.Select(point => GameBoard.ScalePoint(point)).ToList();

            if (scaledPoints.Count > 1) {
                // Each point after the first is paired with the point before it through idx, e.g.
                // scaled points (0,0),(3,0),(3,4) give 3 + 4 = 7.
                Length = scaledPoints.Skip(1).Select((p2, idx) =>
                    (p2 - scaledPoints[idx]).magnitude).Aggregate((a, b) => a + b);
            } else {
                // A single point gives zero length, and Aggregate is never reached with an empty
                // sequence.
                Length = 0f;
            }

            // Track may still be unset at this point; when it is set, conflicts tied to the old
            // geometry are dropped and its name is updated.
            if (Track != null) {
                Track.ConflictingTracks.Clear();
                Track.UpdateName();
            }

            // Colliders must go because CreateColliders only builds when the list is empty, so the
            // next Refresh rebuilds them for the new points.
            ClearColliders();
        }

        public override void Refresh() {
            // A platform number is shown only for station tracks with a positive number, and such
            // tracks must be straight two-point tracks.
            if (Track.Station != null && Track.StationNumber > 0) {
                PlatformText.gameObject.SetActive(true);
                PlatformText.SetText(Track.StationNumber.ToString());
                if (TrackPoints.Count > 2) {
                    throw new InvalidOperationException("Station can be only on stright track with two points.");
                }

                var position = GetPosition();
                PlatformText.transform.position = new Vector3(position.x, position.y, 0.0f);
                PlatformText.ForceMeshUpdate();
                // The label's renderer bounds are passed to the mesh triangulation together with
                // the track.
                TrackMesh.Triangulate(this, PlatformText.GetComponent<Renderer>().bounds);

                Color trackColor;

                // The order gives precedence: highlighted for buy, then possible to buy, then
                // active and not hidden, and anything else uses the non-active color.
                if (State == VisualState.HighlightedForBuy) {
                    trackColor = Colors.HighlightedColor;
                } else if (State == VisualState.PossibleToBuy) {
                    trackColor = Colors.PossibleBuildColor;
                } else if (Track.Active && State != VisualState.Hidden) {
                    trackColor = Colors.DefaultColor;
                } else {
                    trackColor = Colors.NonActiveColor;
                }

                PlatformText.color = trackColor;
            } else {
                PlatformText.gameObject.SetActive(false);
                TrackMesh.Triangulate(this);
            }

            // The price label follows the midpoint only while it is active in the hierarchy.
            if (Price.gameObject.activeInHierarchy) {
                var position = GetPosition();
                Price.transform.position = new Vector3(position.x, position.y, 0.0f);
            }

            // Elevation sets z to minus the given value. Highlighted states rise most, then buy or
            // route candidates and allocated, occupied or shunting tracks, and inactive tracks
            // sink below zero.
            if (State == VisualState.HighlightedForBuy || State == VisualState.HighlightedForRouteDestination) {
                SetElevation(0.22f);
            } else if (State == VisualState.PossibleToBuy || State == VisualState.PossibleRouteDestination ||
                       Track.AllocationState == Node.State.Allocated ||
                       (Track.AllocationState == Node.State.Occupied |
                        Track.AllocationState == Node.State.Shunting)) {
                SetElevation(0.05f);
            } else if (!Track.Active) {
                SetElevation(-0.1f);
            } else if (State == VisualState.HighlightedBySpeed) {
                // This state moves the object to the last sibling and leaves its z unchanged.
                gameObject.transform.SetSiblingIndex(gameObject.transform.parent.childCount - 1);
            } else {
                SetElevation(0f);
            }

            // Called on every refresh, but it only builds colliders when none exist yet.
            CreateColliders();
        }

        /// <summary>
        /// Child collider objects owned by this track, destroyed in ClearColliders.
        /// </summary>
        private readonly List<BoxCollider> colliders = new List<BoxCollider>();

        private void CreateColliders() {
            if (colliders.Any()) return;
            if (TrackPoints.Count <= 1) return;

            for (var i = 0; i < TrackPoints.Count - 1; i++) {
                var newGo = new GameObject("trackCollider:" + Track.Name + ":" + i);
                // Each segment gets its own static child object on the ActiveBoardElement layer,
                // named after the track and the segment index.
                var layerIdx = LayerMask.NameToLayer("ActiveBoardElement");
                newGo.transform.parent = transform;
                newGo.layer = layerIdx;
                newGo.isStatic = true;

                var p2 = TrackPoints[i + 1];
                var boxCollider = PolylineMeshBuilder.GetBoxCollider(TrackPoints[i], p2, newGo);
                colliders.Add(boxCollider);
            }
        }

        private void SetElevation(float elevation) {
            var position = transform.position;
            position.z = -elevation;
            transform.localPosition = position;
        }

        public override Vector3 GetPosition() {
            // Takes the overlay from 0 to half the length, so its last point is the midpoint
            // measured along the polyline.
            return Overlay(0f, Length / 2).Last();
        }

        public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) {
            // The hover text replaces the label only when one was given in SetLabel.
            if (onHoverLabel != null) {
                Price.SetText(onHoverLabel);
            }

            // Only the first matching state is handled; route highlighting also needs an active
            // track.
            if (Track.Active && State == VisualState.PossibleRouteDestination) {
                HighlightForRoute();
                return;
            }

            if (State == VisualState.PossibleToBuy) {
                HighlightForBuild();
                return;
            }

            if (State == VisualState.BySpeed) {
                HighlightBySpeed();
            }
        }

        public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) {
            // Restores the standard text and moves each highlighted state back to its plain
            // counterpart.
            Price.SetText(standardLabel);
            if (State == VisualState.HighlightedBySpeed) {
                PaintBySpeed();
                return;
            }

            if (State == VisualState.HighlightedForRouteDestination) {
                PossibleToRoute();
                return;
            }

            if (State == VisualState.HighlightedForBuy) {
                PossibleToBuy();
            }
        }

        /// <summary>
        /// Removes colliders and conflicts, destroys the Track component and returns this object to
        /// the pool.
        /// </summary>
        public override void Clear() {
            ClearColliders();
            
            if (Track != null) {
                Track.ConflictingTracks.Clear();
            }
            Destroy(Track);
            ReturnToPool();
        }

        public void ClearColliders() {
            // Destroys the child objects at once and empties the list, so the next CreateColliders
            // builds fresh ones.
            TrackMesh.ClearColliders();
            foreach (var boardCollider in colliders) {
                DestroyImmediate(boardCollider.gameObject);
            }

            colliders.Clear();
        }

        public override Bounds GetBounds() {
            return TrackMesh.GetComponent<MeshRenderer>().bounds;
        }

        /// <summary>
        /// Returns null for an empty list. The first track is reversed when its first end point
        /// equals direction. Each later track is reversed when its last point matches the joined
        /// end, and its first point, which is the shared joint, is skipped. For example, p0,p1,p2
        /// joined with p2,q1 gives p0,p1,p2,q1.
        /// </summary>
        public static List<Vector3> JoinedTrackPoints(List<Track> tracks, Point direction) {
            if (!tracks.Any()) {
                return null;
            }

            return tracks.Skip(1).Aggregate<Track, IEnumerable<Vector3>>(CorrectOrderTrackPoints(direction, tracks[0]),
                (trackPoints, track) => {
                    var points = CorrectOrderTrackPoints(trackPoints, track);
                    return trackPoints.Concat(points.Skip(1));
                }).ToList();
        }

        private static List<Vector3> CorrectOrderTrackPoints(Point direction, Track track) {
            var points = new List<Vector3>(track.BoardTrack.TrackPoints);
            if (track.EndPoints.First() == direction) {
                points.Reverse();
            }

            return points;
        }

        private static List<Vector3> CorrectOrderTrackPoints(IEnumerable<Vector3> orderBy, Track toOrder) {
            var points = new List<Vector3>(toOrder.BoardTrack.TrackPoints);
            // orderBy is the lazy joined sequence, so Last() walks the whole chain built so far.
            if (orderBy.Last() == points.Last()) {
                points.Reverse();
            }

            return points;
        }

        public List<Vector3> Overlay(float offset, float length) {
            return BoardConnection.Overlay(TrackPoints, offset, length);
        }

        public void OnBeforeSerialize() {
            // Copies the points only when InitTrack has set them.
            if (GridTrackPoints != null) {
                GridTrackPointsExported = new List<Vector2>(GridTrackPoints);
            }
        }

        public void OnAfterDeserialize() {
        }

        public float Angle(Vector2 from) {
            // Needs at least two points. It takes the first segment when from is the first point,
            // and otherwise the vector from the last point back to the one before it.
            var grid = from == GridTrackPoints.First()
                ? GridTrackPoints[1] - from
                : GridTrackPoints[GridTrackPoints.Count - 2] - from;
            // SignedAngle from up is in (-180, 180]; adding 360 and taking the remainder maps it
            // to [0, 360), e.g. a vector to the right gives -90, which becomes 270.
            return (UnityEngine.Vector2.SignedAngle(UnityEngine.Vector2.up, grid) + 360f) % 360f;
        }

        public override void ShowLabel() {
            Price.gameObject.SetActive(true);
        }

        public override void HideLabel() {
            Price.gameObject.SetActive(false);
        }

        public override void SetLabel(string standardLabel) {
            // Setting only the standard text clears any earlier hover text.
            SetLabel(standardLabel, null);
        }

        public override void SetLabel(string standardLabel, string onHoverLabel) {
            this.standardLabel = standardLabel;
            this.onHoverLabel = onHoverLabel;
            // The standard text is shown at once, even while the pointer is over the track.
            Price.SetText(standardLabel);
        }

        [UsedImplicitly]
        public void TrackLabelClicked() {
            // Purchase only counts in these states (the pointer over the label hovers the track);
            // other clicks on the label are ignored.
            if (State != VisualState.BySpeed && State != VisualState.HighlightedBySpeed && State != VisualState.HighlightedForBuy) {
                return;
            }

            GameController.Current.BuyController.BuyNode(Track, true);
        }
    }
}
