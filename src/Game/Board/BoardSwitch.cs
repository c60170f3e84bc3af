/*
 * Pooled board object that draws a switch as a short mesh polyline through its point, joining the
 * tracks in the first two slots of Switch.Connected. Refresh clears the mesh, takes a two-point
 * stub from each connected BoardTrack, orders both so they meet at the shared middle point, and
 * triangulates the joined line in a colour chosen from the visual state and the allocation state.
 * Hover switches between Normal and the route highlight; Hide turns off every child renderer and
 * Deselect turns them back on. Awake must run first, because it creates the mesh and its builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Game.Board {
    /// <summary>
    /// Board game object for switch.
    /// </summary>
    [SelectionBase]
    public class BoardSwitch : Pool.PooledObject, Highlightable, IPointerEnterHandler, IPointerExitHandler {
        public Vector3 ScaledPoint;

        public Switch Switch;
        public Transform Tracks;
        /// <summary>
        /// Grid point of the switch; AddSegment looks it up in each connected track's
        /// GridTrackPoints, so it has to equal one of that track's grid points.
        /// </summary>
        public Vector2 Point { get; private set; }
        private Mesh mesh;
        private PolylineMeshBuilder meshBuilder;
        private Colors colors;
        private MeshRenderer meshRenderer;

        private VisualState State { get; set; }

        private void Awake() {
            colors = GameController.Current.Colors;
            mesh = new Mesh();
            Tracks.GetComponent<MeshFilter>().mesh = mesh;
            meshRenderer = Tracks.GetComponent<MeshRenderer>();
            mesh.name = "Switch Mesh";
            // The mesh is attached to the Tracks child once and reused; Refresh only clears and
            // refills it through the builder.
            meshBuilder = new PolylineMeshBuilder(mesh, TrackMetrics.TrackWidth);
        }

        private void SetVisibility(bool visible) {
            // Covers the renderers on every child, the Tracks mesh included.
            transform.GetComponentsInChildren<Renderer>().ForEach(childRenderer => { childRenderer.enabled = visible; });
        }

        public void InitSwitch(Vector2 point) {
            ScaledPoint = GameBoard.ScalePoint(point, 0.3f);
            Point = point;
            // localPosition is used here, so the scaled point is relative to the parent transform.
            transform.localPosition = ScaledPoint;
        }

        public void OnPointerEnter(PointerEventData eventData) {
            if (Switch.Active && State == VisualState.Normal && Switch.AllocationState == Node.State.Free) {
                HighlightForRoute();
            }
        }

        public void OnPointerExit(PointerEventData eventData) {
            if (State == VisualState.HighlightedForRouteDestination) {
                Deselect();
            }
        }

        public void Hide() {
            State = VisualState.Hidden;
            SetVisibility(false);
            Refresh();
        }

        /// <summary>
        /// PossibleToBuy, PossibleToRoute, HighlightForBuild and Select leave a switch unchanged,
        /// and IsHighlighted always reports false.
        /// </summary>
        public void PossibleToBuy() {
        }

        public void PossibleToRoute() {
        }

        public void HighlightForRoute() {
            State = VisualState.HighlightedForRouteDestination;
            Refresh();
        }

        public void HighlightForBuild() {
        }

        public void Deselect() {
            State = VisualState.Normal;
            SetVisibility(true);
            Refresh();
        }

        public void Select() {
        }

        public void Refresh() {
            // The mesh is cleared first, so when either side yields no stub the switch draws
            // nothing.
            meshBuilder.Clear();
            var points = new List<Vector3>();

            var connected1 = AddSegment(Switch.Connected[0]);
            var connected2 = AddSegment(Switch.Connected[1]);
            if (!connected1.Any() || !connected2.Any()) {
                return;
            }

            var color = this.colors.DefaultColor;
            // Hidden or an inactive switch takes priority over every other state, the route
            // highlight comes next, and otherwise the allocation state decides.
            if (State == VisualState.Hidden || !Switch.Active) {
                color = this.colors.NonActiveColor;
            } else if (State == VisualState.HighlightedForRouteDestination) {
                color = this.colors.HighlightedColor;
            } else
                switch (Switch.AllocationState) {
                    case global::Game.Railroad.Node.State.Allocated:
                        color = this.colors.AllocatedColor;
                        break;
                    case global::Game.Railroad.Node.State.Occupied:
                        color = this.colors.OccupiedColor;
                        break;
                    case global::Game.Railroad.Node.State.Shunting:
                        color = this.colors.ShuntingColor;
                        break;
                    case global::Game.Railroad.Node.State.Free:
                        color = this.colors.DefaultColor;
                        break;
                }


            // Both stubs contain their track point at the switch, taken relative to the switch
            // position; Single requires that shared point to appear exactly once and throws
            // InvalidOperationException otherwise.
            var middle = connected1.Intersect(connected2).Single();
            // Example: stubs [M, A] and [B, M] are reordered to [A, M] and [M, B], and the range
            // below drops the repeated M to give [A, M, B].
            if (connected1.Last() != middle) {
                connected1.Reverse();
            }

            if (connected2.First() != middle) {
                connected2.Reverse();
            }

            points.AddRange(connected1);
            points.AddRange(connected2.GetRange(1, connected2.Count - 1));

            meshBuilder.Triangulate(points, color);
        }

        public bool IsHighlighted() {
            return false;
        }

        public Vector3 GetPosition() {
            return ScaledPoint;
        }

        public void Clear() {
            ReturnToPool();
            Destroy(Switch);
        }

        /// <summary>
        /// Set the name of the switch
        /// </summary>
        /// <inheritdoc />
        public void SetName(string nodeName) {
            name = nodeName;
        }

        public Bounds GetBounds() {
            return meshRenderer.bounds;
        }

        /// <summary>
        /// Returns a two-point stub in the switch's local frame: the track point at the switch and
        /// a point up to 40 units toward its neighbour on the track, where MoveTowards stops at the
        /// neighbour if it is closer. The switch point comes first when it starts the track and
        /// last otherwise. A null node, a board object that is not a BoardTrack, or a point missing
        /// from the track gives an empty list.
        /// </summary>
        private List<Vector3> AddSegment(Node connectionNode) {
            var overlayPoints = new List<Vector3>();
            if (connectionNode != null) {
                var boardTrack = connectionNode.GetBoardNode() as BoardTrack;
                if (boardTrack != null) {
                    var index = boardTrack.GridTrackPoints.IndexOf(Point);
                    // Get the index where the switch point is represented on the track.
                    if (index == -1) {
                        Debug.LogWarning("Cannot find switch point on the connected track");
                        return overlayPoints;
                    }

                    var origin = transform.position;

                    // Get points that are in the middle of the track element.
                    var middlePoint = boardTrack.TrackPoints[index] - origin;
                    // get next/previous points which represent the middle of the next/previous railroad element that is connected to the switch
                    var middlePointConnected = boardTrack.TrackPoints[index == 0 ? index + 1 : index - 1] - origin;
                    // New connecting point where the line should end.
                    var connectPoint = Vector3.MoveTowards(middlePoint, middlePointConnected, 40);

                    if (index == 0) {
                        overlayPoints.Add(middlePoint);
                        overlayPoints.Add(connectPoint);
                    } else {
                        overlayPoints.Add(connectPoint);
                        overlayPoints.Add(middlePoint);
                    }
                }
            }

            return overlayPoints;
        }
    }
}
