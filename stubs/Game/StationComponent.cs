// Stand-in for the game's StationComponent and its storage/slot structs (Assembly-CSharp): only the members LogisticsHub
// calls or patches, each doing the plain vanilla work (the vanilla methods look at the first 6 storage slots only).
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ELogisticStorage
{
    None = 0,
    Supply = 1,
    Demand = 2
}

public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int localOrder;
    public int remoteOrder;
    public int max;
    public int keepMode;
    public float keepIncRatio;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;

    public StationStore(int _itemId, int _count, int _inc, int _localOrder, int _remoteOrder, int _max,
        ELogisticStorage _localLogic, ELogisticStorage _remoteLogic)
    {
        itemId = _itemId;
        count = _count;
        inc = _inc;
        localOrder = _localOrder;
        remoteOrder = _remoteOrder;
        max = _max;
        keepMode = 0;
        keepIncRatio = 0f;
        localLogic = _localLogic;
        remoteLogic = _remoteLogic;
    }
}

public enum IODir
{
    None = 0,
    Input = 1,
    Output = 2
}

public struct SlotData
{
    public IODir dir;
    public int beltId;
    public int storageIdx;
    public int counter;
}

public struct DroneData
{
}

public struct ShipData
{
}

public class StationComponent
{
    public const int VanillaSlots = 6;
    public const int WarperItemId = 1210;

    public int id;
    public int entityId;
    public int planetId;
    public int pcId;

    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;

    public StationStore[] storage;
    public int[] needs;
    public SlotData[] slots;
    public int[] collectionIds;

    public long energy;
    public long energyMax;
    public long energyPerTick;

    public int idleDroneCount;
    public int workDroneCount;
    public DroneData[] workDroneDatas;
    public int idleShipCount;
    public int workShipCount;
    public ShipData[] workShipDatas;
    public int warperCount;
    public int warperMaxCount;

    public int localPairCount;
    public int remotePairTotalCount;

    public Vector3 shipDockPos;
    public Quaternion shipDockRot;
    public Vector3[] shipDiskPos;
    public Quaternion[] shipDiskRot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(int _id, int _entityId, int _pcId, PrefabDesc _desc, EntityData[] _entityPool)
    {
        id = _id;
        entityId = _entityId;
        pcId = _pcId;
        isStellar = _desc.isStellarStation;
        isCollector = _desc.isCollectStation;
        isVeinCollector = _desc.isVeinCollector;
        storage = new StationStore[_desc.stationMaxItemKinds];
        needs = new int[6];
        slots = new SlotData[_desc.portPoses != null ? _desc.portPoses.Length : 0];
        collectionIds = isCollector || isVeinCollector ? new int[2] : null;
        energy = 0;
        energyMax = _desc.stationMaxEnergyAcc;
        energyPerTick = _desc.workEnergyPerTick;
        idleDroneCount = 0;
        workDroneCount = 0;
        workDroneDatas = new DroneData[_desc.stationMaxDroneCount];
        idleShipCount = 0;
        workShipCount = 0;
        workShipDatas = new ShipData[_desc.stationMaxShipCount];
        warperCount = 0;
        warperMaxCount = isStellar ? 50 : 0;

        Vector3 pos = Vector3.zero;
        Quaternion rot = Quaternion.identity;
        if (_entityPool != null && _entityId > 0 && _entityId < _entityPool.Length)
        {
            pos = _entityPool[_entityId].pos;
            rot = _entityPool[_entityId].rot;
        }
        shipDockPos = pos + rot * _desc.stationShipPos;
        shipDockRot = rot;
        // Default berths: one ring of radius 25 around the dock, each turned to face along the ring.
        int n = _desc.stationMaxShipCount;
        shipDiskPos = new Vector3[n];
        shipDiskRot = new Quaternion[n];
        for (int i = 0; i < n; i++)
        {
            float angle = 360f / n * i;
            float rad = angle * Mathf.Deg2Rad;
            Vector3 local = new Vector3(Mathf.Cos(rad) * 25f, 0f, Mathf.Sin(rad) * 25f);
            shipDiskPos[i] = shipDockPos + shipDockRot * local;
            shipDiskRot[i] = shipDockRot * Quaternion.Euler(0f, angle, 0f);
        }
    }

    public void Free()
    {
        id = 0;
        entityId = 0;
        pcId = 0;
        storage = null;
        needs = null;
        slots = null;
        localPairCount = 0;
        remotePairTotalCount = 0;
    }

