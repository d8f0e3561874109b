/*
 * Adds gas from the planet's atmosphere into a station's storage on each Tick while the station
 * can work, scaled by GasCollectSpeed and elapsed time. Output builds up per gas in a fractional
 * bucket keyed by station, and only whole units are stored. Units go first into existing slots for
 * that item, otherwise into the first empty auto slot, which is claimed and set to supply. The
 * query helpers use the same HasSlot test as Tick. An exception sets _failed, after which Tick
 * does nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using BepInEx.Logging;

namespace LogisticsHub
{
    /// <summary>
    /// 大气吸收：物流站按所在星球的大气（PlanetData.gasItems/gasSpeeds）持续产出气体。
    /// 站内已有该气体格时放进去；没有时占用右列（第 10 格起）的一个空自动格并设为供应，
    /// 没有空自动格就不收。
    /// 每站存一桶小数，不满 1 个的产量留到下次。
    /// </summary>
    internal static class StationGas
    {
        /// <summary>
        /// Set on the first exception in Tick; nothing shown clears it.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Per-station fractional buckets, one float per entry of planet.gasItems, keyed by
        /// StationKey.Of(factory, entityId).
        /// </summary>
        private static readonly Dictionary<long, float[]> _acc = new Dictionary<long, float[]>();
        private static readonly HashSet<int> _logged = new HashSet<int>();   // 每星球只报一次"启动"
        private static readonly HashSet<int> _noted = new HashSet<int>();    // 每星球只报一次"缺卡槽"
        /// <summary>
        /// Planets whose first successful deposit has been logged.
        /// </summary>
        private static readonly HashSet<int> _firstLogged = new HashSet<int>();
        /// <summary>
        /// Scratch list so bucket keys are not removed while _acc is being enumerated.
        /// </summary>
        private static readonly List<long> _tmpKeys = new List<long>(4);

        public static void Tick(PlanetFactory factory, StationComponent sc, float dt)
        {
            if (_failed || Plugin.GasCollectSpeed <= 0f) return;
            try
            {
                if (factory == null || sc == null || sc.storage == null || sc.storage.Length == 0) return;
                PlanetData planet = factory.planet;
                if (planet == null) return;
                int[] gi = planet.gasItems;
                float[] gs = planet.gasSpeeds;
                if (gi == null || gs == null || gi.Length == 0) return;
                if (!StationDrill.Working(factory, sc)) return;          // 复用钻机的"能工作"判据：没动力不吸气体

                long key = StationKey.Of(factory, sc.entityId);
                float[] acc;
                // The bucket is recreated, losing its fractions, when its length no longer matches
                // the planet's gas list.
                if (!_acc.TryGetValue(key, out acc) || acc == null || acc.Length != gi.Length)
                {
                    acc = new float[gi.Length];
                    _acc[key] = acc;
                }

                float mul = Plugin.GasCollectSpeed;
                int kinds = 0;
                bool anyFull = false;
                // 站内没有该气体格时占用右列空自动格；额度是当前空自动格数。
                int autoRoom = FreeAutoSlots(sc);
                int stored = 0, firstKind = 0, firstCount = 0;
                {
                    int n = Mathf.Min(gi.Length, gs.Length);
                    for (int k = 0; k < n; k++)
                    {
                        int itemId = gi[k];
                        float rate = gs[k];
                        if (itemId <= 0 || rate <= 0f) continue;
                        kinds++;
                        float eff = rate * mul;
                        // Example: rate 0.4/s with mul 2 and dt 1/60 adds about 0.0133 per tick,
                        // so after roughly 75 ticks the bucket reaches 1 and one unit is stored.
                        acc[k] += eff * dt;
                        int take = (int)acc[k];                              // 整数部分入库，小数留着
                        if (take <= 0) continue;
                        if (!HasSlot(sc, itemId))
                        {
                            // 没有该气体格也没有空自动格：这次不收，桶里最多留一秒的产量。
                            if (autoRoom <= 0)
                            {
                                anyFull = true;
                                if (acc[k] > eff) acc[k] = eff;
                                continue;
                            }
                            // autoRoom is counted once before the loop and decremented for each
                            // gas that will claim a new slot, so two new gases cannot both count
                            // on the same empty slot.
                            autoRoom--;
                        }
                        int added = Store(sc, itemId, take);
                        // Only what actually fitted is taken out of the bucket.
                        acc[k] -= added;
                        // Records the first deposit for the log; firstCount is the station's total
                        // stock after that deposit.
                        if (added > 0 && stored == 0) { stored = added; firstKind = itemId; firstCount = (int)StationDrill.StationStock(sc, itemId); }
                        if (added < take)
                        {
                            anyFull = true;
                            // 塞不下的留在桶里等格子，桶里最多留一秒的产量。
                            if (acc[k] > eff) acc[k] = eff;
                        }
                    }
                }

                // Logged once per planet, not once per station.
                if (stored > 0 && !_firstLogged.Contains(planet.id))
                {
                    _firstLogged.Add(planet.id);
                    Plugin.Log.LogInfo("大气入库: 站 id=" + sc.id + " " + ItemName(firstKind)
                        + " +" + stored + " → 站内 " + firstCount + " 个"
                        + "（站体面板右列清单的「库存」列会持续涨）");
                }

                // Counted after this tick's deposits, so a slot claimed just now already counts as
                // configured.
                int configured = ConfiguredKinds(sc, planet);
                if (configured > 0 && !_logged.Contains(planet.id))
                {
                    _logged.Add(planet.id);
                    Plugin.Log.LogInfo(Describe(planet, sc, mul, kinds, configured, anyFull));
                }
                else if (configured == 0 && kinds > 0 && anyFull && !_noted.Contains(planet.id))
                {
                    // Reached when no gas has a slot yet and at least one was refused for lack of
                    // room; logged once per planet.
                    _noted.Add(planet.id);
                    Plugin.Log.LogInfo(Describe(planet, sc, mul, kinds, 0, false)
                        + " —— 右列（自动格）已经排满，腾出一格后气体就会自动占位（气体只占右列，不会挤占左列手动格）");
                }
            }
            catch (Exception x)
            {
                _failed = true;
                Plugin.Log.LogError("大气吸收失败（已停用本功能）: " + x);
            }
        }

        public static void Forget(int entityId)
        {
            // Removes every bucket whose key decodes to this entity id, whichever factory the key
            // came from.
            if (_acc.Count == 0) return;
            _tmpKeys.Clear();
            foreach (long key in _acc.Keys)
            {
                if (StationKey.Entity(key) == entityId) _tmpKeys.Add(key);
            }
            for (int i = 0; i < _tmpKeys.Count; i++) _acc.Remove(_tmpKeys[i]);
            _tmpKeys.Clear();
        }
        // ---- 对账公开接口（与 Tick 用同一套 HasSlot 判据）----

        /// <summary>这颗星有大气：PlanetData.gasItems/gasSpeeds 非空。</summary>
        internal static bool HasAtmosphere(PlanetData planet)
        {
            return planet != null && planet.gasItems != null && planet.gasSpeeds != null && planet.gasItems.Length > 0;
        }

        /// <summary>种数 = gasItems.Count(速率 &gt; 0)（与 Tick 的 kinds 同款）。</summary>
        internal static int Kinds(PlanetData planet)
        {
            if (!HasAtmosphere(planet)) return 0;
            int kinds = 0;
            // Iterates the shorter of the two arrays, so unmatched trailing entries are ignored.
            int n = Mathf.Min(planet.gasItems.Length, planet.gasSpeeds.Length);
            for (int i = 0; i < n; i++)
            {
                if (planet.gasItems[i] > 0 && planet.gasSpeeds[i] > 0f) kinds++;
            }
            return kinds;
        }

        /// <summary>
        /// Counts empty slots from C.AutoSlotStart to the end. The start is clamped, so a storage
        /// array shorter than that yields 0.
        /// </summary>
        internal static int FreeAutoSlots(StationComponent sc)
        {
            StationStore[] arr = sc != null ? sc.storage : null;
            if (arr == null) return 0;
            int count = 0;
            for (int i = Mathf.Clamp(C.AutoSlotStart, 0, arr.Length); i < arr.Length; i++)
            {
                if (arr[i].itemId == 0) count++;
            }
            return count;
        }

        /// <summary>右列自动格里已经被本星气体占着的格数。</summary>
        internal static int GasSlotsInAuto(StationComponent sc, PlanetData planet)
        {
            if (!HasAtmosphere(planet) || sc == null || sc.storage == null) return 0;
            int count = 0;
            for (int i = Mathf.Clamp(C.AutoSlotStart, 0, sc.storage.Length); i < sc.storage.Length; i++)
            {
                int itemId = sc.storage[i].itemId;
                // Matches any gasItems entry, including ones whose speed is zero.
                if (itemId > 0 && Array.IndexOf(planet.gasItems, itemId) >= 0) count++;
            }
            return count;
        }

        /// <summary>
        /// Lists each positive-rate gas of the planet that already has a slot anywhere in storage,
        /// in planet order and without duplicates. Returns an empty list when there is no
        /// atmosphere.
        /// </summary>
        internal static List<int> AutoGasItems(StationComponent sc, PlanetData planet)
        {
            List<int> items = new List<int>(4);
            if (!HasAtmosphere(planet) || sc == null || sc.storage == null) return items;
            int n = Mathf.Min(planet.gasItems.Length, planet.gasSpeeds.Length);
            for (int i = 0; i < n; i++)
            {
                int itemId = planet.gasItems[i];
                if (itemId <= 0 || planet.gasSpeeds[i] <= 0f) continue;
                if (!HasSlot(sc, itemId) || items.Contains(itemId)) continue;
                items.Add(itemId);
            }
            return items;
        }

        /// <summary>给气体预留的自动格数：本星气体种数减去右列已有的气体格，至少留 1 格给普通库存。</summary>
        /// <param name="slots">当前可用空格数。</param>
        internal static int ReserveSlots(PlanetFactory factory, StationComponent sc, int slots)
        {
            if (Plugin.GasCollectSpeed <= 0f || factory == null) return 0;
            PlanetData planet = factory.planet;
            int kinds = Kinds(planet);
            // At least one slot is always left free. Example: 3 kinds, 1 already in the auto
            // column and 5 free slots give Clamp(2, 0, 4) = 2; with 1 or fewer slots nothing is
            // reserved.
            if (kinds <= 0 || slots <= 1) return 0;
            return Mathf.Clamp(kinds - GasSlotsInAuto(sc, planet), 0, slots - 1);
        }

        /// <summary>站内已有气体格的种数。</summary>
        internal static int ConfiguredKinds(StationComponent sc, PlanetData planet)
        {
            if (!HasAtmosphere(planet) || sc == null) return 0;
            int configured = 0;
            int n = Mathf.Min(planet.gasItems.Length, planet.gasSpeeds.Length);
            for (int i = 0; i < n; i++)
            {
                int itemId = planet.gasItems[i];
                if (itemId <= 0 || planet.gasSpeeds[i] <= 0f) continue;
                if (HasSlot(sc, itemId)) configured++;
            }
            return configured;
        }

        /// <summary>已配置气体的合计产率（速率 × 采集速度倍率，单位 /s）。</summary>
        internal static float ConfiguredRate(StationComponent sc, PlanetData planet)
        {
            if (!HasAtmosphere(planet) || sc == null) return 0f;
            float sum = 0f;
            int n = Mathf.Min(planet.gasItems.Length, planet.gasSpeeds.Length);
            for (int i = 0; i < n; i++)
            {
                int itemId = planet.gasItems[i];
                if (itemId <= 0 || planet.gasSpeeds[i] <= 0f) continue;
                if (!HasSlot(sc, itemId)) continue;
                // Example: two configured gases at 0.3/s and 0.5/s with GasCollectSpeed 2 sum to
                // 1.6/s.
                sum += planet.gasSpeeds[i] * Plugin.GasCollectSpeed;
            }
            return sum;
        }

        /// <summary>已配格里是否有满格（这一帧该格会塞不进新产物）。</summary>
        internal static bool AnyFull(StationComponent sc, PlanetData planet)
        {
            if (!HasAtmosphere(planet) || sc == null) return false;
            int n = Mathf.Min(planet.gasItems.Length, planet.gasSpeeds.Length);
            for (int i = 0; i < n; i++)
            {
                int itemId = planet.gasItems[i];
                if (itemId <= 0 || planet.gasSpeeds[i] <= 0f) continue;
                if (!HasSlot(sc, itemId)) continue;
                // Returns true as soon as one configured gas has no room left across all its
                // slots.
                if (Room(sc, itemId) <= 0) return true;
            }
            return false;
        }
        private static string Describe(PlanetData planet, StationComponent sc, float mul, int kinds, int configured, bool full)
        {
            StringBuilder sb = new StringBuilder(192);
            sb.Append("大气吸收已启动: 站 id=").Append(sc.id)
              .Append("，本行星大气 ").Append(kinds).Append(" 种（");
            // 先列出本行星大气清单，标记哪些还没有格子
            int n = Mathf.Min(planet.gasItems.Length, planet.gasSpeeds.Length);
            int shown = 0;
            // Lists at most six gases, marking those without a slot; an ellipsis is appended when
            // kinds exceeds the number shown.
            for (int i = 0; i < n && shown < 6; i++)
            {
                int itemId = planet.gasItems[i];
                if (itemId <= 0 || planet.gasSpeeds[i] <= 0f) continue;
                if (shown++ > 0) sb.Append(" · ");
                sb.Append(ItemName(itemId)).Append(' ')
                  .Append((planet.gasSpeeds[i] * mul).ToString("0.##")).Append("/s")
                  .Append(HasSlot(sc, itemId) ? "" : "(无空格)");
            }
            if (kinds > shown) sb.Append(" …");
            sb.Append("）");
            if (configured > 0)
            {
                sb.Append("→ 已配 ").Append(configured).Append(" 种，合计 ")
                  .Append(ConfiguredRate(sc, planet).ToString("0.##")).Append("/s（×").Append(mul.ToString("0.#")).Append(" 大气速率）");
            }
            else
            {
                sb.Append("→ 站内还没有气体卡槽");
            }
            if (full) sb.Append("；部分卡槽已满");
            return sb.ToString();
        }
        private static string ItemName(int itemId)
        {
            try
            {
                // Falls back to "#" plus the id when the proto is missing or has no name, or the
                // lookup throws.
                ItemProto proto = LDB.items.Select(itemId);
                if (proto != null && !String.IsNullOrEmpty(proto.name)) return proto.name;
            }
            catch { }
            return "#" + itemId;
        }
        // ---- 卡槽小工具 ----

        private static bool HasSlot(StationComponent sc, int itemId)
        {
            StationStore[] arr = sc != null ? sc.storage : null;
            if (arr == null) return false;
            for (int i = 0; i < arr.Length; i++)
            {
                // A slot counts only if its max is positive.
                if (arr[i].itemId == itemId && arr[i].max > 0) return true;
            }
            return false;
        }

        private static int Room(StationComponent sc, int itemId)
        {
            StationStore[] arr = sc.storage;
            int total = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i].itemId == itemId && arr[i].max > 0)
                {
                    // Pending local orders are counted as occupied space. Example: max 5000, count
                    // 4800 and localOrder 300 give room −100, which adds nothing.
                    int occupied = arr[i].count + arr[i].localOrder;
                    int room = arr[i].max - occupied;
                    if (room > 0) total += room;
                }
            }
            return total;
        }

        private static int Store(StationComponent sc, int itemId, int count)
        {
            StationStore[] arr = sc.storage;
            int left = count;
            bool hasFree = false;

            // 先放站内已有的同气体格（左右列都算）。
            for (int i = 0; i < arr.Length; i++)
            {
                if (left <= 0) break;
                if (arr[i].itemId != itemId || arr[i].max <= 0) continue;
                // hasFree means a matching slot exists, even a full one. In that case no new slot
                // is claimed and any overflow is reported as not stored.
                hasFree = true;
                int room = arr[i].max - (arr[i].count + arr[i].localOrder);
                if (room > 0)
                {
                    int put = Mathf.Min(room, left);
                    arr[i].count += put;
                    left -= put;
                }
            }

            if (hasFree || left <= 0) return count - left;

            // 没有同气体格：占右列第一个空自动格，设为本地供应（星际站同时星际供应），左列手动格不动。
            for (int i = Mathf.Clamp(C.AutoSlotStart, 0, arr.Length); i < arr.Length; i++)
            {
                if (arr[i].itemId != 0) continue;
                // A slot with no capacity gets AutoCap(); an existing max is kept.
                if (arr[i].max <= 0) arr[i].max = AutoCap();
                arr[i].itemId = itemId;
                arr[i].count = 0;
                arr[i].inc = 0;
                arr[i].localOrder = 0;
                arr[i].remoteOrder = 0;
                arr[i].keepMode = 0;
                arr[i].keepIncRatio = 0f;
                arr[i].localLogic = ELogisticStorage.Supply;
                // Remote supply is set only for interstellar stations.
                arr[i].remoteLogic = sc.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None;
                // Only the first empty auto slot is claimed; the loop breaks after it.
                int put = Mathf.Min(arr[i].max - arr[i].localOrder, left);
                arr[i].count += put;
                left -= put;
                Plugin.Log.LogInfo("大气自动占格: 站 id=" + sc.id + " " + ItemName(itemId) + " → 第 " + (i + 1) + " 格（自动格，左列手动格未动）");
                break;
            }

            return count - left;
        }

        private static int AutoCap()
        {
            // The cap comes from the remote station extra storage value, or 0 when there is no
            // history.
            return MiningTech.AutoSlotCap(GameMain.history != null ? GameMain.history.remoteStationExtraStorage : 0);
        }

    }
}
