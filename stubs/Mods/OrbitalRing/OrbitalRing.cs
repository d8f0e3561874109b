// Stand-in for the OrbitalRing mod: only what LogisticsHub's compat code looks for and reacts to (its GUID, its magma
// items, its prefixes on station storage, local pairing and supply ships, its warper limit on station build).
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using xiaoye97;

namespace OrbitalRing
{
    [BepInPlugin(GUID, "OrbitalRing", "1.0.0")]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool")]
    public class OrbitalRingPlugin : BaseUnityPlugin
    {
        public const string GUID = "OrbitalRing";
        // Deep magma, molten iron, magma: fluids an interstellar station may not supply.
        public static readonly int[] MagmaItems = { 6202, 6203, 6251 };

        private void Awake()
        {
            AddItem(6202, "深层熔岩");
            AddItem(6203, "高温铁水");
            AddItem(6251, "熔岩");
            new Harmony(GUID).PatchAll(typeof(OrbitalRingPlugin).Assembly);
        }

        private static void AddItem(int id, string name)
        {
            LDBTool.PreAddProto(new ItemProto { ID = id, Name = name, name = name, SID = "", Type = EItemType.Unknown, StackSize = 50, Upgrades = new int[0], DescFields = new int[0], IconPath = "" });
        }

        internal static bool IsMagma(int itemId) { return System.Array.IndexOf(MagmaItems, itemId) >= 0; }
    }

    // An interstellar station's magma "supply" is turned into storage.
    [HarmonyPatch(typeof(PlanetTransport), "SetStationStorage")]
    internal static class StellarStationBanMagma
    {
        private static void Prefix(PlanetTransport __instance, int stationId, int itemId, ref ELogisticStorage remoteLogic)
        {
            if (remoteLogic != ELogisticStorage.Supply || !OrbitalRingPlugin.IsMagma(itemId)) return;
            StationComponent sc = __instance.GetStationComponent(stationId);
            if (sc != null && sc.isStellar) remoteLogic = ELogisticStorage.None;
        }
    }

    // Interstellar stations stay out of the planet's local pairs: their local logic is hidden while the pairs are rebuilt.
    [HarmonyPatch(typeof(PlanetTransport), "RefreshStationTraffic")]
    internal static class RematchLocalPairs
    {
        private static readonly List<KeyValuePair<StationComponent, ELogisticStorage[]>> Hidden = new List<KeyValuePair<StationComponent, ELogisticStorage[]>>();

        private static void Prefix(PlanetTransport __instance)
        {
            Hidden.Clear();
            StationComponent[] pool = __instance.stationPool;
            for (int i = 1; i < __instance.stationCursor && i < pool.Length; i++)
            {
                StationComponent sc = pool[i];
                if (sc == null || sc.id != i || !sc.isStellar || sc.storage == null) continue;
                var logic = new ELogisticStorage[sc.storage.Length];
                for (int k = 0; k < logic.Length; k++) { logic[k] = sc.storage[k].localLogic; sc.storage[k].localLogic = ELogisticStorage.None; }
                Hidden.Add(new KeyValuePair<StationComponent, ELogisticStorage[]>(sc, logic));
            }
        }

        private static void Postfix()
        {
            foreach (var kv in Hidden)
                if (kv.Key.storage != null)
                    for (int k = 0; k < kv.Value.Length && k < kv.Key.storage.Length; k++) kv.Key.storage[k].localLogic = kv.Value[k];
            Hidden.Clear();
        }
    }

    // An interstellar station's warper limit is set when it is built, by its energy pool: a 12 GJ station takes 50 warpers
    // once warp drive is researched, any other none.
    [HarmonyPatch(typeof(StationComponent), "Init")]
    internal static class StationWarperLimit
    {
        private static void Postfix(StationComponent __instance)
        {
            if (!__instance.isStellar) return;
            bool warp = GameMain.history != null && GameMain.history.logisticShipWarpDrive;
            __instance.warperMaxCount = __instance.energyMax == 12000000000L && warp ? 50 : 0;
        }
    }

    // OrbitalRing patches the supply ship's dispatch; the plug-in only looks for this patch's owner.
    [HarmonyPatch(typeof(StationComponent), "DispatchSupplyShip")]
    internal static class ShipNeedsWarpers
    {
        private static void Prefix()
        {
        }
    }
}
