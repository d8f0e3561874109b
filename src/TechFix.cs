/*
 * Calls Protos.EnsureTechState on the current game's tech history after a new game is set up,
 * after GameData imports and after the history imports, skipping the menu demo. It also calls
 * Protos.EnsureTechArrays for each tech a node is given.
 */
using BepInEx.Bootstrap;
using HarmonyLib;

namespace LogisticsHub;

// 科技状态补全时机：
//   ① SetForNewGame 之后  新开局
//   ② Import 之后          读档
//   ③ SetTechProto 每次    把窗口正在看的节点再确认一次

[HarmonyPatch(typeof(GameData), nameof(GameData.Import))]
internal static class Patch_GameDataImport
{
    private static void Postfix(GameData __instance)
    {
        if (__instance != null && !DSPGame.IsMenuDemo)
        {
            Protos.EnsureTechState(__instance.history);
        }
    }
}

[HarmonyPatch(typeof(GameData), nameof(GameData.SetForNewGame))]
internal static class Patch_GameDataSetForNewGame
{
    private static void Postfix(GameData __instance)
    {
        if (__instance != null && !DSPGame.IsMenuDemo)
        {
            Protos.EnsureTechState(__instance.history);
        }
    }
}

[HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.Import))]
internal static class Patch_HistoryImport
{
    private static void Postfix(GameHistoryData __instance)
    {
        var g = GameMain.data;
        // When GameMain.data is null, or holds a different history, this hook does nothing.
        if (g != null && __instance == g.history) // 只管当前存档的科技历史
        {
            Protos.EnsureTechState(__instance);
        }
    }
}

[HarmonyPatch(typeof(UITechNode), nameof(UITechNode.SetTechProto))]
internal static class Patch_TechNodePreload
{
    /// <summary>
    /// __0 binds SetTechProto's first argument by position; an exception here is logged and the
    /// node is still set up.
    /// </summary>
    private static void Prefix(TechProto __0)
    {
        try
        {
            Protos.EnsureTechArrays(__0); // 兜底：打开节点时再补一次
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("科技节点兜底失败: " + e.Message);
        }
    }
}
