/*
 * Declares the two railroad directions, East and West, as serializable.
 */
using System;

namespace Game.Railroad {

    [Serializable]
    public enum RailroadDirection {
		East,
        West
    }

}
