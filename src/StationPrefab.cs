/*
 * Builds, once and on first request, the hub's inactive template GameObject and its PrefabDesc.
 * The template gets a mesh and materials from StationMesh, three box colliders, LOD and shadow
 * settings, station capacity, power and footprint values, and twelve ports. GetDesc is the single
 * entry point, and later calls return the cached desc. While StationMesh still lacks its template,
 * each call reruns material generation, and StaticTables.Ensure runs before every return. _prefab
 * and _desc are shared with TryRetryMaterials, so a retry can swap materials in both the desc
 * arrays and the template's renderer. Array fields still left null are filled by reflection after
 * the known fields are set.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace LogisticsHub
{
    /// <summary>
    /// 物流枢纽的伪 prefab：程序化网格 + 材质 + 三个碰撞体，
    /// 以及物流站相关的 PrefabDesc 参数（容量、泊位、能耗、占地、接口）。
    /// </summary>
    internal static class StationPrefab
    {
        /// <summary>
        /// Template object, kept inactive; held so TryRetryMaterials can reach its MeshRenderer
        /// later.
        /// </summary>
        private static GameObject _prefab;
        private static PrefabDesc _desc;

        // 原版能量交换器 prefab 路径。
        public const string FallbackPrefabPath = "Entities/Prefabs/energy-exchanger";
        public const int ModelIndex = C.ModelId;   // 本站模型号（静态表按它落位）

        /// <summary>主 prefab 当前的 PrefabDesc（尚未创建时为 null）。</summary>
        internal static PrefabDesc Current { get { return _desc; } }

        public static PrefabDesc GetDesc()
        {
            if (_desc != null)
            {
                // 材质模板还没就绪时，每次取用都再尝试补一次。
                if (!StationMesh.HasTemplate) TryRetryMaterials();
                StaticTables.Ensure();
                return _desc;
            }

            Mesh mesh = StationMesh.Get();
            Material[] mats = StationMesh.BuildMaterials();

            GameObject go = new GameObject("logistics-hub");
            // Deactivated before any component is added, so the template never shows up as a live
            // object with an active renderer and colliders.
            go.SetActive(false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;

            BuildColliders(go);

            _prefab   = go;

            // ModelIndex is the model index; StationRender checks and removes instances under the
            // same ModelIndex.
            _desc = new PrefabDesc(ModelIndex, go);
            _desc.lodCount            = 1;
            _desc.lodMeshes           = new Mesh[]       { mesh };
            _desc.lodMaterials        = new Material[][]  { mats };
            // Blueprint previews reuse the same material array; TryRetryMaterials replaces slot 0
            // of both arrays together.
            _desc.lodBlueprintMaterials = new Material[][] { mats };
            // One flag per material slot, all false, so no submesh is skipped.
            var ignore = new bool[mats.Length];
            _desc.lodSubmeshIgnores    = new bool[][] { ignore };
            _desc.lodVertas            = new VertaBuffer[1];
            // All four distances are equal, so the single LOD stays in use out to 5000.
            _desc.lodDistances         = new float[] { 5000f, 5000f, 5000f, 5000f };
            _desc.cullingHeight        = 93.3f;
            _desc.startInstCapacity    = 16;
            _desc.batchCapacity        = 2048;
            _desc.castShadow   = 99;
            _desc.recvShadow   = 99;

            // These are filled only if the PrefabDesc constructor left them empty, keeping any
            // value it derived from go.
            if (_desc.mesh == null) _desc.mesh = mesh;
            if (_desc.materials == null || _desc.materials.Length == 0) _desc.materials = mats;

            // entity flag / 交互 / UI 常量
            _desc.isStation               = true;
            _desc.isStellarStation        = true;
            _desc.isCollectStation        = false;
            _desc.isVeinCollector         = false;
            _desc.isDFRelay               = false;

            _desc.stationMaxItemCount     = C.MaxItemCount;
            _desc.stationMaxItemKinds     = C.MaxItemKinds;
            _desc.stationMaxDroneCount    = C.MaxDrones;
            _desc.stationMaxShipCount     = C.MaxShips;
            _desc.stationMaxEnergyAcc     = OrbitalRingCompat.EnergyAcc;
            _desc.stationDronePos         = new Vector3(0f, C.DroneDockY, 0f);
            _desc.stationShipPos          = new Vector3(0f, C.ShipDockY, 0f);
            _desc.isPowerConsumer         = true;
            _desc.workEnergyPerTick       = C.WorkEnergyPerTick;
            // Footprint values depend on each other: radius 8.15 is half of width 16.3, and gizmo
            // centre y 2.025 is half of height 4.05, so change them together.
            _desc.roughRadius             = 8.15f;
            _desc.roughHeight = 4.05f;
            _desc.roughWidth              = 16.3f;
            _desc.idleEnergyPerTick       = C.IdleEnergyPerTick;
            _desc.isPowerNode             = false;
            _desc.dragBuild = false;
            _desc.blueprintBoxSize        = new Vector2(16.3f, 16.3f);
            _desc.buildingGizmoCenter     = new Vector3(0f, 2.025f, 0f);
            _desc.buildingGizmoExt = new Vector3(8.15f, 2.025f, 8.15f);
            _desc.barWidth                = 16.3f;
            _desc.barHeight = 4.05f;
            _desc.selectDistance          = C.SelectDistance;
            _desc.signHeight = 97.3f;
            _desc.signSize                = 2f;
            // Twelve ports spaced 30° apart.
            _desc.portPoses               = BuildPortPoses(C.PortCount);

            // 把 PrefabDesc 里尚未初始化的数组字段全部塞成空数组。
            FillNullArrays(_desc);

            // The saucer box figures in this log are literals copied from BuildColliders (centre
            // 70.06, half of 47.2 and half of 67.496); they will not follow edits made there.
            Plugin.Log.LogInfo("物流站 prefab 完成: 接口=" + _desc.portPoses.Length + " 泊位=" + _desc.stationMaxShipCount + " 槽位=" + _desc.stationMaxItemKinds + "×" + _desc.stationMaxItemCount + " 能量池=" + _desc.stationMaxEnergyAcc + " 拾取盒 y=" + 70.06f.ToString("F1") + "±" + 23.6f.ToString("F1") + "m 半宽=" + 33.748f.ToString("F1") + "m buildCollider=" + (_desc.hasBuildCollider ? "有" : "无") + "(半宽 " + _desc.buildCollider.ext.x.ToString("F2") + "m 高 " + (_desc.buildCollider.ext.y * 2f).ToString("F2") + "m) buildColliders=" + (_desc.buildColliders == null ? 0 : _desc.buildColliders.Length));

            StaticTables.Ensure();
            return _desc;
        }

        /// <summary>在站体周围等分布置 count 个接口，朝外。</summary>
        private static Pose[] BuildPortPoses(int count)
        {
            var poses = new Pose[count];
            for (int i = 0; i < count; i++)
            {
                // Example with count 12: i = 3 gives 90°, so radial is about (0, 0, 1), and the
                // port sits at (0, 0.2, 8.6) facing +Z.
                float a = 360f / count * i * Mathf.Deg2Rad;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // 8.6 places ports just outside the 8.15 rough radius, raised 0.2; LookRotation
                // turns each one outward along its radial.
                poses[i] = new Pose(radial * C.PortPoseRadius
                                     + new Vector3(0f, C.PortPoseY, 0f),
                                    Quaternion.LookRotation(radial, Vector3.up));
            }
            return poses;
        }

        /// <summary>把 PrefabDesc 里仍为 null 的公有数组字段填成空数组。</summary>
        private static void FillNullArrays(PrefabDesc desc)
        {
            try
            {
                // Only public instance fields are scanned; fields already set above are skipped
                // because their values are non-null.
                var fields = typeof(PrefabDesc).GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    var t = fields[i].FieldType;
                    if (!t.IsArray) continue;
                    if (fields[i].GetValue(desc) != null) continue;
                    // A zero-length array of the field's own element type, so later reads of
                    // Length or loops over it meet no null.
                    fields[i].SetValue(desc, Array.CreateInstance(t.GetElementType(), 0));
                }
            }
            catch (Exception e)
            {
                // A failure only logs; fields handled before the exception keep their empty
                // arrays, and the rest stay null.
                Plugin.Log.LogWarning("填充 PrefabDesc 空数组失败: " + e.Message);
            }
        }

        /// <summary>材质模板就绪后重新生成材质，并接回 PrefabDesc 与 prefab 的 renderer。</summary>
        private static void TryRetryMaterials()
        {
            try
            {
                var mats = StationMesh.BuildMaterials();
                // Returns without touching anything while the template is still missing, so the
                // next GetDesc call tries again.
                if (!StationMesh.HasTemplate || mats == null || mats.Length == 0) return;
                if (_desc.lodMaterials != null && _desc.lodMaterials.Length > 0)
                    _desc.lodMaterials[0] = mats;
                if (_desc.lodBlueprintMaterials != null && _desc.lodBlueprintMaterials.Length > 0)
                    _desc.lodBlueprintMaterials[0] = mats;
                _desc.materials = mats;
                // The template's renderer is updated as well, so the object matches the desc's
                // materials.
                if (_prefab != null)
                {
                    var r = _prefab.GetComponent<MeshRenderer>();
                    if (r != null) r.sharedMaterials = mats;
                }
                Plugin.Log.LogInfo("已补上原版建筑材质（instancing 可用）");
            }
            catch (Exception e) { Plugin.Log.LogWarning("补材质失败: " + e.Message); }
        }

        /// <summary>
        /// 三个碰撞体：上部的 saucer（trigger）、底座的建造盒（trigger）、下部的物理盒（非 trigger）。
        /// </summary>
        private static void BuildColliders(GameObject root)
        {
            // Trigger box around the upper saucer: centre y 70.06 with half-height 23.6, spanning
            // about y 46.5 to 93.7.
            var saucerGo = new GameObject("collider-saucer");
            saucerGo.transform.SetParent(root.transform, false);
            var sc = saucerGo.AddComponent<BoxCollider>();
            sc.isTrigger = true;
            sc.center    = new Vector3(0f, 70.06f, 0f);
            sc.size      = new Vector3(67.496f, 47.2f, 67.496f);

            var buildGo = new GameObject("collider-build");
            buildGo.transform.SetParent(root.transform, false);
            var bc = buildGo.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center    = new Vector3(0f, 2.025f, 0f);
            // At 15.8 wide it is slightly under the 16.3 footprint; its height 4.05 and centre
            // 2.025 match roughHeight and the gizmo.
            bc.size      = new Vector3(15.8f, 4.05f, 15.8f);

            var physGo = new GameObject("collider-physics");
            physGo.transform.SetParent(root.transform, false);
            var pc = physGo.AddComponent<BoxCollider>();
            // The only solid box, covering y 0 to 22 and 14.67 wide.
            pc.isTrigger = false;
            pc.center    = new Vector3(0f, 11f, 0f);
            pc.size      = new Vector3(14.67f, 22f, 14.67f);
        }
    }
}
