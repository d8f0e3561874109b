/*
 * Runs a timed bombardment launched from one station. TryStart checks cooldown and energy, takes
 * the cost from the station first and then from the player's mecha, refills the station's hp, and
 * records run state in static fields. TickGlobal must be called every frame: it ends the run when
 * the save or factory goes away, waits while the planet is unloaded, and otherwise calls Advance.
 * Advance spawns shells in proportion to elapsed game ticks until 1800 ticks have passed. Tick
 * polls a station's durability twice a second to auto-start, while LastStand and HoldDuringPurge
 * refill a zeroed CombatStat to keep the station. Only one run exists at a time, and cooldowns
 * live in _states under long station keys.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 终局技「地爆天星」：站体发动后在 30 s 内持续向行星表面投放炮弹。
    /// 耐久降到阈值时可自动发动；站体濒临损毁时可作为最后一搏发动。
    /// 行星离线时暂停计时，离线超过 5 分钟则结束本轮。
    /// </summary>
    internal static class StationPurge
    {
        /// <summary>
        /// Per-station timers; entries are created on first lookup, and nothing here removes them.
        /// </summary>
        private class St
        {
            /// <summary>冷却到期（unscaledTime）。</summary>
            public float ReadyAt;
            /// <summary>下一次自动触发检查的时间点（减轻逐帧状态读取的开销）。</summary>
            public float Next;
        }

        private const float DurationSec = C.PurgeSeconds;

        private static bool _running;
        private static int _runAstro;
        private static int _runEntity;
        private static Vector3 _runPos;
        private static int _casterId;
        /// <summary>
        /// Game ticks: progress is measured from _startTick, and the shell count per call from the
        /// gap since _lastTick.
        /// </summary>
        private static long _startTick;
        private static long _lastTick;
        private static float _runSec;
        /// <summary>
        /// -1 means online; otherwise holds the unscaledTime when the planet was first seen
        /// unloaded.
        /// </summary>
        private static float _offlineStart;
        private static int _shots;
        private static PlanetFactory _runFactory;
        private static bool _loggedEnd;
        /// <summary>
        /// Silences repeat auto-start failure logs until a start succeeds.
        /// </summary>
        private static bool _errLogged;
        /// <summary>
        /// Set once HoldDuringPurge has saved the station in the current run.
        /// </summary>
        private static bool _holdUsed;

        /// <summary>
        /// CooldownLeft decodes the keys with StationKey.Entity and StationKey.Planet.
        /// </summary>
        private static readonly Dictionary<long, St> _states = new Dictionary<long, St>();

        public static bool Running { get { return _running; } }
        public static int  RunEntity { get { return _running ? _runEntity : 0; } }
        public static int  ProgressPercent
        {
            // Example: _runSec 12 gives 12 / 30 × 100 = 40.
            get { return _running ? Mathf.Clamp(Mathf.RoundToInt(_runSec / DurationSec * 100f), 0, 100) : 0; }
        }

        private static St Get(long key)
        {
            St s;
            // On a miss, a zero-filled entry is created and stored, so Get never returns null and
            // a new station counts as ready.
            if (!_states.TryGetValue(key, out s)) { s = new St(); _states[key] = s; }
            return s;
        }

        /// <summary>指定星球里这座站的冷却剩余秒数（已就绪为 0）。</summary>
        public static float CooldownLeft(int entityId, int planetId = -1)
        {
            if (entityId <= 0) return 0f;
            // Linear scan; the first entry matching the entity decides. The planet must match too
            // when planetId is 0 or more, and a negative planetId accepts any planet.
            foreach (var kv in _states)
            {
                if (StationKey.Entity(kv.Key) != entityId) continue;
                if (planetId >= 0 && StationKey.Planet(kv.Key) != planetId) continue;
                // Remaining time below zero is clamped to 0.
                return Mathf.Max(0f, kv.Value.ReadyAt - Time.unscaledTime);
            }
            return 0f;
        }

        /// <summary>取附着在站体实体上的 CombatStat：返回 stat id 与 stat 缓冲。</summary>
        public static bool TryStat(PlanetFactory factory, int entityId, out int sid, out CombatStat[] buf)
        {
            sid = 0; buf = null;
            if (factory == null || entityId <= 0) return false;
            var pool = factory.entityPool;
            // Rejects slots that are out of range or whose id no longer equals the index, such as
            // freed or reused entries.
            if (pool == null || entityId >= pool.Length || pool[entityId].id != entityId) return false;
            sid = pool[entityId].combatStatId;
            // A sid of 0 or below still returns true with a null buffer, meaning the entity exists
            // but has no combat stat.
            if (sid <= 0) return true;
            var ss = factory.skillSystem;
            if (ss == null || ss.combatStats == null) return false;
            buf = ss.combatStats.buffer;
            // A stale or out-of-range stat id is turned into that same no-stat result instead of a
            // failure.
            if (buf == null || sid >= buf.Length || buf[sid].id != sid) { sid = 0; buf = null; }
            return true;
        }

        /// <summary>当前耐久比例 0..1；取不到 CombatStat 返回 false。</summary>
        public static bool Durability(PlanetFactory factory, StationComponent sc, out float ratio)
        {
            ratio = 1f;
            if (sc == null) return false;
            int sid; CombatStat[] buf;
            if (!TryStat(factory, sc.entityId, out sid, out buf)) return false;
            // No stat, or hpMax 0, counts as full health, so such a station never reaches the auto
            // trigger.
            if (sid <= 0 || buf == null || buf[sid].hpMax <= 0) { ratio = 1f; return true; }
            // Example: hp 300 of hpMax 1200 gives 0.25.
            ratio = Mathf.Clamp01((float)buf[sid].hp / buf[sid].hpMax);
            return true;
        }

        /// <summary>清洗前把站体耐久回满。</summary>
        private static void HealStation(PlanetFactory factory, StationComponent sc)
        {
            if (sc == null) return;
            int sid; CombatStat[] buf;
            // Only an existing stat buffer entry is refilled; with no stat, nothing happens.
            if (!TryStat(factory, sc.entityId, out sid, out buf) || sid <= 0 || buf == null) return;
            buf[sid].hp = buf[sid].hpMax;
            buf[sid].hpIncoming = 0;
        }

        /// <summary>发动清洗：未在进行、冷却已过、能量足够时扣除代价并启动。</summary>
        public static bool TryStart(PlanetFactory factory, StationComponent sc, bool manual, out string why, bool lastStand = false)
        {
            why = null;
            // A run in progress blocks any new start, from any station.
            if (_running) { why = "清洗进行中"; return false; }
            if (factory == null || sc == null || sc.entityId <= 0 || factory.entityPool == null)
            { why = "站体无效"; return false; }

            // Cooldown is looked up for this entity on this planet; with no planet, the planet
            // filter is off.
            float cd = CooldownLeft(sc.entityId, factory.planet != null ? factory.planet.id : -1);
            if (cd > 0f) { why = "冷却 " + Mathf.CeilToInt(cd) + "s"; return false; }

            var mecha = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
            long cost = C.PurgeEnergyCost;
            // 代价能量优先从站内 sc.energy 扣，不足再从机甲补
            long fromStation = sc.energy > 0 ? Math.Min(sc.energy, cost) : 0L;
            long fromMecha = cost - fromStation;
            // Every check finishes before anything is deducted, so a refusal leaves both energy
            // stores untouched.
            if (fromMecha > 0)
            {
                if (mecha == null) { why = "能量不足"; return false; }
                if (mecha.coreEnergy < fromMecha)
                { why = "能量不足 " + Energy(fromMecha) + " 缺口"; return false; }
            }

            sc.energy -= fromStation;
            if (sc.energy < 0) sc.energy = 0;
            if (fromMecha > 0 && mecha != null)
            {
                mecha.coreEnergy -= fromMecha;
                if (mecha.coreEnergy < 0) mecha.coreEnergy = 0;
                mecha.MarkEnergyChange(22, -fromMecha);
            }
            // Healing comes after payment and before the run state is set, so each run starts with
            // the station at full hp.
            HealStation(factory, sc);

            _running = true;
            _runFactory = factory;
            _runAstro = factory.planet != null ? factory.planet.astroId : 0;
            _runEntity = sc.entityId;
            _casterId = 0;
            _runPos = Vector3.zero;
            var pl = factory.entityPool;
            // Launch position and caster come from the live entity; if the slot check fails, the
            // run still starts from the origin with caster 0.
            if (sc.entityId > 0 && sc.entityId < pl.Length && pl[sc.entityId].id == sc.entityId)
            { _runPos = pl[sc.entityId].pos; _casterId = sc.entityId; }
            // Both tick markers start equal, so an Advance call on the same tick spawns nothing.
            _startTick = _lastTick = GameMain.gameTick;
            _runSec = 0f; _offlineStart = -1f;
            _shots = 0; _holdUsed = false;

            // 冷却从启动时算起
            Get(StationKey.Of(factory, sc.entityId)).ReadyAt = Time.unscaledTime + C.PurgeCooldown;

            Plugin.Log.LogInfo("地爆天星: 启动（" + (lastStand ? "最后一搏" : manual ? "手动" : "自动") + "）站 id="
                + sc.id + " 行星 " + _runAstro + " · 代价 " + Energy(C.PurgeEnergyCost)
                + (ModCompat.HasOrbitalRing ? "（星环：15 GJ → 10 GJ）" : "")
                + "（站内 " + Energy(fromStation) + " + 机甲 " + Energy(fromMecha) + "）"
                + " · 站体耐久已回满 · 持续 " + DurationSec.ToString("0") + " s · 冷却 "
                + C.PurgeCooldown.ToString("0") + " s");
            return true;
        }

        /// <summary>
        /// 站体耐久归零即将损毁时尝试发动最后一搏：发动成功就回满耐久并保住站体，否则按原样损毁。
        /// </summary>
        public static bool LastStand(PlanetFactory factory, int entityId, ref CombatStat cs)
        {
            if (factory == null || entityId <= 0 || factory.entityPool == null) return false;
            var pl = factory.entityPool;
            if (entityId >= pl.Length) return false;
            // Only entities with protoId C.ItemId are handled; StillThere tests the same value.
            if (pl[entityId].id != entityId || pl[entityId].protoId != C.ItemId) return false;
            StationComponent sc = FindStation(factory, entityId);
            if (sc == null) return false;
            string why;
            // lastStand true only changes the log wording; manual is false.
            if (!TryStart(factory, sc, false, out why, true))
            {
                Plugin.Log.LogInfo("地爆天星: 站 id=" + sc.id + " 被打爆，最后一搏未能发动（" + why + "）—— 站体正常损毁");
                return false;
            }
            // The caller's CombatStat is refilled by reference and linked back to the entity; a
            // refused start returns false and leaves it untouched.
            if (cs.id > 0)
            {
                cs.hp = cs.hpMax; cs.hpIncoming = 0;
                if (entityId < pl.Length) pl[entityId].combatStatId = cs.id;
            }
            Plugin.Log.LogInfo("地爆天星: 最后一搏 —— 站 id=" + sc.id + " 濒临损毁（耐久归零），已拦下拆除并启动清洗");
            return true;
        }

        /// <summary>清洗期间站体被打穿：每轮只保住一次，回满耐久后继续。</summary>
        public static bool HoldDuringPurge(PlanetFactory factory, int entityId, ref CombatStat cs)
        {
            // Only the station running the current purge qualifies.
            if (!_running || entityId <= 0 || entityId != _runEntity || factory != _runFactory) return false;
            if (_holdUsed) return false;
            // Marked used before the refill, so a second fatal hit in the same run returns false.
            _holdUsed = true;
            if (cs.id > 0)
            {
                cs.hp = cs.hpMax; cs.hpIncoming = 0;
                if (factory != null && factory.entityPool != null
                    && entityId < factory.entityPool.Length)
                    factory.entityPool[entityId].combatStatId = cs.id;
            }
            Plugin.Log.LogInfo("地爆天星: 清洗期间站体被打穿，已按「最后一搏」保住一次（耐久回满，本轮剩余 "
                + Mathf.RoundToInt(DurationSec - _runSec) + " s）");
            return true;
        }
        private static bool StillThere(PlanetFactory f)
        {
            if (f == null || f.entityPool == null) return false;
            if (_runEntity <= 0 || _runEntity >= f.entityPool.Length) return false;
            // Both id and protoId must match, so a slot reused by another building counts as gone.
            return f.entityPool[_runEntity].id == _runEntity && f.entityPool[_runEntity].protoId == C.ItemId;
        }

        private static StationComponent FindStation(PlanetFactory factory, int entityId)
        {
            var tr = factory.transport;
            if (tr == null || tr.stationPool == null) return null;
            var pool = tr.stationPool;
            // The scan stops at stationCursor or the array end, whichever is smaller; index 0 is
            // skipped, and only slots whose id equals their index count.
            int end = Mathf.Min(tr.stationCursor, pool.Length);
            for (int i = 1; i < end; i++)
            {
                var sc = pool[i];
                if (sc == null || sc.id != i || sc.entityId != entityId) continue;
                return sc;
            }
            return null;
        }

        /// <summary>站体跑逻辑时调用：耐久到阈值就自动发动（开关 / 冷却 / 能量任一不满足就静默）。</summary>
        public static void Tick(PlanetFactory factory, StationComponent sc)
        {
            if (factory == null || sc == null || sc.entityId <= 0) return;
            if (_running) return;
            if (!Plugin.PurgeAuto) return;
            // Throttle: durability is read at most once per 0.5 s for each station key.
            var st = Get(StationKey.Of(factory, sc.entityId));
            if (Time.unscaledTime < st.Next) return;
            st.Next = Time.unscaledTime + 0.5f;

            float r;
            if (!Durability(factory, sc, out r)) return;
            // Example: with a trigger of 0.3, ratio 0.31 returns here, while 0.30 goes on to
            // TryStart.
            if (r > C.PurgeHpTrigger) return;
            if (!TryStart(factory, sc, false, out string why, false))
            {
                // Only the first failure after a success is logged, so a station short of energy
                // does not log every half second.
                if (!_errLogged)
                {
                    _errLogged = true;
                    Plugin.Log.LogInfo("地爆天星: 站 id=" + sc.id + " 耐久 " + (r * 100f).ToString("0")
                        + "% 已到触发线，但" + why + " —— 补齐能量后会再次尝试");
                }
                return;
            }
            _errLogged = false;
        }

        // ==================== 推进 ====================

        /// <summary>
        /// 每帧推进：离开存档或工厂释放即结束；行星离线就暂停，
        /// 离线超过 5 分钟就结束本轮。
        /// </summary>
        public static void TickGlobal()
        {
            if (!_running) return;
            if (GameMain.data == null) { Stop("离开存档"); return; }
            var f = _runFactory;
            if (f == null || f.planet == null || f.entityPool == null)
            { Stop("工厂已释放"); return; }
            if (!f.planet.factoryLoaded || f.skillSystem == null)
            {
                // The first unloaded frame only records the moment.
                if (_offlineStart < 0f) { _offlineStart = Time.unscaledTime; return; }
                // 300 s of unscaled time offline ends the run.
                if (Time.unscaledTime - _offlineStart >= C.PurgeOfflineTimeout)
                { Stop("行星离线 " + Mathf.RoundToInt(Time.unscaledTime - _offlineStart) + " s 超时"); }
                return;
            }
            // Coming back online resets the timer, so only one unbroken offline stretch counts
            // toward the 300 s.
            _offlineStart = -1f;
            Advance();
        }

        private static void Advance()
        {
            if (!_running) return;
            var f = _runFactory;
            if (f == null || f.planet == null || f.entityPool == null)
            { Stop("工厂已释放"); return; }
            // Position is refreshed on every call while the station exists; once it is gone, the
            // last position stays and shells carry caster id 0.
            if (StillThere(f))
            {
                _runPos = f.entityPool[_runEntity].pos;
                _casterId = _runEntity;
            }
            else if (_casterId != 0)
            {
                _casterId = 0;
                Plugin.Log.LogInfo("地爆天星: 站体已被拆除，剩余炮弹改用最后位置继续（本轮不中断）");
            }

            long tick = GameMain.gameTick;
            long dt = tick - _lastTick;
            // When no new tick has passed since the last call, no shells are spawned.
            if (dt <= 0) return;
            _lastTick = tick;

            // 30 s at 60 ticks per second gives 1800 ticks.
            long total = (long)(DurationSec * 60.0);
            long elapsed = tick - _startTick;
            // A tick counter that has gone backwards ends the run.
            if (elapsed < 0) { Stop("逻辑帧时间回退"); return; }
            if (elapsed >= total)
            {
                _runSec = DurationSec;
                Stop("完成");
                return;
            }
            _runSec = elapsed / 60f;
            // phase runs from 0 to 1 over the run; weight is 0 at both ends and 1 at the midpoint.
            float phase = (float)elapsed / total;
            // 节奏：两端少，中段最多
            float weight = 1f - Mathf.Abs(phase * 2f - 1f);
            // Shells per tick range from 3 at the ends to 9 mid-run. Example: phase 0.25 gives
            // weight 0.5 and 3 + 3 = 6 per tick, so dt 2 spawns 12; the cap of 90 limits catch-up
            // after a long gap.
            int want = Mathf.RoundToInt((3f + weight * 6f) * dt);
            if (want > 90) want = 90;
            for (int i = 0; i < want; i++)
            {
                // Any exception logs once and stops the whole run; shells already added stay.
                try { Bomb(f, phase); _shots++; }
                catch (Exception e)
                { if (!_loggedEnd) { _loggedEnd = true; Plugin.Log.LogError("地爆天星: 生成炮弹失败（本轮停止）: " + e); } Stop("异常"); break; }
            }
        }

        // ==================== 单枚炮弹 ====================

        private static void Bomb(PlanetFactory f, float phase)
        {
            float R = f.planet.realRadius;
            // Tilt follows phase from 0° to 180° (±6°) about X, and a random spin about Y then
            // spreads shells around a ring. Targets sweep from the +Y pole at phase 0 to the −Y
            // pole at phase 1.
            Vector3 dir = Quaternion.AngleAxis(phase * 180f + UnityEngine.Random.Range(-6f, 6f), Vector3.right)
                          * Vector3.up;   // 在「南北向竖面」上摆，整片扫一遍
            dir = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * dir;
            // 1.5 above the planet's real radius, in planet-local coordinates.
            Vector3 target = dir.normalized * (R + 1.5f);
            Vector3 from = _runPos;
            float dist = (target - from).magnitude;

            ref LocalCannonade shell = ref f.skillSystem.mechaLocalCannonades.Add();
            shell.astroId = _runAstro;
            shell.hitIndex = C.PurgeHitIndex;
            shell.minorHitIndex = C.PurgeMinorHitIndex;
            shell.caster.type = ETargetType.None;
            shell.caster.id = _casterId;
            shell.targetPos = target;
            shell.distance = dist;
            // Example: distance 400 gives speed 40; below distance 80, the floor of 8 applies.
            shell.speed = Mathf.Max(8f, dist / 10f);
            shell.damage = C.PurgeBombDamage;
            shell.blastRadius0 = C.PurgeBlastInner;
            shell.blastRadius1 = C.PurgeBlastOuter;
            shell.blastFalloff = C.PurgeBlastFalloff;
            shell.mask = (ETargetTypeMask)18;
            shell.life = 3;
        }

        // ==================== 收尾 ====================

        private static void Stop(string reason)
        {
            // A second call has no effect, so several exit paths can all call Stop.
            if (!_running) return;
            // The cooldown in _states is left alone and keeps counting from the start time.
            _running = false; _runFactory = null; _runEntity = 0; _casterId = 0; _runPos = Vector3.zero;
            _holdUsed = false; _loggedEnd = false;

            // Progress and shell count are logged before they are cleared below.
            Plugin.Log.LogInfo("地爆天星: 结束（" + reason + "）进度 " + (_runSec / DurationSec * 100f).ToString("0")
                + "% · 炮弹 " + _shots + " 发");
            _runSec = 0f; _startTick = _lastTick = 0; _offlineStart = -1f; _shots = 0;
        }

        public static string Energy(long joule)
        {
            // Example: 2,500,000,000 prints 2.5 GJ and 1,500,000 prints 1.5 MJ; smaller values
            // print unformatted in J.
            if (joule >= 1000000000L) return (joule / 1e9).ToString("0.##") + " GJ";
            if (joule >= 1000000L) return (joule / 1e6).ToString("0.#") + " MJ";
            return joule.ToString() + " J";
        }
    }
}
