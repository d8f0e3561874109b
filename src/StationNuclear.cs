/*
 * Turns one fixed storage slot of a logistics station into a fuel-rod power source. On first use,
 * the item table is scanned once for fuel rods by heat value, and the result is cached. Each Tick
 * refreshes the mining level, then calls EnsureSlot. EnsureSlot either keeps a rod slot set to
 * Demand, backs off while another item occupies the slot, or waits out a grace period after the
 * slot was emptied before writing a fresh rod store. Tick then adds energy and consumes rods by
 * burn time. Per-station state lives in static dictionaries keyed by StationKey.Of(factory,
 * entityId), which Forget prunes and Clear resets; the UI helpers read the slot or _out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 恒星矿场物流站的第 10 个电站格：**核电**。
    ///
    /// 插件独占第 10 格、写 [ELogisticStorage.Demand] 让物流自动补燃料棒；有棒期间按当前输出
    /// 往 <see cref="StationComponent.energy"/> 累加电量，并按热值逐根消耗燃料棒（UI「燃料：49 / 100」）。
    ///
    ///   • **任意燃料棒都认** —— `LDB.items` 里热值足够的「燃料棒」（不是充能满仓子弹）入候选表，
    ///     按热值升序排列，默认请求表里的第一种。
    ///   • **按当前矿物利用等级定输出**（见 <see cref="PowerMw"/>）。
    ///
    /// 输出公式：每根棒烧 = <c>热值(焦) ÷ (PowerMw·10⁶ J/s)</c> 秒，发电期间累加。
    /// </summary>
    internal static class StationNuclear
    {
        /// <summary>
        /// Set at the start of Lookup, so a failed or empty scan is never retried; Clear does not
        /// reset it.
        /// </summary>
        private static bool _looked;                                                     // 是否已扫描过燃料棒
        private static readonly List<int> _rodIds = new List<int>();        // 扫描得到的燃料棒物品 ID（热值升序）
        private static readonly Dictionary<int, long> _rodHeat = new Dictionary<int, long>();   // 燃料棒物品 ID → 热值

        // ----------------------------------------------------------- 状态
        private static readonly Dictionary<long, double> _acc = new Dictionary<long, double>();    // 累加仓 J（小数部分）
        private static readonly Dictionary<long, double> _burn = new Dictionary<long, double>();    // 当前棒已烧 s（< 整根棒的秒数）
        private static readonly Dictionary<long, float> _out = new Dictionary<long, float>();     // 本帧输出 MW（只读展示）
        /// <summary>
        /// Stations whose slot holds a non-rod item, so the warning is logged once until the slot
        /// is taken over.
        /// </summary>
        private static readonly HashSet<long> _blocked = new HashSet<long>();
        /// <summary>
        /// Stations whose slot claim has been logged, so the info line appears once per station.
        /// </summary>
        private static readonly HashSet<long> _slotLogged = new HashSet<long>();
        private static readonly Dictionary<long, int> _lastItem = new Dictionary<long, int>();     // 上一帧本格物品（测「被搬空」）
        private static readonly Dictionary<long, float> _grace = new Dictionary<long, float>();   // 本格被搬空的时刻（秒）

        /// <summary>扫描时的热值下限（<see cref="Collect"/> 传 0 时用它）。</summary>
        private const long MinRodHeat = 400_000_000L;          // 400 MJ

        private const int FullAccumulatorItemId = 2205;        // 充能满仓子弹（热值也 ≥ 400 MJ，但不是燃料）

        /// <summary>格里燃料被搬走后的宽限秒数：超过它还空着才重新把本格设为燃料格。</summary>
        private const float EmptyGraceSec = 12f;

        /// <summary>本站默认请求的燃料棒 = <see cref="_rodIds"/> 里的第一根（热值升序）。0 = 没扫到。</summary>
        internal static int FuelItemId { get { if (!_looked) Lookup(); return _rodIds.Count > 0 ? _rodIds[0] : 0; } }

        /// <summary>
        /// Heat of the default rod, or C.FallbackRodHeat when the scan found none.
        /// </summary>
        internal static long RodHeat { get { if (!_looked) Lookup(); int f = FuelItemId; return f > 0 ? HeatOf(f) : C.FallbackRodHeat; } }

        /// <summary>当前输出（MW）= 基础功率 + 每 3 级矿物利用加一档功率。</summary>
        internal static float PowerMw
        {
            get
            {
                // A negative level is clamped to 0, so steps can never be negative.
                int lv = MiningTech.Level;
                if (lv < 0) lv = 0;
                // Integer division: with a 3-level step, level 7 gives 2 steps and level 8 still
                // gives 2.
                int steps = lv / C.FusionPowerStepLevels;
                return C.FusionPowerBaseMw + steps * C.FusionPowerStepMw;
            }
        }

        /// <summary>按当前热值(J) 和输出(MW) 算 = 热值/(P·10⁶) 秒。</summary>
        internal static float RodSeconds => RodHeat / (PowerMw * 1e6f);

        private static void Lookup()
        {
            _looked = true;
            _rodIds.Clear();
            _rodHeat.Clear();
            try
            {
                // With no item table yet, the method returns with an empty list, and _looked stays
                // true.
                var arr = LDB.items?.dataArray;
                if (arr == null) return;
                // 第一轮：≥ 400 MJ 且名字像「燃料棒」
                Collect(arr, 0L, requireRodName: true);
                // 第二轮兜底：≥ 400 MJ，不看名字
                if (_rodIds.Count == 0) Collect(arr, 0L, requireRodName: false);
                // 第三轮兜底：≥ 40 MJ，不看名字
                if (_rodIds.Count == 0) Collect(arr, 40_000_000L, requireRodName: false);
                // Fallback rounds run only when the earlier ones found nothing, so the sorted list
                // comes from a single round.
                _rodIds.Sort((a, b) => _rodHeat[a].CompareTo(_rodHeat[b])); // 热值升序；FuelItemId = 第一个
                if (_rodIds.Count == 0)
                {
                    // 三轮都 0 根 → 没有燃料可烧，把发热最高的几件记进日志供核查，核电格保持停用
                    var heaviest = new List<ItemProto>();
                    // Every item with positive heat is gathered and sorted descending, and the top
                    // five are named in the warning.
                    for (int i = 0; i < arr.Length; i++) if (arr[i] != null && arr[i].HeatValue > 0L) heaviest.Add(arr[i]);
                    heaviest.Sort((a, b) => b.HeatValue.CompareTo(a.HeatValue));
                    string list0 = ""; for (int i = 0; i < heaviest.Count && i < 5; i++) { if (i > 0) list0 += "、"; list0 += $"#{heaviest[i].ID} {heaviest[i].name} {heaviest[i].HeatValue / 1e6:0.###}MJ"; }
                    Plugin.Log.LogWarning("核电燃料: 物品表里没有任何「燃料棒」（热值 ≥ 400 MJ 与 ≥ 40 MJ 两轮都空），第 10 格燃料机制停用；热值最高的几件 = " + list0);
                    return;
                }
                string list = "";
                for (int i = 0; i < _rodIds.Count; i++)
                {
                    int id = _rodIds[i];
                    if (i > 0) list += "、";
                    list += $"{NameOf(id)} {HeatOf(id) / 1e6:0.#}MJ/{HeatOf(id) / (PowerMw * 1e6):0}s";
                }
                Plugin.Log.LogInfo($"核电燃料: 识别到 {_rodIds.Count} 种燃料棒（{list}），当前输出 {PowerMw:0.#} MW（基础 {C.FusionPowerBaseMw:0} + 每 3 级矿物利用 +{C.FusionPowerStepMw:0} MW，当前 Lv{MiningTech.Level}）；第 10 格任意一种都认，默认请求 {NameOf(_rodIds[0])}（100 根上限）");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"核电燃料: 扫描燃料棒失败 — {e.Message}"); }
        }

        /// <summary>扫描参数：<paramref name="minHeat"/> 起点热值（J，≤ 0 时用 <see cref="MinRodHeat"/>）；<paramref name="requireRodName"/>
        /// 要求物品名含「燃料棒」/「Fuel Rod」（始终排除充能满仓子弹 2205）。</summary>
        private static void Collect(ItemProto[] arr, long minHeat, bool requireRodName)
        {
            // Passing 0 maps to MinRodHeat, so the first two rounds both use the 400 MJ floor.
            long h = minHeat > 0 ? minHeat : MinRodHeat;
            for (int i = 0; i < arr.Length; i++)
            {
                var p = arr[i];
                if (p == null || p.ID == FullAccumulatorItemId) continue;
                if (p.HeatValue < h) continue;
                if (requireRodName && !LooksLikeRod(p)) continue;
                // The ContainsKey check keeps an item from being added twice within one scan.
                if (!_rodHeat.ContainsKey(p.ID)) { _rodIds.Add(p.ID); _rodHeat[p.ID] = p.HeatValue; }
            }
        }

        private static bool LooksLikeRod(ItemProto p)
        {
            string n = p?.name;
            if (string.IsNullOrEmpty(n)) return false;
            // The Chinese name is matched ordinally and the English one case-insensitively.
            return n.IndexOf("燃料棒", StringComparison.Ordinal) >= 0 || n.IndexOf("Fuel Rod", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsRod(int itemId)
        {
            if (!_looked) Lookup();
            // Item id 0 (an empty slot) is never a rod.
            return itemId > 0 && _rodHeat.ContainsKey(itemId);
        }

        internal static long HeatOf(int itemId)
        {
            if (!_looked) Lookup();
            // Unknown ids, and rods with non-positive heat, yield C.FallbackRodHeat instead of 0.
            return itemId > 0 && _rodHeat.TryGetValue(itemId, out long h) && h > 0 ? h : C.FallbackRodHeat;
        }

        /// <summary>
        /// Ids with no prototype are shown as "#id".
        /// </summary>
        private static string NameOf(int itemId) { var p = LDB.items.Select(itemId); return p == null ? "#" + itemId : p.name; }

        /// <summary>给燃料棒起短名（按物品名里的关键字）。</summary>
        internal static string ShortName(int itemId)
        {
            string n = NameOf(itemId) ?? "";
            // Chinese keywords are tested before English ones, and the first match wins.
            if (n.IndexOf("反物质", StringComparison.Ordinal) >= 0) return "反物质棒";
            if (n.IndexOf("奇异", StringComparison.Ordinal) >= 0) return "奇异棒";
            if (n.IndexOf("氘", StringComparison.Ordinal) >= 0) return "氘棒";
            if (n.IndexOf("Anti", StringComparison.OrdinalIgnoreCase) >= 0) return "反物质棒";
            if (n.IndexOf("Strange", StringComparison.OrdinalIgnoreCase) >= 0) return "奇异棒";
            if (n.IndexOf("Deuteron", StringComparison.OrdinalIgnoreCase) >= 0) return "氘棒";
            return "燃料棒";
        }

        internal static string FuelName(StationComponent sc)
        {
            if (sc != null && sc.storage != null)
            {
                int si = C.FuelSlot;
                // The rod actually in the slot takes priority over the default rod.
                if (si >= 0 && si < sc.storage.Length && IsRod(sc.storage[si].itemId)) return ShortName(sc.storage[si].itemId);
            }
            int f = FuelItemId;
            return f > 0 ? ShortName(f) : "燃料棒";
        }

        // ----------------------------------------------------------- 核电格占位 / 回退

        /// <summary>占住核电格（第 10 格；不碰别的格）。返回是否需要 Tick 发电。</summary>
        internal static bool EnsureSlot(StationComponent sc, long key)
        {
            if (sc == null || sc.storage == null) return false;
            int fuel = FuelItemId;
            if (fuel <= 0) return false;                 // 扫描不到任何燃料棒 → 停用核电格
            int si = C.FuelSlot;
            if (si < 0 || si >= sc.storage.Length) return false;
            var st = sc.storage[si];

            // A missing entry reads as 0. A slot that is empty when first seen therefore gets no
            // grace period and is claimed at once.
            _lastItem.TryGetValue(key, out int prevItem);
            // The time is recorded only on the transition from occupied to empty, which starts the
            // grace window.
            if (prevItem != 0 && st.itemId == 0) _grace[key] = Time.realtimeSinceStartup;
            _lastItem[key] = st.itemId;

            // Any scanned rod is accepted, not just the default. Remote demand is set only on
            // stellar stations.
            if (IsRod(st.itemId))   // 玩家（或物流）放进去的任意一种燃料棒
            {
                bool changed = false;
                if (st.max != C.FuelSlotMax) { st.max = C.FuelSlotMax; changed = true; }
                if (st.localLogic != ELogisticStorage.Demand) { st.localLogic = ELogisticStorage.Demand; changed = true; }
                var wantRemote = sc.isStellar ? ELogisticStorage.Demand : ELogisticStorage.None;
                if (st.remoteLogic != wantRemote) { st.remoteLogic = wantRemote; changed = true; }
                if (changed)
                {
                    // st is written back under a lock on the storage array, and only when a field
                    // actually differed.
                    var l = sc.storage; lock (l) { sc.storage[si] = st; }
                }
                _blocked.Remove(key);
                if (_slotLogged.Add(key)) Plugin.Log.LogInfo($"核电燃料格: 站 id={sc.id} 第 {si + 1} 格 = {NameOf(st.itemId)}（{HeatOf(st.itemId) / 1e6:0.#} MJ/根，{PowerMw:0.#} MW 下每根烧 {(HeatOf(st.itemId) / (PowerMw * 1e6)):0} s）");
                return true;
            }

            // _blocked.Add returns true only the first time, so the warning does not repeat every
            // tick.
            if (st.itemId != 0 && st.count > 0)
            {
                if (_blocked.Add(key))
                {
                    var p = LDB.items.Select(st.itemId);
                    Plugin.Log.LogWarning($"核电: 站 id={sc.id} 第 {si + 1} 格还放着「{(p != null ? p.name : "#" + st.itemId)}」×{st.count}，暂不接管（不是燃料棒）；把这一格搬空后会自动变成燃料格（{NameOf(fuel)} · 需求 100 根）");
                }
                return false;
            }

            // 格里空了（还没装上，或刚被搬走）
            if (_grace.TryGetValue(key, out float t0) && Time.realtimeSinceStartup - t0 < EmptyGraceSec)
                return false;

            // A new store for the default rod is written with count 0, and logistics then fill it
            // up to C.FuelSlotMax.
            var fs = new StationStore(fuel, 0, 0, 0, 0, C.FuelSlotMax, ELogisticStorage.Demand,
                                      sc.isStellar ? ELogisticStorage.Demand : ELogisticStorage.None);
            var arr = sc.storage; lock (arr) { sc.storage[si] = fs; }
            _blocked.Remove(key);
            if (_slotLogged.Add(key)) Plugin.Log.LogInfo($"核电燃料格: 站 id={sc.id} 第 {si + 1} 格 → {NameOf(fuel)}（需求 100 根，{PowerMw:0.#} MW / 根 {RodSeconds:0} s）");
            return true;
        }

        /// <summary>核电格发电：按输出累加站电量（不超上限），按每根棒的燃烧秒数扣燃料棒。</summary>
        internal static void Tick(PlanetFactory factory, StationComponent sc, float dt)
        {
            // A zero or negative dt is ignored without touching any state.
            if (sc == null || sc.storage == null || dt <= 0f) return;

            long key = StationKey.Of(factory, sc.entityId);

            // Unscaled time is used, so the refresh cadence does not follow the game speed.
            MiningTech.Refresh(Time.unscaledTime);   // 矿物利用等级随研究变，决定输出

            // If the slot cannot be used, the output shown is 0.
            if (!EnsureSlot(sc, key)) { _out[key] = 0f; return; }

            int si = C.FuelSlot;
            int itemId; int count;
            // Item and count are copied under the lock, so the checks below use a consistent pair.
            var storage = sc.storage; lock (storage) { itemId = sc.storage[si].itemId; count = sc.storage[si].count; }
            long energyMax = sc.energyMax;
            // When energy is already full, burn time does not advance, so rods are not consumed
            // while the station is idle.
            if (!IsRod(itemId) || count <= 0 || energyMax <= 0 || sc.energy >= energyMax)
            {
                _out[key] = 0f;
                // Burn progress resets only when the slot is empty. Other stops keep the partial
                // progress of the current rod.
                if (count <= 0) _burn[key] = 0;          // 该格空了 = 下一根棒从头烧
                return;
            }

            float outMw = PowerMw;
            double burnSec = HeatOf(itemId) / (outMw * 1e6);   // 每根棒烧 = 热值/输出 秒（任意棒）
            // A floor on burnSec prevents a near-zero value from consuming many rods in one tick.
            if (burnSec < 0.1) burnSec = 0.1;            // 极端：输出大过热值 → 封底防除零
            _acc.TryGetValue(key, out double a);
            // Energy is accumulated as double joules. For example, 10 MW over 0.0167 s gives
            // 167,000 J, whole joules go to the station, and any fraction carries over to the next
            // tick.
            a += outMw * 1e6 * dt;                        // J
            long whole = (long)a; a -= whole;             // 小数部分存回
            _acc[key] = a;
            if (whole > 0)
            {
                long e2 = sc.energy + whole;
                // Energy above energyMax is discarded rather than kept in the accumulator.
                sc.energy = e2 > energyMax ? energyMax : e2;   // 不超额容量
            }

            _burn.TryGetValue(key, out double b);
            b += dt;
            if (b >= burnSec)
            {
                // One long tick can consume several rods. If b is 2.5 times burnSec, then used is
                // 2 and b keeps 0.5 times burnSec.
                int used = (int)(b / burnSec);
                b -= used * burnSec;
                var arr = sc.storage; lock (arr)
                {
                    ref StationStore s = ref sc.storage[si];
                    // Consumption is capped by the count. If the slot runs out, the remaining burn
                    // progress is dropped.
                    int take = Mathf.Min(used, s.count);
                    s.count -= take;
                    if (s.count <= 0) b = 0;
                }
            }
            _burn[key] = b;
            _out[key] = outMw;
        }

        internal static void Forget(int entityId)
        {
            // Removes every entry whose key carries this entity id, on any planet.
            Prune(_acc, entityId); Prune(_burn, entityId); Prune(_out, entityId);
            Prune(_blocked, entityId); Prune(_slotLogged, entityId);
            Prune(_lastItem, entityId); Prune(_grace, entityId);
        }

        /// <summary>
        /// A shared scratch list holds the matching keys, because the collection cannot be modified
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<long> _tmpKeys = new List<long>(4);
        private static void Prune<T>(Dictionary<long, T> d, int entityId)
        {
            if (d.Count == 0) return;
            _tmpKeys.Clear();
            foreach (var k in d.Keys) if (StationKey.Entity(k) == entityId) _tmpKeys.Add(k);
            for (int i = 0; i < _tmpKeys.Count; i++) d.Remove(_tmpKeys[i]);
            _tmpKeys.Clear();
        }
        private static void Prune(HashSet<long> set, int entityId)
        {
            if (set.Count == 0) return;
            _tmpKeys.Clear();
            foreach (var k in set) if (StationKey.Entity(k) == entityId) _tmpKeys.Add(k);
            for (int i = 0; i < _tmpKeys.Count; i++) set.Remove(_tmpKeys[i]);
            _tmpKeys.Clear();
        }

        /// <summary>
        /// Per-station state is reset, but the cached rod scan is kept.
        /// </summary>
        internal static void Clear() { _acc.Clear(); _burn.Clear(); _out.Clear(); _blocked.Clear(); _slotLogged.Clear(); _lastItem.Clear(); _grace.Clear(); }

        /// <summary>本站核电格里是否有燃料棒。</summary>
        internal static bool HasFuel(StationComponent sc)
        {
            if (sc == null || sc.storage == null) return false;
            int si = C.FuelSlot;
            if (si < 0 || si >= sc.storage.Length) return false;
            return IsRod(sc.storage[si].itemId) && sc.storage[si].count > 0;
        }

        /// <summary>本站本帧电力输出（MW；0 = 没发电 / 该站无核电格）。</summary>
        internal static float OutputMw(StationComponent sc)
        {
            // Performs a linear scan of _out, because the key needs a factory while the station
            // provides only its planet id and entity id.
            if (sc == null) return 0f;
            // Matches on the station's own planet and entity id.
            foreach (var kv in _out) if (StationKey.Entity(kv.Key) == sc.entityId && StationKey.Planet(kv.Key) == sc.planetId) return kv.Value;
            return 0f;
        }

        /// <summary>核电格当前的燃料棒数（UI「燃料：49 / 100」）。</summary>
        internal static int FuelCount(StationComponent sc)
        {
            if (sc == null || sc.storage == null) return 0;
            int si = C.FuelSlot;
            if (si < 0 || si >= sc.storage.Length) return 0;
            // A slot holding a non-rod item reports 0 even when it is not empty.
            if (!IsRod(sc.storage[si].itemId)) return 0;
            return sc.storage[si].count;
        }

        /// <summary>核电格当前的需求上限（本插件设为 100）。</summary>
        internal static int FuelMax(StationComponent sc)
        {
            if (sc == null || sc.storage == null) return 0;
            int si = C.FuelSlot;
            if (si < 0 || si >= sc.storage.Length) return 0;
            if (!IsRod(sc.storage[si].itemId)) return 0;
            // Reports the slot's max, which EnsureSlot sets to C.FuelSlotMax once the slot holds a
            // rod.
            return sc.storage[si].max;
        }
    }
}
