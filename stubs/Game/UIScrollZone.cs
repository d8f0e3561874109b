// Stand-in for the game's UIScrollZone (Assembly-CSharp): marks UI areas where the mouse wheel scrolls the UI instead of the camera.
using System.Collections.Generic;
using UnityEngine;

public class UIScrollZone : MonoBehaviour
{
    public class Zone
    {
        public RectTransform trans;
        public Camera cam;
    }

    private static List<Zone> allScrollTrans = new List<Zone>();

    // True while the mouse is over a registered, shown zone.
    public static bool inScroll
    {
        get
        {
            if (allScrollTrans == null) return false;
            foreach (var z in allScrollTrans)
            {
                if (z == null || z.trans == null || !z.trans.gameObject.activeInHierarchy) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(z.trans, Input.mousePosition, z.cam)) return true;
            }
            return false;
        }
    }

    private void OnEnable()
    {
        var rt = transform as RectTransform;
        if (rt == null) return;
        if (allScrollTrans == null) allScrollTrans = new List<Zone>();
        foreach (var z in allScrollTrans) if (z.trans == rt) return;
        var canvas = GetComponentInParent<Canvas>();
        Camera cam = null;
        if (canvas != null)
        {
            var root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            if (root.renderMode != RenderMode.ScreenSpaceOverlay) cam = root.worldCamera;
        }
        allScrollTrans.Add(new Zone { trans = rt, cam = cam });
    }

    private void OnDisable()
    {
        var rt = transform as RectTransform;
        if (allScrollTrans != null) allScrollTrans.RemoveAll(z => z.trans == rt);
    }
}
