/*
 * Process-wide name of the current level, initially "campaign".
 */
using UnityEngine.SceneManagement;

namespace Game
{
    public static class LevelConfiguration
    {
        public static string CurrentLevel = "campaign";
    }
}
