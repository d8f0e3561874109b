// Stand-in for the game's PowerSystem and its component structs (Assembly-CSharp): consumers, generators, nodes and
// networks whose serve ratio the host sets (1 = grid fully on, 0 = off).
using UnityEngine;

public struct PowerConsumerComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
    public long requiredEnergy;
}

public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public bool geothermal;
    public long genEnergyPerTick;
    public float gthStrength;
    public float gthAffectStrength;
    public float warmup;
}

public struct PowerNodeComponent
{
    public int id;
    public int entityId;
}

public class PowerNetwork
{
    public int id;
    public double consumerRatio;

    public PowerNetwork(int _id)
    {
        id = _id;
    }
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PlanetData planet;

    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[16];
    public int consumerCursor = 1;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[16];
    public int genCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[16];
    public int nodeCursor = 1;
    public PowerNetwork[] netPool = new PowerNetwork[8];
    public int netCursor = 1;

    // What CalculateGeothermalStrength reports for this planet (the host sets it; 0 = no geothermal heat).
    public float geothermalStrength;

    public PowerSystem(PlanetFactory _factory)
    {
        factory = _factory;
        planet = _factory != null ? _factory.planet : null;
    }

    // Writes the entity's link to a component; -1 leaves that link as it is.
    private void LinkEntity(int entityId, int conId, int genId, int nodeId)
    {
        EntityData[] pool = factory != null ? factory.entityPool : null;
        if (pool == null || entityId <= 0 || entityId >= pool.Length) return;
        if (conId >= 0) pool[entityId].powerConId = conId;
        if (genId >= 0) pool[entityId].powerGenId = genId;
        if (nodeId >= 0) pool[entityId].powerNodeId = nodeId;
    }

    public int NewNetwork(double serveRatio)
    {
        if (netCursor >= netPool.Length) System.Array.Resize(ref netPool, netPool.Length * 2);
        int id = netCursor++;
        netPool[id] = new PowerNetwork(id) { consumerRatio = serveRatio };
        return id;
    }

    public int NewConsumerComponent(int entityId, long work, long idle)
    {
        if (consumerCursor >= consumerPool.Length) System.Array.Resize(ref consumerPool, consumerPool.Length * 2);
        int id = consumerCursor++;
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, workEnergyPerTick = work, idleEnergyPerTick = idle };
        LinkEntity(entityId, id, -1, -1);
        return id;
    }

    public void RemoveConsumerComponent(int id)
    {
        if (id <= 0 || id >= consumerCursor || consumerPool[id].id != id) return;
        LinkEntity(consumerPool[id].entityId, 0, -1, -1);
        consumerPool[id] = default(PowerConsumerComponent);
    }

    public int NewGeneratorComponent(int entityId, long genEnergyPerTick, bool geothermal)
    {
        if (genCursor >= genPool.Length) System.Array.Resize(ref genPool, genPool.Length * 2);
        int id = genCursor++;
        genPool[id] = new PowerGeneratorComponent
        {
            id = id, entityId = entityId, geothermal = geothermal, genEnergyPerTick = genEnergyPerTick,
            gthStrength = 1f, gthAffectStrength = 1f, warmup = 1f
        };
        LinkEntity(entityId, -1, id, -1);
        return id;
    }

    public void RemoveGeneratorComponent(int id)
    {
        if (id <= 0 || id >= genCursor || genPool[id].id != id) return;
        LinkEntity(genPool[id].entityId, -1, 0, -1);
        genPool[id] = default(PowerGeneratorComponent);
    }

    public int NewNodeComponent(int entityId)
    {
        if (nodeCursor >= nodePool.Length) System.Array.Resize(ref nodePool, nodePool.Length * 2);
        int id = nodeCursor++;
        nodePool[id] = new PowerNodeComponent { id = id, entityId = entityId };
        LinkEntity(entityId, -1, -1, id);
        return id;
    }

    public void RemoveNodeComponent(int id)
    {
        if (id <= 0 || id >= nodeCursor || nodePool[id].id != id) return;
        LinkEntity(nodePool[id].entityId, -1, -1, 0);
        nodePool[id] = default(PowerNodeComponent);
    }

    /// <summary>
    /// Ignores pos, rot and modelIndex and returns the one value the host set for the whole planet,
    /// unlike the game's method, which works the strength out from where the building stands, so
    /// every geothermal generator on a planet gets the same strength here.
    /// </summary>
    public float CalculateGeothermalStrength(Vector3 pos, Quaternion rot, int modelIndex)
    {
        return geothermalStrength;
    }

    public double ConsumerRatio(int pcId)
    {
        if (pcId <= 0 || pcId >= consumerCursor || consumerPool[pcId].id != pcId) return 0d;
        int net = consumerPool[pcId].networkId;
        if (net <= 0 || net >= netCursor || netPool[net] == null) return 0d;
        return netPool[net].consumerRatio;
    }
}
