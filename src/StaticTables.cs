/*
 * Fills the game's per-model lookup tables at the station's model index, builds the station's beam
 * mesh and materials, and takes over the station's belt-input step. StaticTables.Ensure writes
 * StationPrefab.Current into the PrefabDesc, SkillSystem size and GPU instancing tables at
 * StationPrefab.ModelIndex, growing short arrays and logging once per index. StationBeam.Ensure
 * searches a single time, borrowing the tallest narrow mesh from a dark-fog relay prefab and
 * scaling it to span BeamBottom to BeamTop, or else building a 12-sided prism; SignalMaterial
 * clones whichever material resulted. Patch_StationBeltInput sends UpdateInputSlots to
 * StationBeltIn.Handle once storage has at least 20 entries, and Handle pulls belt cargo into
 * matching storage entries or the warper count.
 */
using CommonAPI.Systems;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 往 PlanetFactory.PrefabDescByModelIndex / SpaceSector.PrefabDescByModelIndex
    /// 的 673 号位补上我们自建模型的物理信息，顺带补 SkillSystem 尺寸表与 GPU 实例化表
    /// <para>
    /// 修法只补 673 自己的那一格，其他索引的行为一概不动；
    /// 数组不够深时扩 64 格新分配（PrefabDesc[] 共享引用，不复制游戏对象）
    /// </para>
    /// </summary>
    internal static class StaticTables
    {
        /// <summary>
        /// Safe to call repeatedly: each Fill helper returns false when its slot already holds the
        /// wanted value, so repeat calls only rewrite what changed. Any exception is caught and
        /// logged as a warning, so a failure here never propagates to the caller.
        /// </summary>
        internal static void Ensure()
        {
            // With no station descriptor there is nothing to write, so every table is left
            // untouched.
            PrefabDesc desc = StationPrefab.Current;
            if (desc == null) return;

            try
            {
                int mi = StationPrefab.ModelIndex;

                // ① 物理/装机信息（否则 HasEnemyBuildingNear 等处会 NRE）
                if (desc.buildColliders == null)
                    desc.buildColliders = new ColliderData[0];
                // Both static fields are passed by ref, so if a table is too short the field
                // itself is replaced by the grown array.
                bool p1 = FillDesc(ref PlanetFactory.PrefabDescByModelIndex, desc);
                bool p2 = FillDesc(ref SpaceSector.PrefabDescByModelIndex, desc);

                // ② SkillSystem 尺寸表：半径/宽/高/血条尺寸
                bool s1 = FillFloat(ref SkillSystem.RoughRadiusByModelIndex, desc.roughRadius);
                bool s2 = FillFloat(ref SkillSystem.RoughWidthByModelIndex, desc.roughWidth);
                bool s3 = FillFloat(ref SkillSystem.RoughHeightByModelIndex, desc.roughHeight);
                bool s4 = FillFloat(ref SkillSystem.BarWidthByModelIndex, desc.barWidth);
                bool s5 = FillFloat(ref SkillSystem.BarHeightByModelIndex, desc.barHeight);

                // ③ GPU 静态实例化索引表
                bool gpuiChanged = FillGpui(desc);

                // The _logged*Id fields remember the model index already reported, so each message
                // prints at most once per index even if a later call rewrites the slot again.
                if ((p1 || p2) && _loggedDescId != mi)
                {
                    _loggedDescId = mi;
                    Plugin.Log.LogInfo($"静态表: PrefabDescByModelIndex[{mi}] 已补齐（PlanetFactory={p1} SpaceSector={p2}，否则 HasEnemyBuildingNear 等处会 NRE）");
                }
                if ((s1 || s2 || s3 || s4 || s5) && _loggedSkillId != mi)
                {
                    _loggedSkillId = mi;
                    Plugin.Log.LogInfo($"静态表: SkillSystem 尺寸表[{mi}] 已补齐（宽 {desc.roughWidth:F1} 半径 {desc.roughRadius:F1} 高 {desc.roughHeight:F1}）");
                }
                if (gpuiChanged && _loggedGpuiId != mi)
                {
                    _loggedGpuiId = mi;
                    // The GPU manager is fetched again only for the log line; null checks keep the
                    // message from throwing when the manager or its rendererTypes array is absent.
                    GPUInstancingManager g = GameMain.gpuiManager;
                    Plugin.Log.LogInfo($"静态表: GPU 实例化表[{mi}] 已补齐（prefabDesc={g != null && g.prefabDescs[mi] != null} lodCount={(g != null ? g.lodCounts[mi] : -1)} rendererType={(g != null && g.rendererTypes != null ? g.rendererTypes[mi] : -1)}）—— 站体可以交回原版实例化画（= 0.9.50 的路线）");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"补齐静态索引表失败: {e.Message}");
            }
        }

        // ---------------- GPU 静态实例化表 ----------------

        // GPUInstancingManager.prefabDescs/lodCounts/rendererTypes/objectTypes：
        //  · prefabDescs 不是我们的就补
        //  · lodCounts 只在未初始化（<=0）时补
        //  · rendererTypes/objectTypes 只补 0
        private static bool FillGpui(PrefabDesc desc)
        {
            // Unlike FillDesc, this never grows arrays: if the index lies outside prefabDescs or
            // lodCounts it returns false and writes nothing.
            GPUInstancingManager gpui = GameMain.gpuiManager;
            if (gpui == null || gpui.prefabDescs == null || gpui.lodCounts == null) return false;
            int mi = StationPrefab.ModelIndex;
            if (mi <= 0 || mi >= gpui.prefabDescs.Length || mi >= gpui.lodCounts.Length) return false;

            bool changed = false;
            if (!ReferenceEquals(gpui.prefabDescs[mi], desc)) { gpui.prefabDescs[mi] = desc; changed = true; }
            // A descriptor that reports zero or negative LODs is treated as having one, so
            // lodCounts never receives a non-positive value from here.
            int lods = desc.lodCount > 0 ? desc.lodCount : 1;
            // An existing positive LOD count is kept; e.g. a slot holding 3 stays 3, while a slot
            // holding 0 becomes desc.lodCount or 1.
            if (gpui.lodCounts[mi] <= 0 && gpui.lodCounts[mi] != lods) { gpui.lodCounts[mi] = lods; changed = true; }
            // rendererTypes and objectTypes are optional: each is reset to zero only if present
            // and long enough, and changed is set only when a value actually moves.
            if (gpui.rendererTypes != null && mi < gpui.rendererTypes.Length && gpui.rendererTypes[mi] != 0) { gpui.rendererTypes[mi] = 0; changed = true; }
            if (gpui.objectTypes != null && mi < gpui.objectTypes.Length && gpui.objectTypes[mi] != default(EObjectType)) { gpui.objectTypes[mi] = default(EObjectType); changed = true; }
            return changed;
        }

        // ---------------- 数组补齐 ----------------

        private static bool FillDesc(ref PrefabDesc[] arr, PrefabDesc desc)
        {
            // A null table is left null rather than created.
            if (arr == null) return false;
            if (arr.Length <= StationPrefab.ModelIndex)
            {
                // Grows to ModelIndex + 64 entries, e.g. index 673 with a 600-entry table gives
                // 737 entries; the first 600 are copied and the rest stay null.
                PrefabDesc[] bigger = new PrefabDesc[StationPrefab.ModelIndex + 64];
                System.Array.Copy(arr, bigger, arr.Length);
                arr = bigger;
            }
            // Reference comparison, so the same descriptor object counts as unchanged and returns
            // false.
            if (ReferenceEquals(arr[StationPrefab.ModelIndex], desc)) return false;
            arr[StationPrefab.ModelIndex] = desc;
            return true;
        }

        private static bool FillFloat(ref float[] arr, float value)
        {
            // Non-positive sizes are rejected before any growth, so a zero value never enlarges
            // the table.
            if (arr == null || value <= 0f) return false;
            if (arr.Length <= StationPrefab.ModelIndex)
            {
                // Same growth rule as FillDesc; the added entries start at 0f.
                float[] bigger = new float[StationPrefab.ModelIndex + 64];
                System.Array.Copy(arr, bigger, arr.Length);
                arr = bigger;
            }
            // Values within 0.001 of the stored one count as equal, e.g. stored 5.0004 and new 5.0
            // returns false without writing.
            if (System.Math.Abs(arr[StationPrefab.ModelIndex] - value) < 0.001f) return false;
            arr[StationPrefab.ModelIndex] = value;
            return true;
        }

        /// <summary>
        /// -1 means nothing logged yet; each holds the model index whose change was last reported
        /// for its table group.
        /// </summary>
        private static int _loggedDescId = -1, _loggedSkillId = -1, _loggedGpuiId = -1;
    }

    /// <summary>
    /// 行星中转站的光柱：取黑雾中继站 prefab 里最长的那根竖向网格，
    /// 缩放到 BeamHeight 长，落位在 BeamBottom ~ BeamTop 之间；
    /// 取不到时退回内置细棱柱
    /// </summary>
    internal static class StationBeam
    {
        /// <summary>
        /// Tried first by FindRelayDesc, which falls back to scanning all models when this one is
        /// not a relay.
        /// </summary>
        private const int RelayModelIndex = 288;
        // 高宽比超过这个倍率才当光柱
        private const float MinAspect = 4f;
        /// <summary>
        /// The beam spans BeamBottom to BeamTop in the station's local height; BeamHeight is the
        /// distance used to scale the borrowed mesh.
        /// </summary>
        private const float BeamBottom = C.BeamY0;
        private const float BeamTop = C.BeamY1;
        private const float BeamHeight = BeamTop - BeamBottom;
        private const float FallbackBeamRadiusBottom = C.BeamRBot;
        private const float FallbackBeamRadius = C.BeamRMid;
        /// <summary>
        /// Applied to every beam material this class creates, except where a source material
        /// already sits at or above the Transparent queue.
        /// </summary>
        private const int BeamRenderQueue = 3080;
        private const int SignalVariants = 4;
        /// <summary>
        /// _tried makes Ensure run its search once; _ok records whether the borrowed relay mesh and
        /// material ended up in use.
        /// </summary>
        private static bool _tried, _ok;
        private static Material[] _signalMats;

        /// <summary>true = 光柱是原版中继站那根</summary>
        public static bool UsingRelay { get { return _ok; } }
        /// <summary>
        /// Also true after Fallback, since the prism and its material are always assigned; use
        /// UsingRelay to tell the two apart.
        /// </summary>
        public static bool Ready { get { return BeamMesh != null && BeamMaterial != null; } }

        public static Mesh BeamMesh { get; private set; }
        public static Material BeamMaterial { get; private set; }
        /// <summary>光柱网格的落位（已含缩放）</summary>
        public static Vector3 LocalPos { get; private set; }
        public static float LocalScale { get; private set; }
        public static float SourceMinY { get; private set; }
        public static float SourceHeight { get; private set; } = 1f;

        /// <summary>
        /// Returns whether a mesh and material are available, from the relay or from the fallback.
        /// </summary>
        public static bool Ensure()
        {
            // _tried is set before the work, so an exception or fallback is never retried; later
            // calls only report Ready.
            if (_tried) return Ready;
            _tried = true;
            try
            {
                PrefabDesc relay = FindRelayDesc();
                if (relay == null)
                    return Fallback($"找不到黑雾中继站模型（模型 {RelayModelIndex}）");

                GameObject root = relay.prefab;
                if (root == null) return Fallback("中继站 PrefabDesc.prefab 为空");

                // Includes inactive children, so hidden effect meshes are candidates too.
                MeshFilter[] all = root.GetComponentsInChildren<MeshFilter>(true);
                List<MeshFilter> longNarrow = new List<MeshFilter>(4);
                for (int i = 0; i < all.Length; i++)
                {
                    MeshFilter f = all[i];
                    if (f == null || f.sharedMesh == null) continue;
                    Bounds b = f.sharedMesh.bounds;
                    // maxH is the larger horizontal extent, used as the width in the aspect test
                    // below.
                    float maxH = Mathf.Max(b.size.x, b.size.z);
                    if (b.size.y < 10f) continue; // 太矮的不是光柱
                    if (maxH < 0.001f) continue;
                    // E.g. a mesh 12 tall and 2 wide (ratio 6) is kept; 12 tall and 4 wide (ratio
                    // 3) is dropped.
                    if (b.size.y / maxH < MinAspect) continue;
                    longNarrow.Add(f);
                }

                if (longNarrow.Count == 0)
                    return Fallback($"中继站 prefab 里没找到长条网格（共 {all.Length} 个 MeshFilter）");

                // Sorted tallest first, so the loop below picks the tallest mesh that is not a
                // placeholder.
                longNarrow.Sort(delegate(MeshFilter a, MeshFilter b) { return b.sharedMesh.bounds.size.y.CompareTo(a.sharedMesh.bounds.size.y); });

                // If every candidate is a placeholder, the tallest one is used anyway.
                MeshFilter src = longNarrow[0];
                for (int i = 0; i < longNarrow.Count; i++)
                    if (!IsPlaceholder(longNarrow[i])) { src = longNarrow[i]; break; }

                Mesh mesh = src.sharedMesh;
                MeshRenderer srcRenderer = src.GetComponent<MeshRenderer>();

                Bounds bounds = mesh.bounds;
                // Clamped to 0.001 so a flat mesh cannot cause a divide by zero.
                float srcHeight = Mathf.Max(0.001f, bounds.size.y);
                float scale = BeamHeight / srcHeight;

                BeamMesh = mesh;
                LocalScale = scale;
                // Shifts the scaled mesh so its lowest point lands on BeamBottom: source min y -2
                // at scale 0.5 gives offset BeamBottom + 1.
                LocalPos = new Vector3(0f, BeamBottom - bounds.min.y * scale, 0f);
                SourceMinY = bounds.min.y;
                SourceHeight = srcHeight;
                BeamMaterial = BuildMaterial(srcRenderer);
                // BuildMaterial always returns a material, so this is true on the normal path and
                // UsingRelay reports the relay mesh.
                _ok = BeamMaterial != null;

                Plugin.Log.LogInfo($"光柱: 已搬用原版中继站特效网格 {mesh.name}（顶点={mesh.vertexCount} 源高={srcHeight:0.00}m 源宽={Mathf.Max(bounds.size.x, bounds.size.z):0.00}m） 缩放={scale:0.0000} 落位 y={LocalPos.y:0.00} → {BeamBottom}~{BeamTop:0.00}m 材质={(BeamMaterial != null ? BeamMaterial.name : "null")} shader={(BeamMaterial != null && BeamMaterial.shader != null ? BeamMaterial.shader.name : "null")}");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"光柱: 取原版中继站网格异常 — {e.Message}");
                // Fallback overwrites any mesh, scale or position already set before the
                // exception.
                Fallback("异常");
            }
            return Ready;
        }

        /// <summary>
        /// Always returns Ready, so callers can return its result straight from Ensure.
        /// </summary>
        private static bool Fallback(string why)
        {
            _ok = false;
            // The prism is built directly at its final height with scale 1, so no offset is needed
            // and the source height equals BeamHeight.
            LocalPos = Vector3.zero;
            LocalScale = 1f;
            SourceMinY = 0f;
            SourceHeight = Mathf.Max(0.001f, BeamHeight);
            BeamMesh = BuildFallbackMesh();
            BeamMaterial = FallbackMaterial();
            Plugin.Log.LogWarning($"光柱: {why} → 退回内置细棱柱（半径 {FallbackBeamRadius}m，长 {BeamHeight:0.0}m）");
            return Ready;
        }

        // ---------------- 内置细棱柱（取网格失败时的保险） ----------------
        private static Mesh BuildFallbackMesh()
        {
            float baseY = BeamBottom;
            float topY = BeamTop;
            // 12 sides with a repeated seam vertex: 13 vertices per ring, 26 in all.
            const int n = 12;
            Vector3[] v = new Vector3[(n + 1) * 2];
            Vector3[] nrm = new Vector3[v.Length];
            for (int i = 0; i <= n; i++)
            {
                float t = 2f * Mathf.PI * i / n;
                float c = Mathf.Cos(t), s = Mathf.Sin(t);
                v[i] = new Vector3(c * FallbackBeamRadiusBottom, baseY, s * FallbackBeamRadiusBottom);
                v[n + 1 + i] = new Vector3(c * FallbackBeamRadius, topY, s * FallbackBeamRadius);
                // Normals point straight outward from the axis, ignoring the slope when the bottom
                // and top radii differ.
                nrm[i] = new Vector3(c, 0f, s);
                nrm[n + 1 + i] = nrm[i];
            }
            // Two triangles per side: 72 indices, 24 triangles, forming only the side wall with no
            // end caps.
            int[] idx = new int[n * 6];
            int q = 0; int f = 0;
            while (q < n)
            {
                // Vertex q is on the bottom ring and n + 1 + q is the same angle on the top ring;
                // each pair of triangles joins angle q to q + 1.
                idx[f + 0] = q;     idx[f + 1] = n + 1 + q; idx[f + 2] = n + 2 + q;
                idx[f + 3] = q;     idx[f + 4] = n + 2 + q; idx[f + 5] = q + 1;
                q++; f += 6;
            }
            Mesh m = new Mesh();
            m.name = "hub-beam-fallback";
            m.SetVertices(v); m.SetNormals(nrm); m.SetTriangles(idx, 0, false); m.RecalculateBounds();
            return m;
        }

        private static Material FallbackMaterial()
        {
            // Tries the listed shaders in order and, if none is found, uses the Diffuse shader.
            Shader sh = Shader.Find("VF Shaders/Forward/PBR Standard Glass")
                     ?? Shader.Find("VF Shaders/Forward/PBR Standard")
                     ?? Shader.Find("Standard");
            Material m = new Material(sh != null ? sh : Shader.Find("Diffuse"));
            m.name = "hub-beam-fallback";
            // Each property is set only if the chosen shader declares it, so any shader in the
            // chain can be used without errors.
            if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.34f, 0.9f, 1f, 0.35f));
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.4f, 0.92f, 1f) * 2f);
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            // Instancing is off and the tag marks it transparent, drawn at BeamRenderQueue.
            m.enableInstancing = false;
            m.SetOverrideTag("RenderType", "Transparent");
            m.renderQueue = BeamRenderQueue;
            return m;
        }

        // 没材质、蓝图材质、没 shader 或默认 shader 的网格当占位件跳过
        private static bool IsPlaceholder(MeshFilter f)
        {
            // A mesh counts as a placeholder when its renderer has no material, the material name
            // contains blueprint, the shader is missing, or the shader name contains Default, all
            // case-insensitive.
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            Material mat = r != null ? r.sharedMaterial : null;
            if (mat == null) return true;
            if (mat.name.IndexOf("blueprint", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (mat.shader == null) return true;
            return mat.shader.name.IndexOf("Default", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 先认 288 号模型；它不是中继站时，在模型表里找第一个中继站
        private static PrefabDesc FindRelayDesc()
        {
            ModelProtoSet models = LDB.models;
            if (models == null) return null;
            // The relay flag is checked too, so a different model at this index is not used as a
            // relay.
            ModelProto relay = models.Select(RelayModelIndex);
            if (relay != null && relay.prefabDesc != null && relay.prefabDesc.isDFRelay)
                return relay.prefabDesc;

            // Returns the first relay found in table order, or null if none or the table is
            // missing.
            ModelProto[] all = models.dataArray;
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                ModelProto m = all[i];
                if (m != null && m.prefabDesc != null && m.prefabDesc.isDFRelay)
                {
                    // Logs only when model RelayModelIndex itself was missing; when it exists but
                    // is not a relay, no message is written.
                    if (relay == null || relay.prefabDesc == null)
                        Plugin.Log.LogInfo($"光柱: 模型 {RelayModelIndex} 不是中继站，改用它 {m.ID}");
                    return m.prefabDesc;
                }
            }
            return null;
        }

        // 克隆源材质（源材质本身不动）；取不到就自建一份
        private static Material BuildMaterial(MeshRenderer src)
        {
            // Copies the renderer's shared material so the prefab's own material is not modified.
            Material m = null;
            if (src != null && src.sharedMaterial != null)
                m = new Material(src.sharedMaterial);
            if (m == null)
            {
                Shader sh = Shader.Find("VF Shaders/Forward/PBR Standard Glass")
                         ?? Shader.Find("VF Shaders/Forward/PBR Standard")
                         ?? Shader.Find("Standard");
                m = new Material(sh != null ? sh : Shader.Find("Diffuse"));
                // Only used when the source has no material; its alpha is higher than the fallback
                // prism's.
                if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.34f, 0.9f, 1f, 0.55f));
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(0.4f, 0.92f, 1f) * 2f);
            }
            m.name = "hub-beam-relay";
            m.enableInstancing = false;
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            m.SetOverrideTag("RenderType", "Transparent");
            // A source queue at or above Transparent (3000) is kept; lower queues are raised to
            // BeamRenderQueue.
            if (m.renderQueue < (int)UnityEngine.Rendering.RenderQueue.Transparent) m.renderQueue = BeamRenderQueue;
            return m;
        }

        /// <summary>信号光柱材质：按序号各克隆一份，流动速度逐级加快</summary>
        public static Material SignalMaterial(int index)
        {
            // Variants are cached per clamped index: any index below 0 uses slot 0 and any above 3
            // uses slot 3.
            int count = Mathf.Max(1, SignalVariants);
            if (_signalMats == null) _signalMats = new Material[count];
            int i = Mathf.Clamp(index, 0, count - 1);
            if (_signalMats[i] != null) return _signalMats[i];
            // Returns null without caching when no beam material exists yet, so a later call after
            // Ensure can still build the variant.
            if (BeamMaterial == null) return null;

            Material m = new Material(BeamMaterial);
            m.name = "hub-signal-" + i;
            m.enableInstancing = false;
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
            m.SetOverrideTag("RenderType", "Transparent");
            if (m.renderQueue < (int)UnityEngine.Rendering.RenderQueue.Transparent) m.renderQueue = BeamRenderQueue;
            // Speeds grow by 0.22 per index: 0.72, 0.94, 1.16 and 1.38 for indices 0 to 3,
            // multiplying the cloned _UVSpeed.
            float speed = 0.72f + 0.22f * i;
            try
            {
                // Any exception from reading or writing _UVSpeed is swallowed, leaving that
                // variant at the cloned speed.
                if (m.HasProperty("_UVSpeed")) m.SetFloat("_UVSpeed", m.GetFloat("_UVSpeed") * speed);
            }
            catch
            {
            }
            _signalMats[i] = m;
            return m;
        }
    }

    /// <summary>
    /// 传送带 → 中转站仓储的输入口接管
    /// </summary>
    internal static class StationBeltIn
    {
        /// <summary>
        /// After a successful feed the slot skips exactly one call, so each input slot takes at
        /// most one cargo every two calls.
        /// </summary>
        private const int ANIM_COUNTER = 1;
        private const uint SIGN_ICON_ITEM = 1u;
        /// <summary>
        /// Marks the warper candidate in _cand, since storage indices there are never negative.
        /// </summary>
        private const int WARPER_CAND = -2;
        private const int WARPER_ITEM_ID = 1210;
        /// <summary>
        /// The UI slot number recorded for cargo that went to the warper count rather than a
        /// storage entry.
        /// </summary>
        private const int WARPER_UI = 6;

        /// <summary>
        /// ThreadStatic gives each thread its own buffers, reused across calls to avoid allocating
        /// per feed.
        /// </summary>
        [System.ThreadStatic] private static int[] _pick;       // 一批 6 槽的取货表
        [System.ThreadStatic] private static int[] _cand;       // 候选位 → 可容纳表的格号
        [System.ThreadStatic] private static int[] _candItem;   // 候选位 → 物品 ID

        /// <summary>
        /// Walks every slot of the station, feeding each input slot from its belt and resetting
        /// slots that are neither input nor output.
        /// </summary>
        public static void Handle(StationComponent sc, CargoTraffic traffic, SignData[] signPool, bool active)
        {
            if (sc == null || sc.storage == null || sc.slots == null) return;
            BeltComponent[] belts = traffic != null ? traffic.beltPool : null;
            if (belts == null) return;

            // The whole pass runs while holding the storage array's monitor, so store counts are
            // changed under one lock.
            lock (sc.storage)
            {
                for (int s = 0; s < sc.slots.Length; s++)
                {
                    // By ref, so beltId, counter and storageIdx are written back into the
                    // station's slot array.
                    ref SlotData slot = ref sc.slots[s];

                    // 输入口只有「传送带→仓储」；输出口保持原样，其余口清空
                    if (slot.dir != IODir.Input)
                    {
                        if (slot.dir != IODir.Output)
                        {
                            // Slots with any direction other than Input or Output lose their belt
                            // link and counter.
                            slot.beltId = 0;
                            slot.counter = 0;
                        }
                        continue;
                    }

                    if (slot.counter > 0) { slot.counter--; continue; }   // 入库后的间隔计数
                    // Skips unlinked slots and belt ids outside beltPool.
                    if (slot.beltId <= 0 || slot.beltId >= belts.Length) continue;

                    int item, uiIdx; byte stack, inc;
                    if (!Feed(sc, traffic, slot.beltId, out item, out uiIdx, out stack, out inc)) continue;

                    // Records the 1-based slot that received cargo: storage entry plus one, or
                    // WARPER_UI for warpers.
                    slot.storageIdx = uiIdx;
                    slot.counter = ANIM_COUNTER;

                    // 入库那一瞬在传送带上贴物品图标
                    if (active && signPool != null && uiIdx > 0)
                    {
                        // The sign is keyed by the belt's entity id, which must fall inside
                        // signPool.
                        int eid = belts[slot.beltId].entityId;
                        if (eid > 0 && eid < signPool.Length)
                        {
                            // Vein collectors get their belt icon cleared rather than set.
                            if (sc.isVeinCollector)
                            {
                                // 采矿机：不贴图标
                                signPool[eid].iconType = 0u;
                                signPool[eid].iconId0 = 0u;
                            }
                            else
                            {
                                signPool[eid].iconType = SIGN_ICON_ITEM;
                                signPool[eid].iconId0 = (uint)item;
                            }
                        }
                    }
                }
            }
        }

        // 传送带一端 → 该格仓储（只在未满的格里找同种货）
        private static bool Feed(StationComponent sc, CargoTraffic traffic, int beltId,
            out int item, out int uiIdx, out byte stack, out byte inc)
        {
            item = 0; uiIdx = 0; stack = 0; inc = 0;
            // Takes cargo from the rear of the cargo path that owns the belt's segment.
            CargoPath path = traffic.GetCargoPath(traffic.beltPool[beltId].segPathId);
            if (path == null) return false;

            StationStore[] store = sc.storage;
            // Sized for every storage entry plus the warper candidate, with a minimum of 8.
            EnsureBuffers(store.Length + 2);

            int n = 0;
            for (int g = 0; g < store.Length && n < _cand.Length; g++)
            {
                // Only entries with an item, a positive max and spare room become candidates; full
                // or empty-config entries never receive cargo.
                if (store[g].itemId <= 0 || store[g].max <= 0 || store[g].count >= store[g].max) continue;
                _cand[n] = g; _candItem[n] = store[g].itemId; n++;
            }

            // 星际站：翘曲器另算一格（uiIdx=6）
            if (sc.isStellar && sc.warperCount < sc.warperMaxCount && n < _cand.Length)
            { _cand[n] = WARPER_CAND; _candItem[n] = WARPER_ITEM_ID; n++; }

            // No candidates means nothing can be accepted, so the belt is not touched.
            if (n == 0) return false;

            // TryPickItemAtRear 一次只认 6 个格号（int[6]）且只返回一种货，候选更多就分批凑
            int r;
            // Candidates are offered six at a time; e.g. with 8 candidates the first batch holds 0
            // to 5 and the second holds 6, 7 and four zeros.
            for (int i = 0; i < n; i += 6)
            {
                for (int j = 0; j < 6; j++)
                {
                    int k = i + j;
                    // Unused positions in a short batch are padded with 0.
                    _pick[j] = k < n ? _candItem[k] : 0;
                }
                // The code treats r as the position within the current batch, so the picked
                // candidate is i + r.
                int picked = path.TryPickItemAtRear(_pick, out r, out stack, out inc);
                if (picked > 0 && r >= 0)
                {
                    int target = _cand[i + r];
                    item = picked;
                    // A negative target is the warper candidate, so the stack goes to warperCount
                    // instead of a storage entry.
                    if (target < 0)
                    {
                        sc.warperCount += stack;
                        uiIdx = WARPER_UI;
                    }
                    else
                    {
                        // Proliferator points travel with the stack, so inc is added alongside
                        // count.
                        store[target].count += stack;
                        store[target].inc += inc;
                        uiIdx = target + 1;
                    }
                    // Stops after the first successful pick, so at most one stack is taken per
                    // call.
                    return true;
                }
            }
            return false;
        }

        private static void EnsureBuffers(int len)
        {
            // Minimum of 8 entries; _cand and _candItem are reallocated together so both are
            // always at least len long.
            if (len < 8) len = 8;
            if (_pick == null) _pick = new int[6];
            if (_cand == null || _cand.Length < len)
            { _cand = new int[len]; _candItem = new int[len]; }
            else if (_candItem == null || _candItem.Length < len) _candItem = new int[len];
        }
    }

    // ---------------- Patch：替换输入口取货逻辑 ----------------

    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateInputSlots))]
    internal static class Patch_StationBeltInput
    {
        /// <summary>
        /// Once set, every later call runs the original method; it is never cleared.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Harmony prefix: returning false skips the original UpdateInputSlots, returning true lets
        /// it run.
        /// </summary>
        private static bool Prefix(StationComponent __instance, CargoTraffic traffic, SignData[] signPool, bool active)
        {
            if (_failed || __instance == null || traffic == null) return true;
            StationStore[] store = __instance.storage;
            // Fewer than 20 storage entries means the station is not in the expanded layout, so
            // the original logic handles it.
            if (store == null || store.Length < 20) return true;   // 尚未扩容：交还原版
            try
            {
                StationBeltIn.Handle(__instance, traffic, signPool, active);
                // Handle ran without throwing, so the original method is skipped for this call.
                return false;
            }
            catch (System.Exception e)
            {
                // Latches the failure so one exception switches all stations back to the original
                // logic, and the full exception is logged.
                _failed = true;
                Plugin.Log.LogError($"传送带入库接管失败（已退回原版逻辑）: {e}");
                return true;
            }
        }
    }
}
