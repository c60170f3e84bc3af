/*
 * Drawing constants for semaphores: elevation and glow x-offsets for manual and automatic ones.
 */
namespace Game.Board
{
    public static class SemaphoreMetrics
    {
        public const float SemaphoreElevation = 0.12f; 
        public const float GlowOffsetXManual = 22.4f;
        public const float GlowOffsetXAuto = 24.6f;

    }
}
