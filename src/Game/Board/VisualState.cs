namespace Game.Board {

	/*
		Here are the possible visual states of any board object (individual track or train wagon).
		These only affect visualization, not the game logic.
	*/
	public enum VisualState {
		Normal, // default state
		Selected, // highlighted blue

		/// <summary>
		/// Route destination and buy states each have a Highlighted variant below; keep these pairs
		/// in step when adding states.
		/// </summary>
		PossibleRouteDestination,
		PossibleToBuy,

		BySpeed, // selected blue but less intense, used for track adjacent to selected train (by speed)
		HighlightedBySpeed, // highlighted blue + highlighted further
		HighlightedForRouteDestination, // highlighted blue + highlighted further
		HighlightedForBuy, // highlighted blue + highlighted further
		Hidden
	}
}
