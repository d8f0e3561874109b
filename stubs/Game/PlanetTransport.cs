// Stand-in for the game's PlanetTransport (Assembly-CSharp): the planet's stations, their storage settings, the local
// supply/demand pairs and a plain drone step that moves goods along each pair once a second.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public struct StationPair
{
    public int supplyId;
    public int supplyIndex;
    public int demandId;
    public int demandIndex;
    public int itemId;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public PlanetData planet;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;
    public readonly List<StationPair> localPairs = new List<StationPair>();
    // Items one drone trip carries.
    public int droneCarries = 100;

    public PlanetTransport(PlanetFactory _factory)
    {
        factory = _factory;
        planet = _factory != null ? _factory.planet : null;
    }

    public StationComponent GetStationComponent(int stationId)
    {
        if (stationId <= 0 || stationId >= stationCursor || stationId >= stationPool.Length) return null;
        return stationPool[stationId];
    }

    // Takes the next station slot for entityId, runs Init from desc and links the entity to it.
    public StationComponent NewStationComponent(int entityId, int pcId, PrefabDesc desc)
    {
        if (stationCursor >= stationPool.Length) System.Array.Resize(ref stationPool, stationPool.Length * 2);
        int id = stationCursor++;
        StationComponent sc = new StationComponent();
        stationPool[id] = sc;
        sc.id = id;
        sc.entityId = entityId;
        sc.planetId = planet != null ? planet.id : 0;
        EntityData[] entities = factory != null ? factory.entityPool : null;
        sc.Init(id, entityId, pcId, desc, entities);
        sc.planetId = planet != null ? planet.id : 0;
        if (entities != null && entityId > 0 && entityId < entities.Length) entities[entityId].stationId = id;
        return sc;
    }

    public void RemoveStationComponent(int id)
    {
        StationComponent sc = GetStationComponent(id);
        if (sc == null || sc.id != id) return;
        EntityData[] entities = factory != null ? factory.entityPool : null;
        if (entities != null && sc.entityId > 0 && sc.entityId < entities.Length) entities[sc.entityId].stationId = 0;
        sc.Free();
        stationPool[id] = null;
        RefreshStationTraffic(id);
    }

    // Writes slot storageIdx of the station: item, its max and both logics; a new item starts empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStationStorage(int stationId, int storageIdx, int itemId, int itemCountMax,
        ELogisticStorage localLogic, ELogisticStorage remoteLogic, Player player)
    {
        StationComponent sc = GetStationComponent(stationId);
        if (sc == null || sc.id != stationId || sc.storage == null) return;
        if (storageIdx < 0 || storageIdx >= sc.storage.Length) return;
        if (itemCountMax < 0) itemCountMax = 0;
        lock (sc.storage)
        {
            ref StationStore st = ref sc.storage[storageIdx];
            // The old slot's items are dropped and player is never read, unlike the game, which
            // hands items taken out of the slot to the player's inventory.
            if (st.itemId != itemId)
            {
                st = new StationStore(itemId, 0, 0, 0, 0, itemId > 0 ? itemCountMax : 0,
                    itemId > 0 ? localLogic : ELogisticStorage.None, itemId > 0 ? remoteLogic : ELogisticStorage.None);
            }
            else
            {
                st.max = itemCountMax;
                st.localLogic = localLogic;
                st.remoteLogic = remoteLogic;
            }
        }
        RefreshStationTraffic(stationId);
    }

    private void AddPair(HashSet<long> seen, int s, int si, int d, int di, int itemId)
    {
        long key = ((long)s << 40) | ((long)si << 32) | ((long)d << 8) | (uint)di;
        if (!seen.Add(key)) return;
        localPairs.Add(new StationPair { supplyId = s, supplyIndex = si, demandId = d, demandIndex = di, itemId = itemId });
    }

    // Rebuilds the planet's local pairs: each vanilla demand slot with the other stations' HasLocalSupply, and each
    // vanilla supply slot with the other stations' HasLocalDemand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshStationTraffic(int keyStationId = 0)
    {
        localPairs.Clear();
        var seen = new HashSet<long>();
        int end = System.Math.Min(stationCursor, stationPool.Length);
        for (int a = 1; a < end; a++)
        {
            StationComponent sa = stationPool[a];
            if (sa == null || sa.id != a || sa.storage == null) continue;
            int n = System.Math.Min(StationComponent.VanillaSlots, sa.storage.Length);
            for (int i = 0; i < n; i++)
            {
                StationStore st = sa.storage[i];
                if (st.itemId <= 0) continue;
                // Each other station on the planet can pair, with no check of drone range, unlike
                // the game, which pairs only stations within the drones' trip range.
                for (int b = 1; b < end; b++)
                {
                    StationComponent sb = stationPool[b];
                    if (b == a || sb == null || sb.id != b || sb.storage == null) continue;
                    if (st.localLogic == ELogisticStorage.Demand)
                    {
                        int j = sb.HasLocalSupply(st.itemId, 0);
                        if (j >= 0) AddPair(seen, b, j, a, i, st.itemId);
                    }
                    else if (st.localLogic == ELogisticStorage.Supply)
                    {
                        int j = sb.HasLocalDemand(st.itemId, 0);
                        if (j >= 0) AddPair(seen, a, i, b, j, st.itemId);
                    }
                }
            }
        }
        for (int a = 1; a < end; a++)
            if (stationPool[a] != null) stationPool[a].localPairCount = 0;
        for (int k = 0; k < localPairs.Count; k++)
        {
            stationPool[localPairs[k].supplyId].localPairCount++;
            stationPool[localPairs[k].demandId].localPairCount++;
        }
    }

    // One tick: each station charges from its grid consumer, updates its needs and takes belt input; once a second one
    // drone load goes along each local pair (taken from the supply slot, given to the demand station through AddItem).
    public void GameTick(long time, bool isActive)
    {
        PowerSystem ps = factory != null ? factory.powerSystem : null;
        CargoTraffic traffic = factory != null ? factory.cargoTraffic : null;
        SignData[] signs = factory != null ? factory.entitySignPool : null;
        int end = System.Math.Min(stationCursor, stationPool.Length);
        for (int i = 1; i < end; i++)
        {
            StationComponent sc = stationPool[i];
            if (sc == null || sc.id != i) continue;
            if (ps != null && sc.pcId > 0 && sc.pcId < ps.consumerPool.Length && ps.consumerPool[sc.pcId].id == sc.pcId)
            {
                ref PowerConsumerComponent pc = ref ps.consumerPool[sc.pcId];
                long got = (long)(pc.requiredEnergy * ps.ConsumerRatio(sc.pcId));
                sc.energy += got;
                if (sc.energy > sc.energyMax) sc.energy = sc.energyMax;
                long want = sc.energyMax - sc.energy;
                pc.requiredEnergy = want < 0 ? 0 : (want < sc.energyPerTick ? want : sc.energyPerTick);
            }
            sc.UpdateNeeds();
            sc.UpdateInputSlots(traffic, signs, isActive);
        }
        if (time % 60 != 0) return;
        // Each load arrives in this same tick, with no flight time and no count of idle drones,
        // unlike the game, where drones leave the supply station and fly to the other one.
        for (int k = 0; k < localPairs.Count; k++)
        {
            StationPair p = localPairs[k];
            StationComponent s = GetStationComponent(p.supplyId);
            StationComponent d = GetStationComponent(p.demandId);
            if (s == null || d == null || s.storage == null || d.storage == null) continue;
            if (p.supplyIndex >= s.storage.Length || p.demandIndex >= d.storage.Length) continue;
            if (s.storage[p.supplyIndex].itemId != p.itemId || d.storage[p.demandIndex].itemId != p.itemId) continue;
            int room = d.storage[p.demandIndex].max - d.storage[p.demandIndex].count;
            int n = System.Math.Min(droneCarries, room);
            if (n <= 0) continue;
            int taken = s.TakeFromSlot(p.supplyIndex, n, out int inc);
            if (taken <= 0) continue;
            if (d.AddItem(p.itemId, taken, inc) > 0) continue;
            lock (s.storage)
            {
                s.storage[p.supplyIndex].count += taken;
                s.storage[p.supplyIndex].inc += inc;
            }
        }
    }
}
