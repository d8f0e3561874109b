// The host's model pages: `show model` (model 673's prefabDesc, body mesh, materials and the static tables at 673) and
// `show rig` (each of our stations' berths and, on the local planet, the rig the plug-in hangs over it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace LogisticsHub.Host;

public static partial class Program
{
    static partial void RegisterModel()
    {
        Shows["model"] = (a, o) => ShowModel();
        Shows["rig"] = (a, o) => ShowRig();
    }

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 1.5f gives "1.5", and 2f gives "2".
    /// </summary>
    static string Fm(float v) => v.ToString("0.##");
    static string Fm(Vector3 v) => "(" + Fm(v.x) + ", " + Fm(v.y) + ", " + Fm(v.z) + ")";
    static string Fm(Color c) => "(" + c.r.ToString("0.00") + ", " + c.g.ToString("0.00") + ", " + c.b.ToString("0.00") + ", " + c.a.ToString("0.00") + ")";
    /// <summary>
    /// Distance from the vertical axis, ignoring height: (3, 9, 4) gives 5.
    /// </summary>
    static float FlatR(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    static void ShowModel()
    {
        ModelProto m = LDB.models.Select(673);
        PrefabDesc d = m?.prefabDesc;
        // Tells a missing model apart from a model without a prefabDesc.
        if (d == null) { Console.WriteLine("model 673: " + (m == null ? "missing" : "no prefabDesc")); return; }
        var sb = new StringBuilder();
        sb.AppendLine("model 673 " + m.Name + ": prefab " + d.prefab?.name + ", station " + d.isStation + ", stellar " + d.isStellarStation);
        Pose[] ports = d.portPoses ?? new Pose[0];
        // A port counts as outward when its forward lies within about 2.6 degrees (dot above
        // 0.999) of the flat direction from the centre to the port. All() over no ports is true,
        // so zero ports print outward True.
        bool outward = ports.All(p => Vector3.Dot(p.rotation * Vector3.forward, new Vector3(p.position.x, 0f, p.position.z).normalized) > 0.999f);
        // Prints the flat radius as min..max, and each distinct rounded port height once.
        sb.AppendLine("  ports " + ports.Length + ": radius " + (ports.Length == 0 ? "-" : Fm(ports.Min(p => FlatR(p.position))) + ".." + Fm(ports.Max(p => FlatR(p.position))))
            + ", y " + string.Join(",", ports.Select(p => Fm(p.position.y)).Distinct()) + ", facing outward " + outward);
        for (int i = 0; i < ports.Length; i++)
            sb.AppendLine("    port " + i + ": at " + Fm(ports[i].position) + " facing " + Fm(ports[i].rotation * Vector3.forward));
        // Energy is also printed in GJ: 12e9 J shows as "12".
        sb.AppendLine("  berths " + d.stationMaxShipCount + ", slots " + d.stationMaxItemKinds + " x " + d.stationMaxItemCount + ", drones " + d.stationMaxDroneCount
            + ", ships " + d.stationMaxShipCount + ", energy " + d.stationMaxEnergyAcc + " J (" + (d.stationMaxEnergyAcc / 1e9).ToString("0.##") + " GJ), work "
            + d.workEnergyPerTick + " / idle " + d.idleEnergyPerTick + " J per tick, drone pad " + Fm(d.stationDronePos) + ", ship dock " + Fm(d.stationShipPos));
        // Inactive children are included (true). A model without a prefab lists no colliders.
        BoxCollider[] cols = d.prefab != null ? d.prefab.GetComponentsInChildren<BoxCollider>(true) : new BoxCollider[0];
        sb.AppendLine("  colliders " + cols.Length + ": " + string.Join("; ", cols.Select(c => c.gameObject.name + " center " + Fm(c.center) + " size " + Fm(c.size) + (c.isTrigger ? " trigger" : " solid"))));
        sb.AppendLine("  sizes: rough radius " + Fm(d.roughRadius) + " width " + Fm(d.roughWidth) + " height " + Fm(d.roughHeight) + ", bar " + Fm(d.barWidth) + " x " + Fm(d.barHeight)
            + ", blueprint box " + Fm(d.blueprintBoxSize.x) + " x " + Fm(d.blueprintBoxSize.y) + ", select " + Fm(d.selectDistance) + ", sign at " + Fm(d.signHeight)
            + ", culling height " + Fm(d.cullingHeight) + ", lods " + d.lodCount);
        Mesh mesh = d.mesh;
        if (mesh == null) sb.AppendLine("  mesh: none");
        else
        {
            // The triangle count is summed over all submeshes, as each submesh's index count
            // divided by 3.
            int tris = Enumerable.Range(0, mesh.subMeshCount).Sum(s => mesh.GetTriangles(s).Length / 3);
            sb.AppendLine("  mesh \"" + mesh.name + "\": " + mesh.vertexCount + " vertices, " + tris + " triangles, " + mesh.subMeshCount + " submeshes, height "
                + Fm(mesh.bounds.min.y) + ".." + Fm(mesh.bounds.max.y) + ", width " + Fm(mesh.bounds.size.x));
        }
        Material[] mats = d.materials ?? new Material[0];
        for (int i = 0; i < mats.Length; i++)
        {
            Material mat = mats[i];
            // _EmissionTex is the property GameProtos adds to each material's shader.
            Texture e = mat.GetTexture("_EmissionTex");
            sb.AppendLine("  material " + i + (mesh != null && i < mesh.subMeshCount ? " (" + mesh.GetTriangles(i).Length / 3 + " triangles)" : "") + ": " + mat.name
                + ", shader " + mat.shader?.name + ", queue " + mat.renderQueue + ", _Color " + Fm(mat.GetColor("_Color"))
                + ", emission " + (e == null ? "none" : e.name + " " + e.width + "x" + e.height) + ", instancing " + mat.enableInstancing);
        }
        // The LOD0 mesh is compared to the body mesh by reference. The LOD0 materials are compared
        // to the body's element by element.
        sb.AppendLine("  lod 0: mesh " + (d.lodMeshes != null && d.lodMeshes.Length > 0 && d.lodMeshes[0] == mesh ? "the body" : "other")
            + ", materials " + (d.lodMaterials != null && d.lodMaterials.Length > 0 && d.lodMaterials[0].SequenceEqual(mats) ? "the same" : "other"));
        // May be null, in which case the GPU instancing line prints "no manager".
        GPUInstancingManager g = GameMain.gpuiManager;
        sb.AppendLine("  tables at 673: modelArray " + At673(LDB.models.modelArray, x => x == m ? "ours" : "other")
            + ", PlanetFactory.PrefabDescByModelIndex " + At673(PlanetFactory.PrefabDescByModelIndex, x => x == d ? "ours" : "other")
            + ", SpaceSector.PrefabDescByModelIndex " + At673(SpaceSector.PrefabDescByModelIndex, x => x == d ? "ours" : "other"));
        sb.AppendLine("  SkillSystem at 673: rough radius " + At673(SkillSystem.RoughRadiusByModelIndex, Fm) + " width " + At673(SkillSystem.RoughWidthByModelIndex, Fm)
            + " height " + At673(SkillSystem.RoughHeightByModelIndex, Fm) + ", bar width " + At673(SkillSystem.BarWidthByModelIndex, Fm) + " height " + At673(SkillSystem.BarHeightByModelIndex, Fm));
        sb.AppendLine("  GPU instancing at 673: " + (g == null ? "no manager" : "prefabDesc " + At673(g.prefabDescs, x => x == d ? "ours" : "other")
            + ", lods " + At673(g.lodCounts, x => x.ToString()) + ", renderer type " + At673(g.rendererTypes, x => x.ToString())
            + ", instances " + At673(g.objectRenderers, x => x.instances.Count.ToString())));
        Console.Write(sb);
    }

    /// <summary>
    /// Gives one of four results: no table, an array too short (its length shown), a null entry, or
    /// the formatter's text. For value-type tables such as the float arrays, the null-entry case
    /// never applies.
    /// </summary>
    static string At673<T>(T[] arr, Func<T, string> f) =>
        arr == null ? "no table" : arr.Length <= 673 ? "short (" + arr.Length + ")" : arr[673] == null ? "empty" : f(arr[673]);

    // How many of a mesh's triangles wind toward their corners' normals (the side the back-face cull keeps).
    static string Wound(Mesh m)
    {
        // The normals must match the vertex count one to one, or no test is made.
        Vector3[] v = m.vertices, n = m.normals;
        if (n.Length != v.Length) return "no normals";
        int all = 0, front = 0;
        for (int s = 0; s < m.subMeshCount; s++)
        {
            int[] t = m.GetTriangles(s);
            // A triangle counts as front when the cross product of its two edges points the same
            // way as the sum of its three corner normals. For (0,0,0), (1,0,0), (0,1,0) the cross
            // is +z, so +z normals count it.
            for (int i = 0; i + 2 < t.Length; i += 3, all++)
                if (Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) > 0f) front++;
        }
        return "wound to their normals " + front + "/" + all;
    }

