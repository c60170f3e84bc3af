/*
 * NewTrack holds the state of the track being laid: the current origin cell, the direction of the
 * last segment, the pooled BoardTrack being drawn, and the bendpoints in (column, row)
 * coordinates. Each added point rebuilds the board track's geometry. A point in line with the
 * previous two replaces the last one instead of being added.
 */
using System.Collections.Generic;
using System.Linq;
using Game.Railroad;
using UnityEngine;

namespace Game.Board.Build
{
    public partial class GameGrid
    {
        private class NewTrack
        {
            public GridCell Origin { get; private set; }
            /// <summary>
            /// Zero until the first segment is built. After that it limits which directions the
            /// next segment may take.
            /// </summary>
            public GridDirection Direction;
            public BoardTrack NewBoardTrack { get; set; }

            /// <summary>
            /// The first entry is always the start cell. FinishTrack treats a count of 1 as meaning
            /// nothing was built.
            /// </summary>
            public readonly List<Vector2> Bendpoints = new List<Vector2>();

            public NewTrack(GridCell origin, BoardTrack newBoardTrack)
            {
                Origin = origin;
                NewBoardTrack = newBoardTrack;

                var start = new Vector2(origin.Column, origin.Row);

                AddPoint(start);
                Direction = GridDirection.Zero;
            }

            private void RefreshBoardTrack()
            {
                NewBoardTrack.InitTrack(Bendpoints);
                NewBoardTrack.Refresh();
            }

            /// <summary>
            /// The cell just reached becomes the origin for the next segment.
            /// </summary>
            public void ContinueTrack(GridCell cell, GridDirection direction)
            {
                Origin = cell;
                Direction = direction;
                AddPoint(cell.GetPoint());
            }

            public void FinishTrack(Vector2 endPoint)
            {
                AddPoint(endPoint);
            }

            /// <summary>
            /// When the last point lies between the new point and the second-to-last point, on one
            /// straight line, it is replaced. For example, (0,0),(2,0) plus (5,0) gives directions
            /// (-1,0) and (-1,0), so the list becomes (0,0),(5,0). Adding (2,3) instead gives two
            /// different directions, so the point is appended.
            /// </summary>
            private void AddPoint(Vector2 point)
            {
                if (Bendpoints.Count > 1)
                {
                    var firstDirection = (Bendpoints.Last() - point).normalized;
                    var secondDirection = (Bendpoints[Bendpoints.Count - 2] - point).normalized;

                    if (firstDirection == secondDirection)
                    {
                        Debug.Log("Omitting last point: " + Bendpoints.Last());
                        Bendpoints[Bendpoints.Count - 1] = point;
                    }
                    else
                    {
                        Bendpoints.Add(point);
                    }
                }
                else
                {
                    Bendpoints.Add(point);
                }

                RefreshBoardTrack();
            }
        }
    }
}
