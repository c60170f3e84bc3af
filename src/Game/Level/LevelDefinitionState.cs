using System;

namespace Game.Level
{
    /// <summary>
    /// The saved state of a level, stored inside SavedLevelDefinition; each level's Load takes the
    /// subclass its own Save returned.
    /// </summary>
    [Serializable]
    public abstract class LevelDefinitionState
    {
    }
}
