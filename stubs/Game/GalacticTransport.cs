// Stand-in for the game's GalacticTransport (Assembly-CSharp): the interstellar supply/demand pairs between the interstellar stations of all loaded planets.
using System.Collections.Generic;

public class GalacticTransport
{
    public struct RemotePair
    {
        public int supplyPlanetId;
        public int supplyId;
        public int supplyIndex;
        public int demandPlanetId;
        public int demandId;
        public int demandIndex;
        public int itemId;
    }

    public readonly List<RemotePair> remotePairs = new List<RemotePair>();

    // Rebuilds the pairs: each vanilla remote demand slot with the other interstellar stations' HasRemoteSupply, and each
    // vanilla remote supply slot with their HasRemoteDemand; then each station's remotePairTotalCount.
    public void RefreshTraffic(int keyStationGId)
    {
        // This stub ignores keyStationGId and rebuilds every pair from scratch, whereas the game's
        // RefreshTraffic works outward from the station with that gid.
        remotePairs.Clear();
        List<StationComponent> stations = new List<StationComponent>();
        GameData data = GameMain.data;
        if (data != null && data.factories != null)
        {
            int n = System.Math.Min(data.factoryCount, data.factories.Length);
            for (int f = 0; f < n; f++)
            {
                PlanetTransport tr = data.factories[f] != null ? data.factories[f].transport : null;
                if (tr == null || tr.stationPool == null) continue;
                int end = System.Math.Min(tr.stationCursor, tr.stationPool.Length);
                for (int i = 1; i < end; i++)
                {
                    StationComponent sc = tr.stationPool[i];
                    if (sc != null && sc.id == i && sc.isStellar && sc.storage != null) stations.Add(sc);
                }
            }
        }
        HashSet<string> seen = new HashSet<string>();
        foreach (StationComponent a in stations)
        {
            int slots = System.Math.Min(StationComponent.VanillaSlots, a.storage.Length);
            for (int i = 0; i < slots; i++)
            {
                StationStore st = a.storage[i];
                if (st.itemId <= 0) continue;
                foreach (StationComponent b in stations)
                {
                    if (b == a) continue;
                    if (st.remoteLogic == ELogisticStorage.Demand)
                    {
                        int j = b.HasRemoteSupply(st.itemId, 0);
                        if (j >= 0) AddPair(seen, b, j, a, i, st.itemId);
                    }
                    else if (st.remoteLogic == ELogisticStorage.Supply)
                    {
                        int j = b.HasRemoteDemand(st.itemId, 0);
                        if (j >= 0) AddPair(seen, a, i, b, j, st.itemId);
                    }
                }
            }
        }
        foreach (StationComponent s in stations) s.remotePairTotalCount = 0;
        foreach (RemotePair p in remotePairs)
            foreach (StationComponent s in stations)
            {
                if (s.planetId == p.supplyPlanetId && s.id == p.supplyId) s.remotePairTotalCount++;
                if (s.planetId == p.demandPlanetId && s.id == p.demandId) s.remotePairTotalCount++;
            }
    }

    private void AddPair(HashSet<string> seen, StationComponent s, int si, StationComponent d, int di, int itemId)
    {
        if (!seen.Add(s.planetId + "/" + s.id + "/" + si + ">" + d.planetId + "/" + d.id + "/" + di)) return;
        remotePairs.Add(new RemotePair
        {
            supplyPlanetId = s.planetId, supplyId = s.id, supplyIndex = si,
            demandPlanetId = d.planetId, demandId = d.id, demandIndex = di, itemId = itemId
        });
    }
}
