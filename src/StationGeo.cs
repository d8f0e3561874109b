using System.Collections.Generic;

namespace LogisticsHub
{
    /// <summary>星站/钻井站共用的处理器：清掉旧版协议/地热搭在站点上的电力节点与发电机组。</summary>
    internal static class StationGeo
    {
        /// <summary>
        /// Keys from StationKey.Of for every station already handled; the set is static and entries
        /// are never removed, so each station is cleaned at most once while this class is loaded.
        /// </summary>
        private static readonly HashSet<long> _cleaned = new HashSet<long>();
        private static bool _failed;

        /// <summary>站点机器自带的发电机组是否还存在。
        /// 必须先核对 PowerGenerator.id == 该 id，不能只看 powerGenId 是否非零。</summary>
        public static bool Active(PlanetFactory factory, int entityId)
        {
            var ps = factory?.powerSystem;
            if (ps == null || ps.genPool == null || factory.entityPool == null) return false;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return false;
            int gi = factory.entityPool[entityId].powerGenId;
            return gi > 0 && gi < ps.genPool.Length && ps.genPool[gi].id == gi;
        }

        /// <summary>站点机器实际在发的功率（MW），没有则 0。</summary>
        public static float PowerMw(PlanetFactory factory, int entityId)
        {
            var ps = factory?.powerSystem;
            if (ps == null || ps.genPool == null || factory.entityPool == null) return 0f;
            if (entityId <= 0 || entityId >= factory.entityPool.Length) return 0f;
            int gi = factory.entityPool[entityId].powerGenId;
            if (gi <= 0 || gi >= ps.genPool.Length || ps.genPool[gi].id != gi) return 0f;
            var g = ps.genPool[gi];
            // Energy per tick times 60 gives a per-second figure, scaled by both geothermal
            // strengths and warmup, then divided by a million; e.g. 20000 per tick with all
            // factors 1 gives 1,200,000, which is 1.2 MW.
            return (float)(g.genEnergyPerTick * 60.0 * g.gthStrength * g.gthAffectStrength * g.warmup) / 1000000f;
        }

        /// <summary>每座站点只清一次，清过立刻记账；清理中途失败也算清过，不再重试。</summary>
        public static void Ensure(PlanetFactory factory, StationComponent sc)
        {
            // The entity id is bounds-checked here because both StationKey.Of and RemoveLegacy
            // index entityPool with it.
            if (_failed || factory == null || sc == null || sc.entityId <= 0) return;
            if (factory.entityPool == null || sc.entityId >= factory.entityPool.Length) return;
            long k = StationKey.Of(factory, sc.entityId);
            if (_cleaned.Contains(k)) return;
            var ps = factory.powerSystem;
            // Without a power system the key is not recorded, so a later call tries again.
            if (ps == null) return;
            try
            {
                RemoveLegacy(factory, ps, sc.entityId);
                _cleaned.Add(k);
            }
            catch (System.Exception e)
            {
                _cleaned.Add(k);
                Plugin.Log.LogWarning("回收残留发电机组失败（不影响采矿）: " + e.Message);
            }
        }

        private static void RemoveLegacy(PlanetFactory factory, PowerSystem ps, int eid)
        {
            int nodeId = factory.entityPool[eid].powerNodeId;
            // Both id checks make sure the node slot is live and still belongs to this station, so
            // a slot reused by another entity is left alone.
            if (nodeId > 0 && ps.nodePool != null && nodeId < ps.nodePool.Length
                && ps.nodePool[nodeId].id == nodeId && ps.nodePool[nodeId].entityId == eid)
            {
                ps.RemoveNodeComponent(nodeId);
                // Zeroing the link means Active returns false and PowerMw returns 0 for this
                // station afterwards.
                factory.entityPool[eid].powerNodeId = 0;
                Plugin.Log.LogInfo("已回收站点上的电力节点 " + nodeId + "（原来会让点击弹出「电力节点」窗口）");
            }
            int genId = factory.entityPool[eid].powerGenId;
            if (genId > 0 && ps.genPool != null && genId < ps.genPool.Length
                && ps.genPool[genId].id == genId && ps.genPool[genId].entityId == eid)
            {
                // The geothermal flag is read before the removal call so the log message uses the
                // value it had while the generator existed.
                bool geo = ps.genPool[genId].geothermal;
                ps.RemoveGeneratorComponent(genId);
                factory.entityPool[eid].powerGenId = 0;
                Plugin.Log.LogInfo("已回收站点上的" + (geo ? "地热" : "") + "发电机组 " + genId
                    + "（地热收益改由站内电池直充，见 StationDrill.ChargeGeo）");
            }
        }
    }
}
