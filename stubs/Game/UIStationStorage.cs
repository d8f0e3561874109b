// Stand-in for the game's UIStationStorage (Assembly-CSharp): one slot row of the station window.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIStationStorage : ManualBehaviour
{
    public UIStationWindow stationWindow;
    public StationComponent station;
    public int index;
    public Image itemImage;
    public Button itemButton;
    public Text itemNameText;
    public Text countValueText;
    public Text maxValueText;
    public Text localLogicText;
    public Text remoteLogicText;
    public Slider maxSlider;

    // The hidden template row the window clones its rows from.
    internal static UIStationStorage MakePrefab(Transform parent)
    {
        var rt = MakeNode(parent, "storage-ui-prefab", 40f, 90f, 520f, 70f);
        var s = rt.gameObject.AddComponent<UIStationStorage>();
        s.itemImage = MakeImage(rt, "item-icon", 4f, 4f, 60f, 60f);
        s.itemButton = s.itemImage.gameObject.AddComponent<Button>();
        s.itemNameText = MakeText(rt, "item-name", 72f, 4f, 160f, 24f);
        s.countValueText = MakeText(rt, "count-value", 72f, 36f, 100f, 24f);
        s.maxValueText = MakeText(rt, "max-value", 180f, 36f, 100f, 24f);
        s.maxSlider = MakeChild<Slider>(rt, "max-slider", 240f, 8f, 160f, 20f);
        s.localLogicText = MakeText(rt, "local-logic", 410f, 4f, 100f, 24f);
        s.remoteLogicText = MakeText(rt, "remote-logic", 410f, 36f, 100f, 24f);
        rt.gameObject.SetActive(false);
        return s;
    }

    private bool Valid { get { return station != null && station.storage != null && index >= 0 && index < station.storage.Length; } }

    protected override void _OnUpdate()
    {
        if (!Valid)
        {
            itemImage.sprite = null;
            itemNameText.text = countValueText.text = maxValueText.text = localLogicText.text = remoteLogicText.text = "";
            return;
        }
        var st = station.storage[index];
        itemImage.sprite = ItemIcon(st.itemId);
        itemNameText.text = ItemName(st.itemId);
        countValueText.text = st.itemId > 0 ? st.count.ToString() : "";
        maxValueText.text = st.itemId > 0 ? st.max.ToString() : "";
        maxSlider.maxValue = Mathf.Max(StationCapacity(stationWindow != null ? stationWindow.factory : null, station), st.max) / 100f;
        maxSlider.value = st.max / 100f;
        localLogicText.text = st.itemId > 0 ? st.localLogic.ToString() : "";
        remoteLogicText.text = st.itemId > 0 && station.isStellar ? st.remoteLogic.ToString() : "";
    }

    // Left click on the slot icon with items in hand puts the held items into the slot when they match.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnItemIconMouseDown(BaseEventData evt)
    {
        var pointer = evt as PointerEventData;
        if (pointer == null || pointer.button != PointerEventData.InputButton.Left || !Valid) return;
        var player = GameMain.mainPlayer;
        if (player == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) return;
        if (station.storage[index].itemId != player.inhandItemId) return;
        station.storage[index].count += player.inhandItemCount;
        player.SetHandItems(0, 0, 0);
    }

    // The max slider was moved: write the new max back to the slot.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnMaxSliderValueChange(float value)
    {
        if (!Valid || stationWindow == null || stationWindow.transport == null) return;
        var st = station.storage[index];
        stationWindow.transport.SetStationStorage(station.id, index, st.itemId, (int)(value * 100f + 0.5f),
            st.localLogic, st.remoteLogic, GameMain.mainPlayer);
    }
}
