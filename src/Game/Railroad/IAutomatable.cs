namespace Game.Railroad {

	/*
		Anything that can be selected and manipulated / inspected by automation.
		Notable example: TrackSegment
	*/
	public interface IAutomatable {
		string GetAutomationName(); // format - type:name
		void AutomationHighlight();
		void AutomationDeselect();
		/// <summary>
		/// Callers should check this before highlighting or deselecting the object.
		/// </summary>
		bool IsDestroyed();
	}

}
