/*
 * Builds, animates and arms the hub stations on the local planet. A single persistent component,
 * created through Ensure, walks the transport station pool each frame and keeps one Rig of
 * GameObjects per hub entity: turrets, shield, beam rings, signal bands and cargo. Each rig
 * follows its entity's pose, and its visuals switch with the station's power state. Unless combat
 * has been disabled, Combat rescans enemies about every 0.35 s into a fixed buffer, splits them
 * into ground and air lists, turns each turret toward its target and deals damage, paid from
 * station energy, either directly or through plasma projectiles. Laser beams are borrowed from the
 * skill system's shared continuous-laser pool, so dropping a rig, changing planet or destroying
 * the component stops them, and a once-per-second sweep fades unclaimed beams; the static EmpBeam
 * methods lend the same pool to other code.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace LogisticsHub
{
    internal class StationTurrets : MonoBehaviour
    {
        private const int TurretCount = C.TurretCount;
        private const int PlasmaTurretCount = C.PlasmaTopCount;
        private const float ShieldRadius = C.ShieldRadius;
        /// <summary>
        /// Sizes the candidate buffer and both index lists. When more enemies than this are in
        /// range, AddTgt keeps the nearest ones by straight-line distance.
        /// </summary>
        private const int CandidateSlots = 26;
        /// <summary>
        /// Length of the hashed give-up ring. Two targets that hash to the same slot overwrite each
        /// other, so at most this many targets are held off at once.
        /// </summary>
        private const int IgnoreSlots = 8;
        private const float LockGiveUpSeconds = C.TurretGiveUpSeconds;
        private const float IgnoreSeconds = C.TurretGiveUpHold;
        /// <summary>
        /// An EMP beam whose last update is more than this many game ticks old loses its protection
        /// from SweepOrphanLasers and can be faded like any unclaimed beam.
        /// </summary>
        private const long EmpBeamStaleTicks = 180L;

        /// <summary>
        /// Guards Ensure so only one component is created; it stays set for the component's
        /// lifetime.
        /// </summary>
        private static StationTurrets _inst;

        private Mesh _turretMesh;
        private GameObject _plasmaTpl;   // 18 个顶塔共用的原版磁化电浆炮；基座 4 条激光塔仍是程序生成

        /// <summary>
        /// One material is shared by every plasma part on every rig, so Update's emission change
        /// applies to all cannons at once. The value shown follows the powered state of the last
        /// hub handled that frame.
        /// </summary>
        private Material _plasmaMat;
        private Mesh _shieldMesh;
        private Mesh _beamRingMesh;
        private Material[] _turretMats;
        private Material[] _shieldMats;
        private Material[] _beamRingMats;
        /// <summary>
        /// Set when Fire throws. From then on Update only runs SweepAll for every rig, and nothing
        /// in this class clears it.
        /// </summary>
        private bool _combatFailed;
        /// <summary>
        /// Skill system of the current factory, refreshed in Update and Combat. The laser-stop
        /// paths fall back to it when a rig has no remembered pool or no skill system is passed.
        /// </summary>
        private SkillSystem _ss;
        private bool _laserLogged;
        private bool _laserErr;
        private static bool _laserStopErr;
        private float _sweepTimer;
        private bool _shellLogged;
        private bool _giveUpLogged;
        private bool _shellErr;
        private bool _noAmmoLogged;
        private bool _laserNoAmmoLogged;
        /// <summary>
        /// Sum of clamped frame times. It is the shared phase for the ring, cargo and shield pulse
        /// animations, so every rig animates in step.
        /// </summary>
        private float _time;
        /// <summary>
        /// Set when Prepare throws; Update then returns at once on every later frame.
        /// </summary>
        private bool _failed;
        private bool _warned;
        /// <summary>
        /// The three ranges are static and computed once on first use. Whatever values, including
        /// fallback constants, are chosen then are kept for the rest of the process.
        /// </summary>
        private static float _groundRange;
        private static float _airRange;
        private static float _spaceRange;
        private static bool _rangesReady;
        private static bool _rangeLogged;

        /// <summary>
        /// Keyed by station entity id, not station id, because the entity id is what StationRender
        /// and the Forget calls use.
        /// </summary>
        private Dictionary<int, Rig> _rigs = new Dictionary<int, Rig>();
        /// <summary>
        /// Reused each sweep to hold the laser ids the live rigs still claim, so the sweep
        /// allocates no new set.
        /// </summary>
        private readonly HashSet<int> _sweepIds = new HashSet<int>();
        /// <summary>
        /// Starts at -1 so the first plasma hit always logs the current tech multiplier.
        /// </summary>
        private float _plasmaMul = -1f;
        /// <summary>
        /// Starts at -1 so the first LogTowerPower call always logs. Real keys are never negative,
        /// since the megawatt terms are added to 0 or 10000.
        /// </summary>
        private float _towerKey = -1f;
        /// <summary>
        /// Matches the 0.28 emission that MakePlasmaMaterial sets, so a freshly built material is
        /// not written again while hubs stay unpowered.
        /// </summary>
        private float _plasmaGlow = 0.28f;
        /// <summary>
        /// Fallback shell colour, used when the shield material has no _Color. Prepare replaces it
        /// with the material's own colour, so the pulse always scales that colour's alpha.
        /// </summary>
        private Color _shellBase = new Color(0.14f, 0.48f, 0.92f, 0.075f);
        /// <summary>
        /// Planet the current rigs belong to; a mismatch in Update tears every rig down before
        /// rebuilding.
        /// </summary>
        private int _planetId = -1;
        /// <summary>
        /// Laser ids lent out through EmpBeamAdd. Each entry records the pool, the skill system to
        /// stop with, and the tick of the last add or update, which SweepOrphanLasers compares
        /// against EmpBeamStaleTicks.
        /// </summary>
        private static readonly Dictionary<int, EmpBeamRef> _empBeams = new Dictionary<int, EmpBeamRef>();
        /// <summary>
        /// Starts at -10 so the first sector scan log is not held back by the 5 s or 30 s throttle.
        /// </summary>
        private static float _spaceLogT = -10f;

        /// <summary>
        /// Per-hub state. Most arrays are indexed by turret index t. LaserId is indexed by t times
        /// the muzzle count plus the barrel. Candidates, GIdx and AIdx have CandidateSlots entries,
        /// and Ignore, IgnoreAstro and IgnoreT have IgnoreSlots entries.
        /// </summary>
        private sealed class Rig
        {
            public GameObject Root;
            public MeshRenderer Shield;
            public GameObject Beam;
            public Transform[] Turret;
            public Transform[] BeamRing;
            public Transform[] Signal;
            public Transform[] Cargo;
            public float[] Angle;
            public float[] Speed;
            /// <summary>
            /// Seconds since the rig was created. Update resets it when the shield turns on, which
            /// replays the shield's grow-in and also restarts the 2 s wait before a self-drawn body
            /// may be built.
            /// </summary>
            public float Age;
            /// <summary>
            /// Cleared for all rigs at the start of each Update and set again when the station is
            /// found; CleanupUnseen destroys rigs left false.
            /// </summary>
            public bool Seen;
            public bool Powered;       // 本站地热发电机是否连续供电；只管发光，不控制炮塔开火
            public MeshRenderer Body;
            public MeshRenderer BodyFx;
            public int[] LaserId;          // 每发炮对应的原版连续射线；0 = 当前没有可见射线
            /// <summary>
            /// Last laser pool a beam was taken from, kept so the beams can be stopped later
            /// without a current skill system.
            /// </summary>
            public DataPoolRenderer<LocalLaserContinuous> Pool;
            /// <summary>
            /// Seconds left before the turret may fire. It only counts down while the turret is
            /// aligned on a live target.
            /// </summary>
            public float[] FireCd;
            /// <summary>
            /// Enemy id the turret is on, or -1. A change of id resets Lock.
            /// </summary>
            public int[] TargetEnemy;
            public Tgt[] Candidates;       // 扫描缓存；只读原版母巢 enemyPool，绝不反写选址/生产/设施
            public int CandCount;
            /// <summary>
            /// Counts down to the next Scan; setting it to zero forces a rescan on the next Combat
            /// call.
            /// </summary>
            public float ScanTimer;
            public bool[] NoAmmo;           // 每座炮塔的"缺电浆弹"状态，只用来只报一次日志
            public Transform[] Gun;         // 顶塔炮管（俯仰部件）；基座激光塔保留原样
            public bool[] Space;            // 塔顶（空中/太空炮）
            public int[] GIdx;              // 当前扫描缓存里的地面目标下标
            public int[] AIdx;              // 空中/太空目标下标
            /// <summary>
            /// Number of valid entries in GIdx and AN in AIdx. Both are rebuilt together on each
            /// scan.
            /// </summary>
            public int GN;
            public int AN;
            public float[] Lock;            // 当前目标开火秒数（打不动的目标会放弃并拉黑一阵）
            public int[] Ignore;            // 放弃目标环
            public int[] IgnoreAstro;
            public float[] IgnoreT;
        }

        /// <summary>
        /// Value type, so code that changes Tick must write the copy back into _empBeams.
        /// </summary>
        private struct EmpBeamRef
        {
            public DataPoolRenderer<LocalLaserContinuous> Pool;
            public SkillSystem Ss;
            public long Tick;
        }

        private enum ShotResult
        {
            Fired = 0,
            NoAmmo = 1,
            Failed = 2,
        }

        /// <summary>
        /// AstroId is 0 for enemies from the planet's own pool and the hive's astro id for sector
        /// enemies. Alive, Fire and PlasmaShot all branch on it. Dist2 is the squared straight-line
        /// distance from the hub root and is what AddTgt ranks by.
        /// </summary>
        private struct Tgt
        {
            public int Id;
            public int AstroId;
            public Vector3 Pos;
            public bool Air;
            public float Height;    // 离地高度
            public float Dist2;
        }

        /// <summary>
        /// Idempotent. DontDestroyOnLoad keeps the component, and with it every rig's cleanup,
        /// alive across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (_inst != null) return;
            GameObject go = new GameObject("logistics-hub-turrets");
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<StationTurrets>();
        }

        /// <summary>
        /// Builds the meshes and materials every rig shares. Update calls it lazily while
        /// _turretMesh is null. Any exception sets _failed, which disables the component for good.
        /// </summary>
        private void Prepare()
        {
            try
            {
                // The count is capped by the number of geometry slots, so a larger TurretCount
                // never indexes past StationTurretGeometry.Slots.
                int turretCount = Mathf.Min(TurretCount, StationTurretGeometry.Slots.Length);
                _turretMesh = StationMesh.GetTurret();
                _turretMats = StationMesh.TurretMaterials();
                // Runs before any rig exists so the first CreateRig can already place plasma
                // cannons; CreateRig retries if the template is still missing.
                BuildPlasmaTemplate();
                _shieldMesh = StationMesh.BuildShield(ShieldRadius, C.ShieldSeg, C.ShieldRings, C.ShieldBaseY);
                _shieldMats = StationMesh.ShieldMaterials();
                _beamRingMesh = StationMesh.BuildBeamRing(C.BeamRingR, C.BeamRingTube, 32, 6);
                _beamRingMats = StationMesh.BeamRingMaterials();
                // Reads the shell colour from the material itself so the alpha pulse in Update
                // scales that colour instead of the hard-coded default.
                if (_shieldMats != null && _shieldMats.Length != 0 && _shieldMats[0] != null && _shieldMats[0].HasProperty("_Color"))
                {
                    _shellBase = _shieldMats[0].GetColor("_Color");
                }
                Plugin.Log.LogInfo("炮塔 / 护盾运行时已就绪: 炮塔=" + turretCount + " 座（塔顶 " + Mathf.Min(PlasmaTurretCount, turretCount)
                    + " 座 = 原版磁化电浆炮，只打空中；基座剩下的 = 高频激光塔，只打地面） 材质=" + (_turretMats != null ? _turretMats.Length : 0)
                    + (_plasmaTpl != null ? " + 电浆炮原版材质" : "（电浆炮模型缺失，塔顶沿用激光塔）")
                    + " 护盾半径=" + ShieldRadius + "m");
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("炮塔/护盾初始化失败: " + e);
            }
        }

        /// <summary>
        /// Drives every rig once per frame: find hubs, create missing rigs, sync pose and power
        /// visuals, run combat, then destroy rigs whose station is gone and sweep stray lasers once
        /// a second.
        /// </summary>
        private void Update()
        {
            if (_failed) return;
            // Caps the step at 50 ms so a hitch cannot advance cooldowns, lock timers and
            // animations by a large amount; a 0.2 s frame counts as 0.05 s.
            float frameDt = Mathf.Min(Time.deltaTime, 0.05f);
            // A zero step, for example while paused, skips everything, including cleanup and the
            // laser sweep.
            if (frameDt <= 0f) return;
            _time += frameDt;

            PlanetData pl = GameMain.localPlanet;
            PlanetFactory factory = pl?.factory;
            // With no factory, transport or entity pool, such as in space or during loading, all
            // rigs and borrowed beams are torn down.
            if (factory == null || factory.transport == null || factory.entityPool == null)
            {
                ClearAll();
                return;
            }
            // On a planet change the old rigs are cleared first so objects and beams from the
            // previous planet never mix with the new one.
            if (_planetId != pl.id) { ClearAll(); _planetId = pl.id; }

            _ss = factory.skillSystem;
            // Prepare is retried each frame until the turret mesh exists. If Prepare threw,
            // _failed stops Update on the next frame instead.
            if (_turretMesh == null)
            {
                Prepare();
                if (_turretMesh == null) return;
            }

            // Mark phase of a mark-and-sweep: each rig found below is marked again, and
            // CleanupUnseen removes the rest.
            foreach (KeyValuePair<int, Rig> kv in _rigs) kv.Value.Seen = false;
            StationComponent[] pool = factory.transport.stationPool;
            int cursor = Mathf.Min(factory.transport.stationCursor, pool.Length);
            int hubsSeen = 0;
            // Index 0 is skipped. The sc.id check drops freed slots whose object no longer matches
            // its index.
            for (int i = 1; i < cursor; i++)
            {
                StationComponent sc = pool[i];
                if (sc == null || sc.id != i) continue;
                if (sc.entityId <= 0 || sc.entityId >= factory.entityPool.Length) continue;
                EntityData en = factory.entityPool[sc.entityId];
                // A station counts as a hub when either its item id or its model index matches, so
                // one matching field is enough.
                if (en.protoId != C.ItemId && en.modelIndex != C.ModelId) continue;

                Rig rig;
                // A failed CreateRig is not stored, so the rig is attempted again on the next
                // frame.
                if (!_rigs.TryGetValue(sc.entityId, out rig))
                {
                    rig = CreateRig(factory, sc.entityId);
                    if (rig == null) continue;
                    _rigs[sc.entityId] = rig;
                }
                rig.Seen = true;
                rig.Age += frameDt;
                hubsSeen++;

                // A rig with its own body releases the instanced render every frame. Without one,
                // after 2 s, a self-drawn body is built only if the instanced render is no longer
                // alive, and the instanced render is then released.
                if (rig.Body != null)
                {
                    StationRender.ReleaseInstanced(factory, sc.entityId);
                }
                else
                {
                    MeshRenderer body, bodyFx;
                    if (rig.Age > 2f && !StationRender.InstancedAlive(factory, sc.entityId)
                        && StationRender.BuildSelfBody(rig.Root.transform, out body, out bodyFx))
                    {
                        rig.Body = body;
                        rig.BodyFx = bodyFx;
                        StationRender.ReleaseInstanced(factory, sc.entityId);
                        StationRender.LogRoute(true);
                    }
                }

                // Runs the station's EMP logic for every hub, whether or not combat is working.
                StationEmp.Tick(factory, sc);
                rig.Powered = StationDrill.Powered(sc.entityId, pl.id);
                Transform rt = rig.Root.transform;
                // The root copies the entity's world pose, so every turret, ring and aiming
                // calculation works in the entity's local frame.
                rt.SetPositionAndRotation(en.pos, en.rot);

                // After Fire has failed once, turrets only sweep and no damage is dealt.
                if (!_combatFailed) Combat(factory, sc, rig, frameDt);
                else SweepAll(rig, frameDt);

                if (rig.BeamRing != null && rig.BeamRing.Length > 0)
                {
                    // Rings wrap over a fixed 47.65 m height. Each ring is offset by its index
                    // times BeamRingGap, and its radius scale shrinks from 1.25 at the bottom to
                    // 0.55 at the top; at z = 23.825, u = 0.5 and the scale is 0.9.
                    float topY = Mathf.Max(1f, 47.65f);
                    for (int k = 0; k < rig.BeamRing.Length; k++)
                    {
                        if (rig.BeamRing[k] == null) continue;
                        GameObject bg = rig.BeamRing[k].gameObject;
                        // Rings are shown only while powered, and SetActive is called only on a
                        // change of state.
                        if (bg.activeSelf != rig.Powered) bg.SetActive(rig.Powered);
                        if (rig.Powered)
                        {
                            float z = Mathf.Repeat(_time * C.BeamRingSpeed + k * C.BeamRingGap, topY);
                            rig.BeamRing[k].localPosition = new Vector3(0f, C.BeamY0 + z, 0f);
                            float u = z / topY;
                            float r = Mathf.Lerp(1.25f, 0.55f, u);
                            rig.BeamRing[k].localScale = new Vector3(r, 1f, r);
                        }
                    }
                }
                if (rig.Signal != null)
                {
                    for (int bandIndex = 0; bandIndex < rig.Signal.Length; bandIndex++)
                    {
                        Transform band = rig.Signal[bandIndex];
                        if (band != null && band.gameObject.activeSelf != rig.Powered) band.gameObject.SetActive(rig.Powered);
                    }
                }
                if (rig.Cargo != null && rig.Cargo.Length > 0)
                {
                    if (rig.Powered)
                    {
                        // Cargo index ci maps to band ci / slotCount and slot ci % slotCount. With
                        // four slots, ci = 6 is band 1, slot 2. Even slots rise and odd slots run
                        // the mirrored path downward, each band runs 12% faster than the previous
                        // one, and the starting phase slot × topY / slotCount spreads the slots
                        // evenly up the column.
                        float topY = Mathf.Max(1f, 47.3f);
                        int slotCount = Mathf.Max(1, Mathf.RoundToInt(C.CargoPerBand));
                        int bandCount = Mathf.Max(1, C.SignalCount);
                        for (int ci = 0; ci < rig.Cargo.Length; ci++)
                        {
                            Transform cargo = rig.Cargo[ci];
                            if (cargo == null) continue;
                            if (!cargo.gameObject.activeSelf) cargo.gameObject.SetActive(true);
                            int band = ci / slotCount;
                            float bandAngle = Mathf.PI * 2f * band / bandCount;
                            float speed = C.SignalSpeed * (1f + 0.12f * band);
                            int slot = ci % slotCount;
                            bool rising = slot % 2 == 0;
                            float y = Mathf.Repeat(_time * speed + slot * topY / slotCount, topY);
                            if (!rising) y = topY - y;
                            cargo.localPosition = new Vector3(Mathf.Cos(bandAngle) * C.SignalR, C.SignalY0 + y, Mathf.Sin(bandAngle) * C.SignalR);
                            // Tumble angles are derived from height, so each box's spin is tied to
                            // where it is on its path.
                            cargo.localRotation = Quaternion.Euler(y * 24f, y * 37f, y * 11f);
                        }
                    }
                    else
                    {
                        foreach (Transform cargo in rig.Cargo)
                            if (cargo != null && cargo.gameObject.activeSelf)
                                cargo.gameObject.SetActive(false);
                    }
                }
                if (rig.Shield != null)
                {
                    // The shield follows power. Turning on resets Age, so the scale grows in again
                    // from near zero.
                    if (rig.Shield.enabled != rig.Powered)
                    {
                        rig.Shield.enabled = rig.Powered;
                        if (rig.Powered) rig.Age = 0f;
                    }
                    if (rig.Powered)
                    {
                        // Grows over 0.9 s along a smooth curve from 0.06 to 1. At Age 0.45, s =
                        // 0.5, which gives a scale of 0.53.
                        float s = Mathf.Clamp01(rig.Age / 0.9f);
                        float u = Mathf.SmoothStep(0.06f, 1f, s);
                        rig.Shield.transform.localScale = new Vector3(u, u, u);
                    }
                }
                if (_plasmaMat != null)
                {
                    // Glow is 1.1 when powered and 0.28 otherwise, written only when it changes
                    // because the material is shared.
                    float g = rig.Powered ? 1.1f : 0.28f;
                    if (!Mathf.Approximately(g, _plasmaGlow))
                    {
                        _plasmaGlow = g;
                        _plasmaMat.SetFloat("_EmissionMultiplier", g);
                    }
                }
            }

            // One alpha pulse per frame on the shared shield material, between 0.78 and 1.22 times
            // the base alpha; a base alpha of 0.075 swings between about 0.059 and 0.092.
            if (_shieldMats != null && _shieldMats.Length != 0 && _shieldMats[0] != null)
            {
                float pulse = 1f + 0.22f * Mathf.Sin(_time * 1.35f);
                Color shell = _shellBase;
                shell.a = _shellBase.a * pulse;
                _shieldMats[0].SetColor("_Color", shell);
            }

            // Runs after the loop so that rigs marked this frame survive and only stations that
            // are gone are removed.
            CleanupUnseen();
            // Once a second, beams no live rig claims are faded. With no rigs left, every beam
            // matching the visual-only signature is eligible, subject to the EMP beam check.
            _sweepTimer -= frameDt;
            if (_sweepTimer <= 0f)
            {
                _sweepTimer = 1f;
                SweepOrphanLasers(factory.skillSystem, _rigs.Count == 0);
            }

            // Logs the wait message once while the planet has no hubs and re-arms it as soon as
            // one is seen.
            if (hubsSeen == 0 && _rigs.Count == 0 && !_warned) { _warned = true; Plugin.Log.LogInfo("炮塔/护盾：本星球暂时没有枢纽站建筑，等待建造…"); }
            if (hubsSeen > 0) _warned = false;
        }

        /// <summary>
        /// Depth-first search in pre-order that returns the first transform with the exact name,
        /// including the root itself.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindDeep(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Makes a copy of the prefab's material, or a fresh one, so the shared prefab material is
        /// never changed. It switches to the PBR shader, falling back to Standard, turns off
        /// instancing, vertex animation and alpha clipping, forces opaque colour, and reuses the
        /// albedo texture as the emission map at the low 0.28 level that Update raises when
        /// powered.
        /// </summary>
        private static Material MakePlasmaMaterial(Material src)
        {
            Shader shader = Shader.Find("VF Shaders/Forward/PBR Standard");
            if (shader == null) shader = Shader.Find("Standard");
            Material mat = src != null ? new Material(src) : new Material(shader);
            if (shader != null) mat.shader = shader;
            mat.name = "hub-plasma-hull";
            mat.enableInstancing = false;
            if (mat.HasProperty("_ToggleVerta")) mat.SetFloat("_ToggleVerta", 0f);
            if (mat.HasProperty("_ToggleAnim")) mat.SetFloat("_ToggleAnim", 0f);
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 2f);
            if (mat.HasProperty("_MetallicMultiplier")) mat.SetFloat("_MetallicMultiplier", 0.15f);
            if (mat.HasProperty("_SmoothMultiplier")) mat.SetFloat("_SmoothMultiplier", 0.45f);
            if (mat.HasProperty("_AlbedoMultiplier")) mat.SetFloat("_AlbedoMultiplier", 2.2f);
            if (mat.HasProperty("_Color"))
            {
                Color color = mat.GetColor("_Color");
                color.a = 1f;
                mat.SetColor("_Color", color);
            }
            Texture mainTex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
            if (mat.HasProperty("_EmissionTex") && mainTex != null) mat.SetTexture("_EmissionTex", mainTex);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
            if (mat.HasProperty("_EmissionSwitch")) mat.SetFloat("_EmissionSwitch", 1f);
            if (mat.HasProperty("_EmissionMultiplier")) mat.SetFloat("_EmissionMultiplier", 0.28f);
            if (mat.HasProperty("_EmissionUsePower")) mat.SetFloat("_EmissionUsePower", 0f);
            if (mat.HasProperty("_EmissionJitter")) mat.SetFloat("_EmissionJitter", 0f);
            mat.EnableKeyword("_EMISSION");
            return mat;
        }

        /// <summary>
        /// Looks up the plasma turret prefab by name and requires its five lod0 parts. It rebuilds
        /// them under an inactive template: parts 0 to 2 under the root, and parts 3 and 4 under a
        /// "gun" pivot child that CreateRig pitches. If the model or any part is missing,
        /// _plasmaTpl stays null and the top slots become lasers.
        /// </summary>
        private void BuildPlasmaTemplate()
        {
            try
            {
                ModelProtoSet models = LDB.models;
                if (models == null || models.modelArray == null)
                {
                    Plugin.Log.LogWarning("电浆炮: LDB.models 还没就绪，塔顶暂时沿用激光塔");
                    return;
                }
                ModelProto[] protos = models.modelArray;
                GameObject prefab = null;
                // Index 0 of the model array is skipped; the first prefab with a matching name
                // wins.
                for (int i = 1; i < protos.Length; i++)
                {
                    ModelProto proto = protos[i];
                    if (proto == null || proto.prefabDesc == null) continue;
                    GameObject candidate = proto.prefabDesc.prefab;
                    if (candidate != null && candidate.name == C.PlasmaModelName)
                    {
                        prefab = candidate;
                        break;
                    }
                }
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("电浆炮: LDB 里没找到模型 turret-plasma，塔顶 18 座暂时沿用激光塔");
                    return;
                }

                Transform[] src = new Transform[5];

                // Copies only the mesh from the source part. It reads _plasmaMat when called, so
                // the material must already exist, which is why it is made before the first
                // AddPart call.
                Transform AddPart(Transform parent, int idx, Vector3 pos)
                {
                    GameObject part = new GameObject("p" + idx) { layer = 0 };
                    part.transform.SetParent(parent, false);
                    part.transform.localPosition = pos;
                    MeshFilter srcFilter = src[idx].GetComponent<MeshFilter>();
                    part.AddComponent<MeshFilter>().sharedMesh = srcFilter != null ? srcFilter.sharedMesh : null;
                    MeshRenderer mr = part.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = _plasmaMat;
                    mr.shadowCastingMode = ShadowCastingMode.On;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = LightProbeUsage.BlendProbes;
                    mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                    return part.transform;
                }

                // All five parts are checked before anything is built, so a partial template is
                // never left behind.
                for (int p = 0; p < 5; p++)
                {
                    src[p] = FindDeep(prefab.transform, "turret-plasma-lod0-" + p);
                    if (src[p] == null)
                    {
                        Plugin.Log.LogWarning("电浆炮: 预制体缺少部件 turret-plasma-lod0-" + p);
                        return;
                    }
                }
                MeshRenderer srcRenderer = src[0].GetComponent<MeshRenderer>();
                _plasmaMat = MakePlasmaMaterial(srcRenderer != null ? srcRenderer.sharedMaterial : null);

                GameObject tpl = new GameObject("plasma-tpl");
                tpl.layer = 0;
                // The template stays inactive so it is never rendered itself. CreateRig
                // instantiates it and activates each copy.
                tpl.SetActive(false);
                DontDestroyOnLoad(tpl);
                Transform root = tpl.transform;
                AddPart(root, 0, Vector3.zero);
                AddPart(root, 1, Vector3.zero);
                AddPart(root, 2, src[2].localPosition);
                GameObject gun = new GameObject("gun");
                gun.layer = 0;
                gun.transform.SetParent(root, false);
                // Parts 3 and 4 are placed relative to this pivot. A part at prefab position p
                // sits at p minus the pivot, so with no rotation it lands where the prefab had it,
                // and pitching the gun turns it about the pivot.
                gun.transform.localPosition = new Vector3(0f, C.PlasmaPivotY, C.PlasmaPivotZ);
                Vector3 pivot = gun.transform.localPosition;
                AddPart(gun.transform, 3, src[3].localPosition - pivot);
                AddPart(gun.transform, 4, src[4].localPosition - pivot);
                _plasmaTpl = tpl;
                Plugin.Log.LogInfo("电浆炮模型: 原版 turret-plasma lod0 五件（底座/围壳/活塞/炮身×2），缩放 " + C.PlasmaScale.ToString("0.00")
                    + "（高 " + 2.1632f.ToString("0.00") + "m、底径 " + 2.9276f.ToString("0.00") + "m），俯仰枢轴=(" + C.PlasmaPivotY + ", " + C.PlasmaPivotZ
                    + ")，贴图=原版 turret-plasma-lod0-a/n/s，shader=PBR Standard");
            }
            catch (Exception e)
            {
                // Cleared on failure so that CreateRig falls back to lasers and retries building
                // on the next rig.
                _plasmaTpl = null;
                Plugin.Log.LogError("电浆炮模型构建失败（塔顶沿用激光塔）: " + e);
            }
        }

        /// <summary>
        /// Allocates every per-turret and per-scan array and then builds the GameObject tree. Any
        /// exception returns null, and Update then retries on the next frame.
        /// </summary>
        private Rig CreateRig(PlanetFactory factory, int entityId)
        {
            try
            {
                GameObject root = new GameObject("hub-rig");
                root.layer = 0;
                Rig rig = new Rig { Root = root };
                int count = Mathf.Min(TurretCount, StationTurretGeometry.Slots.Length);
                rig.Turret = new Transform[count];
                rig.Angle = new float[count];
                rig.Speed = new float[count];
                // One beam slot for each turret and muzzle pair; LaserAim and LaserStop address it
                // as t times the muzzle count plus the barrel.
                rig.LaserId = new int[count * C.TurretMuzzles.Length];
                rig.FireCd = new float[count];
                rig.TargetEnemy = new int[count];
                rig.NoAmmo = new bool[count];
                rig.Gun = new Transform[count];
                rig.Space = new bool[count];
                rig.Candidates = new Tgt[CandidateSlots];
                rig.GIdx = new int[CandidateSlots];
                rig.AIdx = new int[CandidateSlots];
                rig.Lock = new float[count];
                rig.Ignore = new int[IgnoreSlots];
                rig.IgnoreAstro = new int[IgnoreSlots];
                rig.IgnoreT = new float[IgnoreSlots];
                rig.ScanTimer = 0f;

                // A self-drawn body chosen here is built at once; otherwise Update may build it
                // later, once the instanced render is gone.
                bool selfDraw = StationRender.WantSelfDraw(factory, entityId);
                MeshRenderer body, bodyFx;
                if (selfDraw && StationRender.BuildSelfBody(root.transform, out body, out bodyFx))
                {
                    rig.Body = body;
                    rig.BodyFx = bodyFx;
                }
                StationRender.LogRoute(selfDraw);
                if (_plasmaTpl == null) BuildPlasmaTemplate();

                int plasmaCount = 0;
                for (int i = 0; i < count; i++)
                {
                    TurretSlot slot = StationTurretGeometry.Slots[i];
                    GameObject turret = new GameObject("turret-" + i);
                    turret.layer = 0;
                    turret.transform.SetParent(root.transform, false);
                    turret.transform.localPosition = C.ScaleBody(slot.Pivot);
                    turret.transform.localRotation = Quaternion.Euler(0f, slot.Yaw, 0f);
                    // The first PlasmaTurretCount slots take plasma cannons when the template
                    // exists. Space mirrors that choice, so without a template every turret is a
                    // ground laser.
                    bool plasma = i < PlasmaTurretCount && _plasmaTpl != null;
                    rig.Gun[i] = null;
                    rig.Space[i] = plasma;
                    if (plasma)
                    {
                        // The cannon sits under the turret, so turret rotation turns the whole
                        // cannon and the gun child adds its own pitch.
                        GameObject cannon = Instantiate(_plasmaTpl, turret.transform, false);
                        cannon.name = "plasma";
                        cannon.transform.localPosition = new Vector3(0f, C.PlasmaLift, 0f);
                        cannon.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                        cannon.transform.localScale = Vector3.one * C.PlasmaScale;
                        cannon.SetActive(true);
                        // Only direct children are searched. Gun stays null for lasers, and Combat
                        // and Muzzle use that null to tell the two kinds apart.
                        rig.Gun[i] = cannon.transform.Find("gun");
                        plasmaCount++;
                    }
                    else
                    {
                        turret.AddComponent<MeshFilter>().sharedMesh = _turretMesh;
                        MeshRenderer mr = turret.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = _turretMats;
                        mr.shadowCastingMode = ShadowCastingMode.On;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = LightProbeUsage.BlendProbes;
                        mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                    }
                    rig.Turret[i] = turret.transform;
                    rig.FireCd[i] = 0f;
                    rig.TargetEnemy[i] = -1;
                    // Idle sweep speed varies per turret. The integer i × 37 % 11 spreads the
                    // factor between 0.62 and about 0.875; for i = 1, 37 % 11 = 4, which gives
                    // 0.62 + 0.28 × 4/11 ≈ 0.72.
                    rig.Speed[i] = C.TurretSweepSpeed * (0.62f + 0.28f * (i * 37 % 11 / 11f));
                    rig.Angle[i] = 0f;
                }
                if (plasmaCount > 0)
                {
                    Plugin.Log.LogInfo("塔顶武器: " + plasmaCount + " 座换成原版磁化电浆炮（只打空中/太空目标），基座 " + (count - plasmaCount)
                        + " 座仍是高频激光塔（只打地面）；警戒范围（0.9.47 起全部读原版 prefab）：基座对地 " + GroundRange().ToString("0")
                        + " m / 塔顶对空 " + AirRange().ToString("0") + " m / 塔顶对太空 " + SpaceRange().ToString("0")
                        + " m —— 黑雾只有进入对应范围才会被锁定攻击，且空中目标必须在站址切平面以上（中继站默认不打，见配置 Turret/AttackRelay）");
                }

                // The central beam is added only when StationBeam can provide its mesh and
                // material.
                if (StationBeam.Ensure())
                {
                    GameObject beam = new GameObject("beam");
                    beam.layer = 0;
                    beam.transform.SetParent(root.transform, false);
                    beam.transform.localPosition = StationBeam.LocalPos;
                    beam.transform.localScale = Vector3.one * StationBeam.LocalScale;
                    beam.AddComponent<MeshFilter>().sharedMesh = StationBeam.BeamMesh;
                    MeshRenderer mr = beam.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = StationBeam.BeamMaterial;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = LightProbeUsage.Off;
                    mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    rig.Beam = beam;
                }

                // At least one ring is built even when BeamRingCount is zero or negative.
                int ringCount = Mathf.Max(1, C.BeamRingCount);
                rig.BeamRing = new Transform[ringCount];
                for (int r = 0; r < ringCount; r++)
                {
                    GameObject ring = new GameObject("beam-ring-" + r);
                    ring.layer = 0;
                    ring.transform.SetParent(root.transform, false);
                    ring.AddComponent<MeshFilter>().sharedMesh = _beamRingMesh;
                    MeshRenderer mr = ring.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = _beamRingMats;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    mr.lightProbeUsage = LightProbeUsage.Off;
                    mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    rig.BeamRing[r] = ring.transform;
                }

                // Signal bands and cargo need the beam's source data. When it is missing, Signal
                // and Cargo stay null and Update skips both animations.
                if (StationBeam.Ready)
                {
                    int bandCount = Mathf.Max(1, C.SignalCount);
                    int slotCount = Mathf.Max(1, Mathf.RoundToInt(C.CargoPerBand));
                    rig.Signal = new Transform[bandCount];
                    rig.Cargo = new Transform[bandCount * slotCount];
                    float sourceHeight = Mathf.Max(0.001f, StationBeam.SourceHeight);
                    // Stretches the beam mesh to a 47.3 m column; a source height of 10 gives a
                    // scale of 4.73. baseY moves the mesh's lowest point onto SignalY0.
                    float heightScale = 47.3f / sourceHeight;
                    float widthScale = StationBeam.LocalScale * C.SignalWidthScale;
                    float baseY = C.SignalY0 - StationBeam.SourceMinY * heightScale;
                    for (int b = 0; b < bandCount; b++)
                    {
                        float bandAngle = Mathf.PI * 2f * b / bandCount;
                        GameObject band = new GameObject("signal-band-" + b);
                        band.layer = 0;
                        band.transform.SetParent(root.transform, false);
                        band.transform.localPosition = new Vector3(Mathf.Cos(bandAngle) * C.SignalR, baseY, Mathf.Sin(bandAngle) * C.SignalR);
                        band.transform.localRotation = Quaternion.Euler(0f, -bandAngle * Mathf.Rad2Deg, 0f);
                        GameObject meshGo = new GameObject("mesh") { layer = 0 };
                        meshGo.transform.SetParent(band.transform, false);
                        meshGo.transform.localScale = new Vector3(widthScale, heightScale, widthScale);
                        meshGo.AddComponent<MeshFilter>().sharedMesh = StationBeam.BeamMesh;
                        MeshRenderer mr = meshGo.AddComponent<MeshRenderer>();
                        Material signalMat = StationBeam.SignalMaterial(b);
                        mr.sharedMaterial = signalMat != null ? signalMat : StationBeam.BeamMaterial;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = LightProbeUsage.Off;
                        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        rig.Signal[b] = band.transform;
                    }
                    for (int ci = 0; ci < rig.Cargo.Length; ci++)
                    {
                        GameObject cargo = new GameObject("cargo-" + ci);
                        cargo.layer = 0;
                        cargo.transform.SetParent(root.transform, false);
                        cargo.AddComponent<MeshFilter>().sharedMesh = StationMesh.GetCargoMesh();
                        MeshRenderer mr = cargo.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = StationMesh.CargoMaterials();
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = LightProbeUsage.Off;
                        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        rig.Cargo[ci] = cargo.transform;
                    }
                    Plugin.Log.LogInfo("传输带: " + bandCount + " 条（半径 " + C.SignalR + "m，" + C.SignalY0 + "~" + C.SignalY1.ToString("0.0") + "m，每条宽约 "
                        + (5f * widthScale).ToString("0.00") + "m）+ 货箱光点 " + rig.Cargo.Length + " 个");
                }

                // The shield is always created. Update turns its renderer on and off with power,
                // and CleanupUnseen or ClearAll destroy it with the root.
                GameObject shield = new GameObject("shield") { layer = 0 };
                shield.transform.SetParent(root.transform, false);
                shield.AddComponent<MeshFilter>().sharedMesh = _shieldMesh;
                MeshRenderer shieldRend = shield.AddComponent<MeshRenderer>();
                shieldRend.sharedMaterials = _shieldMats;
                shieldRend.shadowCastingMode = ShadowCastingMode.Off;
                shieldRend.receiveShadows = false;
                shieldRend.lightProbeUsage = LightProbeUsage.Off;
                shieldRend.reflectionProbeUsage = ReflectionProbeUsage.Off;
                rig.Shield = shieldRend;
                return rig;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("创建炮塔挂点失败: " + e);
                return null;
            }
        }

        /// <summary>
        /// Idle spin: the angle grows without bound and is applied as yaw only, so any pitch left
        /// from aiming is dropped.
        /// </summary>
        private static void SweepOne(Rig rig, int t, float dt)
        {
            rig.Angle[t] += rig.Speed[t] * dt;
            float yaw = StationTurretGeometry.Slots[t].Yaw + rig.Angle[t];
            rig.Turret[t].localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Fills buf with the enemies this hub may engage, nearest first kept when the buffer is
        /// full, and returns how many. Planet enemies come first, then hive enemies from the space
        /// sector expressed in planet-local coordinates; both use the planet centre as origin, so
        /// the hub's up is its position direction.
        /// </summary>
        private static int Scan(PlanetFactory factory, Vector3 origin, Tgt[] buf)
        {
            if (buf == null || factory.enemyPool == null) return 0;
            EnemyData[] enemies = factory.enemyPool;
            int n = 0;
            int cursor = Mathf.Min(enemies.Length, factory.enemyCursor);
            float groundRange = GroundRange();
            float airRange = AirRange();
            float spaceRange = SpaceRange();
            // Coordinate sanity bound: 6000 m, or 1.5 times the space range if that is larger.
            // Anything outside it on any axis is ignored.
            float limit = Mathf.Max(6000f, spaceRange * 1.5f);
            Vector3 up = origin.sqrMagnitude > 1e-06f ? origin.normalized : Vector3.up;
            float radius = factory.planet != null ? factory.planet.realRadius : 200f;

            for (int x = 1; x < cursor; x++)
            {
                EnemyData enemy = enemies[x];
                if (enemy.id != x || enemy.id <= 0 || enemy.isInvincible) continue;
                Vector3 pos = (Vector3)enemy.pos;
                if (Mathf.Abs(pos.x) > limit || Mathf.Abs(pos.z) > limit || Mathf.Abs(pos.y) > limit) continue;
                Vector3 rel = pos - origin;
                float height = Vector3.Dot(rel, up);
                // Two specific proto ids, or anything at least PlasmaAirHeight above the hub's
                // tangent plane, count as air targets for the plasma turrets; all others are
                // ground targets for the lasers.
                bool air = enemy.protoId == 8129 || enemy.protoId == 8130 || height >= C.PlasmaAirHeight;
                float dist;
                if (air)
                {
                    dist = rel.magnitude;
                }
                else
                {
                    // Ground distance is the arc along a sphere of planet radius between the hub's
                    // and the enemy's directions; at radius 200 and 0.1 rad apart that is 20 m.
                    float len = pos.magnitude;
                    float cos = len > 0.0001f ? Vector3.Dot(up, pos / len) : 1f;
                    dist = radius * Mathf.Acos(Mathf.Clamp(cos, -1f, 1f));
                }
                float range = air ? airRange : groundRange;
                if (air)
                {
                    // Air targets may be at most 3 m below the hub's tangent plane.
                    if (height < -3f) continue;
                }
                else if (height < -(dist * dist) / (2f * radius) - 12f)
                {
                    continue;
                }
                if (dist > range) continue;
                Tgt tg = default(Tgt);
                tg.Id = x;
                tg.Pos = pos;
                tg.Air = air;
                tg.Height = height;
                // Ranking always uses straight-line distance, even for ground targets that were
                // range-checked by arc length.
                tg.Dist2 = rel.sqrMagnitude;
                AddTgt(buf, ref n, in tg);
            }

            // Sector pass: only hive enemies around this planet's star are considered, and relay
            // enemies only when AttackRelay is on. Each position is converted from its own astro
            // frame to universe coordinates and then into the planet's frame.
            SpaceSector sector = factory.sector;
            if (sector == null || sector.enemyPool == null) return n;
            EnemyData[] spaceEnemies = sector.enemyPool;
            int spaceCursor = Mathf.Min(spaceEnemies.Length, sector.enemyCursor);
            float planetRadius = factory.planet != null ? factory.planet.realRadius : 200f;
            Vector3 zenith = up;
            int hiveCount = 0;
            int inRange = 0;
            int badCoord = 0;
            int sunk = 0;
            float nearD2 = float.MaxValue;
            float nearAlt = 0f;
            VectorLF3 uPos = default(VectorLF3);
            VectorLF3 planetLocal = default(VectorLF3);
            for (int i = 1; i < spaceCursor; i++)
            {
                ref EnemyData enemy = ref spaceEnemies[i];
                if (enemy.id != i || enemy.id <= 0 || enemy.isInvincible || !sector.IsHiveAstro(enemy.originAstroId)) continue;
                if (sector.dfHivesByAstro != null)
                {
                    // The hive index is the origin astro id minus 1000000; ids outside the array
                    // skip the star check rather than the enemy.
                    int hiveIndex = enemy.originAstroId - 1000000;
                    if (hiveIndex >= 0 && hiveIndex < sector.dfHivesByAstro.Length)
                    {
                        EnemyDFHiveSystem hive = sector.dfHivesByAstro[hiveIndex];
                        if (hive != null && hive.starData != null && hive.starData.id != factory.planet.star.id) continue;
                    }
                }
                if (enemy.dfRelayId > 0 && !Plugin.AttackRelay) continue;
                hiveCount++;
                VectorLF3 localPos = enemy.pos;
                sector.TransformFromAstro_ref(enemy.astroId, ref uPos, ref localPos);
                sector.InverseTransformToAstro_ref(factory.planet.astroId, ref uPos, ref planetLocal);
                Vector3 pos = (Vector3)planetLocal;
                if (pos.sqrMagnitude < 0.0001f || Mathf.Abs(pos.x) > limit || Mathf.Abs(pos.z) > limit || Mathf.Abs(pos.y) > limit)
                {
                    badCoord++;
                    continue;
                }
                // Altitude above the planet radius; anything more than 5 m below the surface is
                // counted as sunk and dropped.
                float alt = pos.magnitude - planetRadius;
                if (alt < -5f)
                {
                    sunk++;
                    continue;
                }
                // The nearest hive enemy is tracked for the log before the zenith and range
                // filters, so the log can show one that is still out of reach.
                float d2 = (pos - origin).sqrMagnitude;
                if (d2 < nearD2)
                {
                    nearD2 = d2;
                    nearAlt = alt;
                }
                // Sector targets must be above the hub's horizontal plane and within the space
                // range in a straight line; the air range does not apply here.
                if (Vector3.Dot(pos - origin, zenith) < 0f || d2 > spaceRange * spaceRange) continue;
                inRange++;
                Tgt tg = default(Tgt);
                tg.Id = i;
                tg.AstroId = enemy.originAstroId;
                tg.Pos = pos;
                tg.Air = true;
                tg.Height = alt;
                tg.Dist2 = d2;
                AddTgt(buf, ref n, in tg);
            }
            LogSpaceScan(spaceCursor, hiveCount, inRange, badCoord, sunk, nearD2, nearAlt, spaceRange);
            return n;
        }

        /// <summary>
        /// Computes the ranges once from turret prefabs. Ground is the shield radius plus the laser
        /// range, measured from the shell; air is the plasma range times TurretRangeScale; space is
        /// the unscaled space range. Each falls back to its constant when the prefab gives 0.
        /// </summary>
        private static void EnsureRanges()
        {
            if (_rangesReady) return;
            // The flag is set before reading, so an empty or failed read is not retried and its
            // fallbacks stay for the process.
            _rangesReady = true;
            float laser = PrefabTurretRange(ETurretType.Laser, false);
            float plasma = PrefabTurretRange(ETurretType.Plasma, false);
            float space = PrefabTurretRange(ETurretType.Plasma, true);
            _groundRange = laser > 0f ? ShieldRadius + laser : C.TurretRange;
            _airRange = plasma > 0f ? plasma * C.TurretRangeScale : C.TurretRangeAir;
            _spaceRange = space > 0f ? space : C.TurretRangeSpace;
            if (_rangeLogged) return;
            _rangeLogged = true;
            Plugin.Log.LogInfo("炮塔警戒范围: 基座激光(对地)=" + _groundRange.ToString("0") + " m（外壳 " + ShieldRadius.ToString("0") + " m + 原版激光塔 "
                + laser.ToString("0") + " m" + (laser > 0f ? "" : "【读不到，用兜底】") + "，按**地表弧长**量） / 塔顶电浆(对空)="
                + _airRange.ToString("0") + " m（原版磁化电浆炮 " + plasma.ToString("0") + " m" + (plasma > 0f ? "" : "【读不到，用兜底】")
                + " × " + C.TurretRangeScale.ToString("0.##") + "，按直线距离量） / 星区(太空)=" + _spaceRange.ToString("0")
                + " m（prefab turretSpaceAttackRange=" + space.ToString("0")
                + (space > 0f ? "" : "【读不到，退到兜底常量 " + C.TurretRangeSpace.ToString("0") + "】")
                + "，不缩放）；地面目标必须在地平线上；空中目标必须在站址天顶以上");
            DumpTurretPrefabs();
        }

        /// <summary>
        /// Logs the names and ranges of every laser, plasma and missile turret item; it has no
        /// other effect.
        /// </summary>
        private static void DumpTurretPrefabs()
        {
            try
            {
                ItemProto[] items = LDB.items?.dataArray;
                if (items == null) return;
                StringBuilder sb = new StringBuilder("[炮塔 prefab 扫描]");
                int found = 0;
                for (int i = 0; i < items.Length; i++)
                {
                    ItemProto item = items[i];
                    if (item == null || item.prefabDesc == null || !item.prefabDesc.isTurret) continue;
                    ETurretType kind = item.prefabDesc.turretType;
                    if (kind != ETurretType.Plasma && kind != ETurretType.Missile && kind != ETurretType.Laser) continue;
                    sb.Append(" | ").Append(item.name).Append("(").Append(kind).Append(")")
                        .Append(" 对地=").Append(item.prefabDesc.turretMaxAttackRange.ToString("0"))
                        .Append(" 太空=").Append(item.prefabDesc.turretSpaceAttackRange.ToString("0"));
                    found++;
                }
                Plugin.Log.LogInfo(found > 0 ? sb.ToString() : "炮塔 prefab 扫描: 一个都没扫到（LDB 未就绪？）");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("炮塔 prefab 扫描失败: " + e.Message);
            }
        }

        private static float GroundRange()
        {
            EnsureRanges();
            return _groundRange;
        }

        /// <summary>
        /// Public read access for other code; the first read anywhere triggers EnsureRanges.
        /// </summary>
        public static float GroundRangeMeters
        {
            get { return GroundRange(); }
        }

        private static float AirRange()
        {
            EnsureRanges();
            return _airRange;
        }

        private static float SpaceRange()
        {
            EnsureRanges();
            return _spaceRange;
        }

        /// <summary>
        /// Returns the largest ground or space range among matching turret items. Asking for plasma
        /// also accepts missile turrets. A result under 5 m becomes 0, which callers treat as no
        /// data. An exception keeps whatever maximum was found before it.
        /// </summary>
        private static float PrefabTurretRange(ETurretType type, bool space)
        {
            float best = 0f;
            try
            {
                ItemProto[] items = LDB.items?.dataArray;
                if (items != null)
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        ItemProto item = items[i];
                        if (item == null || item.prefabDesc == null || !item.prefabDesc.isTurret) continue;
                        ETurretType kind = item.prefabDesc.turretType;
                        bool match = type == ETurretType.Plasma
                            ? kind == ETurretType.Plasma || kind == ETurretType.Missile
                            : kind == type;
                        if (!match) continue;
                        float range = space ? item.prefabDesc.turretSpaceAttackRange : item.prefabDesc.turretMaxAttackRange;
                        if (range > best) best = range;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("读取原版炮塔射程失败（" + type + "）: " + e.Message);
            }
            if (best < 5f) best = 0f;
            return best;
        }

        /// <summary>
        /// Logs at most once every 5 s while a hive enemy has a usable position, otherwise every 30
        /// s, and stays silent when no hive enemy passed the filters.
        /// </summary>
        private static void LogSpaceScan(int poolCursor, int hiveCount, int inRange, int badCoord, int sunk, float nearD2, float nearAlt, float range)
        {
            if (hiveCount <= 0) return;
            bool hasNear = nearD2 < float.MaxValue;
            float now = Time.time;
            if (now < _spaceLogT + (hasNear ? 5f : 30f)) return;
            _spaceLogT = now;
            string nearest;
            if (hasNear) nearest = Mathf.Sqrt(nearD2).ToString("0") + " m（离地 " + nearAlt.ToString("0") + " m）";
            else if (badCoord > 0) nearest = "无（" + badCoord + " 个换算后不在行星本地范围）";
            else if (sunk > 0) nearest = "无（" + sunk + " 个已沉进行星体）";
            else nearest = "无";
            Plugin.Log.LogInfo("星区扫描: 池=" + poolCursor + " 母巢目标=" + hiveCount + " 最近=" + nearest + " 塔顶太空射程="
                + range.ToString("0") + " m 进入范围=" + inRange);
        }

        /// <summary>
        /// Appends until the buffer is full, then replaces the farthest entry if the new target is
        /// nearer. The buffer ends up holding the nearest targets in no particular order; with
        /// buffer distances 100, 900 and 400, a new one at 300 replaces the 900 entry.
        /// </summary>
        private static void AddTgt(Tgt[] buf, ref int n, in Tgt t)
        {
            if (n < buf.Length)
            {
                buf[n++] = t;
                return;
            }
            int farthest = 0;
            for (int i = 1; i < n; i++)
            {
                if (buf[i].Dist2 > buf[farthest].Dist2) farthest = i;
            }
            if (t.Dist2 < buf[farthest].Dist2) buf[farthest] = t;
        }

        /// <summary>
        /// Looks in the sector pool when astroId is positive and in the planet pool otherwise. The
        /// slot must still carry the same id and must not be invincible.
        /// </summary>
        private static bool Alive(PlanetFactory factory, int id, int astroId)
        {
            if (factory == null || id <= 0) return false;
            if (astroId > 0)
            {
                SpaceSector sector = factory.sector;
                if (sector == null || sector.enemyPool == null || id >= sector.enemyPool.Length) return false;
                return sector.enemyPool[id].id == id && !sector.enemyPool[id].isInvincible;
            }
            EnemyData[] enemies = factory.enemyPool;
            if (enemies == null || id >= enemies.Length) return false;
            return enemies[id].id == id && !enemies[id].isInvincible;
        }

        /// <summary>
        /// Hashes id and astro into a slot. Id 5 with astro 0 gives 155 % 8 = 3. A later target
        /// hashing to the same slot overwrites it and ends that target's hold early.
        /// </summary>
        private static void IgnoreAdd(Rig rig, int id, int astroId)
        {
            if (id <= 0 || rig.Ignore == null) return;
            int slot = (id * 31 + astroId) % rig.Ignore.Length;
            rig.Ignore[slot] = id;
            rig.IgnoreAstro[slot] = astroId;
            rig.IgnoreT[slot] = Time.time + IgnoreSeconds;
        }

        /// <summary>
        /// True only while the same slot still holds this exact id and astro pair and its expiry
        /// time is in the future.
        /// </summary>
        private static bool Ignored(Rig rig, int id, int astroId)
        {
            if (rig.Ignore == null || id <= 0) return false;
            int slot = (id * 31 + astroId) % rig.Ignore.Length;
            return rig.Ignore[slot] == id && rig.IgnoreAstro[slot] == astroId && Time.time < rig.IgnoreT[slot];
        }

        /// <summary>
        /// Plasma cannons fire from a point on the pitched gun, lasers from a point on the turret
        /// body.
        /// </summary>
        private static Vector3 Muzzle(Rig rig, int t)
        {
            Transform gun = rig.Gun != null ? rig.Gun[t] : null;
            if (gun != null) return gun.TransformPoint(new Vector3(0f, C.PlasmaMuzzleY, C.PlasmaMuzzleZ));
            return rig.Turret[t].TransformPoint(new Vector3(0f, C.TurretMuzzleY, C.TurretMuzzleZ));
        }

        /// <summary>
        /// Per-frame combat for one hub. It requires a skill system, turrets and beam slots, and
        /// StationDrill.Working must report true; otherwise all turrets sweep.
        /// </summary>
        private void Combat(PlanetFactory factory, StationComponent sc, Rig rig, float dt)
        {
            if (factory == null || factory.enemyPool == null || factory.skillSystem == null || rig.Turret == null || rig.LaserId == null)
            {
                SweepAll(rig, dt);
                return;
            }
            _ss = factory.skillSystem;
            if (!StationDrill.Working(factory, sc))
            {
                SweepAll(rig, dt);
                LogTowerPower(factory, sc);
                return;
            }
            // Called every frame, but LogTowerPower only writes when power or total supply
            // changes.
            LogTowerPower(factory, sc);

            rig.ScanTimer -= dt;
            // Rescans every 0.35 s, or on the next frame after a dead target or a give-up zeroes
            // the timer.
            if (rig.ScanTimer <= 0f)
            {
                rig.ScanTimer = 0.35f;
                rig.CandCount = Scan(factory, rig.Root.transform.position, rig.Candidates);
                rig.GN = 0;
                rig.AN = 0;
                // Ignored targets stay in Candidates but are left out of both index lists, so no
                // turret picks them until the next rescan after their hold runs out.
                for (int k = 0; k < rig.CandCount; k++)
                {
                    if (Ignored(rig, rig.Candidates[k].Id, rig.Candidates[k].AstroId)) continue;
                    if (rig.Candidates[k].Air) rig.AIdx[rig.AN++] = k;
                    else rig.GIdx[rig.GN++] = k;
                }
            }

            for (int t = 0; t < rig.Turret.Length; t++)
            {
                bool space = rig.Space[t];
                int count = space ? rig.AN : rig.GN;
                // A turret with nothing of its kind in range stops its beams, sweeps and drops its
                // target.
                if (count <= 0)
                {
                    LaserStop(rig, t);
                    SweepOne(rig, t, dt);
                    rig.TargetEnemy[t] = -1;
                    continue;
                }
                // Turrets share targets round-robin in scan order. With 3 air targets, turret 4
                // takes AIdx[1].
                int idx = space ? rig.AIdx[t % count] : rig.GIdx[t % count];
                Tgt tg = rig.Candidates[idx];
                // A target that died between scans releases the turret and forces a rescan next
                // frame.
                if (!Alive(factory, tg.Id, tg.AstroId))
                {
                    rig.TargetEnemy[t] = -1;
                    LaserStop(rig, t);
                    SweepOne(rig, t, dt);
                    rig.ScanTimer = 0f;
                    continue;
                }
                if (rig.TargetEnemy[t] != tg.Id)
                {
                    rig.TargetEnemy[t] = tg.Id;
                    rig.Lock[t] = 0f;
                }

                // Target position in the root's frame relative to the turret pivot. Yaw 0 faces
                // +Z, and the elevation angle is negated for the Euler X rotation; both parts turn
                // at up to 220° per second.
                Vector3 local = rig.Root.transform.InverseTransformPoint(tg.Pos) - rig.Turret[t].localPosition;
                float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                float flat = Mathf.Sqrt(local.x * local.x + local.z * local.z);
                float pitch = -Mathf.Atan2(local.y, Mathf.Max(0.001f, flat)) * Mathf.Rad2Deg;
                Quaternion aim = Quaternion.Euler(pitch, yaw, 0f);
                float step = 220f * dt;
                rig.Turret[t].localRotation = Quaternion.RotateTowards(rig.Turret[t].localRotation, aim, step);
                Transform gun = rig.Gun[t];
                Quaternion gunAim = Quaternion.Euler(-pitch, 0f, 0f);
                if (gun != null) gun.localRotation = Quaternion.RotateTowards(gun.localRotation, gunAim, step);

                // Within 9° for the turret and 14° for the gun counts as on target. Until then
                // beams are stopped and, because of the continue, the fire cooldown does not count
                // down.
                bool aligned = Quaternion.Angle(rig.Turret[t].localRotation, aim) <= 9f
                    && (gun == null || Quaternion.Angle(gun.localRotation, gunAim) <= 14f);
                if (!aligned)
                {
                    LaserStop(rig, t);
                    continue;
                }

                // Only laser turrets draw beams, and only while the station holds enough energy
                // for one shot. Beam errors are logged once and do not stop damage.
                if (gun == null)
                {
                    if (sc.energy < C.LaserShotEnergy)
                    {
                        LaserStop(rig, t);
                    }
                    else
                    {
                        try
                        {
                            for (int barrel = 0; barrel < C.TurretMuzzles.Length; barrel++)
                                LaserAim(factory, rig, t, barrel, tg.Pos);
                        }
                        catch (Exception e)
                        {
                            if (!_laserErr)
                            {
                                _laserErr = true;
                                Plugin.Log.LogError("原版激光射线更新失败（射线停用，伤害照常）: " + e);
                            }
                        }
                    }
                }

                rig.FireCd[t] -= dt;
                if (rig.FireCd[t] > 0f) continue;
                // The cooldown resets before the ammo checks, so a turret that cannot pay waits a
                // full interval before trying again.
                rig.FireCd[t] = space ? C.TurretFireIntervalSpace : C.TurretFireInterval;
                // Base damage times the energy-weapon tech multiplier times the configured
                // multiplier, rounded and at least 1; base 10 × 1.2 × 1.5 gives 18.
                int damage = Mathf.RoundToInt((space ? C.TurretDamageSpace : C.TurretDamage) * MiningTech.EnergyWeaponMul * Plugin.DamageMul);
                if (damage < 1) damage = 1;

                if (space)
                {
                    // NoAmmo fires nothing. Failed falls back to instant damage through Fire.
                    // Fired leaves the damage to the projectile's hit.
                    ShotResult shot = PlasmaShot(factory, sc, rig, t, in tg, damage);
                    if (shot == ShotResult.NoAmmo) continue;
                    if (shot == ShotResult.Failed) Fire(factory, tg.Id, tg.AstroId, damage, sc.entityId);
                    else LogPlasmaDamage(damage);
                    // A true result means the target was given up, so the turret goes back to
                    // sweeping this frame.
                    if (NoteShot(rig, t, in tg, rig.FireCd[t])) SweepOne(rig, t, dt);
                }
                else if (sc.energy < C.LaserShotEnergy)
                {
                    if (rig.NoAmmo != null && t < rig.NoAmmo.Length && !rig.NoAmmo[t])
                    {
                        rig.NoAmmo[t] = true;
                        if (!_laserNoAmmoLogged)
                        {
                            _laserNoAmmoLogged = true;
                            Plugin.Log.LogInfo("基座激光停火: 站 id=" + sc.id + " 电量不足（" + sc.energy + " J < 每发 " + C.LaserShotEnergy
                                + " J）——接电网 / 建在地热上 / 往左列第 " + (C.FuelSlot + 1) + " 格补氘核燃料棒（核电 "
                                + StationNuclear.PowerMw.ToString("0.#") + " MW）即可");
                        }
                    }
                }
                else
                {
                    if (rig.NoAmmo != null && t < rig.NoAmmo.Length) rig.NoAmmo[t] = false;
                    // Energy is paid and clamped at zero before the damage is applied.
                    sc.energy -= C.LaserShotEnergy;
                    if (sc.energy < 0L) sc.energy = 0L;
                    Fire(factory, tg.Id, tg.AstroId, damage, sc.entityId);
                    if (NoteShot(rig, t, in tg, rig.FireCd[t])) SweepOne(rig, t, dt);
                }
            }
        }

        /// <summary>
        /// Lock grows by the turret's fire interval on each shot taken, so it counts firing time.
        /// Past LockGiveUpSeconds the target goes on the ignore ring and the turret
        /// is released, and the scan timer is zeroed so the next frame rescans. Returns true only
        /// on give-up.
        /// </summary>
        private bool NoteShot(Rig rig, int t, in Tgt tg, float interval)
        {
            if (rig.Lock == null || t >= rig.Lock.Length) return false;
            // With a 0.5 s interval and a 10 s limit, the lock is exactly 10 after 20 shots, which
            // does not exceed the limit, so the 21st shot gives up.
            rig.Lock[t] += interval;
            if (rig.Lock[t] <= LockGiveUpSeconds) return false;
            rig.Lock[t] = 0f;
            IgnoreAdd(rig, tg.Id, tg.AstroId);
            LaserStop(rig, t);
            rig.TargetEnemy[t] = -1;
            rig.ScanTimer = 0f;
            if (!_giveUpLogged)
            {
                _giveUpLogged = true;
                Plugin.Log.LogInfo("炮塔目标放弃: enemyId=" + tg.Id + (tg.AstroId <= 0 ? "" : " astroId=" + tg.AstroId)
                    + " 连续开火 " + LockGiveUpSeconds.ToString("0") + "s 仍未击毁（判定为打不动的目标），拉黑 "
                    + IgnoreSeconds.ToString("0") + "s 后重新选目标");
            }
            return true;
        }

        /// <summary>
        /// Stops every beam of the rig and advances each turret's idle spin.
        /// </summary>
        private void SweepAll(Rig rig, float dt)
        {
            if (rig.Turret == null) return;
            for (int t = 0; t < rig.Turret.Length; t++)
            {
                LaserStop(rig, t);
                SweepOne(rig, t, dt);
            }
        }

        /// <summary>
        /// Sector enemies are damaged through DamageObject with a caster carrying only the planet's
        /// astro id. Planet enemies go through DamageGroundObjectByLocalCaster, with the station
        /// entity as caster when its slot is live and 0 otherwise. Any exception switches the whole
        /// component to sweep-only.
        /// </summary>
        private void Fire(PlanetFactory factory, int enemyId, int astroId, int dmg, int casterEntityId)
        {
            try
            {
                if (astroId > 0)
                {
                    SkillTarget spaceTarget = new SkillTarget { type = ETargetType.Enemy, id = enemyId, astroId = astroId };
                    SkillTarget spaceCaster = new SkillTarget
                    {
                        type = ETargetType.None,
                        id = 0,
                        astroId = factory.planet != null ? factory.planet.astroId : 0
                    };
                    factory.skillSystem.DamageObject(dmg, 1, ref spaceTarget, ref spaceCaster);
                    return;
                }
                SkillTargetLocal target = default(SkillTargetLocal);
                target.type = ETargetType.Enemy;
                target.id = enemyId;
                SkillTargetLocal caster = default(SkillTargetLocal);
                caster.type = ETargetType.None;
                caster.id = casterEntityId > 0 && factory.entityPool != null && casterEntityId < factory.entityPool.Length
                    && factory.entityPool[casterEntityId].id == casterEntityId ? casterEntityId : 0;
                factory.skillSystem.DamageGroundObjectByLocalCaster(factory, dmg, 1, ref target, ref caster);
            }
            catch (Exception e)
            {
                _combatFailed = true;
                Plugin.Log.LogError("炮塔开火失败（已停用实战逻辑，炮塔恢复扫掠）: " + e);
            }
        }

        /// <summary>
        /// Logs the station's power supply and what both weapon groups would draw at full rate,
        /// only when the powered flag or the total supply changes.
        /// </summary>
        private void LogTowerPower(PlanetFactory factory, StationComponent sc)
        {
            if (sc == null) return;
            bool powered = StationDrill.Powered(sc.entityId, -1);
            bool gridOn = StationDrill.GridOn(sc.entityId, -1);
            float geoMw = StationDrill.GeoPowerMw(sc.entityId, factory.planet != null ? factory.planet.id : -1);
            float gridMw = gridOn ? StationDrill.GridDrawMw(factory, sc) : 0f;
            float nuclearMw = StationNuclear.OutputMw(sc);
            float totalMw = geoMw + gridMw + nuclearMw;
            // Packs the powered flag into a 10000 offset, so 12.3 MW while powered gives 10012.3;
            // a change of at least 0.1 in the key logs again.
            float key = (powered ? 1f : 0f) * 10000f + totalMw;
            if (Mathf.Abs(key - _towerKey) < 0.1f) return;
            _towerKey = key;

            // Full-rate plasma draw is turret count divided by fire interval, times shot energy,
            // in MW: 10 turrets at 0.5 s and 2,000,000 J per shot need 40 MW. The interval is
            // floored at 0.05 s to avoid dividing by zero.
            float plasmaNeedMw = PlasmaTurretCount / Mathf.Max(0.05f, C.TurretFireIntervalSpace) * C.PlasmaShotEnergy / 1e6f;
            string source = !powered ? "断电（塔顶停火）" : gridOn ? "电网+地热" : nuclearMw > 0.01f ? "核电" : "地热自供电";
            Plugin.Log.LogInfo("塔顶供电: " + source + " · 地热 " + geoMw.ToString("0.00") + "MW"
                + (gridOn ? " + 电网 " + gridMw.ToString("0.0") + "MW" : "")
                + (nuclearMw > 0.01f ? " + 核电 " + nuclearMw.ToString("0.0") + "MW" : "")
                + " = " + totalMw.ToString("0.0") + "MW · 电浆弹 " + (C.PlasmaShotEnergy / 1e6f).ToString("0.##")
                + "MJ/发，18 座满速需 " + plasmaNeedMw.ToString("0.0") + "MW"
                + (powered
                    ? (totalMw >= plasmaNeedMw
                        ? "（够用，满火力）"
                        : "（不足，按功率降速 → 约 " + (totalMw * 1e6f / C.PlasmaShotEnergy).ToString("0.0") + " 发/s）")
                    : ""));

            // The laser estimate assumes four turrets regardless of the real slot count.
            float laserCount = Mathf.Max(1, 4);
            float laserNeedMw = laserCount / Mathf.Max(0.05f, C.TurretFireInterval) * C.LaserShotEnergy / 1e6f;
            Plugin.Log.LogInfo("基座供电: 激光 " + (C.LaserShotEnergy / 1e6f).ToString("0.##") + "MJ/发，" + laserCount.ToString("0")
                + " 座满速需 " + laserNeedMw.ToString("0.0") + "MW"
                + (powered
                    ? (totalMw >= laserNeedMw
                        ? "（够用）"
                        : "（不足，按功率降速 → 约 " + (totalMw * 1e6f / C.LaserShotEnergy).ToString("0.0") + " 发/s）")
                    : "（断电）")
                + "｜塔顶+基座合计满速 " + (plasmaNeedMw + laserNeedMw).ToString("0.0") + "MW，当前供电 " + totalMw.ToString("0.0") + "MW"
                + (totalMw >= plasmaNeedMw + laserNeedMw
                    ? "（刚够两条线满火力）"
                    : "（缺 " + (plasmaNeedMw + laserNeedMw - totalMw).ToString("0.0") + "MW）"));
        }

        /// <summary>
        /// Logs the per-shot plasma damage only when the tech multiplier changes by at least 0.001.
        /// </summary>
        private void LogPlasmaDamage(int dmg)
        {
            float mul = MiningTech.EnergyWeaponMul;
            if (Mathf.Abs(mul - _plasmaMul) < 0.001f) return;
            _plasmaMul = mul;
            Plugin.Log.LogInfo("电浆炮: 能量武器 科技 Lv" + MiningTech.EnergyTechLevel + " ×" + mul.ToString("0.00") + " → 塔顶单发 " + dmg
                + " 伤害（与激光塔同吃原版「能量武器伤害」升级，本级 +" + (MiningTech.EnergyTechStep * 100f).ToString("0.#") + "%）");
        }

        /// <summary>
        /// Launches one plasma projectile into the skill system's turret plasma pool. It returns
        /// Failed when a dependency is missing or an exception occurs, so the caller falls back to
        /// instant damage. It returns NoAmmo when station energy is below the shot cost. Energy is
        /// taken only after the projectile is added.
        /// </summary>
        private ShotResult PlasmaShot(PlanetFactory factory, StationComponent sc, Rig rig, int t, in Tgt tg, int dmg)
        {
            SkillSystem skills = factory.skillSystem;
            SpaceSector sector = factory.sector;
            if (skills == null || sector == null || sc == null || factory.planet == null) return ShotResult.Failed;
            DataPoolRenderer<GeneralProjectile> plasmas = skills.turretPlasmas;
            if (plasmas == null || plasmas.buffer == null) return ShotResult.Failed;

            if (sc.energy < C.PlasmaShotEnergy)
            {
                if (rig.NoAmmo != null && t < rig.NoAmmo.Length && !rig.NoAmmo[t])
                {
                    rig.NoAmmo[t] = true;
                    if (!_noAmmoLogged)
                    {
                        _noAmmoLogged = true;
                        Plugin.Log.LogInfo("电浆炮停火: 站 id=" + sc.id + " 电量不足（" + sc.energy + " J < 每发 " + C.PlasmaShotEnergy
                            + " J）——接电网 / 建在地热上 / 往左列第 " + (C.FuelSlot + 1) + " 格补氘核燃料棒（核电 "
                            + StationNuclear.PowerMw.ToString("0.#") + " MW）即可");
                    }
                }
                return ShotResult.NoAmmo;
            }
            if (rig.NoAmmo != null && t < rig.NoAmmo.Length) rig.NoAmmo[t] = false;

            int casterId = sc.entityId;
            if (casterId <= 0) return ShotResult.Failed;

            try
            {
                int planetAstroId = factory.planet.astroId;
                SkillTarget target = new SkillTarget
                {
                    type = ETargetType.Enemy,
                    id = tg.Id,
                    astroId = tg.AstroId > 0 ? tg.AstroId : planetAstroId
                };
                VectorLF3 targetUPos = default(VectorLF3);
                Vector3 targetVel = default(Vector3);
                // The skill system supplies the target's universe position and velocity; an
                // unknown target counts as Failed.
                if (!skills.GetObjectUPositionAndVelocity(ref target, ref targetUPos, ref targetVel)) return ShotResult.Failed;

                Vector3 muzzle = Muzzle(rig, t);
                // The muzzle moves from planet-local to universe space through the planet's
                // position and rotation. It is pulled back by one 1/60 s step of the planet's own
                // velocity at that point.
                AstroData astro = sector.galaxyAstros[planetAstroId];
                Vector3 muzzleVel = default(Vector3);
                astro.VelocityU(ref muzzle, ref muzzleVel);
                VectorLF3 start = astro.uPos + Maths.QRotateLF(astro.uRot, (VectorLF3)muzzle) - (VectorLF3)muzzleVel * 0.01666666753590107;
                Vector3 delta = (Vector3)(targetUPos - start);
                double dist = Math.Sqrt((double)delta.x * delta.x + (double)delta.y * delta.y + (double)delta.z * delta.z);
                // Speed is five times the distance, clamped to 200 to 20000, so flight lasts about
                // 0.2 s from 40 m to 4000 m. At 1000 m the speed is 5000 and flight is 0.2 - 1/60
                // ≈ 0.183 s; at 10 m the speed is 200 and flight is about 0.033 s.
                double speed = dist * 5d;
                if (speed < 200d) speed = 200d;
                else if (speed > 20000d) speed = 20000d;
                float flight = (float)(dist / speed) - 0.016666668f;
                if (flight < 0.001f) flight = 0.001f;

                // For hive targets the aim point also moves along the star direction by the hive
                // orbit's estimated offset over the flight time.
                if (sector.IsHiveAstro(target.astroId))
                {
                    int hiveIndex = target.astroId - 1000000;
                    if (sector.dfHivesByAstro != null && hiveIndex >= 0 && hiveIndex < sector.dfHivesByAstro.Length)
                    {
                        EnemyDFHiveSystem hive = sector.dfHivesByAstro[hiveIndex];
                        if (hive != null && hive.starData != null)
                        {
                            Vector3 toStar = (Vector3)(hive.starData.uPosition - targetUPos).normalized;
                            delta += toStar * hive.hiveAstroOrbit.GetEstimatePointOffset(flight);
                        }
                    }
                }

                int projId;
                using (plasmas.Add(out projId))
                {
                    ref GeneralProjectile proj = ref plasmas.buffer[projId];
                    proj.astroId = planetAstroId;
                    proj.hitIndex = 33;
                    proj.uPos = start;
                    // Velocity covers the aim offset plus the target's motion during flight, which
                    // leads the target. The object-relative velocity subtracts the muzzle's own
                    // motion.
                    proj.uVel = (delta + targetVel * flight) / flight;
                    proj.uVelObj = proj.uVel - muzzleVel;
                    proj.target = target;
                    proj.caster.type = ETargetType.None;
                    proj.caster.id = casterId;
                    proj.caster.astroId = planetAstroId;
                    proj.damage = dmg;
                    proj.damageRange = 0f;
                    proj.damageFalloff = 0f;
                    proj.mask = ETargetTypeMask.Enemy;
                    proj.life = 120;
                    proj.lifemax = 120;
                    // Registers the expected damage with the skill system and stores the returned
                    // stat id on the projectile.
                    proj.damageIncoming = skills.CalculateDamageIncoming(ref target, dmg, 1);
                    proj.targetCombatStatId = skills.AddCombatStatHPIncoming(ref target, -proj.damageIncoming);
                }
                sc.energy -= C.PlasmaShotEnergy;
                if (sc.energy < 0L) sc.energy = 0L;
                if (!_shellLogged)
                {
                    _shellLogged = true;
                    Plugin.Log.LogInfo("电浆炮弹丸: 已接入原版 turretPlasmas（GeneralProjectile，与 TurretComponent.Shoot_Plasma 同一条链路：宇宙坐标 + 母巢提前量 + caster=站体实体，命中特效 33，伤害由弹丸命中时结算）；弹药=站内电量，每发 "
                        + (C.PlasmaShotEnergy / 1000000L) + " MJ");
                }
                return ShotResult.Fired;
            }
            catch (Exception e)
            {
                if (!_shellErr)
                {
                    _shellErr = true;
                    Plugin.Log.LogError("电浆炮弹丸发射失败（退回即时结算）: " + e);
                }
                return ShotResult.Failed;
            }
        }

        /// <summary>
        /// Keeps one beam per barrel pointed at the target. If the stored id is empty or its pool
        /// slot no longer carries that id, any old beam is stopped and a new one is added with the
        /// endpoints already set. Otherwise only the endpoints are moved, under the pool's scope
        /// lock.
        /// </summary>
        private void LaserAim(PlanetFactory factory, Rig rig, int t, int barrel, Vector3 world)
        {
            SkillSystem skills = factory.skillSystem;
            if (skills == null) return;
            DataPoolRenderer<LocalLaserContinuous> pool = skills.turretLaserContinuous;
            if (pool == null || pool.buffer == null) return;
            // Remembers the pool so LaserStop can release beams even when no skill system is at
            // hand.
            rig.Pool = pool;
            int slot = t * C.TurretMuzzles.Length + barrel;
            if (rig.LaserId == null || slot < 0 || slot >= rig.LaserId.Length) return;
            Vector3 from = rig.Turret[t].TransformPoint(C.TurretMuzzles[barrel]);
            int id = rig.LaserId[slot];
            if (id <= 0 || id >= pool.buffer.Length || pool.buffer[id].id != id)
            {
                StopLaser(pool, id, skills);
                rig.LaserId[slot] = 0;
                id = LaserAdd(pool, factory, from, world);
                rig.LaserId[slot] = id;
                if (id > 0 && !_laserLogged)
                {
                    _laserLogged = true;
                    Plugin.Log.LogInfo("激光射线: 已改用原版高频激光塔的连续激光（skillSystem.turretLaserContinuous，每座塔三根炮管各一条，共 "
                        + C.TurretMuzzles.Length + " 条/座；网格/材质/流光/命中火花全部由原版驱动）");
                }
                return;
            }
            using (pool.GetScopeLock())
            {
                ref LocalLaserContinuous laser = ref pool.buffer[id];
                if (laser.id != id)
                {
                    rig.LaserId[slot] = 0;
                    return;
                }
                laser.astroId = factory.planet.astroId;
                laser.hitIndex = 4;
                laser.beginPos = from;
                laser.endPos = world;
            }
        }

        /// <summary>
        /// Adds a visual-only beam: zero damage, no target or caster, scale 1, enemy mask, hit
        /// index 4. SweepOrphanLasers uses exactly this signature to recognise beams made here.
        /// Returns 0 when the add throws.
        /// </summary>
        private static int LaserAdd(DataPoolRenderer<LocalLaserContinuous> pool, PlanetFactory factory, Vector3 from, Vector3 to)
        {
            try
            {
                int id;
                using (pool.Add(out id))
                {
                    ref LocalLaserContinuous laser = ref pool.buffer[id];
                    laser.Start();
                    laser.astroId = factory.planet.astroId;
                    laser.hitIndex = 4;
                    laser.beginPos = from;
                    laser.endPos = to;
                    laser.finalPos = to;
                    laser.damage = 0;
                    laser.damageScale = 1f;
                    laser.mask = ETargetTypeMask.Enemy;
                    laser.target.id = 0;
                    laser.target.type = ETargetType.None;
                    laser.caster.id = 0;
                    laser.caster.type = ETargetType.None;
                }
                return id;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("原版激光射线挂载失败: " + e);
                return 0;
            }
        }

        /// <summary>
        /// Adds the same kind of visual beam for other code and records it with the current tick,
        /// so the orphan sweep leaves it alone while it keeps being updated.
        /// </summary>
        internal static int EmpBeamAdd(PlanetFactory factory, Vector3 from, Vector3 to)
        {
            SkillSystem skills = factory != null ? factory.skillSystem : null;
            if (skills == null) return 0;
            DataPoolRenderer<LocalLaserContinuous> pool = skills.turretLaserContinuous;
            if (pool == null || pool.buffer == null) return 0;
            int id = LaserAdd(pool, factory, from, to);
            if (id > 0)
            {
                EmpBeamRef beam = default(EmpBeamRef);
                beam.Pool = pool;
                beam.Ss = skills;
                beam.Tick = GameMain.gameTick;
                _empBeams[id] = beam;
            }
            return id;
        }

        /// <summary>
        /// Moves a lent beam's endpoints and refreshes its tick. It returns false and forgets the
        /// id when the slot was reclaimed or the update threw, so the caller can add a new one.
        /// </summary>
        internal static bool EmpBeamUpdate(int id, Vector3 from, Vector3 to)
        {
            EmpBeamRef beam;
            if (id <= 0 || !_empBeams.TryGetValue(id, out beam)) return false;
            DataPoolRenderer<LocalLaserContinuous> pool = beam.Pool;
            if (pool == null || pool.buffer == null || id >= pool.buffer.Length || pool.buffer[id].id != id)
            {
                _empBeams.Remove(id);
                return false;
            }
            try
            {
                using (pool.GetScopeLock())
                {
                    ref LocalLaserContinuous laser = ref pool.buffer[id];
                    if (laser.id != id)
                    {
                        _empBeams.Remove(id);
                        return false;
                    }
                    laser.beginPos = from;
                    laser.endPos = to;
                    laser.finalPos = to;
                }
                beam.Tick = GameMain.gameTick;
                // TryGetValue returned a copy of the struct, so the new tick only takes effect
                // once written back.
                _empBeams[id] = beam;
                return true;
            }
            catch (Exception e)
            {
                _empBeams.Remove(id);
                Plugin.Log.LogError("干扰带电弧更新失败（下帧重挂）: " + e);
                return false;
            }
        }

        /// <summary>
        /// The entry is removed before stopping, so a failed stop still leaves the beam to the
        /// sweep.
        /// </summary>
        internal static void EmpBeamStop(int id)
        {
            EmpBeamRef beam;
            if (id <= 0 || !_empBeams.TryGetValue(id, out beam)) return;
            _empBeams.Remove(id);
            StopLaserCore(beam.Pool, id, beam.Ss);
        }

        internal static void EmpBeamStopAll()
        {
            if (_empBeams.Count == 0) return;
            // Keys are copied first because EmpBeamStop removes entries while the loop runs.
            List<int> ids = new List<int>(_empBeams.Keys);
            for (int i = 0; i < ids.Count; i++) EmpBeamStop(ids[i]);
            _empBeams.Clear();
        }

        /// <summary>
        /// Zeroes each barrel's slot before stopping, so the rig forgets the beam even when no pool
        /// can be found.
        /// </summary>
        private void LaserStop(Rig rig, int t)
        {
            if (rig == null || rig.LaserId == null || t < 0) return;
            DataPoolRenderer<LocalLaserContinuous> pool = RigPool(rig);
            int muzzles = C.TurretMuzzles.Length;
            for (int barrel = 0; barrel < muzzles; barrel++)
            {
                int slot = t * muzzles + barrel;
                if (slot < 0 || slot >= rig.LaserId.Length) continue;
                int id = rig.LaserId[slot];
                rig.LaserId[slot] = 0;
                if (pool != null) StopLaser(pool, id, _ss);
            }
        }

        /// <summary>
        /// Prefers the pool the rig last used and otherwise takes the current skill system's pool;
        /// returns null when neither exists.
        /// </summary>
        private DataPoolRenderer<LocalLaserContinuous> RigPool(Rig rig)
        {
            if (rig != null && rig.Pool != null) return rig.Pool;
            SkillSystem skills = _ss;
            if (skills == null) return null;
            return skills.turretLaserContinuous;
        }

        private void StopLaser(DataPoolRenderer<LocalLaserContinuous> pool, int id, SkillSystem ss)
        {
            StopLaserCore(pool, id, ss ?? _ss);
        }

        /// <summary>
        /// Under the scope lock it stops the beam only if the slot still carries this id. A fade of
        /// -1 is written even when Stop throws, and the sweep treats a negative fade as already
        /// stopped. Each failure type is logged only once per process.
        /// </summary>
        private static void StopLaserCore(DataPoolRenderer<LocalLaserContinuous> pool, int id, SkillSystem ss)
        {
            if (pool == null || pool.buffer == null || id <= 0 || id >= pool.buffer.Length) return;
            try
            {
                using (pool.GetScopeLock())
                {
                    ref LocalLaserContinuous laser = ref pool.buffer[id];
                    if (laser.id != id) return;
                    try
                    {
                        laser.Stop(ss);
                    }
                    catch (Exception stop)
                    {
                        if (!_laserStopErr)
                        {
                            _laserStopErr = true;
                            Plugin.Log.LogError("激光射线收尾失败（命中粒子可能残留）: " + stop);
                        }
                    }
                    laser.fade = -1f;
                }
            }
            catch (Exception e)
            {
                if (!_laserStopErr)
                {
                    _laserStopErr = true;
                    Plugin.Log.LogError("激光射线清理失败: " + e);
                }
            }
        }

        /// <summary>
        /// Fades beams in the shared pool that no live rig claims. EMP beams updated within the
        /// stale window are spared, and stale ones are forgotten and handled like the rest. Only
        /// beams that match LaserAdd's visual-only signature in every field are stopped; any other
        /// beam is left untouched.
        /// </summary>
        private void SweepOrphanLasers(SkillSystem ss, bool allRigsGone)
        {
            if (ss == null) return;
            DataPoolRenderer<LocalLaserContinuous> pool = ss.turretLaserContinuous;
            if (pool == null || pool.buffer == null) return;
            int cur = Mathf.Min(pool.cursor, pool.buffer.Length);
            if (cur <= 1) return;

            _sweepIds.Clear();
            // When all rigs are gone the claim set stays empty, so every matching beam is
            // eligible.
            if (!allRigsGone)
            {
                foreach (KeyValuePair<int, Rig> kv in _rigs)
                {
                    int[] ids = kv.Value.LaserId;
                    if (ids == null) continue;
                    for (int i = 0; i < ids.Length; i++)
                        if (ids[i] > 0) _sweepIds.Add(ids[i]);
                }
            }

            int n = 0;
            try
            {
                using (pool.GetScopeLock())
                {
                    for (int i = 1; i < cur; i++)
                    {
                        ref LocalLaserContinuous l = ref pool.buffer[i];
                        if (l.id != i) continue;
                        if (!allRigsGone && _sweepIds.Contains(i)) continue;
                        EmpBeamRef eb;
                        if (_empBeams.TryGetValue(i, out eb))
                        {
                            if (GameMain.gameTick - eb.Tick <= EmpBeamStaleTicks) continue;
                            _empBeams.Remove(i);
                        }
                        if (l.fade < 0f) continue;
                        if (l.damage != 0 || l.target.id != 0 || l.caster.id != 0 || l.damageScale != 1f
                            || l.mask != ETargetTypeMask.Enemy || l.hitIndex != 4)
                            continue;
                        try { l.Stop(ss); }
                        catch (Exception stop)
                        {
                            if (!_laserStopErr)
                            {
                                _laserStopErr = true;
                                Plugin.Log.LogError("激光射线收尾失败（仍会强制淡出）: " + stop);
                            }
                        }
                        l.fade = -1f;
                        n++;
                    }
                }
            }
            catch (Exception e)
            {
                if (!_laserStopErr)
                {
                    _laserStopErr = true;
                    Plugin.Log.LogError("激光射线清理失败: " + e);
                }
            }
            if (n > 0) Plugin.Log.LogInfo("激光特效清理: 收掉 " + n + " 条无主射线（站体已拆，原版池不会自己回收）");
        }

        /// <summary>
        /// Destroys rigs whose station was not seen this frame: their beams are stopped, their
        /// objects destroyed, and the other station subsystems are told to forget the entity. Ids
        /// are collected first because the dictionary cannot change while it is being enumerated.
        /// </summary>
        private void CleanupUnseen()
        {
            List<int> gone = null;
            foreach (KeyValuePair<int, Rig> kv in _rigs)
            {
                if (kv.Value.Seen) continue;
                if (gone == null) gone = new List<int>();
                gone.Add(kv.Key);
            }
            if (gone == null) return;
            for (int i = 0; i < gone.Count; i++)
            {
                Rig rig = _rigs[gone[i]];
                LaserStopAll(rig);
                if (rig.Root != null) Destroy(rig.Root);
                StationMiner.Forget(gone[i]);
                StationDrill.Forget(gone[i]);
                StationGas.Forget(gone[i]);
                StationRepair.Forget(gone[i]);
                StationEmp.Forget(gone[i]);
                _rigs.Remove(gone[i]);
            }
            // Sweeps right away so any beam the removed rigs lost track of fades now instead of at
            // the next timed sweep.
            SweepOrphanLasers(_ss, _rigs.Count == 0);
        }

        /// <summary>
        /// Full teardown for planet changes, missing factories and destruction: all rig beams and
        /// objects, all lent EMP beams, then a sweep with nothing claimed.
        /// </summary>
        private void ClearAll()
        {
            foreach (KeyValuePair<int, Rig> kv in _rigs)
            {
                LaserStopAll(kv.Value);
                if (kv.Value.Root != null) Destroy(kv.Value.Root);
            }
            _rigs.Clear();
            EmpBeamStopAll();
            SweepOrphanLasers(_ss, true);
        }

        /// <summary>
        /// Stops every barrel's beam of the rig and zeroes all its slots.
        /// </summary>
        private void LaserStopAll(Rig rig)
        {
            if (rig == null || rig.LaserId == null) return;
            DataPoolRenderer<LocalLaserContinuous> pool = RigPool(rig);
            for (int i = 0; i < rig.LaserId.Length; i++)
            {
                int id = rig.LaserId[i];
                rig.LaserId[i] = 0;
                if (pool != null) StopLaser(pool, id, _ss);
            }
        }

        /// <summary>
        /// Without this, the borrowed beams in the shared pool would outlive the component.
        /// </summary>
        private void OnDestroy()
        {
            ClearAll();
        }
    }
}
