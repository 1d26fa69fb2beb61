// Stand-in for the one member of BepInEx's Harmony that the plug-in calls and Lib.Harmony lacks.
// Everything else is the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes every patch that this Harmony id applied, and no other.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
