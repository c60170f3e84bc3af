/*
 * Extension on RailroadDirection that swaps East and West; any other value throws
 * ArgumentOutOfRangeException.
 */
using System;

namespace Game.Railroad
{
    static class RailroadDirectionExtension
    {
        public static RailroadDirection Opposite(this RailroadDirection direction)
        {
            switch(direction)
            {
                case RailroadDirection.East:
                    return RailroadDirection.West;
                case RailroadDirection.West:
                    return RailroadDirection.East;
                default:
                    throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
            }
        }
    }
}
