/*
 * Builds, once per session, the hub station's body, turret, beam-ring, cargo and shield meshes and
 * their materials, and keeps each result in static fields. Geometry code fills one Part bucket per
 * material slot through the primitive helpers (Prism, Torus, Box and the rest). Commit then merges
 * the buckets into submeshes and records which slot each submesh uses in SubmeshMaterial.
 * BuildMaterials clones a game building material found through LDBTool's item table or a prefab,
 * and tints and lights it per slot. Get must therefore run before any material lookup, and every
 * material getter reaches it through GetMaterials. BodyMaterials and EnsureSplit then derive
 * non-instanced copies and an opaque/transparent split of the same body.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace LogisticsHub
{
    // 站体网格构建 + 材质构建
    internal static class StationMesh
    {
        /// <summary>
        /// Slot indices 0..6. Each one indexes a Part bucket, the Swatches/Tints/Glows/GlowMul
        /// tables and the values stored in SubmeshMaterial and _turretSlots.
        /// </summary>
        public const int MatHull = 0;      // 0 船体
        public const int MatDark = 1;      // 1 织构件
        public const int MatEmissive = 2;  // 2 信标：冰蓝
        public const int MatWarn = 3;      // 3 功能件
        public const int MatGlass = 4;     // 4 视窗：淡紫
        public const int MatWeapon = 5;    // 5 炮口：深铁
        public const int MatBeam = 6;      // 6 光柱/护盾/翼灯：冷青（透明的半透明面）
        /// <summary>
        /// Sizes the Part arrays so every slot 0..6 has a bucket. Swatches has one more entry than
        /// this, and the other tables have exactly this many.
        /// </summary>
        public const int MatCount = 7;

        /// <summary>
        /// Body mesh built by Get. Once set it is returned as is and never rebuilt.
        /// </summary>
        private static Mesh _mesh;
        private static Mesh _turretMesh;
        /// <summary>
        /// For turret submesh i, the material slot its triangles came from. Filled by GetTurret and
        /// read in parallel with the submesh index by TurretMaterials.
        /// </summary>
        private static int[] _turretSlots;
        private static Material[] _turretMats;
        /// <summary>
        /// Non-instanced clones of the body materials, one per body submesh, built lazily by
        /// BodyMaterials.
        /// </summary>
        private static Material[] _bodyMats;
        /// <summary>
        /// Set at the start of EnsureSplit, so the split is tried only once, even when it bails out
        /// or throws.
        /// </summary>
        private static bool _splitDone;
        /// <summary>
        /// Defaults to the whole body mesh and all body materials whenever no split happens.
        /// </summary>
        private static Mesh _bodyOpaqueMesh;
        private static Material[] _bodyOpaqueMats;
        /// <summary>
        /// Stays null unless the body holds both opaque and transparent submeshes and extraction
        /// succeeds, so callers of BodyFxMesh must handle null.
        /// </summary>
        private static Mesh _bodyFxMesh;
        private static Material[] _bodyFxMats;
        private static Mesh _beamRingMesh;
        private static Material[] _beamRingMats;
        private static Mesh _cargoMesh;
        private static Material[] _cargoMats;
        /// <summary>
        /// Shield materials are cached as a pair, and ShieldMaterials only reuses them when both
        /// are set.
        /// </summary>
        private static Material _shieldShell;
        private static Material _shieldGrid;
        /// <summary>
        /// Instanced body materials from BuildMaterials, indexed like SubmeshMaterial.
        /// </summary>
        private static Material[] _mats;
        /// <summary>
        /// Limits DumpMaterial to the first material CreateFor produces in the session.
        /// </summary>
        private static bool _matLogged;
        /// <summary>
        /// Makes the shader-swap log line in CreateFor appear once, although every matching
        /// material is swapped.
        /// </summary>
        private static bool _shaderSwapped;

        // 每个 submesh 对应的材质槽位
        public static int[] SubmeshMaterial = new int[0];

        // 原版模板里对应槽位的贴图块。
        private static readonly Vector2[] Swatches =
        {
            new Vector2(0.2532f, 0.9480f), // 船体
            new Vector2(0.9270f, 0.9968f), // 织构件
            new Vector2(0.7161f, 0.8914f), // 信标 冰蓝
            new Vector2(0.9270f, 0.9968f), // 功能件 = 织构件色块
            new Vector2(0.9270f, 0.9968f), // 视窗玻璃 = 织构件色块
            new Vector2(0.9270f, 0.9968f), // 炮口金属 = 织构件色块
            new Vector2(0.2532f, 0.9480f), // 光束/护盾 = 船体色块
            new Vector2(0.7161f, 0.8914f), // 备用：信标色块
        };

        // 各槽位的染色（写进 _Color）；a 决定透明件的透光。
        private static readonly Color[] Tints =
        {
            new Color(0.88f, 0.91f, 0.96f), // 船体：米白
            new Color(0.26f, 0.32f, 0.42f), // 织构件：暗雾青
            new Color(0.06f, 0.18f, 0.26f), // 信标：暗色
            new Color(0.42f, 0.26f, 0.10f), // 功能件：暗赤陶
            new Color(0.55f, 0.62f, 0.95f, 0.19f), // 视窗玻璃：a 决定透光
            new Color(0.15f, 0.20f, 0.34f), // 炮口金属：压暗
            new Color(0.30f, 0.86f, 1.00f, 0.16f), // 光束/护盾/翼灯：冷辉，a 决定透光
        };

        // 自发光颜色（逐槽位，做成纯色贴图交给 _EmissionTex）。
        private static readonly Color[] Glows =
        {
            Color.black,                  // 船体：关闭
            Color.black,                  // 织构件：关闭
            new Color(0.26f, 0.80f, 1.00f), // 信标：冰蓝
            new Color(1.00f, 0.60f, 0.24f), // 功能件：暖橙
            new Color(0.62f, 0.50f, 1.00f), // 视窗玻璃：淡紫
            new Color(0.04f, 0.10f, 0.20f), // 炮口金属：压暗
            new Color(0.40f, 0.92f, 1.00f), // 光束：冰蓝
        };

        // 自发光倍率：0 = 关闭自发光。
        private static readonly float[] GlowMul =
        {
            0f, 0f, 1.7f, 1.5f, 0.55f, 0.35f, 1.1f,
        };

        // 纯色贴图缓存（仅 4×4）
        private static readonly Dictionary<int, Texture2D> _solidTex = new Dictionary<int, Texture2D>();

        // 材质里会跟着工作状态调制自发光的属性名片段
        private static readonly string[] ModulatorKeys =
        {
            "use", "jitter", "anim", "state", "speed", "flow", "scroll", "pulse", "time", "power", "breath", "blink", "flicker",
        };

        public static int SubmaterialCount
        {
            // Reads 0 until Get has filled SubmeshMaterial.
            get { return SubmeshMaterial.Length; }
        }

        /// <summary>
        /// Stays false until BuildMaterials has run and found at least one template material.
        /// </summary>
        public static bool HasTemplate { get; private set; }

        private static Vector2 Swatch(int matSlot)
        {
            // A slot outside the table falls back to the hull swatch at index 0.
            return Swatches[matSlot >= 0 && matSlot < Swatches.Length ? matSlot : 0];
        }

        // ───────────────────────── 炮塔 ─────────────────────────

        public static Mesh GetTurret()
        {
            // Built once. Later calls return this same Mesh object.
            if (_turretMesh != null)
            {
                return _turretMesh;
            }
            // Seven empty buckets are filled by StationTurretGeometry.Build. Commit then appends
            // them slot by slot into shared vertex lists and one index array per slot that has
            // geometry.
            var verts = new List<Vector3>(4096);
            var norms = new List<Vector3>(4096);
            var uvs = new List<Vector2>(4096);
            var tris = new List<int[]>(4);
            var subMat = new List<int>(4);
            var parts = new Part[MatCount];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = new Part();
            }
            StationTurretGeometry.Build(parts);
            for (int slot = 0; slot < MatCount; slot++)
            {
                Commit(parts[slot], slot, verts, norms, uvs, tris, subMat);
            }
            var mesh = new Mesh { name = "hub-turret" };
            // The index format is fixed at 16 bits here, so the turret's total vertex count must
            // stay within 65,535 for its indices to stay valid.
            mesh.indexFormat = IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++)
            {
                // Bounds are not recomputed per submesh. RecalculateBounds runs once after all
                // triangles are set.
                mesh.SetTriangles(tris[s], s, false);
            }
            mesh.RecalculateBounds();
            _turretMesh = mesh;
            // Kept in step with submesh order, and TurretMaterials relies on it to pick a material
            // slot per submesh.
            _turretSlots = subMat.ToArray();
            Plugin.Log.LogInfo("炮塔网格: 安装点=" + StationTurretGeometry.Slots.Length.ToString()
                + " submesh=" + tris.Count.ToString()
                + " 顶点=" + verts.Count.ToString()
                + " 三角=" + (verts.Count > 0 ? CountTris(tris) : 0).ToString());
            return _turretMesh;
        }

        private static int CountTris(List<int[]> tris)
        {
            // Sums index counts divided by three, one triangle per three indices. For example,
            // arrays of 36 and 12 indices give 16.
            int count = 0;
            for (int i = 0; i < tris.Count; i++)
            {
                count += tris[i].Length / 3;
            }
            return count;
        }

        public static Material[] TurretMaterials()
        {
            // Cached after the first build. An empty array counts as not built and is rebuilt.
            if (_turretMats != null && _turretMats.Length != 0)
            {
                return _turretMats;
            }
            // Ensures _turretSlots is filled before it is read below.
            GetTurret();
            var list = new List<Material>(_turretSlots.Length);
            string shaderName = "null";
            for (int i = 0; i < _turretSlots.Length; i++)
            {
                int slot = _turretSlots[i];
                // This is the instanced body material for the same slot, or the first body
                // material when the body has no such slot. The first call also triggers Get and
                // BuildMaterials.
                Material template = MaterialForSlot(slot);
                Material mat;
                if (template != null)
                {
                    mat = new Material(template);
                }
                else
                {
                    // Fallback chain: the game's forward PBR shader, then Unity's Standard, then
                    // Diffuse. The tint is applied directly because there is no template colour to
                    // inherit.
                    Shader fallback = Shader.Find("VF Shaders/Forward/PBR Standard") ?? Shader.Find("Standard");
                    mat = new Material(fallback != null ? fallback : Shader.Find("Diffuse"));
                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", Tints[Mathf.Clamp(slot, 0, Tints.Length - 1)]);
                    }
                }
                mat.name = "hub-turret-mat-" + i.ToString();
                // The turret is drawn as an ordinary mesh, per the log below, so instancing is
                // turned off on every turret clone.
                mat.enableInstancing = false;
                Shader shader = mat.shader;
                // Any shader whose name contains "Instanced" is replaced by the plain PBR shader
                // when that can be found. Otherwise it is kept.
                if (shader != null && shader.name.Contains("Instanced"))
                {
                    Shader plain = Shader.Find("VF Shaders/Forward/PBR Standard");
                    if (plain != null)
                    {
                        mat.shader = plain;
                    }
                }
                if (mat.shader != null)
                {
                    // Only the last material's shader name survives the loop, so the log shows a
                    // single name even if the shaders differ.
                    shaderName = mat.shader.name;
                }
                BrightenForTurret(mat, slot);
                list.Add(mat);
            }
            _turretMats = list.ToArray();
            Plugin.Log.LogInfo("炮塔材质: " + _turretMats.Length.ToString() + " 个，shader=" + shaderName
                + "（普通 MeshRenderer，已关闭 instancing；0.9.21：金属度归零 + 自发光托底 + 不接收阴影）");
            // One log line lists every turret material's colour and multipliers after
            // BrightenForTurret, showing "n/a" where a property is absent.
            var sb = new StringBuilder("[炮塔材质]");
            for (int i = 0; i < _turretMats.Length; i++)
            {
                Material mat = _turretMats[i];
                int slot = _turretSlots[i];
                sb.Append(" #").Append(i).Append("(slot").Append(slot).Append(") 反照率=")
                    .Append(mat.HasProperty("_Color") ? mat.GetColor("_Color").ToString() : "n/a")
                    .Append(" 自发光=").Append(mat.HasProperty("_EmissionMultiplier") ? mat.GetFloat("_EmissionMultiplier").ToString("0.00") : "n/a")
                    .Append(" 金属=").Append(mat.HasProperty("_MetallicMultiplier") ? mat.GetFloat("_MetallicMultiplier").ToString("0.00") : "n/a")
                    .Append(" 光滑=").Append(mat.HasProperty("_SmoothMultiplier") ? mat.GetFloat("_SmoothMultiplier").ToString("0.00") : "n/a")
                    .Append(" 反照率×").Append(mat.HasProperty("_AlbedoMultiplier") ? mat.GetFloat("_AlbedoMultiplier").ToString("0.00") : "n/a")
                    .Append(" 不接收阴影");
            }
            Plugin.Log.LogInfo(sb.ToString());
            return _turretMats;
        }

        private static void BrightenForTurret(Material m, int slot)
        {
            // Fabric, muzzle and hull colours are scaled up. The template colour is the slot's
            // Tints entry set by CreateFor, so fabric (0.26, 0.32, 0.42) × 1.85 becomes about
            // (0.48, 0.59, 0.78). Each channel is clamped to 1.
            float brighten;
            switch (slot)
            {
                case MatDark: brighten = C.TurretDarkBoost; break;
                case MatWeapon: brighten = C.TurretWeaponBoost; break;
                case MatHull: brighten = C.TurretHullBoost; break;
                default: brighten = 1f; break;
            }
            // When MaterialForSlot fell back to the first body material, the colour scaled here is
            // that material's tint, not this slot's.
            if (m.HasProperty("_Color"))
            {
                Color col = m.GetColor("_Color");
                col.r = Mathf.Clamp01(col.r * brighten);
                col.g = Mathf.Clamp01(col.g * brighten);
                col.b = Mathf.Clamp01(col.b * brighten);
                m.SetColor("_Color", col);
            }
            if (m.HasProperty("_AlbedoMultiplier"))
            {
                float albedo = m.GetFloat("_AlbedoMultiplier");
                // A zero or negative albedo multiplier is treated as 1, so it ends at 1.1. For
                // example, 1.25 becomes 1.375.
                if (albedo <= 0f)
                {
                    albedo = 1f;
                }
                m.SetFloat("_AlbedoMultiplier", albedo * C.TurretAlbedoScale);
            }
            // Every turret slot gets metallic 0 and smoothness 0.55, whatever the template held.
            if (m.HasProperty("_MetallicMultiplier")) m.SetFloat("_MetallicMultiplier", C.TurretMetallicScale);
            if (m.HasProperty("_SmoothMultiplier")) m.SetFloat("_SmoothMultiplier", C.TurretSmoothScale);
            if (m.HasProperty("_ToggleVerta")) m.SetFloat("_ToggleVerta", 0f);
            if (m.HasProperty("_ToggleAnim")) m.SetFloat("_ToggleAnim", 0f);
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 2f);

            // Slots 2, 4 and 6 get zero here and return early. They keep the emission CreateFor
            // set on the template, such as the beacon's 1.7 multiplier, because those properties
            // were copied with the clone.
            float glow;
            switch (slot)
            {
                case MatWarn: glow = C.TurretWarnGlow; break;
                case MatWeapon: glow = C.TurretWeaponGlow; break;
                case MatDark: glow = C.TurretDarkGlow; break;
                case MatHull: glow = C.TurretHullGlow; break;
                default: glow = 0f; break;
            }
            if (glow <= 0f)
            {
                return;
            }
            Color glowColor;
            switch (slot)
            {
                case MatWarn: glowColor = new Color(1f, 0.62f, 0.26f); break;
                case MatWeapon: glowColor = new Color(0.3f, 0.36f, 0.56f); break;
                case MatDark: glowColor = new Color(0.34f, 0.4f, 0.52f); break;
                // Only slot 0 reaches the default case, since every other zero-glow slot has
                // already returned.
                default: glowColor = new Color(0.62f, 0.7f, 0.86f); break;
            }
            // The emission hue comes from a solid texture, while the mask and colour are set to
            // white and the power/jitter inputs to zero.
            if (m.HasProperty("_EmissionTex")) m.SetTexture("_EmissionTex", SolidTex(glowColor));
            if (m.HasProperty("_EmissionMask")) m.SetColor("_EmissionMask", Color.white);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white);
            if (m.HasProperty("_EmissionSwitch")) m.SetFloat("_EmissionSwitch", 1f);
            if (m.HasProperty("_EmissionMultiplier")) m.SetFloat("_EmissionMultiplier", glow);
            if (m.HasProperty("_EmissionUsePower")) m.SetFloat("_EmissionUsePower", 0f);
            if (m.HasProperty("_EmissionJitter")) m.SetFloat("_EmissionJitter", 0f);
            if (m.HasProperty("_EmissionMipBias")) m.SetFloat("_EmissionMipBias", 0f);
            // The keyword is enabled regardless of whether _EmissionTex exists on the shader.
            m.EnableKeyword("_EMISSION");
        }

        // ───────────────────────── 站体（普通渲染用） ─────────────────────────

        public static Material[] BodyMaterials()
        {
            // Cached after the first build. An empty array counts as not built.
            if (_bodyMats != null && _bodyMats.Length != 0)
            {
                return _bodyMats;
            }
            // These are the instanced, tinted materials from CreateFor. Their colours and emission
            // carry over unchanged into the clones here.
            Material[] source = GetMaterials();
            // BuildMaterials runs Get first, so both lengths normally match. The minimum keeps the
            // SubmeshMaterial[i] read below in range either way.
            int count = Mathf.Min(source.Length, SubmeshMaterial.Length);
            var list = new List<Material>(count);
            for (int i = 0; i < count; i++)
            {
                int slot = SubmeshMaterial[i];
                // A null source entry is replaced by a bare fallback-shader material that carries
                // only the slot tint.
                Material mat = source[i] != null ? new Material(source[i]) : null;
                if (mat == null)
                {
                    Shader fallback = Shader.Find("VF Shaders/Forward/PBR Standard") ?? Shader.Find("Standard");
                    mat = new Material(fallback != null ? fallback : Shader.Find("Diffuse"));
                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", Tints[Mathf.Clamp(slot, 0, Tints.Length - 1)]);
                    }
                }
                mat.name = "hub-body-mat-" + i.ToString();
                mat.enableInstancing = false;
                // Same instanced-shader replacement as for the turret. The shader is left alone
                // when the plain PBR shader cannot be found.
                Shader shader = mat.shader;
                if (shader != null && shader.name.Contains("Instanced"))
                {
                    Shader plain = Shader.Find("VF Shaders/Forward/PBR Standard");
                    if (plain != null)
                    {
                        mat.shader = plain;
                    }
                }
                // Both toggles are zeroed on every clone when the shader has them. No brightening
                // is applied, unlike the turret.
                if (mat.HasProperty("_ToggleVerta")) mat.SetFloat("_ToggleVerta", 0f);
                if (mat.HasProperty("_ToggleAnim")) mat.SetFloat("_ToggleAnim", 0f);
                list.Add(mat);
            }
            _bodyMats = list.ToArray();

            // Counts materials per shader name for a compact summary. A material with no shader is
            // counted under "null".
            var shaderCounts = new Dictionary<string, int>();
            for (int i = 0; i < _bodyMats.Length; i++)
            {
                string name = _bodyMats[i].shader != null ? _bodyMats[i].shader.name : "null";
                int n;
                shaderCounts.TryGetValue(name, out n);
                shaderCounts[name] = n + 1;
            }
            var counts = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in shaderCounts)
            {
                counts.Append(" ").Append(kv.Key).Append("×").Append(kv.Value);
            }
            Plugin.Log.LogInfo("站体材质: " + _bodyMats.Length.ToString() + " 个，shader:" + counts.ToString()
                + "（0.9.72：颜色与 prefab 完全一致，只关 instancing / Verta）");

            // Per-material detail line, with each property printed only when the shader has it.
            var sb = new StringBuilder("[站体材质]");
            for (int i = 0; i < _bodyMats.Length; i++)
            {
                Material mat = _bodyMats[i];
                int slot = SubmeshMaterial[i];
                sb.Append(" #").Append(i).Append("(slot").Append(slot).Append(")");
                sb.Append(" shader=").Append(mat.shader != null ? mat.shader.name : "null");
                if (mat.HasProperty("_AlbedoMultiplier"))
                {
                    sb.Append(" 反照率×").Append(mat.GetFloat("_AlbedoMultiplier").ToString("0.##"));
                }
                if (mat.HasProperty("_MetallicMultiplier"))
                {
                    sb.Append(" 金属=").Append(mat.GetFloat("_MetallicMultiplier").ToString("0.##"));
                }
                if (mat.HasProperty("_SmoothMultiplier"))
                {
                    sb.Append(" 光滑=").Append(mat.GetFloat("_SmoothMultiplier").ToString("0.##"));
                }
                if (mat.HasProperty("_EmissionMultiplier"))
                {
                    sb.Append(" 自发光=").Append(mat.GetFloat("_EmissionMultiplier").ToString("0.##"));
                }
                if (mat.HasProperty("_Color"))
                {
                    sb.Append(" 色=").Append(mat.GetColor("_Color"));
                }
            }
            Plugin.Log.LogInfo(sb.ToString());
            return _bodyMats;
        }

        internal static Mesh BodyOpaqueMesh()
        {
            // Each of these four getters runs EnsureSplit first, so whichever is called first
            // performs the split.
            EnsureSplit();
            return _bodyOpaqueMesh;
        }

        internal static Material[] BodyOpaqueMats()
        {
            EnsureSplit();
            return _bodyOpaqueMats;
        }

        internal static Mesh BodyFxMesh()
        {
            EnsureSplit();
            return _bodyFxMesh;
        }

        internal static Material[] BodyFxMats()
        {
            EnsureSplit();
            return _bodyFxMats;
        }

        // 把透明件（队列 ≥ 2500）拆到单独的网格，免得挡住基座的激光射线
        private static void EnsureSplit()
        {
            // Opaque and transparent parts are separated so that, as the comment above notes, the
            // transparent parts stop hiding the base's laser rays.
            if (_splitDone)
            {
                return;
            }
            // The flag is set before any work. Every early return below therefore leaves the whole
            // body as the opaque mesh with no fx mesh, and the split is never retried.
            _splitDone = true;
            Mesh body = Get();
            Material[] mats = BodyMaterials();
            if (body == null || mats == null || mats.Length == 0)
            {
                return;
            }
            // Only submeshes that have a matching material are considered.
            int count = Mathf.Min(body.subMeshCount, mats.Length);
            _bodyOpaqueMesh = body;
            _bodyOpaqueMats = mats;
            // A single submesh cannot be split. The fx mesh and materials stay null.
            if (count <= 1)
            {
                return;
            }
            var opaque = new List<int>(count);
            var fx = new List<int>(2);
            for (int i = 0; i < count; i++)
            {
                Material mat = mats[i];
                // Queues from 2500 upward go to the fx group, which includes glass (3000) and beam
                // (3100) from CreateFor. A null material counts as opaque.
                if (mat != null && mat.renderQueue >= 2500)
                {
                    fx.Add(i);
                }
                else
                {
                    opaque.Add(i);
                }
            }
            // When everything falls into one group, the whole body is kept as is.
            if (fx.Count == 0 || opaque.Count == 0)
            {
                return;
            }
            try
            {
                // Both new meshes carry the full vertex arrays and differ only in which triangles
                // they hold.
                Mesh opaqueMesh = ExtractSubMeshes(body, opaque, "hub-body-opaque");
                Mesh fxMesh = ExtractSubMeshes(body, fx, "hub-body-fx");
                if (opaqueMesh == null || fxMesh == null)
                {
                    return;
                }
                // Materials are re-indexed to the new submesh order. With slots 0..6, glass at 4
                // and beam at 6, opaque becomes {0,1,2,3,5} and fx {4,6}. The log then reports
                // fxMats[0].renderQueue, here 3000.
                var opaqueMats = new Material[opaque.Count];
                for (int i = 0; i < opaque.Count; i++)
                {
                    opaqueMats[i] = mats[opaque[i]];
                }
                var fxMats = new Material[fx.Count];
                for (int i = 0; i < fx.Count; i++)
                {
                    fxMats[i] = mats[fx[i]];
                }
                _bodyOpaqueMesh = opaqueMesh;
                _bodyOpaqueMats = opaqueMats;
                _bodyFxMesh = fxMesh;
                _bodyFxMats = fxMats;
                var sb = new StringBuilder("站体拆分: 不透明 " + opaque.Count.ToString() + " 个 submesh（");
                for (int i = 0; i < opaque.Count; i++)
                {
                    sb.Append(i == 0 ? "" : ",").Append(opaque[i]);
                }
                sb.Append("）→ hub-body ｜ 透明 ").Append(fx.Count).Append(" 个（");
                for (int i = 0; i < fx.Count; i++)
                {
                    sb.Append(i == 0 ? "" : ",").Append(fx[i]);
                }
                sb.Append("）→ hub-body-fx（队列 ").Append(fxMesh != null && fxMats.Length != 0 ? fxMats[0].renderQueue : 0)
                    .Append("，否则它会挡住基座的激光射线）");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                // On any exception the fallback state is restored: the whole body as opaque, and
                // null fx.
                _bodyOpaqueMesh = body;
                _bodyOpaqueMats = mats;
                _bodyFxMesh = null;
                _bodyFxMats = null;
                Plugin.Log.LogWarning("站体拆分失败（透明件会挡激光）: " + ex.Message);
            }
        }

        private static Mesh ExtractSubMeshes(Mesh src, List<int> subs, string name)
        {
            // Returns null for a missing mesh or an empty list. EnsureSplit treats that as a
            // failed split.
            if (src == null || subs == null || subs.Count == 0)
            {
                return null;
            }
            // All source vertices are copied, including ones no chosen submesh uses, so the
            // original triangle indices stay valid without remapping.
            Vector3[] verts = src.vertices;
            Vector3[] norms = src.normals;
            Vector2[] uvs = src.uv;
            var mesh = new Mesh { name = name };
            // 32-bit indices are used once the vertex count passes 65,000, matching how Get chose
            // the body's format.
            mesh.indexFormat = verts.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(verts);
            // Normals and UVs are copied only when they have one entry per vertex. Otherwise the
            // new mesh simply lacks that channel.
            if (norms != null && norms.Length == verts.Length)
            {
                mesh.SetNormals(norms);
            }
            if (uvs != null && uvs.Length == verts.Length)
            {
                mesh.SetUVs(0, uvs);
            }
            mesh.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++)
            {
                // Source submesh subs[i] becomes submesh i, so the caller's material list must
                // follow the same order.
                mesh.SetTriangles(src.GetTriangles(subs[i]), i, false);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        // ───────────────────────── 光柱流光环 ─────────────────────────

        public static Mesh BuildBeamRing(float R, float tube, int major, int minor)
        {
            // Built once. The arguments of later calls are ignored and the first ring is returned.
            if (_beamRingMesh != null)
            {
                return _beamRingMesh;
            }
            // Clamped to at least 6 segments around the ring and 3 around the tube.
            major = Mathf.Max(6, major);
            minor = Mathf.Max(3, minor);
            // Vertices are shared: vertex (i, j) sits at index i*minor + j. For example, major 6
            // and minor 3 give 18 vertices and 36 triangles.
            var verts = new List<Vector3>(major * minor);
            var norms = new List<Vector3>(major * minor);
            var uvs = new List<Vector2>(major * minor);
            var tris = new List<int>(major * minor * 6);
            for (int i = 0; i < major; i++)
            {
                float u = Mathf.PI * 2f * i / major;
                var radial = new Vector3(Mathf.Cos(u), 0f, Mathf.Sin(u));
                for (int j = 0; j < minor; j++)
                {
                    float v = Mathf.PI * 2f * j / minor;
                    // Tube normal at angle v, mixing the outward radial direction with world up.
                    // The vertex is the ring centre line pushed out by the tube radius along it.
                    Vector3 n = radial * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                    verts.Add(radial * R + n * tube);
                    norms.Add(n);
                    uvs.Add(new Vector2((float)i / major, (float)j / minor));
                }
            }
            for (int i = 0; i < major; i++)
            {
                // Modulo wraps the last column and row back to the first, closing the torus
                // without duplicate seam vertices.
                int next = (i + 1) % major;
                for (int j = 0; j < minor; j++)
                {
                    int jn = (j + 1) % minor;
                    int i00 = i * minor + j;
                    int i10 = next * minor + j;
                    int i11 = next * minor + jn;
                    int i01 = i * minor + jn;
                    tris.Add(i00);
                    tris.Add(i10);
                    tris.Add(i11);
                    tris.Add(i00);
                    tris.Add(i11);
                    tris.Add(i01);
                }
            }
            // No index format is set, so Unity's default 16-bit indices apply and major*minor must
            // stay within 65,535.
            var mesh = new Mesh { name = "hub-beam-ring" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0, false);
            mesh.RecalculateBounds();
            _beamRingMesh = mesh;
            Plugin.Log.LogInfo("光柱流光环网格: 半径=" + R.ToString() + "m 管径=" + tube.ToString()
                + " 顶点=" + verts.Count.ToString() + " 三角=" + (tris.Count / 3).ToString());
            return _beamRingMesh;
        }

        public static Material[] BeamRingMaterials()
        {
            if (_beamRingMats != null && _beamRingMats.Length != 0)
            {
                return _beamRingMats;
            }
            // MaterialForSlot only returns null when there are no body materials at all, in which
            // case the second lookup also yields null and the fallback shader is used.
            Material template = MaterialForSlot(MatEmissive) ?? MaterialForSlot(MatHull);
            Material mat;
            if (template != null)
            {
                mat = new Material(template);
            }
            else
            {
                Shader fallback = Shader.Find("VF Shaders/Forward/PBR Standard") ?? Shader.Find("Standard");
                mat = new Material(fallback != null ? fallback : Shader.Find("Diffuse"));
            }
            mat.name = "hub-beam-ring-mat";
            mat.enableInstancing = false;
            // The template's tint is overwritten with a single cyan, and the cull setting is set
            // to 0, unlike the 2 used on opaque turret and cargo parts.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.55f, 0.94f, 1f, 1f));
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
            // A fixed queue of 3050 puts the ring in the same transparent-range queue as the
            // shield shell, above the body's glass at 3000.
            mat.renderQueue = 3050;
            _beamRingMats = new[] { mat };
            return _beamRingMats;
        }

        // ───────────────────────── 货箱 ─────────────────────────

        public static Mesh GetCargoMesh()
        {
            if (_cargoMesh != null)
            {
                return _cargoMesh;
            }
            // The half size works out to 0.26, giving a 0.52 m cube centred on the origin.
            float half = Mathf.Max(0.05f, C.CargoScale);
            var verts = new List<Vector3>(24);
            var norms = new List<Vector3>(24);
            var uvs = new List<Vector2>(24);
            var tris = new List<int>(36);
            // Each face gets its own four vertices with the face normal, 24 in all, so the edges
            // shade flat. All UVs are zero.
            for (int face = 0; face < 6; face++)
            {
                Vector3 n, t, b;
                switch (face)
                {
                    // n is the face normal, and t and b span the face. t × b points along n on
                    // every face, so each face winds outward as AddQuad's faces do.
                    case 0: n = Vector3.right; t = Vector3.up; b = Vector3.forward; break;
                    case 1: n = Vector3.left; t = Vector3.forward; b = Vector3.up; break;
                    case 2: n = Vector3.up; t = Vector3.forward; b = Vector3.right; break;
                    case 3: n = Vector3.down; t = Vector3.right; b = Vector3.forward; break;
                    case 4: n = Vector3.forward; t = Vector3.right; b = Vector3.up; break;
                    default: n = Vector3.back; t = Vector3.up; b = Vector3.right; break;
                }
                Vector3 center = n * half;
                int start = verts.Count;
                verts.Add(center - t * half - b * half);
                verts.Add(center + t * half - b * half);
                verts.Add(center + t * half + b * half);
                verts.Add(center - t * half + b * half);
                for (int k = 0; k < 4; k++)
                {
                    norms.Add(n);
                    uvs.Add(Vector2.zero);
                }
                tris.Add(start);
                tris.Add(start + 1);
                tris.Add(start + 2);
                tris.Add(start);
                tris.Add(start + 2);
                tris.Add(start + 3);
            }
            var mesh = new Mesh { name = "hub-cargo" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0, false);
            mesh.RecalculateBounds();
            _cargoMesh = mesh;
            return _cargoMesh;
        }

        public static Material[] CargoMaterials()
        {
            if (_cargoMats != null && _cargoMats.Length != 0)
            {
                return _cargoMats;
            }
            // Cargo ignores the template materials and always starts from a plain shader, so it
            // looks the same whether or not a template was found.
            Shader shader = Shader.Find("VF Shaders/Forward/PBR Standard");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }
            var mat = new Material(shader != null ? shader : Shader.Find("Diffuse"));
            mat.name = "hub-cargo-mat";
            mat.enableInstancing = false;
            // Warm amber albedo plus a strong amber emission texture at ×3.2, with power-linked
            // and jitter inputs zeroed so the glow stays constant.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(0.98f, 0.78f, 0.42f));
            if (mat.HasProperty("_AlbedoMultiplier")) mat.SetFloat("_AlbedoMultiplier", 1.25f);
            if (mat.HasProperty("_MetallicMultiplier")) mat.SetFloat("_MetallicMultiplier", 0f);
            if (mat.HasProperty("_SmoothMultiplier")) mat.SetFloat("_SmoothMultiplier", 0.25f);
            if (mat.HasProperty("_EmissionMask")) mat.SetColor("_EmissionMask", Color.white);
            if (mat.HasProperty("_EmissionTex")) mat.SetTexture("_EmissionTex", SolidTex(new Color(1f, 0.74f, 0.3f)));
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
            if (mat.HasProperty("_EmissionSwitch")) mat.SetFloat("_EmissionSwitch", 1f);
            if (mat.HasProperty("_EmissionMultiplier")) mat.SetFloat("_EmissionMultiplier", 3.2f);
            if (mat.HasProperty("_EmissionUsePower")) mat.SetFloat("_EmissionUsePower", 0f);
            if (mat.HasProperty("_EmissionJitter")) mat.SetFloat("_EmissionJitter", 0f);
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 2f);
            if (mat.HasProperty("_ToggleVerta")) mat.SetFloat("_ToggleVerta", 0f);
            if (mat.HasProperty("_ToggleAnim")) mat.SetFloat("_ToggleAnim", 0f);
            // A white solid main texture keeps any default texture from darkening the tint.
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", SolidTex(Color.white));
            mat.EnableKeyword("_EMISSION");
            _cargoMats = new[] { mat };
            return _cargoMats;
        }

        // ───────────────────────── 护盾 ─────────────────────────

        // submesh 0 = 半球壳，submesh 1 = 纬线 + 经线网格
        public static Mesh BuildShield(float radius, int seg, int rings, float baseY)
        {
            // Not cached: every call builds a new mesh, and the caller owns it.
            var verts = new List<Vector3>(8192);
            var norms = new List<Vector3>(8192);
            var uvs = new List<Vector2>(8192);
            var shell = new List<int>(seg * rings * 6);
            var grid = new List<int>(seg * rings * 6);
            // Shell: rings bands from the equator (θ = 0) to the pole (θ = 90°), each split into
            // seg double-sided quads. For example, seg 64 and rings 16 give 1024 quads, or 8192
            // vertices.
            for (int ring = 0; ring < rings; ring++)
            {
                float th0 = Mathf.PI / 2f * ring / rings;
                float th1 = Mathf.PI / 2f * (ring + 1) / rings;
                float y0 = Mathf.Sin(th0) * radius;
                float r0 = Mathf.Cos(th0) * radius;
                float y1 = Mathf.Sin(th1) * radius;
                float r1 = Mathf.Cos(th1) * radius;
                for (int j = 0; j < seg; j++)
                {
                    float p0 = Mathf.PI * 2f * j / seg;
                    float p1 = Mathf.PI * 2f * (j + 1) / seg;
                    var a = new Vector3(Mathf.Cos(p0) * r0, y0, Mathf.Sin(p0) * r0);
                    var b = new Vector3(Mathf.Cos(p0) * r1, y1, Mathf.Sin(p0) * r1);
                    var c = new Vector3(Mathf.Cos(p1) * r1, y1, Mathf.Sin(p1) * r1);
                    var d = new Vector3(Mathf.Cos(p1) * r0, y0, Mathf.Sin(p1) * r0);
                    AddShieldQuad(verts, norms, uvs, shell, a, b, c, d);
                }
            }
            // Total double-sided quads are seg*rings + 7*seg + 16*rings, each with 8 vertices.
            // With seg 64 and rings 16 that is 1728 quads and 13,824 vertices.
            const int ribs = 16;
            // 纬线：7 道 0.2 m 宽的带
            for (int k = 2; k <= 8; k++)
            {
                // k runs 2..8 over ninths of 90°, placing bands at 20°, 30° … 80° latitude. Each
                // band spans y ± 0.1 on the sphere's ring radius at that height.
                float th = Mathf.PI / 2f * k / 9f;
                float y = Mathf.Sin(th) * radius;
                float r = Mathf.Cos(th) * radius;
                for (int j = 0; j < seg; j++)
                {
                    float p0 = Mathf.PI * 2f * j / seg;
                    float p1 = Mathf.PI * 2f * (j + 1) / seg;
                    var a = new Vector3(Mathf.Cos(p0) * r, y + 0.1f, Mathf.Sin(p0) * r);
                    var b = new Vector3(Mathf.Cos(p1) * r, y + 0.1f, Mathf.Sin(p1) * r);
                    var c = new Vector3(Mathf.Cos(p1) * r, y - 0.1f, Mathf.Sin(p1) * r);
                    var d = new Vector3(Mathf.Cos(p0) * r, y - 0.1f, Mathf.Sin(p0) * r);
                    AddShieldQuad(verts, norms, uvs, grid, a, b, c, d);
                }
            }
            // 经线：16 道
            for (int k = 0; k < ribs; k++)
            {
                // Each rib follows one meridian and is a strip 0.2 m deep, running horizontally
                // inward from the shell surface.
                float phi = Mathf.PI * 2f * k / ribs;
                float cos = Mathf.Cos(phi);
                float sin = Mathf.Sin(phi);
                for (int ring = 0; ring < rings; ring++)
                {
                    float th0 = Mathf.PI / 2f * ring / rings;
                    float th1 = Mathf.PI / 2f * (ring + 1) / rings;
                    float y0 = Mathf.Sin(th0) * radius;
                    float r0 = Mathf.Cos(th0) * radius;
                    float y1 = Mathf.Sin(th1) * radius;
                    float r1 = Mathf.Cos(th1) * radius;
                    var a = new Vector3(cos * r0, y0, sin * r0);
                    var b = new Vector3(cos * r1, y1, sin * r1);
                    var c = new Vector3(cos * (r1 - 0.2f), y1, sin * (r1 - 0.2f));
                    var d = new Vector3(cos * (r0 - 0.2f), y0, sin * (r0 - 0.2f));
                    AddShieldQuad(verts, norms, uvs, grid, a, b, c, d);
                }
            }
            // The shift happens after all quads are built, so the normals taken from vertex
            // positions in AddShieldQuad still point away from the dome centre. Shifting first
            // would tilt them.
            if (Mathf.Abs(baseY) > 0.001f)
            {
                var offset = new Vector3(0f, baseY, 0f);
                for (int i = 0; i < verts.Count; i++)
                {
                    verts[i] = verts[i] + offset;
                }
            }
            var mesh = new Mesh { name = "hub-shield" };
            mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            // Submesh order matches ShieldMaterials, which returns the shell material first and
            // the grid material second.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(shell, 0, false);
            mesh.SetTriangles(grid, 1, false);
            mesh.RecalculateBounds();
            return mesh;
        }

        // 双面四边形：外面法线朝外，内面法线朝内
        private static void AddShieldQuad(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris,
            Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Normals are the normalized vertex positions, so they point radially from the dome
            // centre, including on bands and ribs, rather than being true face normals.
            int outer = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);
            for (int i = 0; i < 4; i++)
            {
                norms.Add(verts[outer + i].normalized);
                // Every vertex gets the same centre UV, so the shield samples one texel of
                // whatever texture the material has.
                uvs.Add(new Vector2(0.5f, 0.5f));
            }
            tris.Add(outer);
            tris.Add(outer + 1);
            tris.Add(outer + 2);
            tris.Add(outer);
            tris.Add(outer + 2);
            tris.Add(outer + 3);
            // The same four corners are added again with flipped normals and reversed winding,
            // giving an inside face without turning culling off. Each quad therefore costs 8
            // vertices and 12 indices.
            int inner = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);
            for (int i = 0; i < 4; i++)
            {
                norms.Add(-verts[inner + i].normalized);
                uvs.Add(new Vector2(0.5f, 0.5f));
            }
            tris.Add(inner);
            tris.Add(inner + 2);
            tris.Add(inner + 1);
            tris.Add(inner);
            tris.Add(inner + 3);
            tris.Add(inner + 2);
        }

        public static Material[] ShieldMaterials()
        {
            // After the first call, the same two materials come back in a new array each time.
            if (_shieldShell != null && _shieldGrid != null)
            {
                return new[] { _shieldShell, _shieldGrid };
            }
            // Both materials come from the beacon's body material, or the hull's, but
            // MakeShieldMat then replaces the shader when the glass shader exists.
            Material template = MaterialForSlot(MatEmissive) ?? MaterialForSlot(MatHull);
            _shieldShell = MakeShieldMat(template, false);
            _shieldGrid = MakeShieldMat(template, true);
            return new[] { _shieldShell, _shieldGrid };
        }

        private static Material MakeShieldMat(Material src, bool grid)
        {
            // Without a template, Unity's Standard shader is the starting point.
            Material mat = src != null ? new Material(src) : new Material(Shader.Find("Standard"));
            mat.name = grid ? "hub-shield-grid" : "hub-shield-shell";
            Shader glass = Shader.Find("VF Shaders/Forward/PBR Standard Glass");
            if (glass != null)
            {
                mat.shader = glass;
            }
            mat.enableInstancing = false;
            // The shell is very faint (alpha 0.045) and the grid stronger (alpha 0.17). The rim
            // and emission are brighter on the grid too, ×1.1 against ×0.45.
            Color tint = grid ? new Color(0.32f, 0.86f, 1f, 0.17f) : new Color(0.14f, 0.48f, 0.92f, 0.045f);
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", tint);
            }
            if (mat.HasProperty("_RimColor"))
            {
                mat.SetColor("_RimColor", grid ? new Color(0.55f, 0.96f, 1f, 1f) : new Color(0.28f, 0.66f, 1f, 1f));
            }
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", new Color(0.16f, 0.52f, 0.95f) * (grid ? 1.1f : 0.45f));
            }
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
            if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
            mat.SetOverrideTag("RenderType", "Transparent");
            // The grid queue is 10 above the shell's, so the grid lines draw after the shell.
            mat.renderQueue = grid ? 3060 : 3050;
            // These blend properties and keywords match Unity Standard's transparent mode and are
            // only applied when the glass shader was not found.
            if (glass == null)
            {
                // 退回 Standard 时按透明混合模式设置
                if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 3f);
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f);
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f);
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            return mat;
        }

        // ───────────────────────── 站体网格 ─────────────────────────

        public static Mesh Get()
        {
            // Built once. SubmeshMaterial is assigned in the same pass, so both stay consistent.
            if (_mesh != null)
            {
                return _mesh;
            }
            // StationGeometry.Build fills one bucket per slot. Commit then concatenates them in
            // slot order, so each slot with geometry becomes one submesh.
            var verts = new List<Vector3>(32768);
            var norms = new List<Vector3>(32768);
            var uvs = new List<Vector2>(32768);
            var tris = new List<int[]>(8);
            var subMat = new List<int>(8);
            var parts = new Part[MatCount];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = new Part();
            }
            StationGeometry.Build(parts);
            int triCount = 0;
            for (int slot = 0; slot < MatCount; slot++)
            {
                Commit(parts[slot], slot, verts, norms, uvs, tris, subMat);
                // Counted from the buckets before merging. This equals the merged total because
                // Commit copies every index.
                triCount += parts[slot].T.Count / 3;
            }
            for (int i = 0; i < verts.Count; i++)
            {
                // Only positions go through C.ScaleBody. The normals are stored unchanged.
                verts[i] = C.ScaleBody(verts[i]);
            }
            var mesh = new Mesh { name = "logistics-hub" };
            // The body switches to 32-bit indices above 65,000 vertices. The same threshold is
            // used in ExtractSubMeshes and BuildShield.
            mesh.indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = tris.Count;
            for (int s = 0; s < tris.Count; s++)
            {
                mesh.SetTriangles(tris[s], s, false);
            }
            mesh.RecalculateBounds();
            // Must be set before MaterialForSlot or BuildMaterials read it, which is why
            // BuildMaterials calls Get first.
            SubmeshMaterial = subMat.ToArray();
            _mesh = mesh;
            // Used only for the log line, but C.RingR must not be empty, or the index here becomes
            // -1.
            int last = C.RingR.Length - 1;
            float maxRingDiameter = (C.RingR[last] + C.RingTube[last]) * 2f;
            Plugin.Log.LogInfo("枢纽站网格已构建: submesh=" + tris.Count.ToString()
                + " 顶点=" + verts.Count.ToString()
                + " 三角=" + triCount.ToString()
                + " 基座高=" + C.Height.ToString() + "m 站体底=" + C.BodyY.ToString() + "m 塔顶=" + C.TotalHeight.ToString()
                + "m 最大环径=" + maxRingDiameter.ToString() + "m 泊位=" + C.MaxShips.ToString());
            return _mesh;
        }

        // ───────────────────────── 几何图元 ─────────────────────────

        // 竖直截锥（y0 处半径 r0，y1 处半径 r1），可选封底/封顶
        internal static void Prism(Part[] P, int mat, float y0, float y1, float r0, float r1, int seg, float rotDeg, bool capBottom, bool capTop)
        {
            // The slope gives the cone's outward normal tilt: with r0 = 2 at y0 = 0 and r1 = 1 at
            // y1 = 2, slope is -0.5 and the normal is (c, 0.5, s) normalized, leaning up. The
            // 0.0001 floor avoids dividing by zero when y0 equals y1.
            Part part = P[mat];
            float rot = rotDeg * Mathf.Deg2Rad;
            float slope = (r1 - r0) / Mathf.Max(0.0001f, y1 - y0);
            for (int i = 0; i < seg; i++)
            {
                float a0 = rot + Mathf.PI * 2f * i / seg;
                float a1 = rot + Mathf.PI * 2f * (i + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                var v00 = new Vector3(c0 * r0, y0, s0 * r0);
                var v01 = new Vector3(c0 * r1, y1, s0 * r1);
                var v11 = new Vector3(c1 * r1, y1, s1 * r1);
                var v10 = new Vector3(c1 * r0, y0, s1 * r0);
                // Each edge normal is shared by the two quads that meet there, so the sides shade
                // smoothly. The averaged normal tells AddQuad to face the quad outward.
                Vector3 n0 = new Vector3(c0, -slope, s0).normalized;
                Vector3 n1 = new Vector3(c1, -slope, s1).normalized;
                AddQuad(part, v00, v01, v11, v10, n0, n0, n1, n1, (n0 + n1) * 0.5f);
            }
            // Caps are flat fans at the end radii, facing down for the bottom and up for the top.
            if (capBottom)
            {
                Cap(part, Vector3.zero, y0, r0, seg, -1f);
            }
            if (capTop)
            {
                Cap(part, Vector3.zero, y1, r1, seg, 1f);
            }
        }

        // 水平环板（厚 thick），walls 为真时带内外侧壁
        internal static void Annulus(Part[] P, int mat, float y, float rIn, float rOut, float thick, int seg, bool walls)
        {
            // A flat ring centred on the y axis. Top and bottom faces always exist, while the
            // outer and inner walls are added only when walls is true.
            Part part = P[mat];
            var up = new Vector3(0f, 1f, 0f);
            var down = new Vector3(0f, -1f, 0f);
            float top = y + thick * 0.5f;
            float bottom = y - thick * 0.5f;
            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.PI * 2f * i / seg;
                float a1 = Mathf.PI * 2f * (i + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                AddQuad(part, new Vector3(c0 * rIn, top, s0 * rIn), new Vector3(c0 * rOut, top, s0 * rOut),
                    new Vector3(c1 * rOut, top, s1 * rOut), new Vector3(c1 * rIn, top, s1 * rIn), up, up, up, up, up);
                AddQuad(part, new Vector3(c0 * rIn, bottom, s0 * rIn), new Vector3(c0 * rOut, bottom, s0 * rOut),
                    new Vector3(c1 * rOut, bottom, s1 * rOut), new Vector3(c1 * rIn, bottom, s1 * rIn), down, down, down, down, down);
                if (walls)
                {
                    var n0 = new Vector3(c0, 0f, s0);
                    var n1 = new Vector3(c1, 0f, s1);
                    AddQuad(part, new Vector3(c0 * rOut, bottom, s0 * rOut), new Vector3(c0 * rOut, top, s0 * rOut),
                        new Vector3(c1 * rOut, top, s1 * rOut), new Vector3(c1 * rOut, bottom, s1 * rOut), n0, n0, n1, n1, (n0 + n1) * 0.5f);
                    // The inner wall's normals point toward the axis, so AddQuad winds it to face
                    // inward.
                    AddQuad(part, new Vector3(c0 * rIn, bottom, s0 * rIn), new Vector3(c0 * rIn, top, s0 * rIn),
                        new Vector3(c1 * rIn, top, s1 * rIn), new Vector3(c1 * rIn, bottom, s1 * rIn), -n0, -n0, -n1, -n1, -(n0 + n1) * 0.5f);
                }
            }
        }

        // 水平圆环（中心高 cy，主半径 R，管半径 r）
        internal static void Torus(Part[] P, int mat, float cy, float R, float r, int major, int minor)
        {
            // Each vertex is the ring centre line offset by r along its tube normal. The four
            // corner normals are averaged to decide winding.
            Part part = P[mat];
            for (int i = 0; i < major; i++)
            {
                float u0 = Mathf.PI * 2f * i / major;
                float u1 = Mathf.PI * 2f * (i + 1) / major;
                float cu0 = Mathf.Cos(u0);
                float su0 = Mathf.Sin(u0);
                float cu1 = Mathf.Cos(u1);
                float su1 = Mathf.Sin(u1);
                for (int j = 0; j < minor; j++)
                {
                    float v0 = Mathf.PI * 2f * j / minor;
                    float v1 = Mathf.PI * 2f * (j + 1) / minor;
                    var n00 = new Vector3(cu0 * Mathf.Cos(v0), Mathf.Sin(v0), su0 * Mathf.Cos(v0));
                    var n01 = new Vector3(cu0 * Mathf.Cos(v1), Mathf.Sin(v1), su0 * Mathf.Cos(v1));
                    var n11 = new Vector3(cu1 * Mathf.Cos(v1), Mathf.Sin(v1), su1 * Mathf.Cos(v1));
                    var n10 = new Vector3(cu1 * Mathf.Cos(v0), Mathf.Sin(v0), su1 * Mathf.Cos(v0));
                    var p00 = new Vector3(cu0 * (R + r * Mathf.Cos(v0)), cy + r * Mathf.Sin(v0), su0 * (R + r * Mathf.Cos(v0)));
                    var p01 = new Vector3(cu0 * (R + r * Mathf.Cos(v1)), cy + r * Mathf.Sin(v1), su0 * (R + r * Mathf.Cos(v1)));
                    var p11 = new Vector3(cu1 * (R + r * Mathf.Cos(v1)), cy + r * Mathf.Sin(v1), su1 * (R + r * Mathf.Cos(v1)));
                    var p10 = new Vector3(cu1 * (R + r * Mathf.Cos(v0)), cy + r * Mathf.Sin(v0), su1 * (R + r * Mathf.Cos(v0)));
                    AddQuad(part, p00, p01, p11, p10, n00, n01, n11, n10, (n00 + n01 + n11 + n10) * 0.25f);
                }
            }
        }

        // 水平圆盘/环（中心 cx,cy,cz），rIn > 0 时带内侧壁
        internal static void Disc(Part[] P, int mat, float cx, float cy, float cz, float rIn, float rOut, float thick, int seg)
        {
            // Like Annulus, but the centre can be anywhere and the outer wall is always built. An
            // inner radius of zero gives a solid disc whose inner vertices all sit at the centre.
            Part part = P[mat];
            var up = new Vector3(0f, 1f, 0f);
            var down = new Vector3(0f, -1f, 0f);
            float top = cy + thick * 0.5f;
            float bottom = cy - thick * 0.5f;
            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.PI * 2f * i / seg;
                float a1 = Mathf.PI * 2f * (i + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                AddQuad(part, new Vector3(cx + c0 * rIn, top, cz + s0 * rIn), new Vector3(cx + c0 * rOut, top, cz + s0 * rOut),
                    new Vector3(cx + c1 * rOut, top, cz + s1 * rOut), new Vector3(cx + c1 * rIn, top, cz + s1 * rIn), up, up, up, up, up);
                AddQuad(part, new Vector3(cx + c0 * rIn, bottom, cz + s0 * rIn), new Vector3(cx + c0 * rOut, bottom, cz + s0 * rOut),
                    new Vector3(cx + c1 * rOut, bottom, cz + s1 * rOut), new Vector3(cx + c1 * rIn, bottom, cz + s1 * rIn), down, down, down, down, down);
                var n0 = new Vector3(c0, 0f, s0);
                var n1 = new Vector3(c1, 0f, s1);
                AddQuad(part, new Vector3(cx + c0 * rOut, bottom, cz + s0 * rOut), new Vector3(cx + c0 * rOut, top, cz + s0 * rOut),
                    new Vector3(cx + c1 * rOut, top, cz + s1 * rOut), new Vector3(cx + c1 * rOut, bottom, cz + s1 * rOut), n0, n0, n1, n1, (n0 + n1) * 0.5f);
                // The inner wall is skipped for a solid disc, since it would have no area.
                if (rIn > 0.0001f)
                {
                    AddQuad(part, new Vector3(cx + c0 * rIn, bottom, cz + s0 * rIn), new Vector3(cx + c0 * rIn, top, cz + s0 * rIn),
                        new Vector3(cx + c1 * rIn, top, cz + s1 * rIn), new Vector3(cx + c1 * rIn, bottom, cz + s1 * rIn), -n0, -n0, -n1, -n1, -(n0 + n1) * 0.5f);
                }
            }
        }

        // 与 Disc 相同，但盘面朝 z 轴
        internal static void DiscZ(Part[] P, int mat, float cx, float cy, float cz, float rIn, float rOut, float thick, int seg)
        {
            // The same construction rotated so the ring lies in the x–y plane. The faces point ±z,
            // and the walls' normals are radial within that plane.
            Part part = P[mat];
            var front = new Vector3(0f, 0f, 1f);
            var back = new Vector3(0f, 0f, -1f);
            float zf = cz + thick * 0.5f;
            float zb = cz - thick * 0.5f;
            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.PI * 2f * i / seg;
                float a1 = Mathf.PI * 2f * (i + 1) / seg;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                AddQuad(part, new Vector3(cx + c0 * rIn, cy + s0 * rIn, zf), new Vector3(cx + c0 * rOut, cy + s0 * rOut, zf),
                    new Vector3(cx + c1 * rOut, cy + s1 * rOut, zf), new Vector3(cx + c1 * rIn, cy + s1 * rIn, zf), front, front, front, front, front);
                AddQuad(part, new Vector3(cx + c0 * rIn, cy + s0 * rIn, zb), new Vector3(cx + c0 * rOut, cy + s0 * rOut, zb),
                    new Vector3(cx + c1 * rOut, cy + s1 * rOut, zb), new Vector3(cx + c1 * rIn, cy + s1 * rIn, zb), back, back, back, back, back);
                var n0 = new Vector3(c0, s0, 0f);
                var n1 = new Vector3(c1, s1, 0f);
                AddQuad(part, new Vector3(cx + c0 * rOut, cy + s0 * rOut, zb), new Vector3(cx + c0 * rOut, cy + s0 * rOut, zf),
                    new Vector3(cx + c1 * rOut, cy + s1 * rOut, zf), new Vector3(cx + c1 * rOut, cy + s1 * rOut, zb), n0, n0, n1, n1, (n0 + n1) * 0.5f);
                if (rIn > 0.0001f)
                {
                    AddQuad(part, new Vector3(cx + c0 * rIn, cy + s0 * rIn, zb), new Vector3(cx + c0 * rIn, cy + s0 * rIn, zf),
                        new Vector3(cx + c1 * rIn, cy + s1 * rIn, zf), new Vector3(cx + c1 * rIn, cy + s1 * rIn, zb), -n0, -n0, -n1, -n1, -(n0 + n1) * 0.5f);
                }
            }
        }

        // 球体
        internal static void Ball(Part[] P, int mat, float cx, float cy, float cz, float r, int rings, int seg)
        {
            // θ runs from 0 at the top (+y) to π at the bottom. Each quad joins two latitude
            // circles across one longitude step, so the first and last rings form fans whose pole
            // vertices coincide.
            Part part = P[mat];
            var center = new Vector3(cx, cy, cz);
            for (int ring = 0; ring < rings; ring++)
            {
                float th0 = Mathf.PI * ring / rings;
                float th1 = Mathf.PI * (ring + 1) / rings;
                float ct0 = Mathf.Cos(th0);
                float st0 = Mathf.Sin(th0);
                float ct1 = Mathf.Cos(th1);
                float st1 = Mathf.Sin(th1);
                for (int j = 0; j < seg; j++)
                {
                    float p0 = Mathf.PI * 2f * j / seg;
                    float p1 = Mathf.PI * 2f * (j + 1) / seg;
                    var n00 = new Vector3(Mathf.Cos(p0) * st0, ct0, Mathf.Sin(p0) * st0);
                    var n10 = new Vector3(Mathf.Cos(p0) * st1, ct1, Mathf.Sin(p0) * st1);
                    var n11 = new Vector3(Mathf.Cos(p1) * st1, ct1, Mathf.Sin(p1) * st1);
                    var n01 = new Vector3(Mathf.Cos(p1) * st0, ct0, Mathf.Sin(p1) * st0);
                    AddQuad(part, center + n00 * r, center + n10 * r, center + n11 * r, center + n01 * r,
                        n00, n10, n11, n01, (n00 + n10 + n11 + n01) * 0.25f);
                }
            }
        }

        // 两点之间的棱柱杆（无端盖）
        internal static void Strut(Part[] P, int mat, float ax, float ay, float az, float bx, float by, float bz, float r, int seg)
        {
            // Endpoints closer than 0.0001 m produce nothing.
            Part part = P[mat];
            var from = new Vector3(ax, ay, az);
            var to = new Vector3(bx, by, bz);
            Vector3 axis = to - from;
            if (axis.sqrMagnitude < 1e-08f)
            {
                return;
            }
            axis = axis.normalized;
            // When the axis is nearly vertical, world right is used as the reference instead of
            // up, so the cross product below cannot collapse to zero.
            Vector3 reference = Mathf.Abs(axis.y) > 0.95f ? Vector3.right : Vector3.up;
            Vector3 side = Vector3.Cross(axis, reference).normalized;
            Vector3 up = Vector3.Cross(axis, side);
            for (int i = 0; i < seg; i++)
            {
                // The half-step offset of π/seg centres a flat face, rather than a corner, on the
                // side direction.
                float a0 = Mathf.PI * 2f * i / seg + Mathf.PI / seg;
                float a1 = Mathf.PI * 2f * (i + 1) / seg + Mathf.PI / seg;
                Vector3 n0 = side * Mathf.Cos(a0) + up * Mathf.Sin(a0);
                Vector3 n1 = side * Mathf.Cos(a1) + up * Mathf.Sin(a1);
                AddQuad(part, from + n0 * r, to + n0 * r, to + n1 * r, from + n1 * r, n0, n0, n1, n1, (n0 + n1) * 0.5f);
            }
        }

        // 螺旋坡道（上表面、外侧壁、下表面）
        internal static void Helix(Part[] P, int mat, float y0, float y1, float rIn, float width, float thick, int turns, int seg)
        {
            Part part = P[mat];
            // The ramp sweeps turns revolutions, the angle being 2π·turns·t with t in 0..1: turns
            // 3 and seg 24 give 72 steps of 15°.
            int steps = Mathf.Max(1, turns * seg);
            float height = y1 - y0;
            float rOut = rIn + width;
            float halfThick = thick * 0.5f;
            var up = new Vector3(0f, 1f, 0f);
            var down = new Vector3(0f, -1f, 0f);
            for (int i = 0; i < steps; i++)
            {
                float t0 = (float)i / steps;
                float t1 = (float)(i + 1) / steps;
                float a0 = Mathf.PI * 2f * turns * t0;
                float a1 = Mathf.PI * 2f * turns * t1;
                float h0 = y0 + height * t0;
                float h1 = y0 + height * t1;
                float c0 = Mathf.Cos(a0);
                float s0 = Mathf.Sin(a0);
                float c1 = Mathf.Cos(a1);
                float s1 = Mathf.Sin(a1);
                var topIn0 = new Vector3(c0 * rIn, h0 + halfThick, s0 * rIn);
                var topOut0 = new Vector3(c0 * rOut, h0 + halfThick, s0 * rOut);
                var topIn1 = new Vector3(c1 * rIn, h1 + halfThick, s1 * rIn);
                var topOut1 = new Vector3(c1 * rOut, h1 + halfThick, s1 * rOut);
                // Each step adds a top face, an outer wall and a bottom face. There is no inner
                // wall and no end caps.
                AddQuad(part, topIn0, topOut0, topOut1, topIn1, up, up, up, up, up);
                var botOut0 = new Vector3(c0 * rOut, h0 - halfThick, s0 * rOut);
                var botOut1 = new Vector3(c1 * rOut, h1 - halfThick, s1 * rOut);
                var n0 = new Vector3(c0, 0f, s0);
                var n1 = new Vector3(c1, 0f, s1);
                AddQuad(part, botOut0, topOut0, topOut1, botOut1, n0, n0, n1, n1, (n0 + n1) * 0.5f);
                var botIn0 = new Vector3(c0 * rIn, h0 - halfThick, s0 * rIn);
                var botIn1 = new Vector3(c1 * rIn, h1 - halfThick, s1 * rIn);
                AddQuad(part, botIn0, botOut0, botOut1, botIn1, down, down, down, down, down);
            }
        }

        // 绕 y 轴偏航 yawDeg 的长方体（半尺寸 hx/hy/hz）
        internal static void Box(Part[] P, int mat, float cx, float cy, float cz, float hx, float hy, float hz, float yawDeg)
        {
            Part part = P[mat];
            // fwd is the yaw direction and right is perpendicular to it in the ground plane. At
            // yaw 0, fwd is +x and right is -z, so hz runs along x and hx along z.
            float yaw = yawDeg * Mathf.Deg2Rad;
            var fwd = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
            var right = new Vector3(Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
            var up = new Vector3(0f, 1f, 0f);
            var center = new Vector3(cx, cy, cz);
            Vector3 Corner(float sx, float sy, float sz)
            {
                return center + right * (sx * hx) + up * (sy * hy) + fwd * (sz * hz);
            }
            Vector3 nFwd = fwd;
            Vector3 nBack = -fwd;
            Vector3 nRight = right;
            Vector3 nLeft = -right;
            Vector3 nUp = up;
            Vector3 nDown = -up;
            // Six faces with constant normals. AddQuad fixes each winding from the face's normal.
            AddQuad(part, Corner(-1f, -1f, -1f), Corner(-1f, -1f, 1f), Corner(-1f, 1f, 1f), Corner(-1f, 1f, -1f), nLeft, nLeft, nLeft, nLeft, nLeft);
            AddQuad(part, Corner(1f, -1f, -1f), Corner(1f, -1f, 1f), Corner(1f, 1f, 1f), Corner(1f, 1f, -1f), nRight, nRight, nRight, nRight, nRight);
            AddQuad(part, Corner(-1f, -1f, -1f), Corner(1f, -1f, -1f), Corner(1f, -1f, 1f), Corner(-1f, -1f, 1f), nDown, nDown, nDown, nDown, nDown);
            AddQuad(part, Corner(-1f, 1f, -1f), Corner(1f, 1f, -1f), Corner(1f, 1f, 1f), Corner(-1f, 1f, 1f), nUp, nUp, nUp, nUp, nUp);
            AddQuad(part, Corner(-1f, -1f, -1f), Corner(1f, -1f, -1f), Corner(1f, 1f, -1f), Corner(-1f, 1f, -1f), nBack, nBack, nBack, nBack, nBack);
            AddQuad(part, Corner(-1f, -1f, 1f), Corner(1f, -1f, 1f), Corner(1f, 1f, 1f), Corner(-1f, 1f, 1f), nFwd, nFwd, nFwd, nFwd, nFwd);
        }

        private static void Cap(Part p, Vector3 off, float y, float r, int seg, float sign)
        {
            // A triangle fan from the centre. sign +1 makes an upward-facing cap and -1 a downward
            // one.
            Vector3 center = off + new Vector3(0f, y, 0f);
            var n = new Vector3(0f, sign, 0f);
            for (int i = 0; i < seg; i++)
            {
                float a0 = Mathf.PI * 2f * i / seg;
                float a1 = Mathf.PI * 2f * (i + 1) / seg;
                Vector3 v0 = off + new Vector3(Mathf.Cos(a0) * r, y, Mathf.Sin(a0) * r);
                Vector3 v1 = off + new Vector3(Mathf.Cos(a1) * r, y, Mathf.Sin(a1) * r);
                AddTri(p, center, v0, v1, n, n, n, n);
            }
        }

        // 按 want 方向自动翻转绕序
        private static void AddQuad(Part p, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, Vector3 want)
        {
            int start = p.V.Count;
            // If triangle a-b-c faces away from want, the corners are stored as a, d, c, b, with
            // the normals reordered to match. The fixed index pattern then winds the quad toward
            // want.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), want) < 0f)
            {
                p.V.Add(a);
                p.V.Add(d);
                p.V.Add(c);
                p.V.Add(b);
                p.N.Add(na);
                p.N.Add(nd);
                p.N.Add(nc);
                p.N.Add(nb);
            }
            else
            {
                p.V.Add(a);
                p.V.Add(b);
                p.V.Add(c);
                p.V.Add(d);
                p.N.Add(na);
                p.N.Add(nb);
                p.N.Add(nc);
                p.N.Add(nd);
            }
            // Two triangles, (0,1,2) and (0,2,3), over the four new vertices, which are never
            // shared with other quads.
            p.T.Add(start);
            p.T.Add(start + 1);
            p.T.Add(start + 2);
            p.T.Add(start);
            p.T.Add(start + 2);
            p.T.Add(start + 3);
        }

        private static void AddTri(Part p, Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Vector3 want)
        {
            int start = p.V.Count;
            // Same flip rule as AddQuad, for a single triangle, swapping b and c.
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), want) < 0f)
            {
                p.V.Add(a);
                p.V.Add(c);
                p.V.Add(b);
                p.N.Add(na);
                p.N.Add(nc);
                p.N.Add(nb);
            }
            else
            {
                p.V.Add(a);
                p.V.Add(b);
                p.V.Add(c);
                p.N.Add(na);
                p.N.Add(nb);
                p.N.Add(nc);
            }
            p.T.Add(start);
            p.T.Add(start + 1);
            p.T.Add(start + 2);
        }

        // 把一个槽位的几何并入总表；同槽位合并到同一个 submesh
        private static void Commit(Part p, int matSlot, List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int[]> tris, List<int> subMat)
        {
            // An empty bucket adds no submesh, so that slot never appears in SubmeshMaterial.
            if (p.V.Count == 0)
            {
                return;
            }
            int baseIndex = verts.Count;
            verts.AddRange(p.V);
            norms.AddRange(p.N);
            // Every vertex of the slot gets the slot's single swatch UV.
            Vector2 swatch = Swatch(matSlot);
            for (int i = 0; i < p.V.Count; i++)
            {
                uvs.Add(swatch);
            }
            // Finds an existing submesh for this slot. In Get and GetTurret each slot is committed
            // once, so this only matters if a slot is committed again.
            int sub = -1;
            for (int i = 0; i < subMat.Count; i++)
            {
                if (subMat[i] == matSlot)
                {
                    sub = i;
                    break;
                }
            }
            int[] merged;
            if (sub >= 0)
            {
                int[] existing = tris[sub];
                // Existing indices are kept, and the new ones are shifted by baseIndex. If 1000
                // vertices were already present, this part's index 5 becomes 1005.
                merged = new int[existing.Length + p.T.Count];
                Array.Copy(existing, merged, existing.Length);
                for (int i = 0; i < p.T.Count; i++)
                {
                    merged[existing.Length + i] = p.T[i] + baseIndex;
                }
            }
            else
            {
                sub = tris.Count;
                merged = new int[p.T.Count];
                for (int i = 0; i < p.T.Count; i++)
                {
                    merged[i] = p.T[i] + baseIndex;
                }
                subMat.Add(matSlot);
                // A placeholder keeps tris index-aligned with subMat until the merged array is
                // stored below.
                tris.Add(null);
            }
            tris[sub] = merged;
        }

        // ───────────────────────── 材质 ─────────────────────────

        public static Material[] BuildMaterials()
        {
            // Get must run first so SubmeshMaterial is filled. Unlike GetMaterials, this always
            // rebuilds and replaces _mats.
            Get();
            Material[] templates = TemplateMaterials();
            HasTemplate = templates.Length != 0;
            if (!HasTemplate)
            {
                // Without templates, CreateFor falls back to a bare shader for every slot.
                Plugin.Log.LogError("找不到可用的原版建筑材质模板，将退化为无实例化材质（建筑可能不显示）");
            }
            Material baseMat = PickBase(templates);
            Material glassMat = PickGlass(templates);
            if (baseMat != null)
            {
                Plugin.Log.LogInfo("材质模板: " + baseMat.name
                    + " shader=" + (baseMat.shader != null ? baseMat.shader.name : "null")
                    + " / 玻璃模板: " + (glassMat != null ? glassMat.name : "未找到，按 shader 兜底"));
            }
            int count = SubmeshMaterial.Length;
            var mats = new Material[count];
            for (int i = 0; i < count; i++)
            {
                int slot = SubmeshMaterial[i];
                // Glass and beam slots use the glass template when one was found, and the base
                // template otherwise.
                bool transparent = slot == MatGlass || slot == MatBeam;
                mats[i] = CreateFor(transparent && glassMat != null ? glassMat : baseMat, slot);
            }
            // Logs each submesh's tint and glow as taken from the tables, not as read back from
            // the materials.
            var sb = new StringBuilder("[配色] 参考近程电浆塔(turret-plasma-ground):");
            for (int i = 0; i < count; i++)
            {
                int slot = SubmeshMaterial[i];
                sb.Append(" #").Append(i).Append("(slot").Append(slot).Append(") 染色=")
                    .Append(Tints[Mathf.Clamp(slot, 0, Tints.Length - 1)])
                    .Append(" 自发光=").Append(Glows[Mathf.Clamp(slot, 0, Glows.Length - 1)])
                    .Append("×").Append(GlowMul[Mathf.Clamp(slot, 0, GlowMul.Length - 1)]);
            }
            Plugin.Log.LogInfo(sb.ToString());
            _mats = mats;
            return mats;
        }

        public static Material[] GetMaterials()
        {
            // Cached. An empty array from a template-less build is rebuilt on every call.
            if (_mats != null && _mats.Length != 0)
            {
                return _mats;
            }
            return BuildMaterials();
        }

        public static Material MaterialForSlot(int slot)
        {
            Material[] mats = GetMaterials();
            // Returns the material of the first submesh using this slot. If the slot has no
            // submesh, it falls back to the first material, for example the hull's, and returns
            // null only when there are no materials.
            for (int i = 0; i < mats.Length && i < SubmeshMaterial.Length; i++)
            {
                if (SubmeshMaterial[i] == slot)
                {
                    return mats[i];
                }
            }
            if (mats.Length == 0)
            {
                return null;
            }
            return mats[0];
        }

        private static Material[] TemplateMaterials()
        {
            // Three tiers: the first power-exchanger item's materials, then the first item with
            // any LOD0 materials, then the energy-exchanger prefab resource.
            Material[] mats = ScanProtoMaterials(true);
            if (mats.Length != 0)
            {
                return mats;
            }
            mats = ScanProtoMaterials(false);
            if (mats.Length != 0)
            {
                return mats;
            }
            return MaterialsFromPrefab();
        }

        // 从已加载的物品原型里找第一套 LOD0 材质（优先能量交换器）
        private static Material[] ScanProtoMaterials(bool onlyExchanger)
        {
            // Before LDBTool's item table is loaded, the scan returns nothing and the search falls
            // through to the next tier.
            if (LDB.items == null || LDB.items.dataArray == null)
            {
                return new Material[0];
            }
            foreach (ItemProto item in LDB.items.dataArray)
            {
                // Our own item (C.ItemId) is always skipped.
                if (item != null && item.ID != C.ItemId && item.prefabDesc != null)
                {
                    if (!onlyExchanger || item.prefabDesc.isPowerExchanger)
                    {
                        Material[][] lods = item.prefabDesc.lodMaterials;
                        if (lods != null && lods.Length != 0 && lods[0] != null && lods[0].Length != 0)
                        {
                            // The first qualifying item's LOD0 array is returned as is. CreateFor
                            // clones its entries, so the templates themselves are not edited.
                            return lods[0];
                        }
                    }
                }
            }
            return new Material[0];
        }

        private static Material[] MaterialsFromPrefab()
        {
            try
            {
                GameObject prefab = Resources.Load<GameObject>(StationPrefab.FallbackPrefabPath);
                if (prefab == null)
                {
                    return new Material[0];
                }
                // Inactive children are searched too, because the flag passed is true.
                LODModelDesc lodDesc = prefab.GetComponentInChildren<LODModelDesc>(true);
                if (lodDesc == null || lodDesc.lodMeshDatas == null || lodDesc.lodMeshDatas.Length == 0)
                {
                    return new Material[0];
                }
                Material[] mats = lodDesc.lodMeshDatas[0].materials;
                if (mats == null || mats.Length == 0)
                {
                    return new Material[0];
                }
                Plugin.Log.LogInfo("材质模板取自 prefab: Entities/Prefabs/energy-exchanger，共 " + mats.Length.ToString() + " 个");
                return mats;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("从 prefab 取材质失败: " + ex.Message);
                return new Material[0];
            }
        }

        private static Material PickGlass(Material[] src)
        {
            if (src == null)
            {
                return null;
            }
            for (int i = 0; i < src.Length; i++)
            {
                Material mat = src[i];
                if (mat == null)
                {
                    continue;
                }
                // Names are compared in lower case. The first name containing "glass" but not
                // "black" wins.
                string name = (mat.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("glass") && !name.Contains("black"))
                {
                    return mat;
                }
            }
            return null;
        }

        // 三轮挑选：① 干净的 exchanger 材质 ② 任意干净材质 ③ 任意材质
        private static Material PickBase(Material[] src)
        {
            if (src == null || src.Length == 0)
            {
                return null;
            }
            // Pass 0 takes the first name containing "exchanger" without any excluded word. Pass 1
            // takes any name without an excluded word, and pass 2 the first non-null entry. For
            // example, {"black-glass", "exchanger-main"} gives "exchanger-main" in pass 0.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < src.Length; i++)
                {
                    Material mat = src[i];
                    if (mat == null)
                    {
                        continue;
                    }
                    string name = (mat.name ?? string.Empty).ToLowerInvariant();
                    bool excluded = name.Contains("glass") || name.Contains("effect") || name.Contains("black")
                        || name.Contains("ruins") || name.Contains("wreck") || name.Contains("mcl");
                    if (pass == 0)
                    {
                        if (!excluded && name.Contains("exchanger"))
                        {
                            return mat;
                        }
                    }
                    else if (pass == 1)
                    {
                        if (!excluded)
                        {
                            return mat;
                        }
                    }
                    else
                    {
                        return mat;
                    }
                }
            }
            return null;
        }

        private static Material CreateFor(Material baseMat, int matSlot)
        {
            // Slots beyond the tables are clamped, so slot 9 would be tinted and lit like slot 6.
            int slot = Mathf.Clamp(matSlot, 0, Tints.Length - 1);
            Material mat;
            if (baseMat != null)
            {
                mat = new Material(baseMat);
            }
            else
            {
                Shader fallback = Shader.Find("VF Shaders/Forward/PBR Standard");
                if (fallback == null)
                {
                    fallback = Shader.Find("Standard");
                }
                mat = new Material(fallback != null ? fallback : Shader.Find("Diffuse"));
            }
            mat.name = "logistics-hub-mat-" + matSlot.ToString();
            // These body materials stay instanced. BodyMaterials and TurretMaterials make
            // non-instanced copies of them.
            mat.enableInstancing = true;
            Shader original = mat.shader;
            bool transparent = slot == MatGlass || slot == MatBeam;
            // Opaque slots whose shader name contains "Energy Exchanger" are moved to the plain
            // PBR shader, or to its instanced variant if only that exists.
            if (!transparent && original != null && original.name.Contains("Energy Exchanger"))
            {
                Shader plain = Shader.Find("VF Shaders/Forward/PBR Standard") ?? Shader.Find("VF Shaders/Forward/PBR Standard (Instanced)");
                if (plain != null)
                {
                    mat.shader = plain;
                    if (!_shaderSwapped)
                    {
                        _shaderSwapped = true;
                        Plugin.Log.LogInfo("材质 shader 已从 " + original.name + " 切换为 " + plain.name + "（去掉按工作状态调制的自发光，配色恒定）");
                    }
                }
            }
            // Glass and beam get the glass shader unless their shader name already contains
            // "Glass".
            if (transparent)
            {
                if (mat.shader == null || !mat.shader.name.Contains("Glass"))
                {
                    Shader glass = Shader.Find("VF Shaders/Forward/PBR Standard Glass");
                    if (glass != null)
                    {
                        mat.shader = glass;
                    }
                }
            }
            if (transparent)
            {
                if (mat.HasProperty("_RimColor"))
                {
                    mat.SetColor("_RimColor", slot == MatBeam ? new Color(0.42f, 0.9f, 1f, 1f) : new Color(0.74f, 0.64f, 1f, 1f));
                }
                if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
                // Beam gets cull value 0 and glass 2. Beam draws at queue 3100, after glass at
                // 3000, both in the range EnsureSplit treats as transparent.
                if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", slot == MatBeam ? 0f : 2f);
                if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 3f);
                mat.SetOverrideTag("RenderType", "Transparent");
                mat.renderQueue = slot == MatBeam ? 3100 : 3000;
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
            }
            if (mat.HasProperty("_ToggleVerta"))
            {
                mat.SetFloat("_ToggleVerta", 0f);
            }
            // Runs before the explicit emission settings below, so _EmissionSwitch and
            // _EmissionMultiplier, which it skips, are then set from the tables.
            ClearEmissionModulators(mat, slot);
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", Tints[slot]);
            }
            // For slot 2, glow is 1.7, so the switch goes on, the multiplier is 1.7, and the
            // emission texture is the beacon colour. For slots 0 and 1 everything is off.
            float glow = GlowMul[slot];
            if (mat.HasProperty("_EmissionSwitch")) mat.SetFloat("_EmissionSwitch", glow > 0f ? 1f : 0f);
            if (mat.HasProperty("_EmissionMultiplier")) mat.SetFloat("_EmissionMultiplier", glow > 0f ? glow : 0f);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
            // The _EMISSION keyword is only changed when the shader has an _EmissionTex property.
            if (mat.HasProperty("_EmissionTex"))
            {
                mat.SetTexture("_EmissionTex", SolidTex(Glows[slot]));
                if (glow > 0f)
                {
                    mat.EnableKeyword("_EMISSION");
                }
                else
                {
                    mat.DisableKeyword("_EMISSION");
                }
            }
            if (mat.HasProperty("_EmissionUsePower")) mat.SetFloat("_EmissionUsePower", 0f);
            if (mat.HasProperty("_EmissionJitter")) mat.SetFloat("_EmissionJitter", 0f);
            // Logs only the first material created, with its values as they stand after the edits
            // above.
            if (!_matLogged)
            {
                _matLogged = true;
                DumpMaterial(mat);
            }
            return mat;
        }

        private static Texture2D SolidTex(Color c)
        {
            // Each channel is clamped and truncated to a byte. For example, (0.26, 0.80, 1.00)
            // gives bytes 66, 204, 255 and key 0x42CCFF, so the texture is named
            // "station-glow-42CCFF".
            int key = (int)(Mathf.Clamp01(c.r) * 255f) << 16 | (int)(Mathf.Clamp01(c.g) * 255f) << 8 | (int)(Mathf.Clamp01(c.b) * 255f);
            Texture2D tex;
            // A cached texture that has since been destroyed compares equal to null in Unity, and
            // is rebuilt here.
            if (_solidTex.TryGetValue(key, out tex) && tex != null)
            {
                return tex;
            }
            // A 4×4 RGBA texture without mipmaps, with every pixel the same colour and alpha
            // always 255.
            tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var pixels = new Color32[16];
            var pixel = new Color32((byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f), (byte)(Mathf.Clamp01(c.b) * 255f), 255);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = pixel;
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.name = "station-glow-" + key.ToString("X6");
            _solidTex[key] = tex;
            return tex;
        }

        // 把 _Emission* 里跟工作状态联动的浮点开关归零，免得配色跟着闪
        private static void ClearEmissionModulators(Material m, int slot)
        {
            // Nothing is done for a missing material or shader.
            if (m == null || m.shader == null)
            {
                return;
            }
            Shader shader = m.shader;
            int count;
            try
            {
                // Every shader query is wrapped so that a failing property is skipped instead of
                // aborting material setup.
                count = shader.GetPropertyCount();
            }
            catch
            {
                return;
            }
            StringBuilder cleared = null;
            for (int i = 0; i < count; i++)
            {
                string name;
                try
                {
                    // Only Float-typed properties are examined. Range-typed properties report a
                    // different type and are left alone.
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Float)
                    {
                        continue;
                    }
                    name = shader.GetPropertyName(i);
                }
                catch
                {
                    continue;
                }
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                string lower = name.ToLowerInvariant();
                // Candidates are names starting with "_emission" in any case, except the
                // multiplier and the switch, which CreateFor sets itself.
                if (lower.IndexOf("_emission", StringComparison.Ordinal) != 0 || name == "_EmissionMultiplier" || name == "_EmissionSwitch")
                {
                    continue;
                }
                bool isModulator = false;
                for (int k = 0; k < ModulatorKeys.Length && !isModulator; k++)
                {
                    isModulator = lower.IndexOf(ModulatorKeys[k], StringComparison.Ordinal) >= 0;
                }
                if (!isModulator)
                {
                    continue;
                }
                float value;
                try
                {
                    value = m.GetFloat(name);
                }
                catch
                {
                    continue;
                }
                // Only non-zero values are changed and logged. For example, "_EmissionUsePower=1"
                // becomes 0, while "_EmissionMipBias" contains no key and is kept.
                if (!Mathf.Approximately(value, 0f))
                {
                    m.SetFloat(name, 0f);
                    if (cleared == null)
                    {
                        cleared = new StringBuilder();
                    }
                    if (cleared.Length > 0)
                    {
                        cleared.Append(", ");
                    }
                    cleared.Append(name).Append('=').Append(value.ToString("0.###"));
                }
            }
            if (cleared != null)
            {
                Plugin.Log.LogInfo("材质#" + slot.ToString() + " 已关闭自发光调制开关（会跟着工作状态闪）: " + cleared.ToString());
            }
        }

        private static void DumpMaterial(Material m)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("材质自检(原版参数): name=").Append(m.name).Append(" shader=").Append(m.shader != null ? m.shader.name : "null");
                // Lists all texture property names, then known colour, float and texture
                // properties, each only if the shader has it.
                sb.Append(" tex=[").Append(string.Join(",", m.GetTexturePropertyNames())).Append(']');
                string[] colorProps = { "_Color", "_TintColor", "_EmissionColor", "_EmissionMask", "_SpecularColor" };
                for (int i = 0; i < colorProps.Length; i++)
                {
                    if (m.HasProperty(colorProps[i]))
                    {
                        sb.Append(' ').Append(colorProps[i]).Append('=').Append(m.GetColor(colorProps[i]));
                    }
                }
                string[] floatProps =
                {
                    "_AlbedoMultiplier", "_EmissionMultiplier", "_EmissionSwitch", "_EmissionUsePower", "_EmissionJitter",
                    "_Metallic", "_Glossiness", "_SmoothMultiplier", "_ToggleVerta",
                };
                for (int i = 0; i < floatProps.Length; i++)
                {
                    if (m.HasProperty(floatProps[i]))
                    {
                        sb.Append(' ').Append(floatProps[i]).Append('=').Append(m.GetFloat(floatProps[i]));
                    }
                }
                string[] texProps = { "_MainTex", "_EmissionTex", "_MS_Tex", "_NormalTex", "_EmissionJitterTex" };
                for (int i = 0; i < texProps.Length; i++)
                {
                    string prop = texProps[i];
                    if (m.HasProperty(prop))
                    {
                        // Textures are shown by name and width. Anything that is not a Texture2D
                        // prints as null.
                        var tex = m.GetTexture(prop) as Texture2D;
                        sb.Append(' ').Append(prop).Append('=').Append(tex != null ? tex.name + "(" + tex.width.ToString() + ")" : "null");
                    }
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("材质自检失败: " + ex.Message);
            }
        }
    }
}
