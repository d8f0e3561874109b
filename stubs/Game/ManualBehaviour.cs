// Stand-in for the game's ManualBehaviour (Assembly-CSharp): a MonoBehaviour whose lifecycle the UI host calls by hand.
using UnityEngine;
using UnityEngine.UI;

public abstract class ManualBehaviour : MonoBehaviour
{
    public bool created { get; private set; }
    public bool inited { get; private set; }
    public bool active { get; private set; }
    public object data { get; private set; }

    public void _Create()
    {
        if (created) return;
        created = true;
        _OnCreate();
    }

    public void _Init(object _data)
    {
        if (!created) _Create();
        if (inited) return;
        data = _data;
        inited = true;
        _OnInit();
    }

    public void _Free()
    {
        if (!inited) return;
        _Close();
        _OnFree();
        inited = false;
        data = null;
    }

    public void _Open()
    {
        if (!inited) _Init(data);
        if (active) return;
        gameObject.SetActive(true);
        active = true;
        _OnOpen();
    }

    public void _Close()
    {
        if (!active) return;
        _OnClose();
        active = false;
        gameObject.SetActive(false);
    }

    public void _Update()
    {
        _OnUpdate();
    }

    protected virtual void _OnCreate() { }
    protected virtual void _OnInit() { }
    protected virtual void _OnFree() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
    protected virtual void _OnUpdate() { }

    // Small builders the windows use for their child objects (top-left anchored, y measured downward).
    private static Font _font;
    internal static Font DefaultFont { get { if (_font == null) _font = new Font("DefaultFont"); return _font; } }

    internal static RectTransform MakeNode(Transform parent, string name, float x, float y, float w, float h)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        if (parent != null) { rt.SetParent(parent, false); go.layer = parent.gameObject.layer; }
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        rt.localScale = Vector3.one;
        return rt;
    }

    internal static Text MakeText(Transform parent, string name, float x, float y, float w, float h, string text = "")
    {
        var t = MakeNode(parent, name, x, y, w, h).gameObject.AddComponent<Text>();
        t.font = DefaultFont;
        t.fontSize = 14;
        t.text = text;
        return t;
    }

    internal static Image MakeImage(Transform parent, string name, float x, float y, float w, float h)
    {
        return MakeNode(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
    }

    internal static T MakeChild<T>(Transform parent, string name, float x, float y, float w, float h) where T : Component
    {
        return MakeNode(parent, name, x, y, w, h).gameObject.AddComponent<T>();
    }

    internal static string ItemName(int itemId)
    {
        if (itemId <= 0) return "";
        var p = LDB.items != null ? LDB.items.Select(itemId) : null;
        return p != null ? p.name : "#" + itemId;
    }

    internal static Sprite ItemIcon(int itemId)
    {
        if (itemId <= 0) return null;
        var p = LDB.items != null ? LDB.items.Select(itemId) : null;
        return p != null ? p.iconSprite : null;
    }

    // A slot's capacity: the station item's prefab desc, else 10000.
    internal static int StationCapacity(PlanetFactory f, StationComponent sc)
    {
        if (f != null && sc != null && f.entityPool != null && sc.entityId > 0 && sc.entityId < f.entityPool.Length)
        {
            var item = LDB.items != null ? LDB.items.Select(f.entityPool[sc.entityId].protoId) : null;
            if (item != null && item.prefabDesc != null && item.prefabDesc.stationMaxItemCount > 0)
                return item.prefabDesc.stationMaxItemCount;
        }
        return 10000;
    }
}
