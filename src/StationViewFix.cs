/*
 * Logs station window state and guards the start-of-game guide. The _OnOpen prefix stores the
 * station id on entry so the postfix can print it beside the state after opening. The
 * OnStationIdChange prefix logs pool, entity and slot details at most every half second. The guide
 * patches cancel the skip and start calls while the player or local factory is missing and park a
 * replay closure in shared static fields. A FixedUpdate postfix then runs that closure once the
 * game is ready, or drops it.
 */
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub;

// 站体窗口诊断（查「应该弹没弹」）：开窗过程 + 换靶都记日志。
[HarmonyPatch(typeof(UIStationWindow), "_OnOpen")]
internal static class Patch_StationOnOpenDiag
{
    /// <summary>
    /// Carries the id from Prefix to Postfix of the same open call, or -1 when the instance was
    /// null.
    /// </summary>
    private static int _enterId;

    private static void Prefix(UIStationWindow __instance)
    {
        try
        {
            _enterId = __instance != null ? __instance.stationId : -1;
            var lp = GameMain.localPlanet?.factory;
            var pf = GameMain.mainPlayer?.factory;
            Plugin.Log.LogInfo("站体窗口 _OnOpen 进入: stationId=" + _enterId
                + " active=" + (__instance != null && __instance.active)
                + " factory=" + (__instance != null && __instance.factory != null)
                + " localPlanet=" + (GameMain.localPlanet != null ? GameMain.localPlanet.id.ToString() : "null")
                + " planetFactory=" + (lp != null ? lp.planet.id.ToString() : "null")
                + " playerFactory=" + (pf != null ? pf.planet.id.ToString() : "null")
                + " 同一个=" + (lp != null && lp == pf));
        }
        catch { }
    }

    private static void Postfix(UIStationWindow __instance)
    {
        try
        {
            Plugin.Log.LogInfo("站体窗口 _OnOpen 完成: 进入时 stationId=" + _enterId
                + " → 现在 active=" + __instance.active + " inited=" + __instance.inited
                + " stationId=" + __instance.stationId
                + " factory=" + (__instance.factory != null)
                + " 卡槽=" + StationPanel.SlotCount(__instance));
        }
        catch { }
    }
}

[HarmonyPatch(typeof(UIStationWindow), "OnStationIdChange")]
internal static class Patch_StationIdDiag
{
    /// <summary>
    /// Realtime timestamp before which calls are not logged. With the 0.5 s gap, calls at 10.0,
    /// 10.2 and 10.6 s log only the first and the third.
    /// </summary>
    private static float _next;

    private static void Prefix(UIStationWindow __instance)
    {
        try
        {
            if (__instance == null) { return; }
            float now = Time.realtimeSinceStartup;
            if (now < _next) { return; }
            _next = now + 0.5f;
            var trans = __instance.transport;
            int id = __instance.stationId;
            int poolLen = trans != null && trans.stationPool != null ? trans.stationPool.Length : -1;
            // The id must be positive and below poolLen. A poolLen of -1, used when transport or
            // its pool is missing, makes every id fail.
            var sc = id > 0 && id < poolLen ? trans.stationPool[id] : null;
            string extra = "";
            int protoId = -1, modelIndex = -1;
            bool itemOk = false;
            if (sc != null && __instance.factory != null && __instance.factory.entityPool != null)
            {
                var pool = __instance.factory.entityPool;
                // An entityId outside entityPool is noted in the log line instead of being read.
                if (sc.entityId > 0 && sc.entityId < pool.Length)
                {
                    protoId = pool[sc.entityId].protoId;
                    modelIndex = pool[sc.entityId].modelIndex;
                    itemOk = LDB.items.Select(protoId) != null;
                }
                else { extra += " entityId越界(" + sc.entityId + "/" + pool.Length + ")"; }
            }
            Plugin.Log.LogInfo("[诊断] OnStationIdChange: active=" + __instance.active
                + " inited=" + __instance.inited + " stationId=" + id
                + " poolLen=" + poolLen + " factory=" + (__instance.factory != null)
                + " transport=" + (trans != null)
                + " sc=" + (sc != null)
                + (sc != null ? " sc.id=" + sc.id + " entity=" + sc.entityId
                              + " stellar=" + sc.isStellar + " pcId=" + sc.pcId
                              + " storage=" + (sc.storage != null ? sc.storage.Length : -1) : "")
                + " protoId=" + protoId + " modelIndex=" + modelIndex
                + " itemOk=" + itemOk + extra
                + " 卡槽=" + StationPanel.SlotDescribe(__instance));
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[诊断] OnStationIdChange 前缀失败: " + e.Message); }
    }
}

// 开局若触发原版引导序章时 localPlanet/factory 尚未就绪（BulletTime 快速加载抢跑），原版会抛 NRE。
// 守卫：未就绪时拦下调用，推迟到星球就绪后由 GameMain.FixedUpdate 补发；超时（30 秒）或游戏已开跑则放弃。
[HarmonyPatch(typeof(GameData), nameof(GameData.SkipStandardModeGuide))]
internal static class Patch_GuideSkipGuard
{
    /// <summary>
    /// One pending slot only. A later deferral overwrites the earlier call, _owner ties the call to
    /// the GameData that issued it, and _expireAt is an unscaled-time deadline.
    /// </summary>
    internal static System.Action _pending;
    internal static GameData _owner;
    internal static float _expireAt;

