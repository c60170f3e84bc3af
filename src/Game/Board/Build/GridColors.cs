using UnityEngine;

namespace Game.Board.Build
{
    /// <summary>
    /// Palette of the build grid, held in GameGrid.GridColors and read by every GridCell.
    /// </summary>
    public class GridColors : MonoBehaviour
    {
        //cell with nothing on it
        public Color EmptyColor;

        //cell with track on it
        public Color TrackColor;

        //cell taken by a wall, platform, auto block, sink or sign
        public Color ContentColor;

        //cell with a semaphore
        public Color SemaphoreColor;

        //cell under the pointer where the chosen tool can act
        public Color HighlightColor;

        //destination offered for the track or bulldoze under way
        public Color PossibleBuildColor;

        //origin of the track or bulldoze under way
        public Color SelectedColor;
    }
}
