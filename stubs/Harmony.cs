// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the plug-in calls and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes only this instance's own patches (its id), never every id's.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
