// Stand-in for the Unity engine: Mathf, the float helpers the game calls.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);

        public static float Max(float a, float b) => a > b ? a : b;

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        // Unity's Lerp clamps t to 0..1.
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }
}
