// Stand-in for the game's UIControlPanelStationStorage (Assembly-CSharp): one slot row of the control panel's station inspector.
using UnityEngine;
using UnityEngine.UI;

public class UIControlPanelStationStorage : ManualBehaviour
{
    public UIControlPanelStationInspector masterInspector;
    public StationComponent station;
    public int index;
    public Image itemImage;
    public Text itemNameText;
    public Text countValueText;
    public Text maxValueText;
    public Slider maxSlider;

    internal static UIControlPanelStationStorage MakePrefab(Transform parent)
    {
        var rt = MakeNode(parent, "storage-prefab", 10f, 10f, 400f, 60f);
        var s = rt.gameObject.AddComponent<UIControlPanelStationStorage>();
        s.itemImage = MakeImage(rt, "item-icon", 4f, 4f, 52f, 52f);
        s.itemNameText = MakeText(rt, "item-name", 64f, 4f, 150f, 24f);
        s.countValueText = MakeText(rt, "count-value", 64f, 32f, 100f, 24f);
        s.maxValueText = MakeText(rt, "max-value", 170f, 32f, 100f, 24f);
        s.maxSlider = MakeChild<Slider>(rt, "max-slider", 230f, 8f, 160f, 20f);
        rt.gameObject.SetActive(false);
        return s;
    }

    private bool Valid { get { return station != null && station.storage != null && index >= 0 && index < station.storage.Length; } }

    protected override void _OnUpdate()
    {
        if (!Valid)
        {
            itemImage.sprite = null;
            itemNameText.text = countValueText.text = maxValueText.text = "";
            return;
        }
        var st = station.storage[index];
        itemImage.sprite = ItemIcon(st.itemId);
        itemNameText.text = ItemName(st.itemId);
        countValueText.text = st.itemId > 0 ? st.count.ToString() : "";
        maxValueText.text = st.itemId > 0 ? st.max.ToString() : "";
        maxSlider.maxValue = Mathf.Max(StationCapacity(masterInspector != null ? masterInspector.factory : null, station), st.max) / 100f;
        maxSlider.value = st.max / 100f;
    }

    // The max slider was moved: write the new max back to the slot.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnMaxSliderValueChange(float value)
    {
        var trans = masterInspector != null ? masterInspector.transport : null;
        if (!Valid || trans == null) return;
        var st = station.storage[index];
        trans.SetStationStorage(station.id, index, st.itemId, (int)(value * 100f + 0.5f), st.localLogic, st.remoteLogic, GameMain.mainPlayer);
    }
}
