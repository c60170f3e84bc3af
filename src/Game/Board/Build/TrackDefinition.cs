/*
 * Maps the characters of a textual board layout to track shapes and to cell contents. Each of the
 * eight neighbour directions owns one bit of a byte, and a track character's mask is the OR of the
 * directions it links. A content character maps to a GridCell.ContentType such as a wall, a
 * semaphore facing west or east, a platform, an auto block or a sink. The reverse table turns a
 * single direction bit back into its direction, so a mask is read by testing or splitting it bit
 * by bit against DirectionMasks.
 */
using System.Collections.Generic;

namespace Game.Board.Build
{
    /// <summary>
    /// Static field initializers run in textual order before the static constructor, so
    /// DirectionMasks must stay declared above PossibleTracks, which reads it.
    /// DirectionMasksReversed stays empty until the constructor fills it. Its keys are single bits
    /// only: a combined mask such as E | W is not a key, so a track mask has to be split into its
    /// bits before lookup.
    /// </summary>
    public static class TrackDefinition
    {
        // A track is defined by the connections to the eight other cells
        // This is described using a byte as a mask, and every direction has a mask
        public static readonly Dictionary<GridDirection, byte> DirectionMasks = new()
        {
            {GridDirection.Sw, 0b_0000_0001},
            {GridDirection.S,  0b_0000_0010},
            {GridDirection.Se, 0b_0000_0100},
            {GridDirection.E,  0b_0000_1000},
            {GridDirection.Ne, 0b_0001_0000},
            {GridDirection.N,  0b_0010_0000},
            {GridDirection.Nw, 0b_0100_0000},
            {GridDirection.W,  0b_1000_0000},
        };

        // Enables the application of a mask to get to the direction
        public static readonly Dictionary<byte, GridDirection> DirectionMasksReversed = new();

        /// <summary>
        /// Plain track characters set two bits, and every switch, crossing and tee character sets
        /// three or four. For example, '-' is E | W, that is 0b_0000_1000 | 0b_1000_0000 =
        /// 0b_1000_1000, or 136. The character '_' is also a ContentMap key for Platform, so a
        /// platform cell gets an east-west track mask as well. Masks are not unique: '-' and '_'
        /// share one, as do '↢' and 'Α', and '↣' and 'Β', so going from a mask back to a character
        /// is not one-to-one.
        /// </summary>
        public static readonly Dictionary<char, byte> PossibleTracks = new()
        {
            // Tracks
            // ==
            {'-', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.W])},
            {'_', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.W])},

            {'ξ', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.Nw])},

            {'ο', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.Sw])},

            {'ς', (byte) (DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Ne])},

            {'ν', (byte) (DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Se])},

            // |
            {'|', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.S])},
            {'σ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Se])},
            {'π', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Sw])},
            {'ρ', (byte) (DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Nw])},
            {'τ', (byte) (DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Ne])},

            // /
            {'/', (byte) (DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.Sw])},
            // \
            {'\\', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Se])},

            // Switches
            // ==
            // *- left
            {'β', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Nw])},
            // -* left
            {'γ', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Ne])},
            // -* right
            {'δ', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Se])},
            // *- right
            {'α', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Sw])},

            // left /:Sw | Nw:\ left
            {'η', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Se] | DirectionMasks[GridDirection.E])},
            // right \:Se | Nw:/ right
            {'ζ', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Se] | DirectionMasks[GridDirection.W])},
            // right /:Sw | Ne:\ right
            {'ι', (byte) (DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.E])},
            // left \:Se | Ne:/ left
            {'κ', (byte) (DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.W])},

            // x
            // left /:Sw | Ne:/ right
            {'θ', (byte) (DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.E])},
            // right \:Se | Nw:\ left
            {'ε', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Se] | DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.E])},
            // x but in the form of | < >:\ and left | < >:\
            {'↢', (byte) (DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.Se] | DirectionMasks[GridDirection.W])},
            // x but in the form of > <:\ and left > <:\
            {'↣', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.E])},

            // --
            // Tee (left)
            {'λ', (byte) (DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Ne])},
            // Tee (right)
            {'μ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.Se])},
            // S Nw Sw
            {'υ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Sw])},
            // S Ne Se
            {'φ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Se])},
            // N Nw Sw
            {'χ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Nw])},
            // N Se Ne
            {'ψ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Ne])},

            // Tee (up)
            {'ω', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Se] | DirectionMasks[GridDirection.S])},
            // negative Tee (left)
            {'ϊ', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Se])},
            // negative Tee (up)
            {'ϋ', (byte) (DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Se] | DirectionMasks[GridDirection.S])},
            // negative Tee (right)
            {'ό', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Sw])},
            // negative Tee (left)
            {'ύ', (byte) (DirectionMasks[GridDirection.N] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.Ne])},
            // negative Tee (down)
            {'ώ', (byte) (DirectionMasks[GridDirection.S] | DirectionMasks[GridDirection.Sw] | DirectionMasks[GridDirection.Ne])},

            // T (left)
            {'Α', (byte) (DirectionMasks[GridDirection.W] | DirectionMasks[GridDirection.Ne] | DirectionMasks[GridDirection.Se])},
            // T (right)
            {'Β', (byte) (DirectionMasks[GridDirection.E] | DirectionMasks[GridDirection.Nw] | DirectionMasks[GridDirection.Sw])}
        };

        // Contents (junctions, signals, stations)
        public static readonly Dictionary<char, GridCell.ContentType> ContentMap = new()
        {
            {'#', GridCell.ContentType.Wall},
            {'<', GridCell.ContentType.AutoSemaphoreWest},
            {'>', GridCell.ContentType.AutoSemaphoreEast},
            {'(', GridCell.ContentType.ShuntingSemaphoreWest},
            {')', GridCell.ContentType.ShuntingSemaphoreEast},
            {'[', GridCell.ContentType.ManualSemaphoreWest},
            {']', GridCell.ContentType.ManualSemaphoreEast},
            {'_', GridCell.ContentType.Platform},
            {'=', GridCell.ContentType.AutoBlock},
            {'~', GridCell.ContentType.Sink}
        };

        /// <summary>
        /// Runs after all field initializers, so DirectionMasks is complete here. A second Add of
        /// the same bit would throw ArgumentException, which the eight distinct single-bit values
        /// rule out.
        /// </summary>
        static TrackDefinition()
        {
            // Populate DirectionMasksReversed
            DirectionMasks.ForEach(pair => DirectionMasksReversed.Add(pair.Value, pair.Key));
        }
    }
}