    private int VanillaCount => storage == null ? 0 : Mathf.Min(VanillaSlots, storage.Length);

    // needs[0..4] = the item of each of the first five slots that has room; needs[5] = warpers for a stellar station.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeeds()
    {
        if (needs == null) needs = new int[6];
        StationStore[] st = storage;
        int n = st == null ? 0 : Mathf.Min(5, st.Length);
        for (int i = 0; i < 5; i++)
            needs[i] = i < n && st[i].itemId > 0 && st[i].count < st[i].max ? st[i].itemId : 0;
        needs[5] = isStellar && warperCount < warperMaxCount ? WarperItemId : 0;
    }

    // Adds to the first vanilla slot holding itemId; returns the count added (0 when no slot holds it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int inc)
    {
        if (itemId <= 0 || count <= 0 || storage == null) return 0;
        lock (storage)
        {
            for (int i = 0, n = VanillaCount; i < n; i++)
            {
                if (storage[i].itemId != itemId) continue;
                storage[i].count += count;
                storage[i].inc += inc;
                return count;
            }
        }
        return 0;
    }

    // Takes up to count from slot idx; returns the count taken and its share of the slot's inc.
    public int TakeFromSlot(int idx, int count, out int inc)
    {
        inc = 0;
        if (storage == null || idx < 0 || idx >= storage.Length || count <= 0) return 0;
        lock (storage)
        {
            int have = storage[idx].count;
            int n = count < have ? count : have;
            if (n <= 0) return 0;
            inc = (int)((long)storage[idx].inc * n / have);
            storage[idx].count -= n;
            storage[idx].inc -= inc;
            return n;
        }
    }

    private int FindSlot(int itemId, int countAtLeast, bool remote, ELogisticStorage logic)
    {
        if (storage == null || itemId <= 0) return -1;
        lock (storage)
        {
            for (int i = 0, n = VanillaCount; i < n; i++)
            {
                if (storage[i].itemId != itemId) continue;
                if ((remote ? storage[i].remoteLogic : storage[i].localLogic) != logic) continue;
                if (logic == ELogisticStorage.Demand ? storage[i].max - storage[i].count >= countAtLeast : storage[i].count >= countAtLeast)
                    return i;
            }
        }
        return -1;
    }

    // Each returns the index of the first vanilla slot for itemId with that logic and room (demand) or stock (supply), else -1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int HasLocalDemand(int itemId, int countAtLeast) => FindSlot(itemId, countAtLeast, false, ELogisticStorage.Demand);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int HasLocalSupply(int itemId, int countAtLeast) => FindSlot(itemId, countAtLeast, false, ELogisticStorage.Supply);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int HasRemoteDemand(int itemId, int countAtLeast) => FindSlot(itemId, countAtLeast, true, ELogisticStorage.Demand);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int HasRemoteSupply(int itemId, int countAtLeast) => FindSlot(itemId, countAtLeast, true, ELogisticStorage.Supply);

    // Each input slot takes the cargo at the rear of its belt when it is an item this station needs (needs[]).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInputSlots(CargoTraffic traffic, SignData[] signPool, bool active)
    {
        if (traffic == null || slots == null || storage == null || needs == null) return;
        BeltComponent[] belts = traffic.beltPool;
        if (belts == null) return;
        lock (storage)
        {
            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s].dir != IODir.Input) continue;
                int beltId = slots[s].beltId;
                if (beltId <= 0 || beltId >= belts.Length) continue;
                CargoPath path = traffic.GetCargoPath(belts[beltId].segPathId);
                if (path == null) continue;
                int item = path.TryPickItemAtRear(needs, out int idx, out byte stack, out byte inc);
                if (item <= 0 || idx < 0) continue;
                if (idx == 5 && item == WarperItemId) warperCount += stack;
                else if (idx < storage.Length)
                {
                    storage[idx].count += stack;
                    storage[idx].inc += inc;
                }
                slots[s].storageIdx = idx + 1;
                if (active && signPool != null)
                {
                    int eid = belts[beltId].entityId;
                    if (eid > 0 && eid < signPool.Length)
                    {
                        signPool[eid].iconType = 1u;
                        signPool[eid].iconId0 = (uint)item;
                    }
                }
            }
        }
    }

    // A supply ship's trip to another station (OrbitalRing patches it; nothing here sends ships).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int DispatchSupplyShip(StationComponent other, int itemId, int count)
    {
        return 0;
    }
}
