/*
 * Shared base for pooled board pieces that draw a railroad connection: it turns the connection's
 * allocation state and the piece's visual state into one colour, and it trims a polyline to a
 * sub-range for overlays. Subclasses supply the drawing, labels, bounds and pointer handling.
 * Every public state method here sets State and then calls the abstract Refresh, so subclasses
 * repaint from the new state. The Colors setter builds the per-speed palette, so it must be
 * assigned before a speed-based state is painted. Overlay is static and needs no instance.
 */
using System.Collections.Generic;
using Game.Railroad;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Linq;

namespace Game.Board {
    public abstract class BoardConnection: Pool.PooledObject, Highlightable, IPointerEnterHandler, IPointerExitHandler {
        /// <summary>
        /// Visual state of the BoardNode.
        /// </summary>
        public VisualState State { get; private set; }

        protected string onHoverLabel;
        protected string standardLabel;

        /// <summary>
        /// Railroad model this piece draws; the colour logic below reads its AllocationState,
        /// Active flag and MaxSpeedIdx, so it must be set before CurrentColor is read.
        /// </summary>
        protected abstract Connection Connection { get; }
        private Colors colors;
        /// <summary>
        /// Four entries, one per speed level 0 to 3, rebuilt whenever Colors is assigned and null
        /// until then.
        /// </summary>
        private Color[] speedColors;

        /// <summary>
        /// Gets board game node center position.
        /// </summary>
        /// <returns>The board game node position.</returns>
        public abstract Vector3 GetPosition();

        public abstract void Clear();

        public abstract Bounds GetBounds();

        public abstract void Refresh();

        public abstract void ShowLabel();

        public abstract void HideLabel();

        public abstract void SetLabel(string standardLabel);

        public abstract void SetLabel(string standardLabel, string onHoverLabel);

        public abstract void OnPointerEnter(PointerEventData eventData);

        public abstract void OnPointerExit(PointerEventData eventData);

        protected Colors Colors {
            get { return colors; }
            // Assigning the palette also rebuilds speedColors so the two stay in step;
            // ColorBySpeed depends on this setter having run.
            set {
                colors = value;
                speedColors = new[]
                {
                    this.Colors.Speed0Color,
                    this.Colors.Speed1Color,
                    this.colors.Speed2Color,
                    this.colors.Speed3Color
                };
            }
        }

        private Color ColorBySpeed {
            // MaxSpeedIdx indexes the four-entry speed palette, so it has to lie in the range 0 to
            // 3.
            get { return speedColors[Connection.MaxSpeedIdx]; }
        }

        public Color CurrentColor {
            get {
                // The colour is resolved in three passes: the allocation state picks a base
                // colour, the visual state may override it, and an inactive connection then
                // becomes NonActiveColor unless the visual state cleared changeIfNotActive. For
                // example, an inactive connection in Normal state ends as NonActiveColor, while
                // the same connection in PossibleToBuy shows PossibleBuildColor.
                var color = this.Colors.DefaultColor;
                var changeIfNotActive = true;
                switch (Connection.AllocationState) {
                    case Node.State.Allocated:
                        color = this.Colors.AllocatedColor;
                        break;
                    case Node.State.Free:
                        color = this.Colors.DefaultColor;
                        break;
                    case Node.State.Occupied:
                        color = this.Colors.OccupiedColor;
                        break;
                    case Node.State.Shunting:
                        color = this.Colors.ShuntingColor;
                        break;
                }

                // Normal and Selected have no case here, so they keep the allocation colour chosen
                // by the first switch.
                switch (State) {
                    case VisualState.PossibleToBuy:
                        // Only an inactive connection takes the build colour; an active one keeps
                        // its allocation colour and passes the inactive check below unchanged.
                        if (!Connection.Active) {
                            changeIfNotActive = false;
                            color = this.Colors.PossibleBuildColor;
                        }
                        break;
                    case VisualState.BySpeed:
                    case VisualState.HighlightedBySpeed:
                        color = ColorBySpeed;
                        break;
                    case VisualState.PossibleRouteDestination:
                        color = this.Colors.PossibleColor;
                        break;
                    case VisualState.HighlightedForRouteDestination:
                        color = this.Colors.HighlightedColor;
                        break;
                    case VisualState.HighlightedForBuy:
                        color = this.Colors.HighlightedColor;
                        changeIfNotActive = false;
                        break;
                    case VisualState.Hidden:
                        color = this.Colors.NonActiveColor;
                        changeIfNotActive = false;
                        break;
                }

                if (changeIfNotActive && !Connection.Active) {
                    return this.Colors.NonActiveColor;
                }

                return color;
            }
        }

