/*
 * Keeps the inspector's fixed storage rows pointing at this station's slots by setting each row's
 * index, in one of two modes chosen by the caller. Bind stores the inspector, factory, station and
 * rows in static fields. Step, called every frame, then reads the wheel, moves _top and calls
 * Apply, which rewrites the row indices and the range label. Step drops the binding once the
 * inspector shows another station or the storage is gone. FillFirst drops it as well, so at most
 * one station is bound at a time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LogisticsHub
{
    /// <summary>
    /// 总控面板详情页（UIControlPanelStationInspector）的物料列表。
    ///
    /// 原版固定 6 行，对应格 0-5。本站有 20 格以上：
    ///   · Bind：6 行当成一扇窗口，光标在行上时滚轮按格上下移，左下角标签「显示 1-6 / 共 N 格」；
    ///   · FillFirst：6 行显示前 6 个有货的格子（不够 6 个时用空格补齐）。
    /// 每行显示哪一格只看它的 index（NebulaCompat 也按 index 找行）。
    /// </summary>
    internal static class StationPanelRows
    {
        private const string LabelName = "hub-rows-label";

        private static UIControlPanelStationInspector _ins;
        private static PlanetFactory _fac;
        private static StationComponent _sc;
        private static UIControlPanelStationStorage[] _rows;
        private static int _top;                         // 窗口第一行对应的格号
        private static Text _label;
        private static bool _logged;
        private static bool _labelFailed;                // 建标签失败过一次就不再试
        private static float _scrollNext;                // 滚轮节流：每 0.09 s 最多一格
        private static bool _camReady;
        private static Camera _cam;

        /// <summary>6 行窗口绑定到本站全部格子；同一座站重复绑定时保持当前位置。</summary>
        internal static void Bind(UIControlPanelStationInspector ins, PlanetFactory factory,
            StationComponent sc, UIControlPanelStationStorage[] rows)
        {
            // A rejected call leaves any earlier binding in place.
            if (ins == null || sc == null || sc.storage == null || rows == null || rows.Length == 0) return;
            // The position is kept only when the same station is bound again without an Unbind in
            // between. Unbind nulls _sc, so the next Bind always starts at slot 0.
            if (_sc != sc || _fac != factory) _top = 0;
            _ins = ins; _fac = factory; _sc = sc; _rows = rows;
            // Clamping covers storage that has shrunk or a different row count since the last
            // Bind.
            _top = Mathf.Clamp(_top, 0, MaxTop());
            Apply();
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("总控面板: 详情物料列表改为 " + rows.Length + " 行窗口 + 滚轮按格翻页（共 "
                    + sc.storage.Length + " 格）");
            }
        }

        /// <summary>原版 6 行显示前 6 个有货的格子，有货的不够时按格号补空格（空格里照样能选物品）。</summary>
        internal static void FillFirst(UIControlPanelStationInspector ins, PlanetFactory factory,
            StationComponent sc, UIControlPanelStationStorage[] rows)
        {
            Unbind();
            if (sc == null || sc.storage == null || rows == null) return;
            var storage = sc.storage;
            int r = 0;
            // The first pass fills rows with stocked slots in slot order, and the second pass
            // fills the remaining rows with empty slots. With stock in slots 3, 7 and 12, six rows
            // show 3, 7, 12, 0, 1 and 2. If there are more rows than slots, the extra rows keep
            // their old index.
            for (int i = 0; i < storage.Length && r < rows.Length; i++)
                if (storage[i].itemId > 0) Show(rows[r++], i);
            for (int i = 0; i < storage.Length && r < rows.Length; i++)
                if (storage[i].itemId <= 0) Show(rows[r++], i);
        }

        /// <summary>详情页每帧调：读滚轮、重设各行 index、刷新标签。</summary>
        internal static void Step()
        {
            if (_ins == null || _sc == null || _rows == null) return;
            // 详情页换了站（原版站不会再走 Bind）或站已被拆：放手，藏起标签
            if (_ins.stationId != _sc.id || _ins.factory != _fac || _sc.storage == null)
            {
                Unbind();
                return;
            }
            // A positive wheel value (scrolling up) moves the window one slot toward slot 0.
            // unscaledTime keeps the 0.09 s throttle working when the game's time scale changes.
            float wheel;
            // Input.GetAxis 在输入设置里没有这个轴时会抛异常，那就只是不滚
            try { wheel = Input.GetAxis("Mouse ScrollWheel"); } catch { wheel = 0f; }
            // 光标在物料行上才翻；向上滚 = 往前一格，每 0.09 s 最多一格（同站体面板矿表）
            if (Mathf.Abs(wheel) >= 0.05f && Time.unscaledTime >= _scrollNext
                && StationPanel.PointerIn(_rows[0].transform.parent as RectTransform, ref _camReady, ref _cam))
            {
                _scrollNext = Time.unscaledTime + 0.09f;
                _top = Mathf.Clamp(_top + (wheel > 0f ? -1 : 1), 0, MaxTop());
            }
            Apply();
        }

        private static int MaxTop()
        {
            // For example, 24 slots and 6 rows give 18, and a window at 18 shows slots 19–24.
            return Mathf.Max(0, _sc.storage.Length - _rows.Length);
        }

        // 第 r 行显示格 _top + r
        private static void Apply()
        {
            int total = _sc.storage.Length;
            // With fewer slots than rows, the loop stops early and the remaining rows are left as
            // they were.
            for (int r = 0; r < _rows.Length && _top + r < total; r++)
                Show(_rows[r], _top + r);
            // For example, _top 0, 6 rows and 24 slots give "显示 1-6 / 共 24 格".
            int last = Mathf.Min(total, _top + _rows.Length);
            Text t = EnsureLabel();
            if (t == null) return;
            string s = "显示 " + (_top + 1) + "-" + last + " / 共 " + total + " 格";
            if (t.text != s) t.text = s;
            if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
        }

        private static void Show(UIControlPanelStationStorage row, int index)
        {
            if (row != null && row.index != index) row.index = index;
        }

        private static void Unbind()
        {
            if (_label != null && _label.gameObject.activeSelf) _label.gameObject.SetActive(false);
            _ins = null; _fac = null; _sc = null; _rows = null;
        }

        /// <summary>左下角标签：挂在详情页下，左下锚定，用详情页自己的字体并带投影。</summary>
        private static Text EnsureLabel()
        {
            Transform host = _ins.transform;
            // The cached label is reused only while it is still parented to this inspector.
            // Otherwise a child with the same name is looked up before a new one is built.
            if (_label != null && _label.transform.parent == host) return _label;
            if (_labelFailed) return null;
            try
            {
                Transform old = host.Find(LabelName);
                _label = old != null ? old.GetComponent<Text>() : null;
                if (_label != null) return _label;
                // The font is copied from the first Text under the inspector, including inactive
                // ones. If none is found, the label keeps the default font.
                Text src = _ins.GetComponentInChildren<Text>(true);
                var go = new GameObject(LabelName) { layer = host.gameObject.layer };
                var rt = go.AddComponent<RectTransform>();
                rt.SetParent(host, false);
                rt.anchorMin = rt.anchorMax = Vector2.zero;
                rt.pivot = Vector2.zero;
                rt.anchoredPosition = new Vector2(12f, 8f);
                rt.sizeDelta = new Vector2(220f, 18f);
                rt.localScale = Vector3.one;
                var t = go.AddComponent<Text>();
                if (src != null) t.font = src.font;
                t.fontSize = 13; t.color = new Color(0.8f, 0.88f, 0.95f, 0.8f); t.alignment = TextAnchor.LowerLeft;
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Overflow;
                // The label takes no raycasts, so it never blocks clicks on the rows beneath it.
                t.raycastTarget = false;
                t.supportRichText = false;
                var sh = go.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.72f); sh.effectDistance = new Vector2(1f, -1f); sh.useGraphicAlpha = false;
                _label = t;
            }
            catch (System.Exception e)
            {
                // After one failure, EnsureLabel returns null for good, and Apply still updates
                // the rows but skips the label.
                _labelFailed = true;
                Plugin.Log.LogWarning("总控面板: 翻页标签创建失败: " + e.Message);
                _label = null;
            }
            return _label;
        }
    }
}
