/*
 * Reads the game's tech history into static values that other code uses to size and power the
 * station miners and to scale turret damage, and detects two other mods to pick layout constants.
 * `MiningTech.Refresh(now)` is the only writer of the published properties, so they keep their
 * defaults until it first runs. It rereads at most every two seconds after its first run.
 * `GeoMul`, `AutoCap`, `AutoSlotCap` and `WeaponPct` are computed on each read from those
 * properties. `ModCompat` caches each detection result once it is definite and logs the layout it
 * implies.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    // 采矿科技（id 3606）：等级取「科技等级 − 原型起始等级」与「按采矿速度倍率反推的等级」中较大者。
    // 同时读取能量武器无限科技（UnlockFunction 62），按等级查表得出伤害倍率。
    internal static class MiningTech
    {
        /// <summary>
        /// Game time after which `Refresh` reads again; it is only checked once `_logged` is set.
        /// </summary>
        static float _next;
        /// <summary>
        /// False until the end of the first `Refresh`, so the first call skips the throttle and
        /// logs every line unconditionally.
        /// </summary>
        static bool _logged;
        /// <summary>
        /// Limits the read-failure error to one log entry per session, however often the read keeps
        /// failing.
        /// </summary>
        static bool _errLogged;
        const int MiningTechId = C.MineralTechId;
        const int EnergyFunc = 62;                       // 能量武器科技的 UnlockFunction
        const int InfiniteMaxLevel = 100;               // 无限科技的 MaxLevel
        /// <summary>
        /// Null until `FindEnergyTechs` finds at least one matching tech. An exception during the
        /// scan leaves both this and `_energyTechMissing` unset, so the scan is retried on the next
        /// read.
        /// </summary>
        static int[] _energyIds;
        /// <summary>
        /// Set when the scan found nothing, so later reads skip the scan and rely only on the saved
        /// scale.
        /// </summary>
        static bool _energyTechMissing;
        static bool _energyTechMismatchLogged;

        public static int Level { get; private set; }
        // 地热倍率随科技等级增长，封顶 4×。
        public static float GeoMul => UnityEngine.Mathf.Min(C.GeoTechMulMax, 1f + C.GeoTechPerLevel * Level);
        /// <summary>
        /// Percentage bonus of the table-derived multiplier, e.g. ×1.30 gives 30.
        /// </summary>
        public static int WeaponPct => UnityEngine.Mathf.RoundToInt((EnergyWeaponMul - 1f) * 100f);
        public static int EnergyTechLevel { get; private set; }
        public static int EnergyTechId { get; private set; }
        public static int EnergyTechMaxLevel { get; private set; }
        public static int EnergyTechLevelRaw { get; private set; }
        // 倍率升级步长：第 level 级的加成，超出表长按最后一档算。
        public static float StepAt(int level)
        {
            // Clamps the index into the table: level 0 or below uses the first step, and levels
            // past the end reuse the last step.
            int i = level - 1; if (i < 0) i = 0; if (i >= C.EnergyWeaponSteps.Length) i = C.EnergyWeaponSteps.Length - 1;
            return C.EnergyWeaponSteps[i];
        }
        // 当前等级的倍率（一级一级累加，封顶 100）。
        public static float MulForLevel(int level)
        {
            float v = 1f;
            // Level 0 or less skips the loop and returns 1. As soon as the running sum reaches
            // `C.WeaponMulMax`, the cap is returned instead of the sum.
            for (var k = 1; k <= level; k++) { v += StepAt(k); if (v >= C.WeaponMulMax) return C.WeaponMulMax; }
            return v;
        }
        // 倍率反推等级：找到不超过 mul 的最大等级；留 0.0005 容差吸收浮点累加误差。
        public static int LevelForMul(float mul)
        {
            // Walks up one level at a time while the next cumulative value stays within `mul` plus
            // the tolerance. A `mul` below 1 plus the first step returns 0, and the 9999 bound
            // stops the walk for very large inputs.
            var L = 0; var v = 1f;
            while (L < 9999)
            {
                float nx = v + StepAt(L + 1);
                if (nx > mul + 0.0005f) break;
                v = nx; L++;
            }
            return L;
        }
        // 自动格容量：基础 + 每级增量，封顶 500000。
        public static int AutoCap
        {
            get
            {
                // Computed in `long` so a high `Level` times the per-level increment cannot
                // overflow `int` before the cap is applied.
                long cap = C.AutoCapBase + (long)C.AutoCapPerLevel * Level;
                return cap <= C.AutoCapMax ? (int)cap : C.AutoCapMax;
            }
        }
        public static int AutoSlotCap(int extra)
        {
            // Negative `extra` is treated as 0, and the sum is clamped to the same maximum as
            // `AutoCap`.
            long cap = (long)AutoCap + (extra > 0 ? extra : 0);
            return cap <= C.AutoCapMax ? (int)cap : C.AutoCapMax;
        }
        public static bool Unlocked { get; private set; }
        // 在 LDB 里找出所有解锁能量武器加成（UnlockFunction=62）的无限科技。
        static void FindEnergyTechs()
        {
            try
            {
                var techs = LDB.techs.dataArray;
                if (techs == null) return;
                var ids = new System.Collections.Generic.List<int>();
                for (int i = 0; i < techs.Length; i++)
                {
                    var t = techs[i];
                    // Only techs with `MaxLevel` of at least 100 that list function 62 are kept;
                    // each tech is added once, thanks to the inner `break`.
                    if (t == null || t.UnlockFunctions == null || t.MaxLevel < InfiniteMaxLevel) continue;
                    for (int j = 0; j < t.UnlockFunctions.Length; j++)
                        if (t.UnlockFunctions[j] == EnergyFunc) { ids.Add(t.ID); break; }
                }
                if (ids.Count == 0)
                {
                    _energyTechMissing = true;
                    Plugin.Log.LogWarning("能量武器科技: LDB 里没找到 UnlockFunction=62 的无限科技，等级按存档累计倍率反推");
                    return;
                }
                _energyIds = ids.ToArray();
            }
            catch (System.Exception e) { Plugin.Log.LogError("能量武器科技扫描失败（等级改为倍率反推）: " + e); }
        }
        public static void Refresh(float now)
        {
            // Throttle: after the first run, calls within two seconds of the last read return
            // without changing anything.
            if (_logged && now < _next) return;
            _next = now + 2f;
            int level = 0;
            bool ok = false, unlocked = false;
            float spd = 1f, cost = 1f, energyMul = 1f;
            int curLevel = 0, maxLevel = 0, protoLevel = 0, lvTech = 0, lvBySpeed = 0;
            int eTechId = 0, eMaxLevel = 0, eTechStateLv = 0, eCurLevel = 0, eProtoLevel = 0;
            // Placeholder step; it is always replaced by `StepAt(energyLv)` before being
            // published.
            float step = 0.1f;

            try
            {
                var hist = GameMain.history;
                if (hist != null)
                {
                    var p = LDB.techs.Select(MiningTechId);
                    protoLevel = p != null ? p.Level : 0;
                    var ts = hist.TechState(MiningTechId);
                    curLevel = ts.curLevel; maxLevel = ts.maxLevel; unlocked = ts.unlocked;
                    // Levels researched beyond the prototype's starting level, e.g. prototype
                    // Level 1 and curLevel 4 give 3. An unlocked tech counts as at least 1, and
                    // the result is never negative.
                    lvTech = curLevel - protoLevel;
                    if (unlocked && lvTech < 1) lvTech = 1;
                    if (lvTech < 0) lvTech = 0;
                    spd = hist.miningSpeedScale; cost = hist.miningCostRate; energyMul = hist.energyDamageScale;
                    // Level implied by the saved speed scale: a scale of 1 + 3 ×
                    // `MineTechSpeedPer` rounds to 3. It is taken as the level when larger than
                    // the tech-state level.
                    lvBySpeed = UnityEngine.Mathf.RoundToInt((spd - 1f) / C.MineTechSpeedPer);
                    if (lvBySpeed < 0) lvBySpeed = 0;
                    level = lvTech > lvBySpeed ? lvTech : lvBySpeed;

                    // The scan is deferred until history exists, because it reads `LDB` prototype
                    // data.
                    if (_energyIds == null && !_energyTechMissing) FindEnergyTechs();
                    if (_energyIds != null)
                    {
                        // 取「按等级算出的倍率」与存档 energyDamageScale 最接近的那条能量武器科技
                        float bestDiff = float.MaxValue;
                        for (int k = 0; k < _energyIds.Length; k++)
                        {
                            int id = _energyIds[k];
                            var techx = LDB.techs.Select(id);
                            var tsx = hist.TechState(id);
                            // Same "levels above starting level" rule as the mining tech, floored
                            // at 0.
                            int lv = tsx.curLevel - (techx != null ? techx.Level : 0);
                            if (lv < 0) lv = 0;
                            float stepx = 0.1f;
                            if (techx != null && techx.UnlockValues != null && techx.UnlockFunctions != null)
                            {
                                for (int j = 0; j < techx.UnlockFunctions.Length; j++)
                                {
                                    if (techx.UnlockFunctions[j] == EnergyFunc && j < techx.UnlockValues.Length)
                                    {
                                        double uv = techx.UnlockValues[j];
                                        // Uses the tech's own unlock value as its per-level step
                                        // when it lies between 0.0001 and 10, otherwise 0.1. This
                                        // step only serves to choose a tech, not the published
                                        // multiplier.
                                        stepx = uv > 0.0001 && uv < 10d ? (float)uv : 0.1f;
                                        break;
                                    }
                                }
                            }
                            // Error between this tech's linear model and the saved
                            // `energyDamageScale`, e.g. step 0.1 at level 5 predicts 1.5.
                            float diff = UnityEngine.Mathf.Abs(1f + stepx * lv - energyMul);
                            // A later tech must beat the current best by more than 0.0005 to
                            // replace it, so near-ties keep the earlier id.
                            if (diff < bestDiff - 0.0005f)
                            {
                                bestDiff = diff;
                                eTechId = id;
                                eProtoLevel = techx != null ? techx.Level : 0;
                                eCurLevel = tsx.curLevel;
                                eMaxLevel = tsx.maxLevel;
                                eTechStateLv = lv;
                                step = stepx;
                            }
                        }
                    }
                    // Reached only when history exists and nothing above threw.
                    ok = true;
                }
            }
            catch (System.Exception ex)
            {
                if (!_errLogged)
                {
                    _errLogged = true;
                    Plugin.Log.LogError("采矿科技读取失败（本次按未解锁处理，等级会一直显示未研究）: " + ex);
                }
            }

            // Fallback when history was absent or the read threw: speed and cost are synthesized
            // from `level`. `level` is 0 unless the exception came after it was computed; e.g.
            // level 2 gives a cost of 0.94² ≈ 0.884.
            if (!ok)
            {
                spd = 1f + C.MineTechSpeedPer * level;
                cost = UnityEngine.Mathf.Pow(0.94f, level);
            }
            // Keep speed positive, cost non-negative and energyMul within [1, 100], the same range
            // MulForLevel returns.
            if (spd < 0.01f) spd = 1f;
            if (cost < 0f) cost = 0f;
            if (energyMul < 1f) energyMul = 1f;
            if (energyMul > C.WeaponMulMax) energyMul = C.WeaponMulMax;

            // 能量武器等级：科技状态等级与倍率反推等级取大，倍率一律按等级查表
            int energyLvByScale = LevelForMul(energyMul);
            // The larger of the matched tech's level and the level inverted from the saved scale
            // wins, so either source alone can raise the level.
            int energyLv = eTechStateLv > energyLvByScale ? eTechStateLv : energyLvByScale;
            if (energyLv < 0) energyLv = 0;
            // Keep the raw saved scale for the log and the mismatch check, before energyMul is
            // overwritten.
            float energyTechScale = energyMul;
            // The published multiplier is always recomputed from the level table, so a saved scale
            // between table steps is rounded down to a step.
            energyMul = MulForLevel(energyLv);
            step = StepAt(energyLv);

            bool first = !_logged;
            // Change flags are computed against the previous published values before they are
            // overwritten below.
            bool changedMachine = level != Level || first;
            bool changedEnergy = UnityEngine.Mathf.Abs(energyMul - EnergyWeaponMul) > 0.0005f || first;
            bool changedEnergyLv = energyLv != EnergyTechLevel || first;

            Level = level;
            // Also true when the level was inferred only from the speed scale, even if the tech
            // state says locked.
            Unlocked = unlocked || level > 0;
            SpeedMul = spd;
            CostMul = cost;
            EnergyWeaponMul = energyMul;
            EnergyTechLevel = energyLv;
            EnergyTechId = eTechId;
            EnergyTechStep = step;
            EnergyTechMaxLevel = eMaxLevel;
            EnergyTechLevelRaw = eTechStateLv;
            EnergyTechScale = energyTechScale;
            _logged = true;

            // Logged on the first run and whenever the level changes. It also queries
            // `StationMiner` and `StationNuclear`, so those must be usable at that point.
            if (changedMachine) Plugin.Log.LogInfo("采矿科技: 矿物利用 Lv" + level.ToString() + " → " + StationMiner.MachineCount().ToString() + " 台矿机（×" + StationMiner.MachineSpeedFactor().ToString("0.00") + "） 耗电 " + StationMiner.MachinePowerMwMax().ToString("0") + " MW（满地热） 核电 " + StationNuclear.PowerMw.ToString("0") + " MW 耗矿 ×" + cost.ToString("0.000") + "（" + (cost * 100f).ToString("0.#") + "%） 地热 ×" + GeoMul.ToString("0.00") + " 自动格容量 " + AutoCap.ToString() +
                "\u3000[诊断 id=" + MiningTechId + " curLevel=" + curLevel + " maxLevel=" + maxLevel
                + " protoLevel=" + protoLevel
                + " unlocked=" + unlocked + " lvTech=" + lvTech + " lvBySpeed=" + lvBySpeed + " spd=" + spd.ToString("0.000") + "]");
            if (changedEnergy || changedEnergyLv)
            {
                Plugin.Log.LogInfo("能量武器: 科技 Lv" + energyLv + (eTechId > 0 ? "（id=" + eTechId + "）" : "（id 未找到）") + " ×" + energyMul.ToString("0.00") +
                    "（「升级 → 能量武器伤害」阶梯加成：Lv1~2 各 +10%，Lv3 +20%，Lv4~5 各 +30%，Lv6 起每级 +20%；本级 +" + (step * 100f).ToString("0.#") + "%）" +
                    (UnityEngine.Mathf.Abs(Plugin.DamageMul - 1f) > 0.001f ? " × 配置 " + Plugin.DamageMul.ToString("0.00") : "") +
                    " → 激光单发 " + UnityEngine.Mathf.RoundToInt(C.TurretDamage * energyMul * Plugin.DamageMul).ToString() + " · 电浆单发 " + UnityEngine.Mathf.RoundToInt(C.TurretDamageSpace * energyMul * Plugin.DamageMul).ToString() +
                    "\u3000[等级来源 techStateLv=" + eTechStateLv + " 倍率反推Lv=" + energyLvByScale + " 存档 energyDamageScale=" + energyTechScale.ToString("0.000") + " curLevel=" + eCurLevel + " protoLevel=" + eProtoLevel + " maxLevel=" + eMaxLevel + "]");
                // Warns once per session when the table multiplier and the raw saved scale differ
                // by more than 0.02.
                if (UnityEngine.Mathf.Abs(energyMul - energyTechScale) > 0.02f && !_energyTechMismatchLogged)
                {
                    _energyTechMismatchLogged = true;
                    Plugin.Log.LogWarning("能量武器: 存档累计值（×" + energyTechScale.ToString("0.000") + "）与按等级查表算出的倍率（×" + energyMul.ToString("0.00") + "，Lv" + energyLv.ToString() + "）不一致 —— 面板/伤害一律按**等级**算，这个存档的科技数据可能被别的 mod / 沙盒改过");
                }
            }
        }

        public static float SpeedMul { get; private set; } = 1f;            // 采矿速度倍率
        public static float CostMul { get; private set; } = 1f;             // 耗矿倍率
        public static float EnergyWeaponMul { get; private set; } = 1f;     // 能量武器倍率（按等级查表）
        public static float EnergyTechStep { get; private set; } = 0.1f;    // 能量武器当前等级的单级加成
        public static float EnergyTechScale { get; private set; } = 1f;     // 存档里的 energyDamageScale 原值
    }

    internal static class ModCompat
    {
        const string GenesisKey = "GenesisBook";
        const string OrbitalKey = "OrbitalRing";                                                  // OrbitalRing 包 id
        /// <summary>
        /// Null means not yet determined; the getters call `Probe` again until it returns a
        /// definite value.
        /// </summary>
        static bool? _genesis, _orbital;
        /// <summary>
        /// Values last written to the log, so `LogState` logs only when a cached result changes.
        /// </summary>
        static bool? _loggedGenesis, _loggedOrbital;
        /// <summary>
        /// Reads as false while undetermined. Genesis is checked through plugin guid and assembly
        /// names only, with no Harmony probe.
        /// </summary>
        public static bool HasGenesis { get { if (!_genesis.HasValue) { var r = Probe(GenesisKey, null, "ProjectGenesis"); if (r.HasValue) { _genesis = r; LogState(); } } return _genesis == true; } }
        /// <summary>
        /// Also counts as present when a non-own prefix on `StationComponent.DispatchSupplyShip`
        /// has an owner containing the key.
        /// </summary>
        public static bool HasOrbitalRing { get { if (!_orbital.HasValue) { var r = Probe(OrbitalKey, "DispatchSupplyShip", OrbitalKey); if (r.HasValue) { _orbital = r; LogState(); } } return _orbital == true; } }

        // 检测顺序：插件 guid → 他人挂在 StationComponent 上的补丁 → 已加载程序集名。
        // 插件列表尚未就绪时返回 null，下次再测。
        static bool? Probe(string key, string patchProbe, params string[] assemblyKeys)
        {
            try
            {
                var infos = BepInEx.Bootstrap.Chainloader.PluginInfos;
                if (infos != null && infos.Count > 0)
                {
                    foreach (var kv in infos)
                    {
                        var guid = kv.Key;
                        if (!string.IsNullOrEmpty(guid) && guid.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
                if (!string.IsNullOrEmpty(patchProbe) && PatchOwnerContains(typeof(StationComponent), patchProbe, key))
                    return true;
                if (AssemblyLoaded(key) || AnyAssembly(assemblyKeys)) return true;
                // Reports "absent" only once the plugin list is populated; before that it returns
                // null so the getter retries. The catch returns false, which the getter caches for
                // good.
                return (infos != null && infos.Count > 0) ? (bool?)false : null;
            }
            catch (Exception e) { Plugin.Log.LogWarning("MOD 兼容检测（" + key + "）失败，按未安装处理：" + e.Message); return false; }
        }

        static bool AnyAssembly(string[] keys)
        {
            if (keys == null) return false;
            for (int i = 0; i < keys.Length; i++) if (AssemblyLoaded(keys[i])) return true;
            return false;
        }

        static bool AssemblyLoaded(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < asms.Length; i++)
            {
                // Assemblies whose name cannot be read are skipped instead of failing the whole
                // scan.
                string n; try { n = asms[i].GetName().Name; } catch { continue; }
                if (!string.IsNullOrEmpty(n) && n.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // 目标方法上有 owner 含 key 的 Prefix（本 MOD 自己的除外）→ true
        static bool PatchOwnerContains(Type type, string method, string key)
        {
            var m = AccessTools.Method(type, method);
            if (m == null) return false;
            var info = Harmony.GetPatchInfo(m);
            if (info == null) return false;
            // The prefix list is read by reflection under either member name; a missing member
            // yields null, which is treated as "no prefixes".
            var list = Member(info, "prefixes", "Prefixes") as System.Collections.IEnumerable;
            if (list == null) return false;
            foreach (var p in list)
            {
                if (p == null) continue;
                var own = Member(p, "owner", "Owner") as string;
                if (string.IsNullOrEmpty(own)) continue;
                if (own == C.Guid) continue;   // 本 MOD 自己的补丁不算「他人 MOD」
                if (own.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // 按名称依次找字段或属性（兼容不同 Harmony 版本的大小写）
        static object Member(object o, params string[] names)
        {
            // `o` must be non-null; both callers pass either a checked patch-info object or a
            // skipped-if-null entry.
            var t = o.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                var f = t.GetField(names[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null) return f.GetValue(o);
                var pr = t.GetProperty(names[i], System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (pr != null) return pr.GetValue(o, null);
            }
            return null;
        }

        static void LogState()
        {
            // Returns when neither cached result differs from what was last logged.
            if (Equals(_loggedGenesis, _genesis) && Equals(_loggedOrbital, _orbital)) return;
            if (!_genesis.HasValue && !_orbital.HasValue) return;
            _loggedGenesis = _genesis; _loggedOrbital = _orbital;
            bool genesis = _genesis == true;
            string support;
            // OrbitalRing takes precedence: when both mods are detected, the OrbitalRing constants
            // are reported.
            if (_orbital == true)
                support = "建造栏 " + C.BuildIndexOrbitalRing + " / 制造格 " + C.GridIndexOrbitalRing + " / 站内能量池 " + 12d.ToString("0.#") + " GJ";
            else if (genesis)
                support = "建造栏 " + C.BuildIndexVanilla + " / 制造格 " + C.GridIndexGenesis + "（7 行布局，避开行 8）/ 站内能量池 " + (C.MaxEnergyAcc / 1e9).ToString("0.#") + " GJ";
            else
                support = "建造栏 " + C.BuildIndexVanilla + " / 制造格 " + C.GridIndexVanilla + " / 站内能量池 " + (C.MaxEnergyAcc / 1e9).ToString("0.#") + " GJ";
            Plugin.Log.LogInfo("MOD 兼容: 创世之书(ProjectGenesis)=" + State(_genesis) + " · 星环(OrbitalRing)=" + State(_orbital)
                + "\u3000→ 走原版口径以外的兼容项: " + support);
        }

        static string State(bool? v)
        {
            if (!v.HasValue) return "待定";
            return v.Value ? "有" : "无";
        }
    }
}
