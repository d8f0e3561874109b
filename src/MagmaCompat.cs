/*
 * Helpers for a rule about three fluid item IDs. IsBannedFluid matches an ID against the three
 * constants. IsOurs accepts only a live interstellar station whose entity has this mod's proto ID.
 * NoteRestored writes a single info line about a supply slot that kept its setting.
 */
using HarmonyLib;

namespace LogisticsHub
{
    /// <summary>
    /// 与星环「星际禁用熔岩」策略的兼容辅助：
    /// 识别三种被禁流体、判断站点是否本模组的星际站，并记录被保住的供应槽位。
    /// </summary>
    internal static class MagmaCompat
    {
        /// <summary>深层熔岩</summary>
        internal const int DeepMagmaItemId = 6202;
        /// <summary>高温铁水</summary>
        internal const int MoltenMetalItemId = 6203;
        /// <summary>熔岩</summary>
        internal const int MagmaItemId = 6251;

        /// <summary>
        /// Set by the first NoteRestored call; after that every call returns at once.
        /// </summary>
        private static bool _logged;

        /// <summary>是否为星环的「星际禁用熔岩」三种流体之一。</summary>
        internal static bool IsBannedFluid(int itemId)
        {
            return itemId == DeepMagmaItemId || itemId == MoltenMetalItemId || itemId == MagmaItemId;
        }

        /// <summary>这座站是否为本模组的星际物流枢纽站。</summary>
        internal static bool IsOurs(PlanetTransport transport, int stationId)
        {
            if (transport == null) return false;
            StationComponent sc = transport.GetStationComponent(stationId);
            // A station is treated as gone when its id is 0 or less.
            if (sc == null || sc.id <= 0) return false;                 // 站被拆掉了（id 归零）
            // Only interstellar stations qualify, and their entity must have protoId C.ItemId (8100).
            if (!sc.isStellar) return false;
            PlanetFactory factory = transport.factory;
            if (factory == null || factory.entityPool == null
                || sc.entityId <= 0 || sc.entityId >= factory.entityPool.Length) return false;
            return factory.entityPool[sc.entityId].protoId == C.ItemId;
        }

        /// <summary>把被保住的熔岩供应槽位记下来（只记一次，免得刷屏）。</summary>
        internal static void NoteRestored(int stationId, int slot, int itemId)
        {
            if (_logged) return;
            _logged = true;

            // Falls back to "#" plus the ID when the item lookup fails or the item has no name.
            string name = "#" + itemId;
            try
            {
                ItemProto proto = LDB.items.Select(itemId);
                if (proto != null && !string.IsNullOrEmpty(proto.name)) name = proto.name;
            }
            catch { }

            // The slot is shown 1-based: slot 0 prints as slot 1.
            Plugin.Log.LogInfo("星环兼容: 站 id=" + stationId + " 第 " + (slot + 1)
                + " 格（" + name + "）的「星际供应」已保住 —— 星环 StellarStationBanMagma"
                + " 会把它静默改成仓储，本站豁免了这条（配置 Compat/AllowMagmaSupply）");
        }
    }
}