        /// <summary>
        /// Hide and Deselect also drop the label before the state change and repaint.
        /// </summary>
        public void Hide() {
            HideLabel();
            State = VisualState.Hidden;
            Refresh();
        }

        public void PossibleToBuy() {
            State = VisualState.PossibleToBuy;
            Refresh();
        }

        public void PossibleToRoute() {
            // Returning early skips a redundant Refresh when the piece is already marked as a
            // route destination.
            if (State == VisualState.PossibleRouteDestination)
                return;

            State = VisualState.PossibleRouteDestination;
            Refresh();
        }

        public void HighlightForRoute() {
            State = VisualState.HighlightedForRouteDestination;
            Refresh();
        }

        public void HighlightBySpeed() {
            State = VisualState.HighlightedBySpeed;
            Refresh();
        }

        public void HighlightForBuild() {
            State = VisualState.HighlightedForBuy;
            Refresh();
        }

        public void Deselect() {
            HideLabel();
            State = VisualState.Normal;
            Refresh();
        }

        public void Select() {
        }

        /// <summary>
        /// Only the route highlight counts; HighlightedBySpeed and HighlightedForBuy report false.
        /// </summary>
        public bool IsHighlighted() {
            return State == VisualState.HighlightedForRouteDestination;
        }

        /// <summary>
        /// Set the name of the connection
        /// </summary>
        /// <inheritdoc />
        public void SetName(string nodeName) {
            name = nodeName;
        }


        public void PaintBySpeed() {
            State = VisualState.BySpeed;
            Refresh();
        }

        /// <summary>
        /// The label is shown before its texts are set, then PossibleToBuy changes the state and
        /// triggers the repaint.
        /// </summary>
        public void DisplayBuyingPossible(string standardLabel, string onHoverLabel) {
            ShowLabel();
            SetLabel(standardLabel, onHoverLabel);
            PossibleToBuy();
        }

        /// <summary>
        /// Same sequence as DisplayBuyingPossible, but the colour then comes from the speed palette
        /// instead of the allocation state.
        /// </summary>
        public void DisplayPossibleUpgrade(string standardLabel, string onHoverLabel) {
            ShowLabel();
            SetLabel(standardLabel, onHoverLabel);
            PaintBySpeed();
        }

        /// <summary>
        /// Cuts the polyline to the part that starts offset units along it and runs for length
        /// units, then lifts every point by TrainMetrics.Elevator. Example: points (0,0,0),
        /// (10,0,0), (20,0,0) with offset 5 and length 10 give (5,0,0), (10,0,0), (15,0,0) before
        /// lifting. Null input returns null; fewer than two points or an offset past the total
        /// length give an empty list, and a length past the end stops at the last point.
        /// </summary>
        public static List<Vector3> Overlay(List<Vector3> points, float offset, float length) {
            var currentOffset = offset;
            var currentLength = length;

            if (points == null) {
                return null;
            }

            var overlayPoints = new List<Vector3>();
            var overlayStarted = false;
            for (var i = 1; i < points.Count; i++) {
                var pointA = points[i - 1];
                var pointB = points[i];
                var distance = (pointB - pointA).magnitude;
                if (!overlayStarted) {
                    if (currentOffset == distance) {
                        // start exactly where the track unit finishes
                        overlayPoints.Add(pointB);
                        overlayStarted = true;
                        // continue skips the length step for this segment, because no part of it
                        // lies inside the overlay.
                        continue;
                    }

                    if (currentOffset < distance) {
                        // starting point is somewhere inside the track unit
                        var startPoint = Vector3.MoveTowards(pointA, pointB, currentOffset);
                        overlayPoints.Add(startPoint);
                        overlayStarted = true;
                        // From here the segment is measured from the start point, so the length
                        // check below counts only the part inside the overlay.
                        pointA = startPoint;
                        distance = (pointB - pointA).magnitude;
                    }

                    // Consumes this segment from the remaining offset; once the overlay has
                    // started the value is no longer read.
                    currentOffset -= distance;
                }

                if (overlayStarted) {
                    if (currentLength == distance) {
                        // finish exactly where the track finishes
                        overlayPoints.Add(pointB);
                        break;
                    }

                    if (currentLength < distance) {
                        // Ending point is somewhere inside the track unit
                        var endPoint = Vector3.MoveTowards(pointA, pointB, currentLength);
                        overlayPoints.Add(endPoint);
                        break;
                    }

                    // The whole segment fits, so its end vertex is kept and the rest of the length
                    // carries over to the next segment.
                    overlayPoints.Add(pointB);
                    currentLength -= distance;
                }
            }

            return overlayPoints.Select(point => point + TrainMetrics.Elevator).ToList();
        }
    }
}
