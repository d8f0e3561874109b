/*
 * Keeps the station's power state visible. Ensure checks once per station that its consumer slot
 * belongs to the station entity. SyncSign takes the caller's per-frame powered flag, sets or
 * clears the no-power sign in the factory's sign pool, and logs only state changes. Both keep
 * per-station entries keyed by factory and entity, which Forget removes for an entity on every
 * planet.
 */
using System.Collections.Generic;

namespace LogisticsHub
{
    /// <summary>
    /// 站体供电的外在表现：站的耗电器（pcId）要是本站实体自己的那一个（电网判定读它），
    /// 头顶「缺电」标志跟着 StationDrill 的供电判定走 —— 电网 / 地热自供电 / 核电任一在供就撤下，都没有才挂上。
    /// 原版只认电网：没接电网、靠地热自持的站也会被挂上缺电标志。
    /// </summary>
    internal static class StationPower
    {
        private const uint SIGN_NO_POWER = 1u;                                   // SignData.signType：缺电
        private static readonly HashSet<long> _checked = new HashSet<long>();    // 耗电器已核对过的站
        private static readonly Dictionary<long, bool> _on = new Dictionary<long, bool>();   // 上次记下的供电状态（日志用）
        private static readonly List<long> _tmpKeys = new List<long>(4);

        /// <summary>每站只核对一次：pcId 要指向本站实体自己的耗电器（IsPowered / GridDrawMw 读它）；不是 → 记一条，只能靠地热自供电或核电。</summary>
        public static void Ensure(PlanetFactory factory, StationComponent sc)
        {
            if (factory == null || sc == null || sc.entityId <= 0) return;
            PowerSystem ps = factory.powerSystem;
            if (ps == null || ps.consumerPool == null) return;
            // Add returns false for a key that is already present, so the check and its warning
            // happen once per station even when the check fails.
            if (!_checked.Add(StationKey.Of(factory, sc.entityId))) return;
            if (Owns(ps, sc.pcId, sc.entityId)) return;
            Plugin.Log.LogWarning("站体耗电器: 站 id=" + sc.id + " 没有自己的耗电器（pcId=" + sc.pcId + "）—— 接不上电网，只能靠地热自供电或核电");
        }

        private static bool Owns(PowerSystem ps, int pcId, int entityId)
        {
            // The slot must be in range, in use (its id equals its index) and owned by this
            // entity.
            return pcId > 0 && pcId < ps.consumerPool.Length && ps.consumerPool[pcId].id == pcId && ps.consumerPool[pcId].entityId == entityId;
        }

        /// <summary>按本帧供电判定挂上 / 撤下缺电标志（只动缺电这一种标志）。</summary>
        public static void SyncSign(PlanetFactory factory, StationComponent sc, bool on)
        {
            if (factory == null || sc == null) return;
            SignData[] signs = factory.entitySignPool;
            int eid = sc.entityId;
            if (signs == null || eid <= 0 || eid >= signs.Length) return;
            // When unpowered, the sign is overwritten with no-power. When powered, it is cleared
            // only if it holds the no-power value, so any other sign type stays.
            if (!on) signs[eid].signType = SIGN_NO_POWER;
            else if (signs[eid].signType == SIGN_NO_POWER) signs[eid].signType = 0u;

            long k = StationKey.Of(factory, eid);
            bool had = _on.TryGetValue(k, out bool was);
            if (had && was == on) return;
            _on[k] = on;
            // 首次见到通电的站不打日志，只报断电和状态变化。
            if (had || !on)
                Plugin.Log.LogInfo("站体供电: 站 id=" + sc.id + (on ? " 已恢复供电 → 撤下缺电标志" : " 断电（电网 / 地热 / 核电都不够）→ 挂上缺电标志"));
        }

        public static void Forget(int entityId)
        {
            _tmpKeys.Clear();
            // A key can land in _tmpKeys twice; removing a key that is already gone does nothing.
            foreach (long k in _checked) if (StationKey.Entity(k) == entityId) _tmpKeys.Add(k);
            foreach (long k in _on.Keys) if (StationKey.Entity(k) == entityId) _tmpKeys.Add(k);
            for (int i = 0; i < _tmpKeys.Count; i++) { _checked.Remove(_tmpKeys[i]); _on.Remove(_tmpKeys[i]); }
            _tmpKeys.Clear();
        }
    }
}