    internal static bool Ready(GameData g)
    {
        return g != null && g.mainPlayer != null && g.localPlanet != null && g.localPlanet.factory != null;
    }

    internal static void Defer(GameData g, System.Action vanillaCall, string what)
    {
        // A new deadline and a warning come only when nothing was pending or the GameData changed.
        // A second deferral for the same data replaces the call but keeps the first deadline: a
        // start deferred at 5 s and then a skip at 6 s leaves the skip pending with a deadline of
        // 35 s.
        bool fresh = _pending == null || _owner != g;
        _pending = vanillaCall;
        _owner = g;
        if (fresh)
        {
            _expireAt = Time.unscaledTime + 30f;
            Plugin.Log.LogWarning("开局引导: localPlanet/factory 尚未就绪，" + what
                + "的调用已推迟到星球加载完成后自动执行（防 BulletTime 快速加载抢跑 NRE）");
        }
    }

    /// <summary>
    /// High priority makes this prefix run ahead of normal-priority prefixes on the same method.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(GameData __instance)
    {
        try
        {
            if (Ready(__instance)) { return true; }
            // The closure calls SkipStandardModeGuide again, so the replay passes through this
            // prefix once more and goes on to the vanilla code, because Ready already held when
            // the retry ran it.
            Defer(__instance, () => __instance.SkipStandardModeGuide(), "跳过序章");
            return false;
        }
        catch (System.Exception e) { Plugin.Log.LogError("开局引导守卫异常: " + e); return true; }
    }
}

[HarmonyPatch(typeof(GameMain), "FixedUpdate")]
internal static class Patch_GuideRetry
{
    private static void Postfix()
    {
        if (Patch_GuideSkipGuard._pending == null) { return; }
        var call = Patch_GuideSkipGuard._pending;
        var g = GameMain.data;
        // Checks run in order. If GameMain.data changed, the call is dropped without a message. If
        // gameTick is past 1 or the deadline has passed, it is dropped with an error. If the game
        // is not yet ready, the postfix waits; otherwise it runs the call.
        if (g == null || g != Patch_GuideSkipGuard._owner)
        {
            Patch_GuideSkipGuard._pending = null;
            return;
        }
        if (GameMain.gameTick > 1L || Time.unscaledTime > Patch_GuideSkipGuard._expireAt)
        {
            Patch_GuideSkipGuard._pending = null;
            Plugin.Log.LogError("开局引导: 星球迟迟未就绪，放弃补发开局引导（gameTick=" + GameMain.gameTick + "）。如复现请反馈日志。");
            return;
        }
        if (!Patch_GuideSkipGuard.Ready(g)) { return; }
        // Cleared before the call, so a call that throws is not retried on the next tick.
        Patch_GuideSkipGuard._pending = null;
        Plugin.Log.LogInfo("开局引导: 星球已就绪，补发开局引导调用");
        try { call(); }
        catch (System.Exception e) { Plugin.Log.LogError("开局引导补发失败: " + e); }
    }
}

[HarmonyPatch(typeof(GameData), nameof(GameData.StartStandardModeGuide))]
internal static class Patch_GuideStartGuard
{
    private static bool Prefix(GameData __instance)
    {
        try
        {
            if (Patch_GuideSkipGuard.Ready(__instance)) { return true; }
            Patch_GuideSkipGuard.Defer(__instance, () => __instance.StartStandardModeGuide(), "开始序章");
            return false;
        }
        catch (System.Exception e) { Plugin.Log.LogError("开局引导守卫异常: " + e); return true; }
    }
}
