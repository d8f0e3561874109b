// Stand-in for the game's UIControlPanelStorageItem (Assembly-CSharp): one item icon of a control panel station row.
using UnityEngine;
using UnityEngine.UI;

public class UIControlPanelStorageItem : ManualBehaviour
{
    public UIControlPanelWindow masterWindow;
    public UIControlPanelStationEntry parentEntry;
    public RectTransform rectTransform;
    public StationComponent station;
    public int index;
    public Image iconImage;
    public Text countText;

    internal static UIControlPanelStorageItem Make(Transform parent, string name, float x)
    {
        var rt = MakeNode(parent, name, 0f, 0f, 26f, 26f);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(x, 0f);
        var it = rt.gameObject.AddComponent<UIControlPanelStorageItem>();
        it.rectTransform = rt;
        it.iconImage = MakeImage(rt, "icon", 1f, 1f, 24f, 24f);
        it.countText = MakeText(rt, "count", 0f, 18f, 26f, 10f);
        it.countText.fontSize = 9;
        return it;
    }

    public void SetVisible(bool visible)
    {
        if (gameObject.activeSelf != visible) gameObject.SetActive(visible);
    }

    protected override void _OnUpdate()
    {
        if (station == null || station.storage == null || index < 0 || index >= station.storage.Length)
        {
            iconImage.sprite = null;
            countText.text = "";
            return;
        }
        var st = station.storage[index];
        iconImage.sprite = ItemIcon(st.itemId);
        countText.text = st.itemId > 0 ? st.count.ToString() : "";
    }
}
