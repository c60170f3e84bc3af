using UnityEngine;

namespace Game.Board {
    /// <summary>
    /// Palette read by board elements; BoardTrack takes it from GameController.Current in Awake.
    /// </summary>
    public class Colors : MonoBehaviour {
        //the larger colored area when node is not allocated
        public Color DefaultColor;

        //color of smaller marker, notifying that some train can be routed to this node
        public Color PossibleColor;

        //color of node, that is highlighted (used e.g. when hovering mouse over node)
        public Color HighlightedColor;

        //the larger colored area when node is occupied - train is present on this node
        public Color OccupiedColor;

        //the larger colored area when node is occupied - train trying to enter node but
        //is stopped on semaphore
        public Color AllocatedColor;

        //the larger colored area, when node is allocated for shunting movement 
        public Color ShuntingColor;

        //the larger colored area of node, that is the selected semaphore
        public Color SemaphoreSelectedColor;

        //track is not active / use Track.Active flag
        public Color NonActiveColor;

        //used to mark track, user can hover to build that track
        public Color PossibleBuildColor;

        //elements of train - loco
        public Color LocomotiveColor;

        //elements of train - passanger
        public Color PassangerCarColor;

        //elements of train - cargo
        public Color CargoCarColor;

        //colors for speed limitation
        public Color Speed0Color;
        /// <summary>
        /// Colours for increasing speed limit levels, after Speed0Color.
        /// </summary>
        public Color Speed1Color;
        public Color Speed2Color;
        public Color Speed3Color;

        //semaphore colors
        public Color TrainToBeEnteringColor;
        /// <summary>
        /// Semaphore states for the train about to enter, waiting, absent and present.
        /// </summary>
        public Color TrainWaitingToEnterColor;
        public Color TrainAbsentColor;
        public Color TrainPresentColor;

        //sink that indicates that train is gonna leave this dispatcher by depart event
        public Color TrainDepartingSoonColor;

        /// <summary>
        /// Panel colours for selected, completed and disabled.
        /// </summary>
        public Color PanelSelectedColor;
        public Color PanelCompletedColor;
        public Color PanelDisabledColor;
    }
}
