// Stand-in for the game's CargoTraffic, BeltComponent and CargoPath (Assembly-CSharp): belts that carry a queue of cargo
// to their rear end, where a station input slot picks it up.
using System.Collections.Generic;

public struct BeltComponent
{
    public int id;
    public int entityId;
    public int segPathId;
}

public struct Cargo
{
    public int item;
    public byte stack;
    public byte inc;
}

public class CargoPath
{
    public int id;
    // Front of the queue = the cargo at the rear end of the belt, the next to be taken off.
    public readonly Queue<Cargo> cargos = new Queue<Cargo>();

    public void AddCargo(int item, byte stack, byte inc)
    {
        cargos.Enqueue(new Cargo { item = item, stack = stack, inc = inc });
    }

    // Takes the cargo at the rear end when its item is one of needs; needIdx is that index in needs.
    public int TryPickItemAtRear(int[] needs, out int needIdx, out byte stack, out byte inc)
    {
        needIdx = -1;
        stack = 0;
        inc = 0;
        if (needs == null || cargos.Count == 0) return 0;
        Cargo c = cargos.Peek();
        if (c.item <= 0) return 0;
        for (int i = 0; i < needs.Length; i++)
        {
            if (needs[i] != c.item) continue;
            cargos.Dequeue();
            needIdx = i;
            stack = c.stack;
            inc = c.inc;
            return c.item;
        }
        return 0;
    }
}

public class CargoTraffic
{
    public PlanetFactory factory;
    public BeltComponent[] beltPool = new BeltComponent[16];
    public int beltCursor = 1;
    public CargoPath[] pathPool = new CargoPath[16];
    public int pathCursor = 1;

    public CargoTraffic(PlanetFactory _factory)
    {
        factory = _factory;
    }

    public CargoPath GetCargoPath(int pathId)
    {
        if (pathId <= 0 || pathId >= pathCursor || pathId >= pathPool.Length) return null;
        return pathPool[pathId];
    }

    // A belt with a path of its own; the entity gets its beltId.
    public int NewBeltComponent(int entityId)
    {
        if (pathCursor >= pathPool.Length) System.Array.Resize(ref pathPool, pathPool.Length * 2);
        int pathId = pathCursor++;
        pathPool[pathId] = new CargoPath { id = pathId };
        if (beltCursor >= beltPool.Length) System.Array.Resize(ref beltPool, beltPool.Length * 2);
        int id = beltCursor++;
        beltPool[id] = new BeltComponent { id = id, entityId = entityId, segPathId = pathId };
        if (factory != null && factory.entityPool != null && entityId > 0 && entityId < factory.entityPool.Length)
            factory.entityPool[entityId].beltId = id;
        return id;
    }

    public void RemoveBeltComponent(int id)
    {
        if (id <= 0 || id >= beltCursor || beltPool[id].id != id) return;
        int pathId = beltPool[id].segPathId;
        if (pathId > 0 && pathId < pathPool.Length) pathPool[pathId] = null;
        int eid = beltPool[id].entityId;
        if (factory != null && factory.entityPool != null && eid > 0 && eid < factory.entityPool.Length)
            factory.entityPool[eid].beltId = 0;
        beltPool[id] = default(BeltComponent);
    }

    // Puts count items of itemId on the belt, one item per cargo; returns how many were put.
    public int PutItemOnBelt(int beltId, int itemId, int count, int inc)
    {
        if (beltId <= 0 || beltId >= beltCursor || beltPool[beltId].id != beltId || itemId <= 0 || count <= 0) return 0;
        CargoPath path = GetCargoPath(beltPool[beltId].segPathId);
        if (path == null) return 0;
        for (int i = 0; i < count; i++)
        {
            int share = inc / count + (i < inc % count ? 1 : 0);
            path.AddCargo(itemId, 1, (byte)share);
        }
        return count;
    }
}
