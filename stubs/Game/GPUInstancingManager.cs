// Stand-in for the game's GPUInstancingManager (Assembly-CSharp): per-model instancing tables built from LDB.models, and the instances of each model.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GPUInstancingManager
{
    public PrefabDesc[] prefabDescs;
    public int[] lodCounts;
    public int[] rendererTypes;
    public EObjectType[] objectTypes;
    public ObjectRenderer[] objectRenderers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        ModelProto[] models = LDB.models != null ? LDB.models.modelArray : null;
        int n = models != null ? models.Length : 0;
        prefabDescs = new PrefabDesc[n];
        lodCounts = new int[n];
        rendererTypes = new int[n];
        objectTypes = new EObjectType[n];
        objectRenderers = new ObjectRenderer[n];
        for (int i = 0; i < n; i++)
        {
            ModelProto m = models[i];
            if (m == null || m.prefabDesc == null) continue;
            prefabDescs[i] = m.prefabDesc;
            lodCounts[i] = m.prefabDesc.lodCount;
            rendererTypes[i] = m.RendererType;
            objectTypes[i] = m.ObjectType;
            objectRenderers[i] = new ObjectRenderer();
        }
    }

    // Returns the new instance's model id (0 when the model has no renderer).
    public int AddModel(int modelIndex, int objId, Vector3 pos, Quaternion rot)
    {
        if (objectRenderers == null || modelIndex <= 0 || modelIndex >= objectRenderers.Length || objectRenderers[modelIndex] == null) return 0;
        return objectRenderers[modelIndex].Add(objId, pos, rot);
    }

    /// <summary>
    /// This stub ignores setBuffer and only drops the instance from the dictionary; in the game the
    /// flag decides whether the renderer's GPU buffer is updated.
    /// </summary>
    public void RemoveModel(int modelIndex, int modelId, bool setBuffer = true)
    {
        if (objectRenderers == null || modelIndex <= 0 || modelIndex >= objectRenderers.Length || objectRenderers[modelIndex] == null) return;
        objectRenderers[modelIndex].Remove(modelId);
    }
}

public class ObjectRenderer
{
    public struct Instance
    {
        public int objId;
        public Vector3 pos;
        public Quaternion rot;
    }

    public Dictionary<int, Instance> instances = new Dictionary<int, Instance>();
    public int nextId = 1;

    public int Add(int objId, Vector3 pos, Quaternion rot)
    {
        int id = nextId++;
        instances[id] = new Instance { objId = objId, pos = pos, rot = rot };
        return id;
    }

    public void Remove(int modelId)
    {
        instances.Remove(modelId);
    }
}
