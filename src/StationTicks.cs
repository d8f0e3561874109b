/*
 * Hooks game-wide per-tick work and entity removal. Two postfixes on GameMain.FixedUpdate drive
 * StationPurge, only while it is running, and StationGlobal. A prefix on KillEntityFinally lets
 * StationPurge keep an entity. Exceptions are logged; in the removal hook an exception lets the
 * removal go ahead.
 */
using HarmonyLib;

namespace LogisticsHub;

[HarmonyPatch(typeof(GameMain), "FixedUpdate")]
internal static class Patch_PurgeTick
{
    private static void Postfix()
    {
        if (!StationPurge.Running) { return; }
        try
        {
            StationPurge.TickGlobal();
        }
        catch (System.Exception e) { Plugin.Log.LogError("地爆天星: 推进异常: " + e); }
    }
}

[HarmonyPatch(typeof(GameMain), "FixedUpdate")]
internal static class Patch_GlobalStationTick
{
    private static void Postfix()
    {
        try
        {
            StationGlobal.Tick();
        }
        catch (System.Exception e) { Plugin.Log.LogError("全星系站体: 驱动异常: " + e); }
    }
}

[HarmonyPatch(typeof(PlanetFactory), "KillEntityFinally")]
internal static class Patch_PurgeLastStand
{
    /// <summary>
    /// Returning false cancels KillEntityFinally. During a purge HoldDuringPurge decides, otherwise
    /// LastStand decides; a true result from either keeps the entity.
    /// </summary>
    private static bool Prefix(PlanetFactory __instance, int objId, ref CombatStat combatStat)
    {
        try
        {
            if (StationPurge.Running)
            {
                return !StationPurge.HoldDuringPurge(__instance, objId, ref combatStat);
            }
            return !StationPurge.LastStand(__instance, objId, ref combatStat);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("地爆天星: 最后一搏异常（放行拆除）: " + e);
            return true;
        }
    }
}
