/*
 * Runs per-station logistics-station logic from a per-frame Tick. Power is decided in a fixed
 * order: main grid first, then geothermal self-power when the grid is off and strength is high
 * enough, then nuclear fuel. Only a powered station gets geothermal battery charging, auto-filling
 * of the right-hand storage column with this planet's resources, a one-time migration that adds
 * ocean and oil slots, late ocean-slot top-ups and throttled shipping diagnostics. All per-station
 * state lives in static dictionaries keyed by StationKey.Of(planet, entity); Forget must be called
 * to drop them. A slot-content fingerprint is checked every tick so that any change to the slots
 * asks StationSlots to rebuild sources. Any exception inside Tick switches the module off for
 * every station.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LogisticsHub;

/// <summary>
/// 站上钻孔：星球地热 + 本星球资源 → 右列自动配货 → 原版搬运链路发货。
/// 供电依次判：主电网 → 地热自供电 → 核燃料。
/// </summary>
internal static class StationDrill
{
    /// <summary>一颗星球上各种矿合计有多少。</summary>
    internal sealed class VeinStats
    {
        /// <summary>
        /// Sorted by Amount, largest first, then the ocean item (if any) is moved to index 0.
        /// </summary>
        public readonly List<int> Items = new(16);            // 按总量从大到小（海洋排第一）
        /// <summary>
        /// Summed reserve per mined item id; the ocean item is overwritten with -1 to mark it as
        /// unlimited.
        /// </summary>
        public readonly Dictionary<int, long> Amount = new(16);
        /// <summary>
        /// Keyed by item id widened to long; holds the summed vein-group counts, or 1 for items
        /// found only in the vein pool or only as ocean.
        /// </summary>
        public readonly Dictionary<long, int> Areas = new(16); // 各矿种的矿脉数
        public int OceanItem;                                  // 海洋格的液体 itemId；0 = 这颗星没有
        /// <summary>
        /// Summed before the ocean amount is replaced by -1, so the -1 never lowers it.
        /// </summary>
        public long Total;

        /// <summary>这颗星有可采资源。</summary>
        public bool HasOre => Items.Count > 0;

        /// <summary>第 itemId 种物品在本星是不是海洋格（可以无限开采的那种）。</summary>
        public bool IsInfinite(int itemId) => OceanItem > 0 && itemId == OceanItem;
    }

    /// <summary>
    /// Result of the last power decision for each station key; Powered and Working read it.
    /// </summary>
    private static readonly Dictionary<long, bool> _powered = new();
    private static readonly Dictionary<long, bool> _grid = new();      // 本站有没有接上电网
    private static readonly Dictionary<long, bool> _filled = new();
    private static readonly Dictionary<long, bool> _migrated = new();   // 老站的海洋/原油补配只做一次
    /// <summary>
    /// Geothermal strength per station, resampled at most every 2 seconds of accumulated dt.
    /// </summary>
    private static readonly Dictionary<long, float> _strength = new();
    private static readonly Dictionary<long, float> _acc = new();
    /// <summary>
    /// Shared by the auto-fill retry (0.5 s) and, once filling is done, the migration retry (1 s);
    /// the two never run for the same key in the same frame.
    /// </summary>
    private static readonly Dictionary<long, float> _fillAcc = new();
    private static readonly Dictionary<long, float> _oceanAcc = new();
    private static readonly Dictionary<long, float> _capAcc = new();
    private static readonly Dictionary<long, int> _capNow = new();
    private static readonly Dictionary<long, int> _fillPlaced = new(); // 诊断日志用：上次自动填了多少格
    private static readonly Dictionary<long, long> _slotSig = new();   // 卡槽内容的指纹：变了才通知塔重配库存货源
    private static readonly Dictionary<long, double> _geoAcc = new();
    /// <summary>
    /// Scratch list reused by PruneStation, which clears it before and after use.
    /// </summary>
    private static readonly List<long> _tmpKeys = new(8);               // 注销复用
    private static readonly Dictionary<long, float> _diagAcc = new();   // 发货诊断节流
    private static readonly Dictionary<long, int> _diagN = new();
    private static readonly HashSet<int> _oceanLogged = new();          // 每颗星的海洋判定只打一行
    /// <summary>
    /// Set by the catch in Tick; nothing in this class clears it, so one failure stops drill logic
    /// for all stations.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// A single flag shared by every station: a power-on log line is printed when any station turns
    /// from unpowered to powered.
    /// </summary>
    private static bool _loggedPower;

    /// <summary>
    /// One-entry cache of vein stats for one planet; _statsAt starts at -99 so the first lookup
    /// always misses.
    /// </summary>
    private static VeinStats _stats;
    private static int _statsPlanet = -1;
    private static float _statsAt = -99f;

    /// <summary>站内能量池上限对齐到统一值（超出的电量截掉），顺带补齐翘曲器。</summary>
    private static void EnsureEnergyAcc(StationComponent sc)
    {
        // Lowers or raises the cap to the shared value; the stored energy is then cut down to that
        // cap.
        long cap = OrbitalRingCompat.EnergyAcc;
        if (sc.energyMax != cap)
        {
            Plugin.Log.LogInfo($"站内能量池: 站 id={sc.id} {sc.energyMax} J → {cap} J");
            sc.energyMax = cap;
        }
        if (sc.energy > sc.energyMax) sc.energy = sc.energyMax;
        OrbitalRingCompat.EnsureWarpers(sc);
    }

    /// <summary>
    /// 每帧调用：判定供电（①主电网 ②没接主电网但地热够强 → 地热自供电 ③还不行 → 核燃料），
    /// 通电时把地热发电直充站内电池，并做自动配货 / 老站迁移 / 海洋格补配 / 发货诊断。
    /// </summary>
    public static void Tick(PlanetFactory factory, StationComponent sc, Vector3 pos, Quaternion rot, float dt)
    {
        // 能量池上限对齐必须在 _failed / 空检查之前跑 —— 下面的“坏了就不再做”分支不能拦住它。
        if (factory != null && sc != null && sc.id > 0) EnsureEnergyAcc(sc);
        // Everything below, including the try block, is skipped once _failed is set or the station
        // has no valid id.
        if (_failed || factory == null || sc == null || sc.id <= 0) return;
        try
        {
            // Combines planet and entity id; StationKey.Entity/Planet take the parts back out,
            // which Find and PruneStation rely on.
            long key = StationKey.Of(factory, sc.entityId);
            // Runs before auto-fill; auto-fill and the ocean top-up store their own new
            // fingerprint through MarkSlotsChanged, so their edits are not reported again on the
            // next tick.
            SyncSlotSignature(sc, key);     // ★ 先看"卡槽有没有被改过"：改过 → 重建货源 & 记住新指纹
            StationPower.Ensure(factory, sc);

            // At dt = 0.016 the accumulator reaches 2 after about 125 frames; a station with no
            // stored strength yet is sampled on its first tick.
            float acc = _acc.TryGetValue(key, out float a) ? a + dt : dt;
            if (acc >= 2f || !_strength.ContainsKey(key))
            {
                acc = 0f;
                _strength[key] = Sample(factory, pos, rot);
            }
            _acc[key] = acc;
            float geo = _strength[key];

            StationGeo.Ensure(factory, sc);
            SyncAutoCap(sc, key, dt);               // ★ 自动填入的矿格跟着 矿物利用 科技升级变大
            StationNuclear.Tick(factory, sc, dt);
            bool grid = IsPowered(factory, sc);     // ① 主电网
            float geoMin = C.GeoSelfPowerMin;
            // With the grid on, geoOk stays false even on a strong hotspot, so _grid and the power
            // source in the log show the grid.
            bool geoOk = !grid && geo >= geoMin;    // ② 没接主电网、地热够强 → 地热自供电
            // Nuclear is only considered when both the grid and geothermal fail, so fuel is not
            // used while either of them is enough.
            bool nuc = !grid && !geoOk && StationNuclear.HasFuel(sc);   // ③ 兜底：还不行 → 烧核燃料
            bool on = grid || geoOk || nuc;
            _grid[key] = grid;
            // A missing entry counts as unpowered, so the first powered tick always counts as a
            // transition.
            bool was = _powered.TryGetValue(key, out bool w) && w;          // 上一帧的供电状态
            _powered[key] = on;
            StationPower.SyncSign(factory, sc, on);

            // An unpowered station gets no charging, filling, migration, ocean top-up or
            // diagnostics, but its power state and sign have already been updated.
            if (!on) return;
            if (!was) _loggedPower = false;

            if (!_loggedPower)
            {
                _loggedPower = true;
                Plugin.Log.LogInfo($"物流站已启动: id={sc.id} 供电={(grid ? $"电网({Ratio(factory, sc):0.00})" : geoOk ? "地热自供电" : $"核电（{StationNuclear.FuelName(sc)} {StationNuclear.FuelCount(sc)} 根）")} 地热强度={geo:0.00} 地热发电={C.GeoPowerPerSec * MiningTech.GeoMul * geo / 1e6f:0.00}MW（直充站内电池，矿物利用 ×{MiningTech.GeoMul:0.00}）{(nuc ? $" 核电={StationNuclear.PowerMw:0.#}MW" : "")}");
            }

            // Charging runs even when the grid or nuclear supplies power, because geo is the
            // sampled strength and not a power flag.
            ChargeGeo(sc, key, geo, dt);  // 地热发电直充站内电池

            // 填入：把「本星球」有的矿摆进右列（手动放进去的不动）；没填完 → 每 0.5 秒重试。
            if (!(_filled.TryGetValue(key, out bool f) && f))
            {
                // Retries every 0.5 s until AutoFill reports that every missing resource was
                // placed; after that _filled stays true for this key.
                float fa = _fillAcc.TryGetValue(key, out float fv) ? fv + dt : dt;
                if (fa >= 0.5f)
                {
                    fa = 0f;
                    if (AutoFill(factory, sc, key)) _filled[key] = true;
                }
                _fillAcc[key] = fa;
            }
            else
            {
                // 老站迁移：已经填过的站也要把「海洋格」和「原油格」补齐（有空格才塞，不动已有库存）。
                bool migDone = _migrated.TryGetValue(key, out bool md) && md;
                if (!migDone)
                {
                    // The migration only starts after filling is done and repeats every 1 s until
                    // MigrateAutoSlots returns true.
                    float ma = _fillAcc.TryGetValue(key, out float mv) ? mv + dt : dt;
                    if (ma >= 1f) { _fillAcc[key] = 0f; if (MigrateAutoSlots(factory, sc)) _migrated[key] = true; }
                    else _fillAcc[key] = ma;
                }
            }

            // Runs every powered tick whatever the fill state, so an ocean slot can still appear
            // after the column was filled or emptied by hand.
            EnsureOceanSlot(factory, sc, key, dt);   // 右列还没有海洋格 → 后补
            LogShipping(sc, key, dt);                // 有货却没有配对/没电时 → 发货诊断日志
        }
        catch (Exception e)
        {
            // The flag is static, so the exception turns off Tick work for all stations, not only
            // the one that threw.
            _failed = true;
            Plugin.Log.LogError("钻孔模块失败（已停用）: " + e);
        }
    }

    /// <summary>
    /// Matches on entity id only, so entries with this entity id on any planet are removed; the
    /// per-planet ocean log set is left as it is.
    /// </summary>
    public static void Forget(int entityId)
    {
        PruneStation(_powered, entityId);
        PruneStation(_grid, entityId);
        PruneStation(_filled, entityId);
        PruneStation(_migrated, entityId);
        PruneStation(_strength, entityId);
        PruneStation(_acc, entityId);
        PruneStation(_fillAcc, entityId);
        PruneStation(_oceanAcc, entityId);
        PruneStation(_capAcc, entityId);
        PruneStation(_capNow, entityId);
        PruneStation(_fillPlaced, entityId);
        PruneStation(_slotSig, entityId);
        PruneStation(_geoAcc, entityId);
        PruneStation(_diagAcc, entityId);
        PruneStation(_diagN, entityId);
        StationNuclear.Forget(entityId);
        StationPower.Forget(entityId);
    }

    /// <summary>删掉某个 entityId 的全部记录。</summary>
    private static void PruneStation<T>(Dictionary<long, T> d, int entityId)
    {
        // Keys are gathered first and removed afterwards, because removing from a Dictionary while
        // enumerating it throws.
        if (d.Count == 0) return;
        _tmpKeys.Clear();
        foreach (long k in d.Keys)
        {
            if (StationKey.Entity(k) == entityId) _tmpKeys.Add(k);
        }
        for (int i = 0; i < _tmpKeys.Count; i++) d.Remove(_tmpKeys[i]);
        _tmpKeys.Clear();
    }

    /// <summary>
    /// ★ 诊断：供给格有货 + 没有配对 / 电量不够 → 每站给一次可操作结论（节流：每 20 秒一次，最多 3 次/站）。
    /// </summary>
    private static void LogShipping(StationComponent sc, long key, float dt)
    {
        if (sc == null || sc.storage == null) return;
        // Every 20 s of accumulated dt the check runs once; after three warnings for a key it
        // returns early, although the timer keeps resetting.
        float acc = _diagAcc.TryGetValue(key, out float da) ? da + dt : dt;
        if (acc < 20f) { _diagAcc[key] = acc; return; }
        _diagAcc[key] = 0f;
        if (_diagN.TryGetValue(key, out int n) && n >= 3) return;

        // 卡槽里有没有「会被发货」的料：两侧任一为供给 → 这一格会参与发货
        StationStore[] ss = sc.storage;
        int cells = 0, stocked = 0;
        for (int i = 0; i < ss.Length; i++)
        {
            if (ss[i].itemId <= 0) continue;
            // A slot counts if either its local or its remote logic is Supply.
            if (ss[i].localLogic != ELogisticStorage.Supply && ss[i].remoteLogic != ELogisticStorage.Supply) continue;
            cells++;
            if (ss[i].count > 0) stocked++;
        }
        // Nothing to ship means nothing to diagnose, even when there are no pairs.
        if (stocked <= 0) return;   // 空格子发不了货

        int pair = sc.localPairCount, remote = sc.remotePairTotalCount;
        int drones = sc.idleDroneCount + sc.workDroneCount, ships = sc.idleShipCount + sc.workShipCount;
        // Diagnostics fire only when there are no local and no remote pairs at all.
        bool noPair = pair <= 0 && !(remote > 0);
        bool noVessel = drones <= 0 && !(ships > 0);
        // 6,000,000 J matches the 6 MJ ship launch figure in the message below.
        bool noPower = sc.energy < 6_000_000L;
        // Missing vessels alone never cause a warning; the vessel hint is only added when pairing
        // or power is also a problem.
        if (!noPair && !noPower) return;

        var sb = new StringBuilder(220);
        sb.Append("发货诊断: 站 id=").Append(sc.id)
          .Append(" 供给格 ").Append(cells).Append("（有货 ").Append(stocked).Append("）")
          .Append(" · 行星内配对 ").Append(pair)
          .Append(" · 星际配对 ").Append(remote)
          .Append(" · 运输机 ").Append(drones).Append("/").Append(sc.workDroneDatas != null ? sc.workDroneDatas.Length : 0)
          .Append(" · 货船 ").Append(ships).Append("/").Append(sc.workShipDatas != null ? sc.workShipDatas.Length : 0)
          .Append(" · 电量 ").Append((sc.energy / 1000000.0).ToString("0.#")).Append(" MJ");
        if (noPair)
            sb.Append("　→ 没有任何配对：确认塔那边设的是「需求」（同星球用行星内需求，跨星球用星际需求）；装了星环时还要确认本站没被它的 RematchLocalPairs 补丁排除");
        if (noVessel)
            sb.Append("　→ 站里没有运输机/货船：把「物流运输机 / 物流运输船」放进站内卡槽，或用面板底部的 + 按钮补");
        if (noPower)
            sb.Append("　→ 电量不够起飞（无人机要 0.8 MJ、货船要 6 MJ）：接电网 / 补氘棒 / 给地热热点");

        // n is 0 when the key had no count yet, so the first warning stores 1.
        _diagN[key] = n + 1;
        Plugin.Log.LogWarning(sb.ToString());
    }

    /// <summary>
    /// ★ 卡槽内容的指纹：每格的 itemId + 星际/行星内逻辑。
    /// 刻意不算数量（发货会改 count，算进去会误报）—— 只关心"卡槽被改过"。
    /// </summary>
    private static long SlotSignature(StationComponent sc)
    {
        StationStore[] ss = sc?.storage;
        if (ss == null) return 0L;
        // Multiply-by-31 rolling hash; overflow wraps in C#'s default unchecked arithmetic, which
        // is harmless for a fingerprint.
        long h = 1469598103L;
        for (int i = 0; i < ss.Length; i++)
        {
            // Only item id and the two logic modes are mixed in, so counts changing during
            // shipping leave the fingerprint the same.
            h = h * 31L + ss[i].itemId;
            h = h * 31L + (int)ss[i].remoteLogic;
            h = h * 31L + (int)ss[i].localLogic;
        }
        return h;
    }

    /// <summary>
    /// 指纹变了 → 记下新指纹、请求重建货源并通知本星重配。
    /// </summary>
    private static void SyncSlotSignature(StationComponent sc, long key)
    {
        long sig = SlotSignature(sc);
        // The first tick for a station only records a baseline; loading an existing station does
        // not trigger a rebuild.
        if (!_slotSig.TryGetValue(key, out long prev)) { _slotSig[key] = sig; return; }   // 首次见 → 记下当基线，不算改动
        if (prev == sig) return;
        _slotSig[key] = sig;
        // A rebuild already pending is not queued twice, but the local re-pair request for the
        // planet is always sent.
        if (!StationSlots.RebuildPending)
            StationSlots.RequestRebuild($"本站卡槽内容变化（站 id={sc.id}）—— 自动配货 / 大气占格 / 新矿种，不重建的话塔那边匹配不到货源");
        StationSlots.RequestLocal(sc.planetId);
    }

    /// <summary>本站按规矩改了卡槽（自动配货/海洋补格）→ 主动重建 + 记下新指纹，免得下一次轮询误报。</summary>
    private static void MarkSlotsChanged(StationComponent sc, long key, string why)
    {
        StationSlots.RequestRebuild(why);
        StationSlots.RequestLocal(sc.planetId);
        // Storing the new fingerprint now keeps the next SyncSlotSignature from counting this
        // change again.
        _slotSig[key] = SlotSignature(sc);
    }

    /// <summary>本站是否有供电（电网/地热/核电任一）。</summary>
    public static bool Powered(int entityId, int planetId = -1) => Find(_powered, entityId, planetId);
    /// <summary>本站是否接入了主电网。</summary>
    public static bool GridOn(int entityId, int planetId = -1) => Find(_grid, entityId, planetId);
    /// <summary>
    /// Linear scan returning the first match; with planetId &lt; 0 the same entity id on another
    /// planet may be the one matched.
    /// </summary>
    private static bool Find(Dictionary<long, bool> d, int entityId, int planetId)
    {
        foreach (var kv in d)
        {
            if (StationKey.Entity(kv.Key) == entityId
                && (planetId < 0 || StationKey.Planet(kv.Key) == planetId)) return kv.Value;
        }
        return false;
    }

    /// <summary>这帧本站的钻孔模块就绪没（已经来过 Tick 的用缓存；还没来过的现场判）。</summary>
    public static bool Working(PlanetFactory factory, StationComponent sc)
    {
        if (sc == null) return false;
        long key = StationKey.Of(factory, sc.entityId);
        // A station seen by Tick uses its cached result, which includes geothermal and nuclear;
        // otherwise only the live grid check is done.
        return _powered.ContainsKey(key) ? Powered(sc.entityId, factory?.planet?.id ?? -1) : IsPowered(factory, sc);
    }

    /// <summary>本站算到的地热强度（Sample 夹在 0.25~3），没算过的 = 0。</summary>
    public static float StrengthOf(int entityId, int planetId = -1)
    {
        // Same first-match rule as Find; 0 means no sample was ever taken, since Sample never
        // returns less than C.GeoMinStrength.
        foreach (var kv in _strength)
        {
            if (StationKey.Entity(kv.Key) == entityId
                && (planetId < 0 || StationKey.Planet(kv.Key) == planetId)) return kv.Value;
        }
        return 0f;
    }

    /// <summary>按地热强度算出的发电功率（MW，含矿物利用倍率）。</summary>
    public static float GeoPowerMw(int entityId, int planetId = -1)
        => C.GeoPowerPerSec * MiningTech.GeoMul * StrengthOf(entityId, planetId) / 1_000_000f;

    /// <summary>地热强度兑换成采集倍率（夹在 1 ~ GeoMineBoostMax）。</summary>
    public static float MineBoost(int entityId, int planetId = -1) => Mathf.Clamp(StrengthOf(entityId, planetId), 1f, C.GeoMineBoostMax);

    /// <summary>把地热发电直接充进站内电池（攒够整焦耳再加，满了就截断）。</summary>
    private static void ChargeGeo(StationComponent sc, long key, float geo, float dt)
    {
        // A full or zero-capacity battery returns before anything is added, so nothing builds up
        // in _geoAcc meanwhile.
        if (sc.energyMax <= 0 || sc.energy >= sc.energyMax) return;
        MiningTech.Refresh(UnityEngine.Time.unscaledTime);
        double per = (double)C.GeoPowerPerSec * MiningTech.GeoMul;   // J/s，攒整焦再加（攒余数到 _geoAcc）
        // Whole joules are added and the fraction is carried over: at 0.4 J per frame the values
        // go 0.4, 0.8, then 1.2, which adds 1 J and keeps 0.2.
        double acc = (_geoAcc.TryGetValue(key, out double g) ? g : 0d) + per * geo * dt;
        if (acc < 1d) { _geoAcc[key] = acc; return; }
        long n = (long)acc;
        acc -= n;
        _geoAcc[key] = acc;
        long sum = sc.energy + n;
        // Clamped to energyMax, so geothermal power over the cap is lost.
        sc.energy = sum > sc.energyMax ? sc.energyMax : sum;
        if (sc.energy < 0) sc.energy = 0;
    }

    /// <summary>供电状态：本站的 pc 挂在一张供能比 &gt; 1% 的电网上。</summary>
    public static bool IsPowered(PlanetFactory factory, StationComponent sc)
    {
        // pcId 0 means the station has no power consumer and so no grid.
        if (sc.pcId <= 0) return false;
        PowerSystem ps = factory?.powerSystem;
        if (ps == null || ps.consumerPool == null || ps.netPool == null) return false;
        if (sc.pcId >= ps.consumerPool.Length) return false;
        int netId = ps.consumerPool[sc.pcId].networkId;
        if (netId <= 0 || netId >= ps.netPool.Length) return false;
        PowerNetwork net = ps.netPool[netId];
        // Any network with a consumer ratio above 1% counts as powered, even one that is badly
        // short of power.
        return net != null && net.consumerRatio > 0.01;
    }

    /// <summary>★ 电网供能比例（0~1），没接网 = 0。</summary>
    internal static float GridRatio(PlanetFactory f, StationComponent sc)
    {
        if (f != null && sc != null) return Ratio(f, sc);
        return 0f;
    }

    /// <summary>★ 电网功耗（MW）：每帧 requiredEnergy(J) × 60 × 网的 consumerRatio。</summary>
    public static float GridDrawMw(PlanetFactory f, StationComponent sc)
    {
        if (f == null || sc == null || sc.pcId <= 0) return 0f;
        var ps = f.powerSystem;
        if (ps?.consumerPool == null || ps.netPool == null || sc.pcId >= ps.consumerPool.Length) return 0f;
        var pc = ps.consumerPool[sc.pcId];
        int netId = pc.networkId;
        if (netId <= 0 || netId >= ps.netPool.Length) return 0f;
        var net = ps.netPool[netId];
        if (net == null || net.consumerRatio <= 0d) return 0f;
        // requiredEnergy is joules per frame, so at 60 frames per second 10,000 J/frame at ratio
        // 0.5 gives 300,000 W = 0.3 MW.
        double watts = pc.requiredEnergy * 60.0 * net.consumerRatio;   // W = J/帧 × 60帧
        return watts <= 0d ? 0f : (float)(watts / 1_000_000d);
    }

    /// <summary>本站自己那根 pc 挂的网号（0 = 没网）。</summary>
    private static int NetworkId(PlanetFactory factory, StationComponent sc)
    {
        PowerSystem ps = factory.powerSystem;
        // Returns 0 for a missing pool or an out-of-range pcId, which Ratio treats as no network.
        return ps?.consumerPool != null && sc.pcId > 0 && sc.pcId < ps.consumerPool.Length
            ? ps.consumerPool[sc.pcId].networkId : 0;
    }

    /// <summary>电网供用比：1 = 刚好够用，&lt;1 = 带不动。</summary>
    private static float Ratio(PlanetFactory factory, StationComponent sc)
    {
        PowerSystem ps = factory.powerSystem;
        int net = NetworkId(factory, sc);
        return ps?.netPool != null && net > 0 && net < ps.netPool.Length && ps.netPool[net] != null
            ? (float)ps.netPool[net].consumerRatio : 0f;
    }

    /// <summary>
    /// ★ 自动矿格容量补齐：每秒一次把右列（第 11 格起）每格上限对齐到 MiningTech.AutoSlotCap（随科技升级变大）。
    /// </summary>
    private static void SyncAutoCap(StationComponent sc, long key, float dt)
    {
        // Checks once per second of accumulated dt, not every frame.
        float ca = _capAcc.TryGetValue(key, out float cv) ? cv + dt : dt;
        if (ca < 1f) { _capAcc[key] = ca; return; }
        _capAcc[key] = 0f;
        StationStore[] ss = sc.storage;
        // Stations with no slots from C.AutoSlotStart onward have no right column to resize.
        if (ss == null || ss.Length <= C.AutoSlotStart) return;
        MiningTech.Refresh(UnityEngine.Time.unscaledTime);
        int cap = MiningTech.AutoSlotCap(GameMain.history?.remoteStationExtraStorage ?? 0);
        int from = Mathf.Clamp(C.AutoSlotStart, 0, ss.Length);   // 左列前 10 格不调
        bool changed = false;
        for (int i = from; i < ss.Length; i++)
        {
            // Every right-column slot is set to the same cap, including slots the player filled by
            // hand.
            if (ss[i].max == cap) continue;
            ss[i].max = cap;
            changed = true;
        }
        if (!changed) return;
        // prev is 0 the first time, so the first resize logs as 0 → cap.
        _capNow.TryGetValue(key, out int prev);
        _capNow[key] = cap;
        if (prev != cap)
            Plugin.Log.LogInfo($"自动矿格容量: 站 id={sc.id} 每格 {prev} → {cap}（矿物利用 Lv{MiningTech.Level}，{ss.Length - from} 格合计 {Short((long)cap * (ss.Length - from))}）");
    }

    /// <summary>本星球海洋可抽的液体 itemId（不可 = 0）；熔岩海只有装了星环才按岩浆算。</summary>
    public static int OceanItem(PlanetFactory factory)
    {
        if (factory == null) return 0;
        PlanetData pd = factory.planet;
        if (pd == null) return 0;
        // A positive waterItemId is a pumpable liquid; -1 maps to magma only when the ring compat
        // is present; every other value returns 0.
        int water = pd.waterItemId;
        if (water > 0) return water;
        if (water == -1 && OrbitalRingCompat.HasMagma)
        {
            NoteOcean(pd, OrbitalRingCompat.MagmaItemId, "熔岩海 → 星环的岩浆（原版 waterItemId=-1 没有可抽的液体，装了星环才按岩浆算）");
            return OrbitalRingCompat.MagmaItemId;
        }
        NoteOcean(pd, 0, water == -2 ? "冰海（原版也没有可抽的液体）" : "熔岩海（未装星环，原版不可抽取）");
        return 0;
    }

    /// <summary>记一次本星球海洋判定（每星只打一行）。</summary>
    private static void NoteOcean(PlanetData pd, int item, string why)
    {
        int id = pd?.id ?? 0;
        // HashSet.Add returns false for a planet id already logged, so each planet logs once (a
        // missing planet uses id 0).
        if (!_oceanLogged.Add(id)) return;
        Plugin.Log.LogInfo($"海洋判定: 星球 id={id} waterItemId={pd?.waterItemId ?? 0} → {(item > 0 ? $"{ItemNameOf(item)}（可抽）" : "不配海洋格")}　{why}");
    }

    /// <summary>
    /// 自动填入：把「本星球」有的资源摆进右列（左列前 10 格留给玩家手动配货；已有的不动）。
    /// 右列格数 = min(30, max(10, 资源种类 + 气体种类))；另按 StationGas 的要求给塔顶大气留格。
    /// 全部摆进去了才返回 true。
    /// </summary>
    private static bool AutoFill(PlanetFactory factory, StationComponent sc, long key)
    {
        StationStore[] ss = sc.storage;
        if (ss == null || ss.Length == 0) return false;
        // Slots below this index are the player's; auto-fill only writes from here on.
        int from = Mathf.Clamp(C.AutoSlotStart, 0, ss.Length);   // 左列前 10 格留给玩家手动配货
        if (ss.Length - from <= 0) return false;

        List<int> vein = PlanetVeins(factory);
        if (vein.Count == 0) return false;                 // 本星没资源

        // EnsureCapacity may swap in a new storage array, so ss is read again before counting.
        int need = C.ManualSlots + AutoSlotsFor(factory, vein.Count);
        if (StationSlots.EnsureCapacity(sc, need)) ss = sc.storage;
        int free = ss.Length - from;
        if (free <= 0) return false;

        int free0 = 0;
        for (int i = from; i < ss.Length; i++) if (ss[i].itemId == 0) free0++;
        // With no empty right-hand slot it returns false, so Tick keeps retrying every 0.5 s.
        if (free0 <= 0) return false;

        int remote = GameMain.history?.remoteStationExtraStorage ?? 0;
        MiningTech.Refresh(UnityEngine.Time.unscaledTime);
        int cap = MiningTech.AutoSlotCap(remote);
        // Default cap given to left-column slots whose max is 0.
        int leftCap = 500000 + remote;   // 左列格子的默认上限
        List<int> missing = null;   // 有矿、库存格里却没摆进 = 本次要补上的
        // missing stays null when every resource already has a right-column slot, which lets a
        // null list mean "done".
        for (int i = 0; i < vein.Count; i++)
        {
            if (HasColumn(ss, from, vein[i])) continue;
            (missing ??= new List<int>(vein.Count)).Add(vein[i]);
        }

        int cur = 0;   // 右列已占格数
        for (int i = from; i < ss.Length; i++) if (ss[i].itemId != 0) cur++;

        // The gas reserve is taken from the empty slots: 5 empty, 2 reserved and 4 missing gives
        // fe = 3 and toFill = 3.
        int gasReserve = StationGas.ReserveSlots(factory, sc, free);   // 塔顶大气的保留格数
        int fe = Mathf.Max(0, free0 - gasReserve);          // 空槽里扣掉保留给塔顶大气的格子
        int toFill = missing != null ? Mathf.Min(missing.Count, fe) : 0;
        // Returns true when nothing is missing; if items are missing but no slot is free it
        // returns false and retries.
        if (toFill <= 0) return missing == null;          // 没缺 → 以后不再试了

        // Interstellar stations also supply remotely; planetary stations set remote logic to None.
        ELogisticStorage rem = sc.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None;
        int placed = 0;
        for (int i = from; i < ss.Length && placed < toFill; i++)
        {
            if (ss[i].itemId != 0) continue;
            // Only empty slots are written, so manual or existing entries are never overwritten
            // here.
            ss[i] = new StationStore(missing[placed], 0, 0, 0, 0, cap, ELogisticStorage.Supply, rem);
            placed++;
        }
        if (placed > 0)
            MarkSlotsChanged(sc, key, $"自动配货新增 {placed} 格（站 id={sc.id}）");

        // 上限为 0 的格子补回默认值：右列 = 自动格容量，左列 = 左列默认上限。
        for (int i = from; i < ss.Length; i++)
            if (ss[i].max <= 0) ss[i].max = cap;
        for (int i = 0; i < from && i < ss.Length; i++)
            if (ss[i].max <= 0) ss[i].max = leftCap;

        int filled = cur + placed;
        _fillPlaced.TryGetValue(key, out int last);
        // Logs only when the number of occupied right-hand slots changes, not on every retry.
        if (filled != last)
        {
            _fillPlaced[key] = filled;
            StringBuilder sb = new(160);
            int ocean = OceanItem(factory);
            int oilV = OilItem(factory);
            sb.Append("钻孔已启动: 本星球资源 ").Append(vein.Count).Append(" 种 → 自动填充右列 ").Append(filled).Append('/').Append(free).Append(" 格: ");
            // Lists occupied right-column slots in order until filled entries have been shown.
            for (int shown = 0, si = from; si < ss.Length && shown < filled; si++)
            {
                if (ss[si].itemId <= 0) continue;
                ItemProto it = LDB.items.Select(ss[si].itemId);
                if (shown > 0) sb.Append(" · ");
                sb.Append(it != null ? it.name : "#" + ss[si].itemId);
                if (ocean > 0 && ss[si].itemId == ocean) sb.Append("（海洋·无限）");
                else if (oilV > 0 && ss[si].itemId == oilV) sb.Append("（油渗）");
                shown++;
            }
            sb.Append("　| 每格 ").Append(cap).Append("；左列 1~").Append(from).Append(" 格留给玩家手动配货");
            if (gasReserve > 0) sb.Append("；右列另留 ").Append(gasReserve).Append(" 格给塔顶大气（自动占位）");
            if (free > C.AutoSlotsDefault) sb.Append("；本星球资源 ").Append(vein.Count).Append(" 种 > 默认 ").Append(C.AutoSlotsDefault).Append(" 格，右列已加长到 ").Append(free).Append(" 格");
            Plugin.Log.LogInfo(sb.ToString());
        }
        // missing is not null here (toFill > 0), so true means all missing resources fit in one
        // pass.
        return placed >= (missing?.Count ?? 0);
    }

    /// <summary>右列格数 = 资源种类 + 本星气体种类（开了气体采集时），夹在 10~30。</summary>
    private static int AutoSlotsFor(PlanetFactory factory, int oreKinds)
    {
        // Gas kinds are only counted while gas collection speed is positive; any exception from
        // StationGas counts as zero gases.
        int gas = 0;
        try
        {
            if (Plugin.GasCollectSpeed > 0f && factory != null) gas = StationGas.Kinds(factory.planet);
        }
        catch
        {
            gas = 0;
        }
        // For example 7 ores plus 2 gases gives 9 before clamping to the range C.AutoSlotsDefault
        // to C.MaxAutoSlots.
        return Mathf.Clamp(oreKinds + gas, C.AutoSlotsDefault, C.MaxAutoSlots);
    }

    /// <summary>
    /// 老站迁移：已经填过的站右列缺海洋格 / 原油格时，塞进右列现有空位（没有空位就等下次，不清空库存）。
    /// 都补上了（或本来就不缺）才返回 true。
    /// </summary>
    private static bool MigrateAutoSlots(PlanetFactory factory, StationComponent sc)
    {
        StationStore[] ss = sc.storage;
        if (ss == null) return true;
        int from = Mathf.Clamp(C.AutoSlotStart, 0, ss.Length);
        // A station with no storage or no right column counts as migrated, so it is never retried.
        if (from >= ss.Length) return true;   // 没有右列

        int ocean = OceanItem(factory);
        int oil = OilItem(factory);
        bool needOcean = ocean > 0 && !HasColumn(ss, from, ocean);
        bool needOil = oil > 0 && !HasColumn(ss, from, oil);
        if (!needOcean && !needOil) return true;

        int cap = MiningTech.AutoSlotCap(GameMain.history != null ? GameMain.history.remoteStationExtraStorage : 0);
        ELogisticStorage rem = sc.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None;
        bool ok = true;
        if (needOcean && !PutIntoFreeSlot(ss, from, ocean, cap, rem)) ok = false;
        // HasColumn is checked again so the oil item is not placed a second time when it is the
        // same as the ocean item just added.
        if (needOil && !HasColumn(ss, from, oil) && !PutIntoFreeSlot(ss, from, oil, cap, rem)) ok = false;

        // The log is written only when every needed slot was placed; a partial result returns
        // false and retries after 1 s.
        if (ok)
        {
            StringBuilder sb = new(120);
            sb.Append("钻孔迁移: 右列补配 ");
            if (needOcean) sb.Append("海洋(").Append(ocean).Append(") ");
            if (needOil) sb.Append("原油(").Append(oil).Append(") ");
            sb.Append("→ 现有库存未改动");
            Plugin.Log.LogInfo(sb.ToString());
        }
        return ok;
    }

    private static bool HasColumn(StationStore[] st, int from, int itemId)
    {
        for (int i = from; i < st.Length; i++) if (st[i].itemId == itemId) return true;
        return false;
    }

    /// <summary>找一个空位（itemId==0 优先，其次已设物品但没有库存的格子）放进去。没找到 = 右列满了。</summary>
    private static bool PutIntoFreeSlot(StationStore[] st, int from, int itemId, int cap, ELogisticStorage rem)
    {
        // Pass 0 uses empty slots; pass 1 takes over a slot that has an item but zero stock,
        // replacing that item.
        for (int pass = 0; pass < 2; pass++)
            for (int i = from; i < st.Length; i++)
                if (pass == 0 ? st[i].itemId == 0 : st[i].itemId > 0 && !(st[i].count > 0))
                {
                    st[i] = new StationStore(itemId, 0, 0, 0, 0, cap, ELogisticStorage.Supply, rem);
                    return true;
                }
        return false;
    }

    /// <summary>海洋格补配：本星有海洋资源而站里还没有 → 每 3 秒试一次，塞进右列第一个空格。</summary>
    private static void EnsureOceanSlot(PlanetFactory factory, StationComponent sc, long key, float dt)
    {
        int itemId = OceanItem(factory);
        if (itemId <= 0) return;
        StationStore[] ss = sc.storage;
        if (ss == null || ss.Length == 0) return;
        // The check runs from slot 0, so an ocean item the player put in the left column also
        // counts as present.
        if (HasColumn(ss, 0, itemId)) return;      // 已经有了

        float oa = _oceanAcc.TryGetValue(key, out float ov) ? ov + dt : dt;
        // Retries every 3 s while the right column has no empty slot; this method never reuses
        // slots that have an item.
        if (oa < 3f) { _oceanAcc[key] = oa; return; }
        _oceanAcc[key] = 0f;

        int from = Mathf.Clamp(C.AutoSlotStart, 0, ss.Length);   // 左列前 10 格不动
        int cap = MiningTech.AutoSlotCap(GameMain.history?.remoteStationExtraStorage ?? 0);
        ELogisticStorage rem = sc.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None;
        for (int i = from; i < ss.Length; i++)
            if (ss[i].itemId == 0)
            {
                ss[i] = new StationStore(itemId, 0, 0, 0, 0, cap, ELogisticStorage.Supply, rem);
                Plugin.Log.LogInfo($"海洋格补配: 站 id={sc.id} 第 {i + 1} 格 ← {ItemNameOf(itemId)}（本星球海洋资源；waterItemId={factory.planet?.waterItemId ?? 0}）");
                MarkSlotsChanged(sc, key, $"海洋格补配（站 id={sc.id}）");
                return;
            }
    }

    private static string ItemNameOf(int itemId)
    {
        try
        {
            ItemProto it = LDB.items.Select(itemId);
            return it != null ? it.name : "#" + itemId;
        }
        catch
        {
            return "#" + itemId;
        }
    }

    /// <summary>本星球可自动配货的资源：海洋 → 原油 → 其余矿（按总量从大到小），不重复。</summary>
    public static List<int> PlanetVeins(PlanetFactory factory)
    {
        // Capacity 10, since Mathf.Max(1, 10) is always 10.
        List<int> list = new(Mathf.Max(1, 10));
        int ocean = OceanItem(factory);
        if (ocean > 0) list.Add(ocean);
        VeinStats stats = PlanetVeinStats(factory);
        // stats is null only for a null factory, in which case ocean is 0 too and the list is
        // empty.
        if (stats == null) return list;
        int oil = OilItem(factory);
        // Order is ocean, then oil, then the remaining items by amount; Contains keeps each id
        // once.
        if (oil > 0 && !list.Contains(oil)) list.Add(oil);
        if (stats.Items != null)
        {
            for (int i = 0; i < stats.Items.Count; i++)
                if (!list.Contains(stats.Items[i])) list.Add(stats.Items[i]);
        }
        return list;
    }

    /// <summary>本星球油井的产物 itemId（没有 = 0）。</summary>
    public static int OilItem(PlanetFactory factory)
    {
        if (factory == null || factory.veinPool == null) return 0;
        VeinData[] pool = factory.veinPool;
        for (int i = 1; i < pool.Length; i++)
        {
            VeinData v = pool[i];
            // Only entries whose id equals their index are read; the first oil vein found decides
            // the product.
            if (v.id == i && v.type == EVeinType.Oil && v.productId > 0) return v.productId;
        }
        return 0;
    }

    /// <summary>本站位置的地热强度（夹在 0.25~3；算不了 = 1）。</summary>
    private static float Sample(PlanetFactory factory, Vector3 pos, Quaternion rot)
    {
        float s = 1f;
        try
        {
            // Without a power system, or if the call throws, strength stays 1 before clamping.
            if (factory.powerSystem != null) s = factory.powerSystem.CalculateGeothermalStrength(pos, rot, 0);
        }
        catch
        {
            s = 1f;
        }
        return Mathf.Clamp(s, C.GeoMinStrength, C.GeoMaxStrength);
    }

    /// <summary>★ 这颗星球上每种矿是多少（同一星球 1.5 秒内复用缓存）。海洋排第一，数量记 -1（无限）。</summary>
    public static VeinStats PlanetVeinStats(PlanetFactory factory)
    {
        if (factory == null) return null;
        int planetId = factory.planet?.id ?? 0;
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Reused for 1.5 s of real time, but only for the most recent planet; switching planets
        // rebuilds it.
        if (_stats != null && _statsPlanet == planetId && now - _statsAt < 1.5f) return _stats;

        VeinStats s = new();
        try
        {
            VeinGroup[] groups = factory.veinGroups;
            if (groups != null)
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    VeinGroup g = groups[i];
                    if (g.isEmpty || g.amount <= 0L) continue;
                    int item = 0;
                    // Vein groups are merged by the item they mine, so two vein types with the
                    // same product add together.
                    VeinProto vp = LDB.veins.Select((int)g.type);
                    if (vp != null) item = vp.MiningItem;
                    if (item <= 0) continue;
                    s.Amount.TryGetValue(item, out long amt);
                    s.Amount[item] = amt + g.amount;
                    s.Areas.TryGetValue(item, out int areas);
                    s.Areas[item] = areas + g.count;
                }
            }
            if (factory.veinPool != null)
            {
                VeinData[] pool = factory.veinPool;
                for (int i = 1; i < pool.Length; i++)
                {
                    VeinData v = pool[i];
                    // Vein-pool items missing from the groups are added with an amount of at least
                    // 1 and one area.
                    if (v.id == i && v.productId > 0 && !s.Amount.ContainsKey(v.productId))
                    {
                        s.Amount[v.productId] = Mathf.Max(1, v.amount);
                        s.Areas[v.productId] = 1;
                    }
                }
            }
            s.Items.AddRange(s.Amount.Keys);
            // Sort is descending by amount; the ocean item is moved to the front afterwards
            // regardless of its amount.
            s.Items.Sort((x, y) => s.Amount[y].CompareTo(s.Amount[x]));
            for (int i = 0; i < s.Items.Count; i++) s.Total += s.Amount[s.Items[i]];

            s.OceanItem = OceanItem(factory);
            if (s.OceanItem > 0)
            {
                s.Items.Remove(s.OceanItem);
                s.Items.Insert(0, s.OceanItem);
                s.Amount[s.OceanItem] = -1L;
                if (!s.Areas.ContainsKey(s.OceanItem)) s.Areas[s.OceanItem] = 1;
            }
        }
        catch (Exception e)
        {
            // On failure the partial stats are still cached and returned for the next 1.5 s.
            Plugin.Log.LogWarning("统计星球矿产失败: " + e.Message);
        }
        _stats = s;
        _statsPlanet = planetId;
        _statsAt = now;
        return s;
    }

    /// <summary>本站某种物品在所有格子里的库存合计。</summary>
    public static long StationStock(StationComponent sc, int itemId)
    {
        if (sc == null || sc.storage == null || itemId <= 0) return 0L;
        long amt = 0L;
        StationStore[] ss = sc.storage;
        // Adds every slot holding the item, so duplicates in the left and right columns are both
        // counted.
        for (int k = 0; k < ss.Length; k++)
            if (ss[k].itemId == itemId) amt += ss[k].count;
        return amt;
    }

    /// <summary>数量缩写（供诊断/日志输出）。</summary>
    internal static string Short(long v)
        => v >= 100_000_000L ? (v / 1e8).ToString("0.##") + "亿"
         : v >= 10_000L ? (v / 10_000.0).ToString("0.#") + "万"
         : v.ToString();
}
