/*
 * Runs an electromagnetic field around each logistics station. Each Tick scans the enemy pool for
 * targets inside the ground guard radius. It then drives rotating sweep-arm beams, arc beams to
 * targets, battery drain, damage gated by per-target cooldowns, and a movement disturb value. Scan
 * fills three shared parallel lists (_ids, _pos, _dist) that SyncBeams, FireAll and ApplySlow read
 * by index later in the same Tick, so Scan must run first. Per-station state lives in St objects
 * keyed by entity id; Forget stops their beams and drops them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Logging;

namespace LogisticsHub
{
    /// <summary>
    /// 防御塔功能 ② 电磁干扰带，作用半径 = 基座激光警戒圈（StationTurrets.GroundRangeMeters）。
    ///  · 扫描：圈内最多 48 个敌人；protoId 8129 / 8130 按直线距离判圈，其余按贴地弧长判圈。
    ///  · 实弹：对圈内敌人走 SkillSystem.DamageGroundObjectByLocalCaster，每个目标按 EmpShotInterval 冷却。
    ///  · 电弧：最多 12 条，从距站心 43 m 处连到目标；扫描臂：3 条臂绕站匀速旋转到警戒圈边缘。
    ///  · 减速：写敌人 EnemyUnitComponent.disturbValue = 系数 × (1.5 − 距心/R)^0.3，只往大改。
    ///  · 电费：按 EmpEnergyMw 从站内电池扣；电量不足时照常输出，只记一次日志。
    /// </summary>
    internal static class StationEmp
    {
        /// <summary>
        /// Per-station state keyed by station entity id. Entries are created lazily by Get and
        /// removed only by Forget.
        /// </summary>
        private static readonly Dictionary<int, St> _states = new Dictionary<int, St>();
        /// <summary>
        /// _ids, _pos and _dist are parallel lists rebuilt by each Scan, so index i in all three
        /// describes the same enemy. They are shared by every station and only hold data for the
        /// station currently ticking.
        /// </summary>
        private static readonly List<int> _ids = new List<int>(64);
        private static readonly List<Vector3> _pos = new List<Vector3>(64);
        private static readonly List<float> _dist = new List<float>(64);
        /// <summary>
        /// Scratch list for PruneCooldowns, so keys are not removed from Cd while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<int> _tmpIds = new List<int>(32);
        private const float ArmLinger = 0.6f; // 圈内没敌人后扫描臂再转这么多秒才停
        /// <summary>
        /// Stops the station's arc and arm beams before dropping its state, so no beam ids outlive
        /// the entry. Non-positive ids and unknown stations are ignored.
        /// </summary>
        public static void Forget(int entityId)
        {
            if (entityId <= 0) return;
            St st;
            if (!_states.TryGetValue(entityId, out st)) return;
            StopBeams(st);
            StopArms(st);
            _states.Remove(entityId);
        }
        /// <summary>
        /// Returns the target count recorded by the latest Tick, or 0 for an unknown station or a
        /// non-positive id.
        /// </summary>
        public static int LastHits(int entityId)
        {
            if (entityId <= 0) return 0;
            St st;
            return _states.TryGetValue(entityId, out st) ? st.Hits : 0;
        }
        private static St Get(int entityId)
        {
            St st;
            if (!_states.TryGetValue(entityId, out st))
            {
                st = new St();
                _states[entityId] = st;
            }
            return st;
        }
        /// <summary>
        /// Stopping arcs also clears the cooldown table, so every target can be hit at once the
        /// next time the field engages.
        /// </summary>
        private static void StopBeams(St st)
        {
            if (st == null || st.Beams == null) return;
            for (int i = 0; i < st.Beams.Length; i++)
            {
                if (st.Beams[i] > 0) { StationTurrets.EmpBeamStop(st.Beams[i]); st.Beams[i] = 0; }
            }
            st.Cd.Clear();
        }
        /// <summary>
        /// Unlike StopBeams, this leaves the cooldown table untouched.
        /// </summary>
        private static void StopArms(St st)
        {
            if (st == null || st.ArmBeam == null) return;
            for (int i = 0; i < st.ArmBeam.Length; i++)
            {
                if (st.ArmBeam[i] > 0) { StationTurrets.EmpBeamStop(st.ArmBeam[i]); st.ArmBeam[i] = 0; }
            }
        }
        // ------------------------------------------------------------------ 主循环
        public static void Tick(PlanetFactory factory, StationComponent sc)
        {
            if (factory == null || sc == null || sc.entityId <= 0) return;
            if (factory.planet == null || factory.enemyPool == null || factory.skillSystem == null) return;

            St st;
            // Looks up without creating, so a disarmed or vanished station leaves no new state
            // behind.
            _states.TryGetValue(sc.entityId, out st);
            // The field counts as armed when either damage or sweep speed is positive; with both
            // at zero, existing beams are stopped and Tick exits.
            bool armed = Plugin.EmpDamage > 0f || Plugin.EmpSweepDegPerSec > 0f;
            if (!armed)
            {
                if (st != null) { StopBeams(st); StopArms(st); st.Hits = 0; }
                return;
            }

            EntityData[] pool = factory.entityPool;
            // The station entity must still occupy its slot in the entity pool. If it does not,
            // visuals are torn down and Active is reset, so the start message can be logged again
            // later.
            if (pool == null || sc.entityId >= pool.Length || pool[sc.entityId].id != sc.entityId)
            {
                if (st != null) { StopBeams(st); StopArms(st); st.Hits = 0; st.Active = false; }
                return;
            }
            if (st == null) st = Get(sc.entityId);

            long now = GameMain.gameTick;
            // The first call only seeds LastTick, which makes dtTicks 0 and returns early, so
            // effects begin on the following tick.
            if (st.LastTick < 0) st.LastTick = now;
            long dtTicks = now - st.LastTick;
            st.LastTick = now;
            if (dtTicks <= 0) return;                 // 同一 tick 重复调用：免重复结算
            if (dtTicks > 6) dtTicks = 6;             // 卡帧时最多补 6 tick
            // Example: a 4-tick gap gives dt = 4/60 ≈ 0.067 s, while a 20-tick stall is clamped to
            // 6 ticks, giving dt = 0.1 s.
            float dt = dtTicks / 60f;

            Vector3 origin = pool[sc.entityId].pos;
            float R = StationTurrets.GroundRangeMeters;
            Scan(factory, origin, R);
            // Any target resets the linger timer to 0.6 s; with none in range it counts down by
            // dt. The arms therefore keep turning for about 36 ticks after the last enemy leaves.
            if (_ids.Count > 0) st.Linger = ArmLinger;
            else if (st.Linger > 0f) st.Linger = Mathf.Max(0f, st.Linger - dt);

            // Arms run only while the sweep speed is positive and linger time remains; otherwise
            // their beams are stopped.
            if (Plugin.EmpSweepDegPerSec > 0f && st.Linger > 0f) UpdateArms(factory, st, origin, R, dt, sc);
            else StopArms(st);

            if (Plugin.EmpDamage <= 0f)
            {
                // 无伤害模式：只保留扫描臂与减速，不耗电。
                StopBeams(st);
                // Hits still reports the scanned count here even though nothing is fired.
                st.Hits = _ids.Count;
                st.Active = false;
                if (_ids.Count > 0) ApplySlow(factory, R, st);
                else st.SlowPeak = 0f;
                LogSlowOnce(sc, st);
                return;
            }
            // Idle with damage enabled: arcs are stopped and no energy is charged. Erred is reset
            // so a later failure is logged again. Warned is reset only on the transition out of
            // Active.
            if (_ids.Count == 0)
            {
                StopBeams(st);
                st.Hits = 0;
                st.Erred = false;
                st.SlowPeak = 0f;
                if (st.Active)
                {
                    st.Active = false;
                    st.Warned = false;
                    Plugin.Log.LogInfo("电磁干扰带: 站 id=" + sc.id + " 范围内已无敌 → 转入警戒（不耗电、无特效；敌人再进圈自动启动）");
                }
                return;
            }

            // ---- 1) 电弧特效
            SyncBeams(factory, st, origin);

            // ---- 2) 电费（按 tick 累加，整数部分从站内电池扣）
            double want = st.EnergyAcc + Plugin.EmpEnergyMw * 1.0e6 * dt;
            // Fractional joules carry over in EnergyAcc. Example: 2 MW over one tick (dt = 1/60)
            // adds 33333.33, so 33333 is charged and 0.33 carries to the next tick.
            long due = (long)want;
            st.EnergyAcc = want - due;
            if (due > 0)
            {
                if (sc.energy >= due)
                {
                    sc.energy -= due;
                    st.Warned = false;
                }
                else
                {
                    // A short battery is drained to zero but the field keeps running. Warned
                    // limits the log to once until a full charge succeeds again.
                    sc.energy = 0;
                    if (!st.Warned)
                    {
                        st.Warned = true;
                        Plugin.Log.LogInfo("电磁干扰带: 站 id=" + sc.id + " 站内电池不足（本帧需要 " + StationPurge.Energy(due)
                            + "）→ 欠压运行，输出不中断；接电网 / 补燃料棒可恢复满功率");
                    }
                }
            }

            // ---- 3) 实弹（每个目标按 cd 间隔结算）
            int shots = FireAll(factory, sc, st, now);
            // Hits is the number of targets in range, not the number of shots fired this tick.
            st.Hits = _ids.Count;

            // ---- 4) 减速（每帧写入干扰字段）
            ApplySlow(factory, R, st);
            LogSlowOnce(sc, st);

            // Active switches on only after at least one shot lands. It gates this one-time start
            // log and the later no-enemies log.
            if (!st.Active && shots > 0)
            {
                st.Active = true;
                Plugin.Log.LogInfo("电磁干扰带: 站 id=" + sc.id + " 生效 · 半径 " + R.ToString("0")
                    + " m（= 基座激光警戒圈，外壳 " + 43f.ToString("0")
                    + " m + 原版激光塔 " + (R - 43f).ToString("0") + " m）"
                    + "· 圈内 " + _ids.Count + " 目标 · 每发 " + Plugin.EmpDamage.ToString("0") + " 伤害 / "
                    + Plugin.EmpShotInterval.ToString("0.##") + " s" + (Plugin.EmpSlow > 0f ? " · 减速 " + (Plugin.EmpSlow * 100f).ToString("0") + "%" : "")
                    + (Plugin.EmpEnergyMw > 0f ? " · 耗电 " + Plugin.EmpEnergyMw.ToString("0") + " MW" : " · 不额外耗电")
                    + " · 电弧 " + Mathf.Min(_ids.Count, C.EmpBeamMax) + " 条 + 扫描臂 3 条");
            }
        }
        private static void LogSlowOnce(StationComponent sc, St st)
        {
            // Logs at most once per St, since SlowLogged is never reset, the first time a positive
            // peak is seen. Example: SlowPeak 0.3 gives speed ×0.70 and fire rate round(0.7 × 11 =
            // 7.7) = 8, then 8/11 ≈ 0.73.
            if (st.SlowLogged || st.SlowPeak <= 0f) return;
            st.SlowLogged = true;
            float fireRate = (1f - st.SlowPeak) * 11f; fireRate = Mathf.Round(fireRate) / 11f;
            Plugin.Log.LogInfo("电磁干扰带: 站 id=" + sc.id + " 干扰生效 · " + _ids.Count + " 个目标 移动速度 ×"
                + (1f - st.SlowPeak).ToString("0.00") + " · 开火速率 ×" + fireRate.ToString("0.00")
                + "（disturbValue " + st.SlowPeak.ToString("0.00") + "，与原版干扰塔同一条链路）");
        }
        // ------------------------------------------------------------------ 实弹（DamageGroundObjectByLocalCaster）
        private static int FireAll(PlanetFactory factory, StationComponent sc, St st, long now)
        {
            if (Plugin.EmpDamage <= 0f || _ids.Count == 0) return 0;
            // Cooldown in ticks is the interval floored at 0.05 s, times 60, rounded. Example: 0.5
            // s gives 30 ticks, and 0.01 s is raised to 0.05 s, giving 3 ticks.
            long cdTicks = (long)System.Math.Round(Mathf.Max(0.05f, Plugin.EmpShotInterval) * 60d);
            if (cdTicks < 1) cdTicks = 1;

            // Damage is scaled by the energy weapon multiplier and the global damage multiplier,
            // then rounded, with a floor of 1.
            int dmg = Mathf.RoundToInt(Plugin.EmpDamage * MiningTech.EnergyWeaponMul * Plugin.DamageMul);
            if (dmg < 1) dmg = 1;

            SkillSystem skill = factory.skillSystem;
            int count = 0;
            for (int i = 0; i < _ids.Count; i++)
            {
                int e = _ids[i];
                long due;
                // Targets still on cooldown are skipped; a target with no entry fires at once.
                if (st.Cd.TryGetValue(e, out due) && now < due) continue;
                try
                {
                    SkillTargetLocal target = default(SkillTargetLocal);
                    target.type = ETargetType.Enemy;
                    target.id = e;
                    SkillTargetLocal caster = default(SkillTargetLocal);
                    caster.type = ETargetType.None;
                    caster.id = sc.entityId;
                    skill.DamageGroundObjectByLocalCaster(factory, dmg, 1, ref target, ref caster);
                    // The cooldown is recorded only after the damage call returns, so a target
                    // whose call throws is retried on the next tick.
                    st.Cd[e] = now + cdTicks;
                    count++;
                }
                catch (Exception ex)
                {
                    if (!st.Erred)
                    {
                        st.Erred = true;
                        Plugin.Log.LogError("电磁干扰带: 结算失败（本帧中断，下一帧重试）: " + ex);
                    }
                    // The first exception aborts the remaining targets for this tick. Erred keeps
                    // the error log to one per engagement.
                    break;
                }
            }
            PruneCooldowns(st, now);
            return count;
        }
        // ------------------------------------------------------------------ 减速（敌对象的 EnemyUnitComponent.disturbValue）
        private static void ApplySlow(PlanetFactory factory, float R, St st)
        {
            // Reads _dist by the same index as _ids, so it relies on the current Scan.
            if (Plugin.EmpSlow <= 0f || _ids.Count == 0) return;
            EnemyDFGroundSystem sys = factory.enemySystem;
            if (sys == null || sys.units == null) return;
            EnemyUnitComponent[] buf = sys.units.buffer;
            if (buf == null) return;
            EnemyData[] pool = factory.enemyPool;
            // EmpSlow is capped at 1.
            float mul = Plugin.EmpSlow > 1f ? 1f : Plugin.EmpSlow;
            float safeR = R > 0.001f ? R : 1f;
            float peak = 0f;
            for (int i = 0; i < _ids.Count; i++)
            {
                int e = _ids[i];
                // Entries whose enemy slot or unit slot no longer matches its id are skipped
                // rather than written.
                if (e <= 0 || e >= pool.Length) continue;
                EnemyData ed = pool[e];
                if (ed.id != e || ed.unitId <= 0 || ed.unitId >= buf.Length) continue;
                ref EnemyUnitComponent u = ref buf[ed.unitId];
                if (u.id != ed.unitId) continue;
                // Anything within half the radius gets full strength. Example: with R = 100 and an
                // enemy at 60 m, t = 1.5 − 0.6 = 0.9 and 0.9^0.3 ≈ 0.969, so EmpSlow 0.5 writes
                // about 0.48.
                float t = Mathf.Clamp01(1.5f - _dist[i] / safeR); // 距心 0 → 1.5 → 1；边缘 → 0.5
                float v = Mathf.Pow(t, 0.3f) * mul;
                if (v > 1f) v = 1f;
                if (u.disturbValue < v) u.disturbValue = v;          // 与已有干扰取较大值
                if (v > peak) peak = v;
            }
            // SlowPeak is the largest value computed this tick, even where a higher existing
            // disturbValue was kept.
            st.SlowPeak = peak;
        }
        // ------------------------------------------------------------------ cd 表定期瘦身（目标常换，不保留死敌）
        private static void PruneCooldowns(St st, long now)
        {
            // Only runs once the table exceeds 128 entries. It then removes entries whose cooldown
            // expired more than 900 ticks ago.
            if (st.Cd.Count <= 128) return;
            _tmpIds.Clear();
            foreach (KeyValuePair<int, long> kv in st.Cd)
            {
                if (kv.Value + 900 < now) _tmpIds.Add(kv.Key); // 超过 15 秒还在表里：死了/走了
            }
            for (int i = 0; i < _tmpIds.Count; i++) st.Cd.Remove(_tmpIds[i]);
            _tmpIds.Clear();
        }
        // ------------------------------------------------------------------ 扫描臂
        private struct Basis
        {
            /// <summary>
            /// Local frame at the station: positions are treated as relative to the planet centre,
            /// Up points outward, and East and North span the ground plane.
            /// </summary>
            public Vector3 Origin, Up, East, North;
            public float PlanetR, Radius;
        }
        private static Basis MakeBasis(Vector3 origin, float planetR)
        {
            Basis b;
            b.Origin = origin;
            b.Up = origin.sqrMagnitude > 1e-6f ? origin.normalized : Vector3.up;
            // East = 法 × 前；退化时依次改用世界 X 轴、Y 轴
            Vector3 c = Vector3.Cross(b.Up, Vector3.forward);
            if (c.sqrMagnitude < 1e-4f) c = Vector3.Cross(b.Up, Vector3.right);
            if (c.sqrMagnitude < 1e-4f) c = Vector3.Cross(b.Up, Vector3.up);
            b.East = c.normalized;
            b.North = Vector3.Cross(b.Up, b.East).normalized;
            // A planet radius of 1 or less falls back to 200, so RimPoint never divides by a
            // near-zero radius.
            b.PlanetR = planetR > 1f ? planetR : 200f;
            // The station's distance from the planet centre, used as the base height for rim
            // points.
            b.Radius = origin.magnitude;
            return b;
        }
        private static Vector3 Dir(Basis b, float ang)
        {
            // Unit direction in the ground plane at angle ang, measured from East toward North.
            return b.East * Mathf.Cos(ang) + b.North * Mathf.Sin(ang);
        }
        private static Vector3 RimPoint(Basis b, float ang, float dist)
        {
            Vector3 d = Dir(b, ang);
            // a is the central angle in radians for an arc of length dist; the point is rotated
            // from Up toward d and placed 3 m above the station's radius. Example: dist 100 on a
            // 200 m planet gives a = 0.5 rad.
            float a = dist / b.PlanetR;
            return (b.Up * Mathf.Cos(a) + d * Mathf.Sin(a)).normalized * (b.Radius + 3f);
        }
        /// <summary>3 条扫描臂：从距站心 43 m 处连到警戒圈边缘（贴地高 3 m），按 EmpSweepDegPerSec 匀速旋转。</summary>
        private static void UpdateArms(PlanetFactory factory, St st, Vector3 origin, float R, float dt,
                                       StationComponent sc)
        {
            if (Plugin.EmpSweepDegPerSec <= 0f)
            {
                StopArms(st);
                return;
            }
            if (!st.ArmInit)
            {
                st.ArmInit = true;
                for (int i = 0; i < C.EmpArms; i++) st.ArmAng[i] = i * 2.0943952f; // 2π/3：3 条臂均分一圈
            }
            Basis b = MakeBasis(origin, factory.planet.realRadius);
            // Converts degrees per second into radians for this step. Example: 30°/s over dt 0.1 s
            // rotates 0.0524 rad.
            float delta = Plugin.EmpSweepDegPerSec * (Mathf.PI / 180f) * dt;
            for (int i = 0; i < C.EmpArms; i++)
            {
                float ang = st.ArmAng[i] + delta;
                // Wraps the angle by one turn per step.
                if (ang > 2f * Mathf.PI) ang -= 2f * Mathf.PI;
                else if (ang < 0f) ang += 2f * Mathf.PI;
                st.ArmAng[i] = ang;
                Vector3 from = origin + Dir(b, ang) * 43f;
                Vector3 to = RimPoint(b, ang, R);
                // Each arm keeps its beam id across ticks through Beam.
                st.ArmBeam[i] = Beam(factory, st.ArmBeam[i], from, to);
            }
            // The start message is logged once, after the first arm has a live beam.
            if (!st.ArmLogged && st.ArmBeam[0] > 0)
            {
                st.ArmLogged = true;
                Plugin.Log.LogInfo("电磁干扰带: 站 id=" + sc.id + " 启动 · 3 条扫描臂 · "
                    + Plugin.EmpSweepDegPerSec.ToString("0") + "°/s（" + (360f / Plugin.EmpSweepDegPerSec).ToString("0.#")
                    + " 秒一圈）· 半径 " + R.ToString("0") + " m");
            }
        }
        private static int Beam(PlanetFactory factory, int id, Vector3 from, Vector3 to)
        {
            // Moves an existing beam when the update succeeds. Otherwise it stops the stale id (if
            // any) and requests a new one; callers must store the returned id.
            if (id > 0 && StationTurrets.EmpBeamUpdate(id, from, to)) return id;
            if (id > 0) StationTurrets.EmpBeamStop(id);
            return StationTurrets.EmpBeamAdd(factory, from, to);
        }
        private static void SyncBeams(PlanetFactory factory, St st, Vector3 origin)
        {
            // The array is reallocated if its size does not match C.EmpBeamMax.
            if (st.Beams == null || st.Beams.Length != C.EmpBeamMax) st.Beams = new int[C.EmpBeamMax];
            Vector3 fallbackDir = origin.sqrMagnitude > 1e-6f ? origin.normalized : Vector3.up;
            // Arc i follows _ids[i], so when targets outnumber arcs the earliest pool entries get
            // them. Arc slots beyond the target count are stopped.
            int count = Mathf.Min(_ids.Count, st.Beams.Length);
            for (int i = 0; i < st.Beams.Length; i++)
            {
                if (i >= count)
                {
                    if (st.Beams[i] > 0) { StationTurrets.EmpBeamStop(st.Beams[i]); st.Beams[i] = 0; }
                    continue;
                }
                Vector3 p = _pos[i];
                Vector3 d = p - origin;
                float m = d.magnitude;
                Vector3 from = m > 0.001f ? origin + d / m * 43f : origin + fallbackDir * 43f; // 电弧起点在距站心 43 m 处
                st.Beams[i] = Beam(factory, st.Beams[i], from, p);
            }
        }
        // ------------------------------------------------------------------ 扫描（O(敌池 cursor)）
        private static void Scan(PlanetFactory factory, Vector3 origin, float R)
        {
            // Walks the enemy pool from slot 1 up to enemyCursor, clamped to the pool length. It
            // keeps live, non-invincible enemies within R until C.EmpMaxTargets are found, so
            // lower slots win when the cap is hit.
            _ids.Clear();
            _pos.Clear();
            _dist.Clear();
            Vector3 up = origin.sqrMagnitude > 1e-6f ? origin.normalized : Vector3.up;
            float planetR = factory.planet.realRadius;
            EnemyData[] pool = factory.enemyPool;
            int cursor = factory.enemyCursor;
            if (pool.Length < cursor) cursor = pool.Length;
            const int Cap = C.EmpMaxTargets;
            for (int e = 1; e < cursor && _ids.Count < Cap; e++)
            {
                EnemyData ed = pool[e];
                if (ed.id != e || ed.id <= 0 || ed.isInvincible) continue;
                Vector3 p = (Vector3)ed.pos;
                Vector3 d = p - origin;
                float dist;
                // protoId 8129 / 8130 按直线距离判圈；其余敌人按贴地弧长判圈。
                if (ed.protoId == 8129 || ed.protoId == 8130) dist = d.magnitude;
                else
                {
                    float pm = p.magnitude;
                    if (pm < 1e-3f) continue;
                    // Arc length is planetR times the angle between the station's up vector and
                    // the enemy's direction. The dot product is clamped because rounding can push
                    // it past ±1, where Acos returns NaN. Example: a dot of 0.98 on a 200 m planet
                    // gives about 0.2003 rad, or 40 m.
                    float c = Vector3.Dot(up, p / pm);
                    if (c > 1f) c = 1f;
                    if (c < -1f) c = -1f;
                    dist = planetR * Mathf.Acos(c);
                }
                // The boundary is inclusive: an enemy exactly at R counts.
                if (dist > R) continue;
                _ids.Add(e);
                _pos.Add(p);
                _dist.Add(dist);
            }
        }
        // ------------------------------------------------------------------ 每站状态
        private class St
        {
            /// <summary>
            /// Fractional joules not yet charged to the station battery.
            /// </summary>
            public double EnergyAcc;
            public int Hits;
            /// <summary>
            /// True while the field has fired since it last went idle.
            /// </summary>
            public bool Active;
            public bool Warned;
            public bool Erred;
            public int[] Beams;
            public float[] ArmAng;
            public int[] ArmBeam;
            public bool ArmInit;
            public bool ArmLogged;
            public float SlowPeak;
            public bool SlowLogged;
            public float Linger;
            /// <summary>
            /// -1 marks a station that has not ticked yet.
            /// </summary>
            public long LastTick = -1;
            /// <summary>
            /// Enemy id mapped to the tick at which it may be hit again.
            /// </summary>
            public readonly Dictionary<int, long> Cd = new Dictionary<int, long>();
            public St()
            {
                Beams = new int[C.EmpBeamMax];
                ArmAng = new float[C.EmpArms];
                ArmBeam = new int[C.EmpArms];
            }
        }
    }
}
