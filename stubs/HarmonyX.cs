// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the plug-in calls and Lib.Harmony lacks:
// it hands on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
