/*
 * A Ctrl chord is ready once Ctrl has been held for thresholdSeconds; a negative start time always
 * gives false.
 */
namespace MegabonkLevels
{
    public static class EditorHotkeys
    {
        public static bool CtrlChordReady(float ctrlHeldSince, float now, float thresholdSeconds)
        {
            return ctrlHeldSince >= 0f && (now - ctrlHeldSince) >= thresholdSeconds;
        }
    }
}
