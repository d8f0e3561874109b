/*
 * Repairs station hull damage from the station battery, with one state record per station keyed by
 * factory and entity. Tick is called from station logic. It measures the ticks since its last
 * call, stops and resets when repair is off or the hull is full, and otherwise adds hit points at
 * the configured rate. It charges the battery for each point and carries fractions between calls.
 * IsRepairing reads the flag that Tick sets, and Forget drops the records of a removed entity.
 */
using System;
using System.Collections.Generic;

namespace LogisticsHub
{
    /// <summary>
    /// 战损自动修复：耐久低于 100% 时每秒回升最大耐久的 PercentPerSec%（低于触发线时 ×RepairCriticalBoost），
    /// 按实际修出来的百分比从站内电池扣电（每 1% 扣 EnergyPerPercentMj）；电池不够就按电量少修，不硬停。
    /// 按逻辑帧计时，玩家不在的行星也照修。
    /// </summary>
    internal static class StationRepair
    {
        private class St
        {
            /// <summary>上次结算的逻辑帧；-1 = 还没来过。</summary>
            public long LastTick = -1L;
            /// <summary>不满 1 点的耐久留到下次。</summary>
            public double Acc;
            /// <summary>正在修（面板「修复中」）。</summary>
            public bool On;
            /// <summary>本轮已扣的电（J），修满时打日志用。</summary>
            public long Spent;
            /// <summary>本轮已报过「电池不足」。</summary>
            public bool Short;
        }

        private static readonly Dictionary<long, St> _states = new Dictionary<long, St>();
        private static readonly List<long> _tmpKeys = new List<long>(4);

        private static St Get(long key)
        {
            St s;
            if (!_states.TryGetValue(key, out s)) { s = new St(); _states[key] = s; }
            return s;
        }

        /// <summary>这座站（指定星球；planetId &lt; 0 = 任一星球）是否正在修复。</summary>
        public static bool IsRepairing(int entityId, int planetId = -1)
        {
            if (entityId <= 0) return false;
            foreach (var kv in _states)
            {
                if (StationKey.Entity(kv.Key) != entityId) continue;
                if (planetId >= 0 && StationKey.Planet(kv.Key) != planetId) continue;
                // The first entry found for the entity decides the answer. With planetId < 0 this
                // can be the entry from any planet.
                return kv.Value.On;
            }
            return false;
        }

        /// <summary>站体跑逻辑时调用：按上次以来经过的逻辑帧修复耐久并扣电。</summary>
        public static void Tick(PlanetFactory factory, StationComponent sc)
        {
            if (factory == null || sc == null || sc.entityId <= 0) return;
            var st = Get(StationKey.Of(factory, sc.entityId));
            long now = GameMain.gameTick;
            // The first call only records the tick, and a second call in the same tick sees zero
            // elapsed ticks; both return without repairing.
            long elapsed = st.LastTick < 0L ? 0L : now - st.LastTick;
            st.LastTick = now;
            if (elapsed <= 0L) return;
            if (elapsed > 6L) elapsed = 6L;   // 与全星系驱动同一补帧上限，读档/卡顿后不一次修一大截

            int sid = 0; CombatStat[] buf = null;
            if (!Plugin.RepairEnable || Plugin.RepairPercentPerSec <= 0f
                || !StationPurge.TryStat(factory, sc.entityId, out sid, out buf) || sid <= 0 || buf == null
                || buf[sid].hpMax <= 0 || buf[sid].hp >= buf[sid].hpMax)
            {
                // The "fully repaired" line is logged only when a repair round was running and the
                // hull reached its maximum.
                if (st.On && buf != null && sid > 0 && buf[sid].hp >= buf[sid].hpMax)
                    Plugin.Log.LogInfo("站体修复: 站 id=" + sc.id + " 耐久已修满（本轮耗电 " + StationPurge.Energy(st.Spent) + "）");
                st.On = false; st.Acc = 0d; st.Spent = 0L; st.Short = false;
                return;
            }

            // cs refers to the array element itself, so the hp change below is written back to the
            // combat stat pool.
            ref CombatStat cs = ref buf[sid];
            float ratio = (float)cs.hp / cs.hpMax;
            bool critical = ratio < C.PurgeHpTrigger;
            float rate = Plugin.RepairPercentPerSec * (critical ? C.RepairCriticalBoost : 1f);   // 每秒修百分之几
            // 例：hpMax 10000、2%/s、一帧 → 200 / 60 ≈ 3.33 点。
            double want = st.Acc + cs.hpMax * (rate / 100.0) * (elapsed / 60.0);
            int gap = cs.hpMax - cs.hp;
            if (want > gap) want = gap;
            // 每点耐久的电费：每 1% 扣 EnergyPerPercentMj。例：hpMax 10000、10 MJ/% → 每点 100 kJ。
            double perHp = Plugin.RepairEnergyPerPercentMj * 1e6 * 100.0 / cs.hpMax;
            bool shortE = false;
            if (perHp > 0d && want * perHp > sc.energy)
            {
                // The battery limits want. With perHp 100 kJ and 250 kJ stored, want becomes 2.5,
                // 2 points are repaired for 200 kJ, and 0.5 carries over in Acc.
                want = Math.Max(0L, sc.energy) / perHp;   // 电池只够修这么多
                shortE = true;
            }
            int add = (int)want;
            st.Acc = want - add;
            if (add > 0)
            {
                long cost = (long)(add * perHp);
                cs.hp += add;
                sc.energy -= cost;
                if (sc.energy < 0) sc.energy = 0;
                st.Spent += cost;
            }

            // 电池连 1 点都付不起时不算在修。
            bool mending = add > 0 || !shortE;
            if (mending && !st.On)
                Plugin.Log.LogInfo("站体修复: 站 id=" + sc.id + " 耐久 " + (ratio * 100f).ToString("0") + "% → 开始修复（每秒 "
                    + rate.ToString("0.#") + "%" + (critical ? "，低于触发线加速" : "") + " · 每 1% 扣 "
                    + Plugin.RepairEnergyPerPercentMj.ToString("0.#") + " MJ）");
            st.On = mending;
            // Short is reset only by the stop branch above, so the low-battery warning appears
            // once per repair round.
            if (shortE && !st.Short)
            {
                st.Short = true;
                Plugin.Log.LogWarning("站体修复: 站 id=" + sc.id + " 电池不足（剩 " + StationPurge.Energy(sc.energy) + "）→ 按电量少修");
            }
        }

        public static void Forget(int entityId)
        {
            if (_states.Count == 0) return;
            _tmpKeys.Clear();
            foreach (long key in _states.Keys)
            {
                if (StationKey.Entity(key) == entityId) _tmpKeys.Add(key);
            }
            for (int i = 0; i < _tmpKeys.Count; i++) _states.Remove(_tmpKeys[i]);
            _tmpKeys.Clear();
        }
    }
}