    static void ShowRig()
    {
        // Reads GameObject's non-public static Live list by reflection. The `go &&` test relies on
        // Unity's bool operator on objects.
        var live = (List<GameObject>)typeof(GameObject).GetField("Live", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        GameObject[] rigs = live.Where(go => go && go.name == "hub-rig").ToArray();
        Console.WriteLine("rigs: " + rigs.Length);
        // Stations are numbered from 1, as St expects.
        for (int n = 1; n <= Stations.Count; n++)
        {
            var (f, sc) = St(n.ToString());
            EntityData e = f.entityPool[sc.entityId];
            // Only entities with protoId 8100 are listed.
            if (e.protoId != 8100) continue;
            // Each berth is brought into the dock's frame by subtracting the dock position, then
            // applying the inverse dock rotation. Berths are then grouped by height offset and
            // flat radius, so 10 berths on one ring print as "10 at dy .. r ..".
            var rings = sc.shipDiskPos.Select(p => Quaternion.Inverse(sc.shipDockRot) * (p - sc.shipDockPos))
                .GroupBy(v => "dy " + Fm(v.y) + " r " + Fm(FlatR(v))).Select(gr => gr.Count() + " at " + gr.Key);
            Console.WriteLine("station " + n + " (planet " + f.planet.id + ", entity " + sc.entityId + "): berths " + sc.shipDiskPos.Length + " = " + string.Join(", ", rings));
            if (f.planet != GameMain.localPlanet) { Console.WriteLine("  not on the local planet"); continue; }
            // A rig belongs to a station when their positions are within 0.01 of each other.
            GameObject rig = rigs.FirstOrDefault(r => (r.transform.position - e.pos).magnitude < 0.01f);
            if (rig == null) { Console.WriteLine("  rig: none"); continue; }
            Transform t = rig.transform;
            var kids = Enumerable.Range(0, t.childCount).Select(t.GetChild).ToList();
            // Children are grouped by name with a trailing "-N" removed: "hub-arm-3" joins
            // "hub-arm", while "hub-body" stays as it is.
            foreach (var gr in kids.GroupBy(c => Regex.Replace(c.name, @"-\d+$", "")))
            {
                // Each child's look: its mesh, or (the plasma cannons, built from the game's prefab) its first part's name.
                var meshes = gr.Select(c => c.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(mf => mf.sharedMesh != null)?.sharedMesh.name
                        ?? (c.childCount > 0 ? c.GetChild(0).name : "none"))
                    .GroupBy(x => x).Select(mg => mg.Key + (mg.Count() > 1 ? " x" + mg.Count() : ""));
                var rends = gr.Select(c => c.GetComponentInChildren<MeshRenderer>(true)).Where(r => r != null).ToArray();
                var pos = gr.Select(c => c.localPosition).ToArray();
                // One child gives its exact position; several give their height and radius ranges.
                string at = pos.Length == 1 ? "at " + Fm(pos[0]) : "y " + Fm(pos.Min(p => p.y)) + ".." + Fm(pos.Max(p => p.y)) + ", r " + Fm(pos.Min(FlatR)) + ".." + Fm(pos.Max(FlatR));
                // The winding check uses the first child in the group that has a mesh.
                Mesh first = gr.Select(c => c.GetComponentInChildren<MeshFilter>(true)?.sharedMesh).FirstOrDefault(x => x != null);
                Console.WriteLine("  " + gr.Key + (gr.Count() > 1 ? " x" + gr.Count() : "") + ": active " + gr.Count(c => c.gameObject.activeSelf)
                    + ", renderers on " + rends.Count(r => r.enabled) + "/" + rends.Length + ", meshes " + string.Join(", ", meshes) + ", " + at
                    + (first != null ? ", " + Wound(first) : ""));
            }
            // The body counts as the rig's when a hub-body child exists. It counts as the game's
            // when the instanced renderer at 673 holds the entity's modelId. Having both gives
            // "both", and having neither gives "nobody".
            bool self = kids.Any(c => c.name == "hub-body");
            ObjectRenderer or = GameMain.gpuiManager?.objectRenderers is { Length: > 673 } ors ? ors[673] : null;
            bool inst = e.modelId > 0 && or != null && or.instances.ContainsKey(e.modelId);
            Console.WriteLine("  body drawn by " + (self && !inst ? "the rig (hub-body)" : inst && !self ? "the game (instanced, model id " + e.modelId + ")" : self ? "both" : "nobody"));
        }
    }
}
