// Stand-in for the game's PrefabDesc (Assembly-CSharp) and the small types it holds: only the members LogisticsHub uses.
using UnityEngine;

public class PrefabDesc
{
    public int modelIndex;
    public GameObject prefab;
    public Mesh mesh;
    public Material[] materials;
    public bool hasBuildCollider;
    public ColliderData buildCollider;
    public ColliderData[] buildColliders;

    public int lodCount;
    public Mesh[] lodMeshes;
    public Material[][] lodMaterials;
    public Material[][] lodBlueprintMaterials;
    public bool[][] lodSubmeshIgnores;
    public VertaBuffer[] lodVertas;
    public float[] lodDistances;
    public float cullingHeight;
    public int startInstCapacity;
    public int batchCapacity;
    public int castShadow;
    public int recvShadow;

    public bool isStation;
    public bool isStellarStation;
    public bool isCollectStation;
    public bool isVeinCollector;
    public bool isDFRelay;
    public bool isPowerConsumer;
    public bool isPowerNode;
    public bool isPowerExchanger;
    public bool isTurret;
    public bool dragBuild;

    public int stationMaxItemCount;
    public int stationMaxItemKinds;
    public int stationMaxDroneCount;
    public int stationMaxShipCount;
    public long stationMaxEnergyAcc;
    public Vector3 stationDronePos;
    public Vector3 stationShipPos;

    public long workEnergyPerTick;
    public long idleEnergyPerTick;

    public float roughRadius;
    public float roughHeight;
    public float roughWidth;
    public float barWidth;
    public float barHeight;
    public float selectDistance;
    public float signHeight;
    public float signSize;
    public Vector2 blueprintBoxSize;
    public Vector3 buildingGizmoCenter;
    public Vector3 buildingGizmoExt;
    public Pose[] portPoses;

    public int minerPeriod;
    public EMinerType minerType;

    public ETurretType turretType;
    public float turretMaxAttackRange;
    public float turretSpaceAttackRange;

    public PrefabDesc() { }

    /// <summary>
    /// Takes only the mesh and materials from the prefab's MeshFilter and MeshRenderer; the game's
    /// constructor also reads the prefab's other settings, so here every other field keeps its
    /// default until the host sets it.
    /// </summary>
    public PrefabDesc(int _modelIndex, GameObject _prefab)
    {
        modelIndex = _modelIndex;
        prefab = _prefab;
        if (_prefab == null) return;
        MeshFilter mf = _prefab.GetComponent<MeshFilter>();
        if (mf != null) mesh = mf.sharedMesh;
        MeshRenderer mr = _prefab.GetComponent<MeshRenderer>();
        if (mr != null) materials = mr.sharedMaterials;
    }
}

public struct Pose
{
    public Vector3 position;
    public Quaternion rotation;

    public Pose(Vector3 _position, Quaternion _rotation)
    {
        position = _position;
        rotation = _rotation;
    }
}

public struct ColliderData
{
    public Vector3 ext;
}

public class VertaBuffer
{
}
