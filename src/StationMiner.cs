/*
 * Lets a station act as a group of solid-ore miners during its periodic Tick. While the station
 * counts as working, Tick draws mining power from the station battery into a supply ratio. Once a
 * full mining period has built up, it takes a cached or freshly collected vein list, computes a
 * budget from machine count, geothermal factor and supply ratio, and passes both to MineMixed.
 * MineMixed counts the ore kinds that have slots, splits or repeats the budget per kind, stores
 * ore one item at a time, and depletes veins through a fractional cost accumulator. Per-station
 * state sits in static dictionaries keyed by a long station key, read back through Find and
 * cleared through Forget.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 星内采矿：站内电量够时，站就当若干台固体矿机用，从附近矿脉出矿进卡槽并扣减矿脉储量，
    /// 概率扣减按累积值取整，采空的矿脉自动跳过。
    /// </summary>
    internal static class StationMiner
    {
        /// <summary>
        /// Set by the first exception in Tick, after which mining stays off. The two Logged flags
        /// make their info lines print once in total, not once per station.
        /// </summary>
        private static bool _failed;
        private static bool _baseLogged;
        private static bool _powerLogged;
        private static ItemProto _minerProto;
        /// <summary>
        /// Cached vein indices per station key, reused until HasOre finds one of them emptied.
        /// </summary>
        private static readonly Dictionary<long, List<int>> _veins = new Dictionary<long, List<int>>();
        /// <summary>
        /// Seconds gathered toward the next mining period, per station key. It resets every period
        /// and whenever the station is not working.
        /// </summary>
        private static readonly Dictionary<long, float> _acc = new Dictionary<long, float>();
        /// <summary>
        /// Fractional vein cost carried between extractions. Its keys are the vein indices that
        /// Deplete receives.
        /// </summary>
        private static readonly Dictionary<long, float> _costAcc = new Dictionary<long, float>();
        /// <summary>
        /// Last supply ratio from DrawPower, in 0..1, which scales CycleCap.
        /// </summary>
        private static readonly Dictionary<long, float> _supply = new Dictionary<long, float>();
        /// <summary>
        /// Fractional energy not yet charged, so that tiny per-tick needs still add up to whole
        /// units of sc.energy.
        /// </summary>
        private static readonly Dictionary<long, double> _powerAcc = new Dictionary<long, double>();
        /// <summary>
        /// Time of the last low-power warning per station, used to limit it to one every 15
        /// seconds.
        /// </summary>
        private static readonly Dictionary<long, float> _limLog = new Dictionary<long, float>();
        /// <summary>
        /// True when the last period mined nothing; DrawPower then skips charging.
        /// </summary>
        private static readonly Dictionary<long, bool> _idle = new Dictionary<long, bool>();
        /// <summary>已经报过「没有可用卡槽」的站（每站只报一次）。</summary>
        private static readonly HashSet<int> _noSlot = new HashSet<int>();
        /// <summary>每个站本轮真正在采的种类数 —— 算耗电用。</summary>
        private static readonly Dictionary<long, int> _kinds = new Dictionary<long, int>();
        /// <summary>
        /// Shared scratch list for Prune, so keys are collected first and removed after the
        /// enumeration ends.
        /// </summary>
        private static readonly List<long> _pruneKeys = new List<long>(8);

        private static string ItemNameOf(int itemId)
        {
            // A null lookup or an exception both fall back to "#" plus the id, so log text still
            // builds for an unknown item.
            try
            {
                var it = LDB.items.Select(itemId);
                return it != null ? it.name : "#" + itemId;
            }
            catch { return "#" + itemId; }
        }

        /// <summary>每次采矿扣去的预算：台数 × 每台额定 × 地热场地 × 周期 × 供电比，封顶 8192。</summary>
        internal static int CycleCap(int entityId, int planetId = -1)
        {
            // 每台按 12 条矿脉 × 3 倍算
            float perVeinMax = VanillaVeinPerSecond() * C.MineBaseVeins * C.MineMachineSpeed;
            // Example: per-vein rate 1, 12 base veins, speed 3, 4 machines, geo factor 0.5, period
            // 1 s and full supply give 1×12×3×4×0.5×1×1 = 72 items. The product is rounded, then
            // clamped to 0..C.MineCapMax.
            return Mathf.Clamp(Mathf.RoundToInt(MachineCount() * perVeinMax * MineGeoFactor(entityId, planetId) * C.MinePeriod * SupplyRatio(entityId, planetId)), 0, C.MineCapMax);
        }
        /// <summary>采矿机数：基准台数 + 矿物利用科技每级加的台数。</summary>
        internal static int MachineCount()
        {
            // The sum is done in long, so a high tech level cannot overflow int. The result stays
            // in 1..100000, so at least one machine counts even when the settings are zero or
            // negative.
            long n = C.MineMachineBase + (long)C.MineMachinePerTechLevel * MiningTech.Level;
            if (n < 1) n = 1;
            // clamp 回 int
            if (n > 100000) n = 100000;
            return (int)n;
        }
        /// <summary>采矿速度相对基准台数的倍数。</summary>
        internal static float MachineSpeedFactor()
        {
            if (C.MineMachineBase <= 0) return 1f; // 没有基准台数，避免除零
            // Example: a base of 10 with 15 machines after tech gives 1.5.
            return MachineCount() / (float)C.MineMachineBase;
        }
        /// <summary>采矿点地热场地倍率：采矿速度 × 这个数。</summary>
        internal static float MineGeoFactor(int entityId, int planetId = -1)
        {
            // Example: a boost of 30 against a maximum of 60 gives 0.5. A zero boost still yields
            // 0.01, so this factor alone never stops mining or its power draw.
            float m = StationDrill.MineBoost(entityId, planetId) / C.GeoMineBoostMax; // 0..1（满场 = 1）
            if (m < 0.01f) return 0.01f;  // 下限 0.01，别乘 0
            return m < 1f ? m : 1f;       // 钳到 1
        }
        /// <summary>跑满的耗电 = 所有采矿机之和。</summary>
        internal static float MachinePowerMwMax() { return MachineCount() * Plugin.MinePowerMw; }
        /// <summary>当前采矿用电（兆瓦）。</summary>
        internal static float MiningPowerMw(int entityId, int planetId = -1)
        {
            // Power scales with the same geothermal factor as output, so a weak field lowers both
            // together. It then takes the extra per-kind factor.
            return MachinePowerMwMax() * MineGeoFactor(entityId, planetId) * KindPowerFactor(entityId, planetId);
        }
        /// <summary>每种吃满模式的"额外付电倍率"：1 + (种数-1) × 每种比例。</summary>
        internal static float KindPowerFactor(int entityId, int planetId = -1)
        {
            if (!C.MinePerKindFull) return 1f;
            // Reads the kind count recorded by the last MineMixed run, defaulting to 1 before any
            // run.
            int k = Find(_kinds, entityId, planetId, 1);
            if (k < 1) k = 1;
            // Example: 3 kinds at 50% gives 1 + 2 × 0.5 = 2. A percentage above 100 is treated as
            // 100.
            return 1f + (k - 1) * Mathf.Clamp01(C.KindPowerPercent / 100f);
        }
        /// <summary>
        /// Ignores the allocation mode and returns at least 1, also before any count has been
        /// recorded.
        /// </summary>
        internal static int KindCount(int entityId, int planetId = -1) { int k = Find(_kinds, entityId, planetId, 0); return k >= 1 ? k : 1; }
        /// <summary>
        /// A station that DrawPower has not handled yet reads as fully supplied.
        /// </summary>
        internal static float SupplyRatio(int entityId, int planetId = -1) { return Find(_supply, entityId, planetId, 1f); }
        internal static bool IsIdle(int entityId, int planetId = -1) { return Find(_idle, entityId, planetId, false); } // 当前没在出矿（闲置）
        /// <summary>按「站 + 星球」取值（没有条目就给默认值；planetId=-1 则只认站）。</summary>
        private static T Find<T>(Dictionary<long, T> d, int entityId, int planetId, T dflt)
        {
            // Linear scan that returns the first matching entry. With planetId below 0, any key
            // with the same entity matches, whatever its planet.
            foreach (var kv in d)
                if (StationKey.Entity(kv.Key) == entityId && (planetId < 0 || StationKey.Planet(kv.Key) == planetId)) return kv.Value;
            return dflt;
        }

        /// <summary>从站内电池扣采矿用电（保留物流用的下限），不够就按比例限速。</summary>
        private static void DrawPower(StationComponent sc, long key, float dt)
        {
            _supply.TryGetValue(key, out float supply);
            // An idle station that last had real supply is not charged and is reported as fully
            // supplied, so a station with nothing to mine does not drain its battery.
            if (_idle.TryGetValue(key, out bool idle) && idle && supply > 0.01f) { _supply[key] = 1f; return; }
            // Converts megawatts to energy for this tick. Example: 20 MW over 0.05 s needs
            // 1,000,000.
            double need = MiningPowerMw(sc.entityId, StationKey.Planet(key)) * 1e6 * dt;
            if (need <= 0d) { _supply[key] = 1f; return; }
            _powerAcc.TryGetValue(key, out double acc);
            acc += need;
            // Below one whole unit nothing is drawn; the fraction waits in _powerAcc and supply
            // stays full.
            if (acc < 1d) { _powerAcc[key] = acc; _supply[key] = 1f; return; }
            // Only the whole part is charged and the fraction carries over. Example: an
            // accumulated 2.7 charges 2 and keeps 0.7.
            long whole = (long)acc;
            acc -= whole;
            _powerAcc[key] = acc;
            // Mining may only take energy above C.LogiEnergyFloor. A battery already under the
            // floor offers 0, which gives a ratio of 0.
            long avail = sc.energy - C.LogiEnergyFloor;
            if (avail < 0) avail = 0;
            float ratio;
            // When energy is short, whatever is above the floor is still taken, and the ratio
            // records the share that was covered. Example: 300 available against 1000 needed gives
            // 0.3, which then scales CycleCap.
            if (avail >= whole) { sc.energy -= whole; ratio = 1f; }
            else { sc.energy -= avail; ratio = whole > 0 ? (float)((double)avail / whole) : 0f; }
            _supply[key] = ratio;
            // Ratios within 2% of full are not reported.
            if (ratio < 0.98f) LogLimited(sc, key, ratio);
        }
        private static void LogLimited(StationComponent sc, long key, float ratio)
        {
            float now = Time.unscaledTime;
            if (_limLog.TryGetValue(key, out float last) && now - last < 15f) return;
            _limLog[key] = now;
            Plugin.Log.LogWarning("采矿供电不足: 站 id=" + sc.id + " 需要 " + MiningPowerMw(sc.entityId, StationKey.Planet(key)).ToString("0.#") + " MW（" + MachineCount() + " 台），电池只剩 " + (sc.energy / 1e6).ToString("0.#") + " MJ（其中 " + (C.LogiEnergyFloor / 1e6).ToString("0.#") + " MJ 留给物流，采矿不动它）→ 按 " + (ratio * 100f).ToString("0") + "% 限速出矿；接通电网（上限 120 MW）、补氘棒或给地热热点才能跑满");
        }

        public static void Tick(PlanetFactory factory, StationComponent sc, Vector3 pos, float dt)
        {
            // The latched failure flag and the setting both stop the feature before any state is
            // touched.
            if (_failed) return;
            if (!C.EnableSurfaceMining) return;
            try
            {
                // The key combines factory and entity; StationKey.Entity and StationKey.Planet
                // read those parts back out.
                long key = StationKey.Of(factory, sc.entityId);
                // A station that is not working is marked unpowered and its period timer restarts
                // from zero.
                if (!StationDrill.Working(factory, sc)) { _supply[key] = 0; _acc[key] = 0; return; }
                // Power is drawn on every tick, before the period check, so charging follows
                // elapsed time rather than mining events.
                DrawPower(sc, key, dt);
                _acc.TryGetValue(key, out float acc);
                acc += dt;
                // Example: with a 1 s period and 0.25 s ticks, mining runs on every fourth tick.
                // Time beyond the period is dropped when the timer resets to 0.
                if (acc < C.MinePeriod) { _acc[key] = acc; return; }
                _acc[key] = 0f;
                var list = GetVeins(factory, key, pos);
                // Refreshed before MachineCount and CycleCap run, since both read
                // MiningTech.Level.
                MiningTech.Refresh(Time.unscaledTime);
                float veinRatio = VanillaVeinPerSecond(); // 每条矿脉每秒的额定值（设计值）
                int machines = MachineCount();               // 当前采矿机数（基准 + 科技每级）
                // The budget uses the supply ratio that DrawPower stored earlier in this same
                // tick.
                int cap = CycleCap(sc.entityId, StationKey.Planet(key)); // 本轮预算 = 机器额定出矿 × 供电比
                if (!_baseLogged)
                {
                    // The flag is set before logging, so only the first station to reach this
                    // point writes this block.
                    _baseLogged = true;
                    Plugin.Log.LogInfo("采矿基准（钉死）: 每矿脉 " + veinRatio.ToString("0.###") + " 个/s × " + C.MineBaseVeins + " 条 × " + C.MineMachineSpeed.ToString("0") + "（原版滑条上限）= 1 台 " + (veinRatio * C.MineBaseVeins * C.MineMachineSpeed).ToString("0.#") + " 个/s；本站 " + machines + " 台（基准 " + C.MineMachineBase + " + 矿物利用每级 " + C.MineMachinePerTechLevel + "）= " + (veinRatio * C.MineBaseVeins * C.MineMachineSpeed * machines).ToString("0.#") + " 个/s。不随 mod 变化。分配模式: " + (C.MinePerKindFull ? "每种吃满（面板每秒额度是每种各自的，总产出 = 额度 × 种数）" : "总量平分（总产出 = 面板每秒额度，每种拿额度 ÷ 种数）"));
                    // 游戏内最快的固体矿机（只读一次），只做对照
                    var vm = VanillaMinerProto();
                    int vp = VanillaMinerPeriod();
                    if (vm != null && vp > 0) { float vpv = 600000f / vp; Plugin.Log.LogInfo("游戏内最快固体矿机: " + vm.name + "（itemId " + vm.ID + "，minerPeriod=" + vp + "）→ 每矿脉 " + vpv.ToString("0.###") + " 个/s" + (Mathf.Abs(vpv - veinRatio) > 0.01f ? "（与本站基准不同，本站按设计值不跟随）" : "（与本站基准一致）")); }
                    else Plugin.Log.LogInfo("游戏内最快固体矿机: 暂时扫不到（prefabDesc 未就绪或本存档没有固体矿机），本站仍按设计值 1 个/s·矿脉 产出。");
                }
                // The idle flag comes from this period's output and is read by the following
                // DrawPower calls.
                int mined = MineMixed(factory, sc, list, cap);
                _idle[key] = mined == 0;
                if (!_powerLogged)
                {
                    _powerLogged = true;
                    int planetId = StationKey.Planet(key);
                    Plugin.Log.LogInfo("采矿耗电: " + machines + " 台 × " + Plugin.MinePowerMw.ToString("0.##") + " MW × 地热场地 " + MineGeoFactor(sc.entityId, planetId).ToString("0.00") + (C.MinePerKindFull ? " × " + KindCount(sc.entityId, planetId) + " 种（每种吃满 ×" + KindPowerFactor(sc.entityId, planetId).ToString("0.##") + "）" : "") + " = " + MiningPowerMw(sc.entityId, planetId).ToString("0.#") + " MW（从站内电池扣，电网/地热/核电往同一个池子灌）");
                }
            }
            catch (System.Exception ex) { _failed = true; Plugin.Log.LogError("空中采矿失败（已停用本功能）: " + ex); }
        }
        internal static ItemProto VanillaMinerProto()
        {
            // A found miner is cached. A null result triggers a new scan on the next call.
            if (_minerProto != null) return _minerProto;
            try
            {
                // Keeps the vein-type miner with the smallest minerPeriod seen across the whole
                // item table.
                var arr = LDB.items.dataArray;
                if (arr != null)
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var it = arr[i];
                        if (it == null || it.prefabDesc == null) continue;
                        int p = it.prefabDesc.minerPeriod;
                        // minerType 要求 Vein（固体矿机）
                        if (p > 0 && it.prefabDesc.minerType == EMinerType.Vein && (_minerProto == null || p < _minerProto.prefabDesc.minerPeriod)) _minerProto = it;
                    }
            }
            catch { }
            // Used only when the scan found nothing. The fixed id must still pass the same
            // vein-miner checks.
            if (_minerProto == null)
                try
                {
                    var p = LDB.items.Select(2301);
                    if (p != null && p.prefabDesc != null && p.prefabDesc.minerPeriod > 0 && p.prefabDesc.minerType == EMinerType.Vein) _minerProto = p;
                }
                catch { }
            return _minerProto;
        }
        /// <summary>采矿点每矿脉每秒的额定产出 —— 取设置里的设计值，不读运行时的 minerPeriod。</summary>
        internal static float VanillaVeinPerSecond()
        {
            // Returns the configured value, so output does not depend on the game's miner data.
            return C.MineBaseVeinPerSec;
        }
        /// <summary>游戏内最快的固体矿机的 minerPeriod（找不到为 0）。</summary>
        internal static int VanillaMinerPeriod() { try { var vm = VanillaMinerProto(); if (vm != null && vm.prefabDesc != null) return vm.prefabDesc.minerPeriod; } catch { } return 0; }
        private static List<int> GetVeins(PlanetFactory factory, long key, Vector3 pos)
        {
            // A cached list is reused while none of its veins is empty. A single emptied vein
            // triggers a full rescan.
            if (_veins.TryGetValue(key, out var cached) && HasOre(factory, cached)) return cached;
            var found = Collect(factory, pos);
            _veins[key] = found;
            return found;
        }
        /// <summary>
        /// When this is true, vein amounts are ignored in every check and no depletion happens.
        /// </summary>
        private static bool Infinite { get { return GameMain.data != null && GameMain.data.gameDesc != null && GameMain.data.gameDesc.isInfiniteResource; } }
        private static List<int> Collect(PlanetFactory factory, Vector3 pos)
        {
            var pool = factory.veinPool;
            bool inf = Infinite; // 资源无限时矿脉不会采空，只按距离取
            var best = new Dictionary<int, KeyValuePair<float, int>>(16); // productId → (距离², 矿脉下标) 各种类最近的那条
            var nearby = new List<KeyValuePair<float, int>>(64); // 范围内的矿脉，按距离
            float r2 = C.MineRadius * C.MineRadius;
            // Index 0 is skipped. Entries whose id differs from their index are treated as unused.
            for (int i = 1; i < pool.Length; i++)
            {
                var v = pool[i];
                if (v.id != i || v.productId <= 0 || (v.amount <= 0 && !inf)) continue;
                float d = (v.pos - pos).sqrMagnitude;
                if (d <= r2) nearby.Add(new KeyValuePair<float, int>(d, i));
                KeyValuePair<float, int> old;
                // best keeps the nearest vein of each product from the whole pool, with no radius
                // check. Only nearby is limited to C.MineRadius.
                if (!best.TryGetValue(v.productId, out old) || d < old.Key)
                    best[v.productId] = new KeyValuePair<float, int>(d, i);
            }
            var list = new List<int>(48);
            var sortMix = new List<KeyValuePair<float, int>>(best.Values);
            sortMix.Sort((a, b) => a.Key.CompareTo(b.Key));
            // Up to 24 entries go to the nearest vein of each kind, in order of distance. The
            // rest, up to 48 in total, are in-radius veins not already listed. Example: 5 kinds
            // and 60 nearby veins give 5 + 43 entries.
            for (int k = 0; k < sortMix.Count && list.Count < 24; k++) list.Add(sortMix[k].Value);
            nearby.Sort((a, b) => a.Key.CompareTo(b.Key)); // 余量按距离补上范围内的矿脉
            for (int k = 0; k < nearby.Count && list.Count < 48; k++) if (!list.Contains(nearby[k].Value)) list.Add(nearby[k].Value);
            return list;
        }
        private static bool HasOre(PlanetFactory factory, List<int> list)
        {
            if (list == null || list.Count == 0) return false;
            if (Infinite) return true; // 资源无限：矿脉不会采空，不重扫
            var pool = factory.veinPool;
            for (int i = 0; i < list.Count; i++)
            { int idx = list[i]; if (idx <= 0 || idx >= pool.Length) continue; var v = pool[idx]; if (v.id == idx && v.productId > 0 && v.amount <= 0) return false; }
            return true;
        }
        /// <summary>存进这种料已有的卡槽；没有就从第 10 格起找空格新开一格。</summary>
        private static bool Store(StationComponent sc, int itemId, int count)
        {
            var store = sc.storage;
            if (store == null || store.Length == 0) return false;
            // Room subtracts localOrder as well as count. A full slot of the item does not end the
            // search, so the second loop can open a new slot for the same item. With count 1, as
            // MineMixed passes, any room means the item fits.
            for (int i = 0; i < store.Length; i++) if (store[i].itemId == itemId && store[i].max > 0) { int room = store[i].max - (store[i].count + store[i].localOrder); if (room > 0) { store[i].count += Mathf.Min(room, count); return true; } }
            // 没有就从自动槽起往后找空格，每格容量按安装的扩展仓储
            for (int i = Mathf.Clamp(C.AutoSlotStart, 0, store.Length); i < store.Length; i++)
                if (store[i].itemId == 0)
                {
                    // A slot without capacity gets one from MiningTech.AutoSlotCap, using the
                    // remote extra storage from history, or 0 when history is missing.
                    if (store[i].max <= 0) { int rx = GameMain.history != null ? GameMain.history.remoteStationExtraStorage : 0; store[i].max = MiningTech.AutoSlotCap(rx); }
                    // A new slot always supplies locally, and supplies remotely only on an
                    // interstellar station.
                    store[i].itemId = itemId; store[i].count = Mathf.Min(count, store[i].max); store[i].localLogic = ELogisticStorage.Supply; store[i].remoteLogic = sc.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None;
                    // 集合第一格还空着就填上这种料
                    if (sc.collectionIds != null && sc.collectionIds.Length != 0 && sc.collectionIds[0] == 0) sc.collectionIds[0] = itemId;
                    return true;
                }
            return false;
        }
        /// <summary>把产出堆进站里已有的那一格；放不下就留着。不碰 itemId/collectionIds。</summary>
        private static bool StoreExisting(StationComponent sc, int itemId, int count)
        {
            var store = sc != null ? sc.storage : null;
            if (store == null) return false;
            for (int i = 0; i < store.Length; i++)
                if (store[i].itemId == itemId && store[i].max > 0)
                {
                    // Unlike Store, the first matching slot decides the outcome: if it is full,
                    // nothing is stored and no new slot is opened.
                    int room = store[i].max - (store[i].count + store[i].localOrder);
                    if (room <= 0) return false; // 这种料的格子满了：留着
                    store[i].count += Mathf.Min(room, count);
                    return true;
                }
            return false;
        }
        /// <summary>站里有没有这种料的卡槽。</summary>
        private static bool HasSlot(StationComponent sc, int itemId)
        {
            var store = sc != null ? sc.storage : null;
            if (store == null) return false;
            // A slot with max 0 does not count, which matches the slots Store and StoreExisting
            // will fill.
            for (int i = 0; i < store.Length; i++) if (store[i].itemId == itemId && store[i].max > 0) return true;
            return false;
        }
        private static int MineMixed(PlanetFactory factory, StationComponent sc, List<int> list, int cap)
        {
            var pool = factory.veinPool;
            var seen = new HashSet<int>(); // itemId：范围内每种原料只采近处那一条（List 已按距离排序）
            int kinds = 0;
            // Used only in the warning text; always at least 1.
            int availStore = sc.storage != null ? Mathf.Max(1, sc.storage.Length - C.AutoSlotStart) : 1; // 自动槽起的卡槽数（用于日志）
            if (list != null) for (int i = 0; i < list.Count; i++)
            {
                int vi = list[i];
                if (vi <= 0 || vi >= pool.Length) continue;
                var v = pool[vi];
                if (v.id != vi || v.productId <= 0 || (v.amount <= 0 && !Infinite)) continue;
                if (!seen.Add(v.productId)) continue;
                // Kinds without a slot are left out of the count, so they do not dilute the
                // budget. The mining pass below still tries them, and Store may open a slot for
                // them.
                if (HasSlot(sc, v.productId)) kinds++;
            }
            seen.Clear();
            // 海底采矿也算一种来源，但只进已有的卡槽
            int oceanItem = StationDrill.OceanItem(factory);
            bool oceanOk = oceanItem > 0 && HasSlot(sc, oceanItem);
            int sources = kinds + (oceanOk ? 1 : 0);
            // With no counted kind and no ocean source, the method returns before _kinds is
            // updated.
            if (sources == 0) return 0;
            _kinds[StationKey.Of(factory, sc.entityId)] = sources;
            // Example: cap 90 with 3 sources gives 30 each in shared mode. In per-kind-full mode,
            // each source may take the whole 90.
            int each = C.MinePerKindFull ? cap : Mathf.Max(1, cap / sources); // 总量平分：每种最多 cap/种数
            int total = 0;
            if (list != null) for (int i = 0; i < list.Count; i++)
            {
                int vi = list[i];
                if (vi <= 0 || vi >= pool.Length) continue;
                var v = pool[vi];
                if (v.id != vi || v.productId <= 0 || (v.amount <= 0 && !Infinite)) continue;
                if (!seen.Add(v.productId)) continue; // 每种原料只采近处那一条
                // Example: cap 2 with 3 sources gives each 1 through the Max. The third kind then
                // finds 0 left and the loop stops.
                int take = C.MinePerKindFull ? each : Mathf.Min(each, cap - total); // 总量平分：平分额 vs 总额度剩余
                if (take <= 0) break; // 总额度用完
                // 每件都落卡槽
                for (int k = 0; k < take; k++)
                {
                    if (!Infinite && pool[vi].amount <= 0) break;    // 矿脉采空就停
                    // When storing fails, only this kind stops for the period and later kinds
                    // continue. The warning prints once per station entity.
                    if (!Store(sc, v.productId, 1))
                    {
                        if (_noSlot.Add(sc.entityId)) Plugin.Log.LogWarning("采矿受阻: 站 id=" + sc.id + " 的 " + ItemNameOf(v.productId) + " 没有可用卡槽（右列 " + availStore + " 格已占满），已跳过它继续采其它矿");
                        break;
                    }
                    // Each stored item triggers one depletion, so before the cost multiplier,
                    // output and vein loss stay one to one.
                    Deplete(factory, vi);
                    total++;
                }
            }
            // 海底采矿：同一个总额度里轮到它的那份，放不下就停
            if (oceanOk)
            {
                // Ocean output shares the same per-kind budget and counts in total, so an
                // ocean-only station is not idle.
                int oceanTake = C.MinePerKindFull ? each : Mathf.Min(each, cap - total);
                // Ocean output needs no vein and goes only into an existing slot. It stops at the
                // first item that does not fit.
                for (int k = 0; k < oceanTake; k++)
                {
                    if (!StoreExisting(sc, oceanItem, 1)) break;
                    total++;
                }
            }
            return total;
        }
        /// <summary>按矿物利用科技的消耗倍率累积扣矿脉储量（取整后才扣），同步矿脉组和矿脉动画。</summary>
        private static void Deplete(PlanetFactory factory, int vi)
        {
            if (Infinite) return;
            float mul = MiningTech.CostMul;
            // A non-positive multiplier leaves veins untouched.
            if (mul <= 0f) return;
            var pool = factory.veinPool;
            // An empty vein drops its carried fraction.
            if (pool[vi].amount <= 0) { _costAcc.Remove(vi); return; }
            _costAcc.TryGetValue(vi, out float acc);
            acc += mul;
            int n = (int)acc;
            // Example: a multiplier of 0.4 deducts nothing on the first two calls and 1 on the
            // third (0.4, 0.8, 1.2), carrying 0.2 forward.
            if (n <= 0) { _costAcc[vi] = acc; return; }
            _costAcc[vi] = acc - n;
            // The deduction never exceeds what remains, and the vein's group total drops by the
            // same n.
            if (n > pool[vi].amount) n = pool[vi].amount;
            if (n <= 0) return;
            pool[vi].amount -= n;
            if (pool[vi].amount < 0) pool[vi].amount = 0;
            int group = pool[vi].groupIndex;
            if (factory.veinGroups != null && group >= 0 && group < factory.veinGroups.Length) factory.veinGroups[group].amount -= n;
            // Animation time is 0 at 20000 or more and rises linearly to 1 as the vein empties.
            // Example: 10000 left gives 0.5.
            if (factory.veinAnimPool != null && vi < factory.veinAnimPool.Length)
                factory.veinAnimPool[vi].time = pool[vi].amount >= 20000 ? 0f : 1f - pool[vi].amount * 0.00005f;
        }
        /// <summary>站被拆掉时清掉它的所有缓存。</summary>
        public static void Forget(int entityId)
        {
            // Removes every key whose entity matches, on any planet.
            Prune(_veins, entityId);
            Prune(_acc, entityId);
            Prune(_costAcc, entityId);
            Prune(_supply, entityId);
            Prune(_powerAcc, entityId);
            Prune(_limLog, entityId);
            Prune(_idle, entityId);
            Prune(_kinds, entityId);
            _noSlot.Remove(entityId);
        }
        private static void Prune<T>(Dictionary<long, T> d, int entityId)
        {
            if (d.Count == 0) return;
            _pruneKeys.Clear();
            foreach (long k in d.Keys) if (StationKey.Entity(k) == entityId) _pruneKeys.Add(k);
            for (int i = 0; i < _pruneKeys.Count; i++) d.Remove(_pruneKeys[i]);
            _pruneKeys.Clear();
        }
    }
}
