// Stand-in for the game's LODModelDesc component (Assembly-CSharp): the LOD meshes and materials a model prefab carries.
using UnityEngine;

public class LODModelDesc : MonoBehaviour
{
    public LODMeshData[] lodMeshDatas;
}

public class LODMeshData
{
    public Material[] materials;
}
