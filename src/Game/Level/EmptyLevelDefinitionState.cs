/*
 * Serializable level state with no fields, used by levels that have nothing of their own to save.
 */
using System;

namespace Game.Level
{
    [Serializable]
    public class EmptyLevelDefinitionState : LevelDefinitionState
    {
    }
}
