// Stand-in for Nebula's NebulaPatcher assembly: the plug-in (it hosts a multiplayer game) and its station-window patches
// that defer a dragged slot's max to the mouse release and apply it from the window's row array.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using NebulaWorld;
using UnityEngine;
using UnityEngine.UI;

namespace NebulaPatcher
{
    [BepInPlugin(GUID, "NebulaMultiplayerMod", "1.0.0")]
    public class NebulaPlugin : BaseUnityPlugin
    {
        public const string GUID = "NebulaMultiplayerMod";

        private void Awake()
        {
            Multiplayer.HostGame();
            new Harmony(GUID).PatchAll(typeof(NebulaPlugin).Assembly);
        }

        // Writes slot idx's max from the row's slider, as the game's slider handler would, and clears the pending change.
        internal static void ApplyMax(PlanetTransport transport, int stationId, int idx, Slider slider)
        {
            StationComponent sc = transport.GetStationComponent(stationId);
            StationStore st = sc.storage[idx];
            transport.SetStationStorage(stationId, idx, st.itemId, (int)(slider.value * 100f + 0.5f), st.localLogic, st.remoteLogic, GameMain.mainPlayer);
            Multiplayer.Session.StationsUI.StorageMaxChangeId = Multiplayer.Session.LocalPlayer.IsHost ? -1 : -2;
        }

        internal static bool Released(out int idx)
        {
            idx = Multiplayer.Session != null ? Multiplayer.Session.StationsUI.StorageMaxChangeId : -1;
            return idx >= 0 && Input.GetMouseButtonUp(0);
        }

        // A drag only marks the slot; the new max goes out when the mouse is released.
        internal static bool Mark(int index)
        {
            if (Multiplayer.Session == null) return true;
            Multiplayer.Session.StationsUI.StorageMaxChangeId = index;
            return false;
        }
    }
}

namespace NebulaPatcher.Patches.Dynamic
{
    [HarmonyPatch(typeof(UIStationWindow))]
    public static class UIStationWindow_Patch
    {
        [HarmonyPrefix, HarmonyPatch("_OnUpdate"), MethodImpl(MethodImplOptions.NoInlining)]
        public static bool _OnUpdate_Prefix(UIStationWindow __instance)
        {
            if (NebulaPlugin.Released(out int idx))
                NebulaPlugin.ApplyMax(__instance.transport, __instance.stationId, idx, __instance.storageUIs[idx].maxSlider);
            return true;
        }
    }

    [HarmonyPatch(typeof(UIControlPanelStationInspector))]
    public static class UIControlPanelStationInspector_Patch
    {
        private static readonly AccessTools.FieldRef<UIControlPanelStationInspector, UIControlPanelStationStorage[]> Rows =
            AccessTools.FieldRefAccess<UIControlPanelStationInspector, UIControlPanelStationStorage[]>("storageUIs");

        [HarmonyPrefix, HarmonyPatch("_OnUpdate"), MethodImpl(MethodImplOptions.NoInlining)]
        public static bool _OnUpdate_Prefix(UIControlPanelStationInspector __instance)
        {
            if (NebulaPlugin.Released(out int idx))
                NebulaPlugin.ApplyMax(__instance.transport, __instance.stationId, idx, Rows(__instance)[idx].maxSlider);
            return true;
        }
    }

    [HarmonyPatch(typeof(UIStationStorage), "OnMaxSliderValueChange")]
    public static class UIStationStorage_Patch
    {
        public static bool Prefix(UIStationStorage __instance) { return NebulaPlugin.Mark(__instance.index); }
    }

    [HarmonyPatch(typeof(UIControlPanelStationStorage), "OnMaxSliderValueChange")]
    public static class UIControlPanelStationStorage_Patch
    {
        public static bool Prefix(UIControlPanelStationStorage __instance) { return NebulaPlugin.Mark(__instance.index); }
    }
}
