using System.Collections.Generic;

namespace Game.Board.Build
{
    /// <summary>
    /// A unit step on the build grid, row first: N is (+1, 0) because row 0 is the bottom line of
    /// the map, E is (0, +1). Two directions are equal when their steps are equal, so a freshly
    /// built direction finds its entry in TrackDefinition.DirectionMasks. == is left as reference
    /// equality, so comparing with null works as usual.
    /// </summary>
    public class GridDirection
    {
        public static readonly GridDirection Zero = new GridDirection(new[] {0, 0});
        public static readonly GridDirection N = new GridDirection(new[] {1, 0});
        public static readonly GridDirection Ne = new GridDirection(new[] {1, 1});
        public static readonly GridDirection E = new GridDirection(new[] {0, 1});
        public static readonly GridDirection Se = new GridDirection(new[] {-1, 1});
        public static readonly GridDirection S = new GridDirection(new[] {-1, 0});
        public static readonly GridDirection Sw = new GridDirection(new[] {-1, -1});
        public static readonly GridDirection W = new GridDirection(new[] {0, -1});
        public static readonly GridDirection Nw = new GridDirection(new[] {1, -1});

        // Clockwise from north, so neighbours in the list are 45 degrees apart.
        private static readonly List<GridDirection> Clockwise = new List<GridDirection> {N, Ne, E, Se, S, Sw, W, Nw};

        /// <summary>
        /// The eight non-zero directions, clockwise from north.
        /// </summary>
        public static IEnumerable<GridDirection> AllDirections => Clockwise;

        public int Row { get; }
        public int Column { get; }

        public GridDirection(int[] rowColumn)
        {
            Row = rowColumn[0];
            Column = rowColumn[1];
        }

        public bool IsNorth => Row == 1 && Column == 0;
        public bool IsNorthEast => Row == 1 && Column == 1;
        public bool IsEast => Row == 0 && Column == 1;
        public bool IsSouthEast => Row == -1 && Column == 1;
        public bool IsSouth => Row == -1 && Column == 0;
        public bool IsSouthWest => Row == -1 && Column == -1;
        public bool IsWest => Row == 0 && Column == -1;
        public bool IsNorthWest => Row == 1 && Column == -1;
        public bool IsZero => Row == 0 && Column == 0;

        public GridDirection Opposite()
        {
            return new GridDirection(new[] {-Row, -Column});
        }

        /// <summary>
        /// The headings a track may take after running in this direction: straight on or a 45
        /// degree turn, never a sharp one. Zero gives none.
        /// </summary>
        public List<GridDirection> PossibleBuildDirection()
        {
            int index = Clockwise.IndexOf(this);
            if (index == -1) return new List<GridDirection>();

            return new List<GridDirection> {this, Clockwise[(index + 1) % 8], Clockwise[(index + 7) % 8]};
        }

        public override bool Equals(object obj)
        {
            return obj is GridDirection other && other.Row == Row && other.Column == Column;
        }

        public override int GetHashCode()
        {
            return Row * 3 + Column;
        }
    }
}
