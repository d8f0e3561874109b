// Stand-in for the game's PlanetFactory and the entity/prebuild/sign/anim records it holds (Assembly-CSharp): only the
// members LogisticsHub uses, plus the plain ways the host builds a planet's entities, stations and veins.
using System.Runtime.CompilerServices;
using UnityEngine;

public struct EntityData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public int modelId;
    public Vector3 pos;
    public Quaternion rot;
    public int stationId;
    public int beltId;
    public int powerConId;
    public int powerNodeId;
    public int powerGenId;
    public int combatStatId;
}

public struct PrebuildData
{
    public int id;
    public int modelIndex;
    public Vector3 pos;
}

public struct SignData
{
    public uint signType;
    public uint iconType;
    public uint iconId0;
}

public struct AnimData
{
    public float time;
}

public class PlanetFactory
{
    public static PrefabDesc[] PrefabDescByModelIndex = new PrefabDesc[0];

    public PlanetData planet;
    public PlanetTransport transport;
    public PowerSystem powerSystem;
    public CargoTraffic cargoTraffic;
    public SkillSystem skillSystem;
    public SpaceSector sector;
    public EnemyDFGroundSystem enemySystem;

    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public SignData[] entitySignPool = new SignData[16];
    public PrebuildData[] prebuildPool = new PrebuildData[8];
    public int prebuildCursor = 1;
    public VeinData[] veinPool = new VeinData[16];
    public int veinCursor = 1;
    public AnimData[] veinAnimPool = new AnimData[16];
    public VeinGroup[] veinGroups = new VeinGroup[0];
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;

    public PlanetFactory(PlanetData _planet)
    {
        planet = _planet;
        if (_planet != null)
        {
            _planet.factory = this;
            _planet.factoryLoaded = true;
        }
        transport = new PlanetTransport(this);
        powerSystem = new PowerSystem(this);
        cargoTraffic = new CargoTraffic(this);
    }

    // Builds the static desc table from the loaded model protos (index = model id).
    public static void InitPrefabDescArray()
    {
        ModelProto[] models = LDB.models != null ? LDB.models.dataArray : null;
        int max = 0;
        if (models != null)
            for (int i = 0; i < models.Length; i++)
                if (models[i] != null && models[i].ID > max) max = models[i].ID;
        PrefabDesc[] arr = new PrefabDesc[max + 1];
        if (models != null)
            for (int i = 0; i < models.Length; i++)
                if (models[i] != null && models[i].ID > 0) arr[models[i].ID] = models[i].prefabDesc;
        PrefabDescByModelIndex = arr;
    }

    public int AddEntityData(EntityData entity)
    {
        if (entityCursor >= entityPool.Length)
        {
            System.Array.Resize(ref entityPool, entityPool.Length * 2);
            System.Array.Resize(ref entitySignPool, entityPool.Length);
        }
        int id = entityCursor++;
        entity.id = id;
        entityPool[id] = entity;
        entitySignPool[id] = default(SignData);
        return id;
    }

    // AddEntityData plus what desc asks for: a power consumer on grid network netId (0 = none) and a station.
    public int AddEntityDataWithComponents(EntityData entity, PrefabDesc desc, int netId)
    {
        // Only a power consumer and a station come from desc here, unlike the game, which also
        // builds the other components desc names, such as belts, inserters and assemblers.
        int id = AddEntityData(entity);
        if (desc == null) return id;
        int pcId = 0;
        if (desc.isPowerConsumer)
        {
            pcId = powerSystem.NewConsumerComponent(id, desc.workEnergyPerTick, desc.idleEnergyPerTick);
            powerSystem.consumerPool[pcId].networkId = netId;
        }
        if (desc.isStation) transport.NewStationComponent(id, pcId, desc);
        return id;
    }

    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        EntityData e = entityPool[id];
        if (e.stationId > 0) transport.RemoveStationComponent(e.stationId);
        if (e.beltId > 0) cargoTraffic.RemoveBeltComponent(e.beltId);
        if (e.powerConId > 0) powerSystem.RemoveConsumerComponent(e.powerConId);
        if (e.powerGenId > 0) powerSystem.RemoveGeneratorComponent(e.powerGenId);
        if (e.powerNodeId > 0) powerSystem.RemoveNodeComponent(e.powerNodeId);
        entityPool[id] = default(EntityData);
        entitySignPool[id] = default(SignData);
    }

    public void RemovePrebuildData(int id)
    {
        if (id <= 0 || id >= prebuildCursor || prebuildPool[id].id != id) return;
        prebuildPool[id] = default(PrebuildData);
    }

    public int AddVeinGroup(EVeinType type, Vector3 pos)
    {
        System.Array.Resize(ref veinGroups, veinGroups.Length + 1);
        veinGroups[veinGroups.Length - 1] = new VeinGroup { type = type, pos = pos };
        return veinGroups.Length - 1;
    }

    // Adds the vein to the pool and its amount to its group (vein.groupIndex).
    public int AddVeinData(VeinData vein)
    {
        if (veinCursor >= veinPool.Length)
        {
            System.Array.Resize(ref veinPool, veinPool.Length * 2);
            System.Array.Resize(ref veinAnimPool, veinPool.Length);
        }
        int id = veinCursor++;
        vein.id = id;
        veinPool[id] = vein;
        veinAnimPool[id] = default(AnimData);
        int g = vein.groupIndex;
        if (g >= 0 && g < veinGroups.Length)
        {
            veinGroups[g].count++;
            veinGroups[g].amount += vein.amount;
        }
        return id;
    }

    // Whether a live enemy stands within the building's rough radius plus 50 m (objectId > 0 entity, < 0 prebuild).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEnemyBuildingNear(int objectId)
    {
        int modelIndex;
        Vector3 pos;
        if (objectId > 0)
        {
            modelIndex = entityPool[objectId].modelIndex;
            pos = entityPool[objectId].pos;
        }
        else
        {
            modelIndex = prebuildPool[-objectId].modelIndex;
            pos = prebuildPool[-objectId].pos;
        }
        PrefabDesc desc = PrefabDescByModelIndex[modelIndex];
        float range = desc.roughRadius + 50f;
        if (enemyPool == null) return false;
        int end = Mathf.Min(enemyCursor, enemyPool.Length);
        for (int i = 1; i < end; i++)
        {
            if (enemyPool[i].id != i) continue;
            if (((Vector3)enemyPool[i].pos - pos).sqrMagnitude <= range * range) return true;
        }
        return false;
    }

    // The entity (or prebuild, objId < 0) is gone for good: it and its components are removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEntityFinally(int objId, ref CombatStat combatStat)
    {
        if (objId > 0)
        {
            if (objId < entityCursor) entityPool[objId].combatStatId = 0;
            RemoveEntityWithComponents(objId);
        }
        else if (objId < 0) RemovePrebuildData(-objId);
    }

    // One tick of this planet: its stations.
    public void GameTick(long time, bool isActive)
    {
        transport.GameTick(time, isActive);
    }
}
