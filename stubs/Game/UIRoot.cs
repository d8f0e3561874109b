// Stand-in for the game's UIRoot (Assembly-CSharp): the overlay canvas that holds UIGame.
using UnityEngine;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;

    public Canvas overlayCanvas;
    public UIGame uiGame;

    private void Awake()
    {
        instance = this;
        var rt = GetComponent<RectTransform>();
        if (rt == null) rt = gameObject.AddComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(1920f, 1080f);
        rt.localPosition = new Vector3(960f, 540f, 0f);
        overlayCanvas = gameObject.AddComponent<Canvas>();
        overlayCanvas.renderMode = RenderMode.ScreenSpaceOverlay;

        var go = new GameObject("Game UI");
        var grt = go.AddComponent<RectTransform>();
        grt.SetParent(rt, false);
        grt.anchorMin = grt.anchorMax = new Vector2(0.5f, 0.5f);
        grt.pivot = new Vector2(0.5f, 0.5f);
        grt.anchoredPosition = Vector2.zero;
        grt.sizeDelta = new Vector2(1920f, 1080f);
        uiGame = go.AddComponent<UIGame>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
