/*
 * Decides, per station, whether the hub body is drawn by the game's GPU instancing under model
 * index 673 or by two MeshRenderers built here under the station's own object. WantSelfDraw reads
 * the configured mode; in auto it self-draws until the instancing tables for that index exist.
 * TablesReady and InstancedAlive probe those tables and return false on any exception.
 * ReleaseInstanced removes the game's instance of a station and clears its modelId, so together
 * with BuildSelfBody's renderers the body is drawn only once. LogRoute writes a line only when the
 * chosen route changes.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LogisticsHub
{
    /// <summary>
    /// 站体本体的渲染路线：交给游戏的 GPU 实例化，或由自带的 MeshRenderer 自绘。
    /// </summary>
    internal static class StationRender
    {
        /// <summary>
        /// Limits the release log to the first station handled.
        /// </summary>
        private static bool _loggedRelease;
        /// <summary>
        /// -1 means nothing logged yet, 0 instanced, 1 self; LogRoute compares against it.
        /// </summary>
        private static int _loggedMode = -1;

        /// <summary>
        /// 渲染模式（配置 Body/RenderMode，去空白并转小写）：
        /// self 始终自绘；instanced 始终交给游戏实例化；其余按实例化表是否就绪决定。
        /// </summary>
        private static string Mode
        {
            get
            {
                // A null config value counts as auto, and any unrecognised string also acts as
                // auto in WantSelfDraw.
                return (C.BodyRenderMode ?? "auto").Trim().ToLowerInvariant();
            }
        }

        /// <summary>本座站是否应该走自绘网格。</summary>
        internal static bool WantSelfDraw(PlanetFactory factory, int entityId)
        {
            // factory and entityId are unused; every station gets the same answer at a given
            // moment.
            string m = Mode;
            if (m == "self") return true;
            if (m == "instanced") return false;
            return !TablesReady();   // 表还没建好就自绘，否则交给游戏
        }

        /// <summary>GPU 实例化管理器里本站模型的 prefab 与 LOD 表是否已建好。</summary>
        internal static bool TablesReady()
        {
            try
            {
                GPUInstancingManager gi = GameMain.gpuiManager;
                if (gi == null || gi.prefabDescs == null || gi.lodCounts == null) return false;
                // Matches the index given to PrefabDesc in StationPrefab; the range checks cover
                // arrays shorter than that.
                int mi = StationPrefab.ModelIndex;
                if (mi <= 0 || mi >= gi.prefabDescs.Length || mi >= gi.lodCounts.Length) return false;
                if (gi.prefabDescs[mi] == null) return false;
                if (gi.lodCounts[mi] <= 0) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>这座站是否在游戏的实例化管道里（表就绪、有 ObjectRenderer、实体带有 modelId）。</summary>
        internal static bool InstancedAlive(PlanetFactory factory, int entityId)
        {
            try
            {
                GPUInstancingManager gi = GameMain.gpuiManager;
                if (gi == null || gi.prefabDescs == null || gi.lodCounts == null
                    || gi.objectRenderers == null) return false;
                int mi = StationPrefab.ModelIndex;
                if (mi <= 0 || mi >= gi.prefabDescs.Length || mi >= gi.lodCounts.Length
                    || mi >= gi.objectRenderers.Length) return false;
                if (gi.prefabDescs[mi] == null) return false;
                if (gi.lodCounts[mi] <= 0) return false;
                // Beyond TablesReady, this also requires a renderer for the index and a modelId on
                // the entity, meaning an instance is registered for this station.
                if (gi.objectRenderers[mi] == null) return false;
                if (factory == null || factory.entityPool == null
                    || entityId <= 0 || entityId >= factory.entityPool.Length) return false;
                if (factory.entityPool[entityId].id != entityId) return false;
                // A modelId of 0 or below means the entity has no instance, which is the state
                // ReleaseInstanced leaves behind.
                if (factory.entityPool[entityId].modelId <= 0) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 在 root 下创建自绘本体（不透明）与发光层两个 MeshRenderer；本体建不出来就返回 false。
        /// </summary>
        internal static bool BuildSelfBody(Transform root, out UnityEngine.MeshRenderer body, out UnityEngine.MeshRenderer fx)
        {
            body = null;
            fx = null;
            if (root == null) return false;
            try
            {
                // The body mesh and materials are required; the glow layer is optional and skipped
                // without a log.
                Mesh opaque = StationMesh.BodyOpaqueMesh();
                Material[] opaqueMats = StationMesh.BodyOpaqueMats();
                if (opaque == null || opaqueMats == null || opaqueMats.Length == 0)
                {
                    Plugin.Log.LogWarning("站体: 自绘网格或材质没建好（网格=" + (opaque != null)
                        + " 材质=" + (opaqueMats != null ? opaqueMats.Length : 0) + "），这座站会看不到塔身");
                    return false;
                }

                var bGo = new GameObject("hub-body");
                // Both children use layer 0, and SetParent with false keeps their local transforms
                // at identity under root.
                bGo.layer = 0;
                bGo.transform.SetParent(root, false);
                var mfB = bGo.AddComponent<MeshFilter>();
                mfB.sharedMesh = opaque;
                body = bGo.AddComponent<UnityEngine.MeshRenderer>();
                body.sharedMaterials = opaqueMats;
                body.shadowCastingMode = ShadowCastingMode.On;
                body.receiveShadows = true;
                body.lightProbeUsage = LightProbeUsage.BlendProbes;
                body.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

                Mesh fxMesh = StationMesh.BodyFxMesh();
                Material[] fxMats = StationMesh.BodyFxMats();
                if (fxMesh != null && fxMats != null && fxMats.Length > 0)
                {
                    var fGo = new GameObject("hub-body-fx");
                    fGo.layer = 0;
                    fGo.transform.SetParent(root, false);
                    var mfF = fGo.AddComponent<MeshFilter>();
                    mfF.sharedMesh = fxMesh;
                    fx = fGo.AddComponent<UnityEngine.MeshRenderer>();
                    fx.sharedMaterials = fxMats;
                    // Unlike the body, the glow layer neither casts nor receives shadows.
                    fx.shadowCastingMode = ShadowCastingMode.Off;
                    fx.receiveShadows = false;
                    fx.lightProbeUsage = LightProbeUsage.BlendProbes;
                    fx.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                }

                // Returns true even when the glow layer was not created; fx is then null.
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("站体: 自绘 MeshRenderer 创建失败（这座站看不到塔身）: " + e);
                // Outputs are reset so a half-built body is not handed back, though any child
                // GameObject already created stays under root.
                body = null;
                fx = null;
                return false;
            }
        }

        /// <summary>把原版那份实例化模型摘掉，改由自带 MeshRenderer 画。</summary>
        internal static void ReleaseInstanced(PlanetFactory factory, int entityId)
        {
            try
            {
                if (factory == null || factory.entityPool == null || entityId <= 0
                    || entityId >= factory.entityPool.Length) return;
                if (factory.entityPool[entityId].id != entityId) return;
                int mid = factory.entityPool[entityId].modelId;
                if (mid <= 0) return;
                GPUInstancingManager gi = GameMain.gpuiManager;
                // The instance under index 673 is removed first, then modelId is zeroed, so
                // InstancedAlive reports false and a repeat call returns early.
                if (gi != null) gi.RemoveModel(StationPrefab.ModelIndex, mid, true);
                factory.entityPool[entityId].modelId = 0;
                if (!_loggedRelease)
                {
                    _loggedRelease = true;
                    Mesh mesh = StationMesh.Get();
                    Plugin.Log.LogInfo("站体: 原版实例化那份已让位（modelId=" + mid + " 已摘除），改由自带 MeshRenderer 画（网格顶点="
                        + (mesh != null ? mesh.vertexCount : 0) + " submesh=" + (mesh != null ? mesh.subMeshCount : 0) + "）");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("站体: 摘除原版实例失败（不影响自带渲染）: " + e.Message); }
        }

        /// <summary>渲染路线变化时记一条日志。</summary>
        internal static void LogRoute(bool selfDraw)
        {
            int mode = selfDraw ? 1 : 0;
            // Example: calls with true, true, false log twice, once for self and once for
            // instanced.
            if (_loggedMode == mode) return;
            _loggedMode = mode;
            if (selfDraw)
            {
                Plugin.Log.LogInfo("站体渲染: 自绘（hub-body + hub-body-fx）—— 原版实例化这条路当前不完整（配置 Body/RenderMode="
                    + Mode + "）；想强制回到 0.9.50 的观感就把它改成 instanced");
                return;
            }
            Plugin.Log.LogInfo("站体渲染: 原版 GPU 实例化（= 0.9.50 的做法）—— 光照 / 逐 submesh 排序 / 透明件全部交回游戏，基座 4 座激光塔与激光射线的遮挡关系跟着恢复（配置 Body/RenderMode="
                + Mode + "）");
        }
    }
}
