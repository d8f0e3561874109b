// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx ships HarmonyX; Lib.Harmony lacks it).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
