/*
 * Adds a mining column and a restyled power row to the stock station window, reusing that window.
 * When the window switches station, Reflow validates the bound station, uses IsOurs to pick slot
 * pitch and scale, widens or narrows the window, creates the single shared panel through Ensure
 * and Build, and repaints it. Tick runs every frame from the window's update. It builds the panel
 * late if Reflow missed it, then hands off to Step, which hides the column for other stations,
 * keeps the power overlay current, scrolls the ore table and repaints every 0.25 s. Static fields
 * hold the instance, font, sprite and width state shared across stations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace LogisticsHub
{
    /// <summary>
    /// 星际物流站窗口里的「采矿列」。
    /// 只改动原版窗口，不新增任何窗口，并且跟随原版打开/关闭。
    /// </summary>
    internal class StationPanel : MonoBehaviour
    {
        // 整列版式：左侧键名，右侧数值。
        private const float Pad        = 12f;
        /// <summary>
        /// Value labels start at ValX = Pad + KeyW = 12 + 46 = 58, and each value label is iw -
        /// KeyW wide, so key and value together span the inner width.
        /// </summary>
        private const float KeyW       = 46f;
        private const float ValX       = 58f;

        private const float RowPitch   = 26.5f;  // 矿表行距；超出一页靠滚轮浏览
        /// <summary>
        /// Only this many row views are ever built; longer ore lists are shown by rebinding these
        /// rows to a different start index (_oreTop) instead of creating more objects.
        /// </summary>
        private const int   MaxRows    = 9;
        /// <summary>
        /// The table starts just under the 24-high header at y 246. Nine rows of 26.5 end at 271 +
        /// 9 × 26.5 = 509.5, which is exactly where the purge button is placed in Build.
        /// </summary>
        private const float ListTop    = 271f;
        // 采矿列需要把原版窗口横向放宽
        private const float WindowPadR = 20f;    // 右缘留白

        // 卡槽在卡槽容器内的左上坐标
        private const float SlotX      = 40f;      // 相对卡槽容器
        /// <summary>
        /// Slots are placed downward from this y inside the slot container. The mining column uses
        /// the same y, so its top lines up with the first slot.
        /// </summary>
        private const float SlotY      = -90f;
        /// <summary>
        /// The column's left edge sits just right of the scaled slots. With the default _slotW of
        /// 520 and a 0.7 scale this is 40 + 364 = 404, plus C.MineColGap.
        /// </summary>
        private static float ColX()     { return SlotX + _slotW * C.SlotScale + C.MineColGap; }
        /// <summary>
        /// Returns 0 until _baseW has been measured. Otherwise it returns how much the window must
        /// grow so that the column, plus a right margin of WindowPadR, fits past ColX(). The result
        /// is never negative, so a window already wide enough gets no change.
        /// </summary>
        private static float ExtraW()   { if (_baseW <= 0f) return 0f; float need = ColX() + C.MineColW + WindowPadR; return Mathf.Max(0f, need - _baseW); }
        // 窗口是否已为本站加宽；加宽前的原始宽度。
        private static bool _wide = false;
        /// <summary>
        /// Negative means not measured yet, or rejected as implausible; FitWidth sets it once and
        /// then keeps it, so every later widening is computed against the pre-widening width.
        /// </summary>
        private static float _baseW = -1f;
        /// <summary>
        /// Default used until MeasureSlot reads a prefab wider than CAmtW; it feeds ColX and
        /// therefore both the column position and the window widening.
        /// </summary>
        private static float _slotW = 520f;

        // 采矿列内部四列的位置与宽度
        private const float CNameX = 32f;    // 资源列
        private const float CNameW = 112f;
        /// <summary>
        /// Each table column starts 4 units after the previous one ends: 32 + 112 + 4 = 148, 148 +
        /// 100 + 4 = 252 and 252 + 44 + 4 = 300, so the stock column ends at 416. The first 32
        /// units leave room for the 26-wide icon box.
        /// </summary>
        private const float CAmtX  = 148f;  // 储量
        private const float CAmtW  = 100f;
        private const float CAreaX = 252f;
        private const float CAreaW = 44f;
        private const float CStockX= 300f;
        private const float CStockW= 116f;       // 库存列

        private static readonly Color BgMine     = new Color(0.035f, 0.055f, 0.075f, 0.92f);
        private static readonly Color Edge       = new Color(0.45f, 0.78f, 0.95f, 0.42f);
        private static readonly Color HeaderBg   = new Color(0.1f, 0.16f, 0.22f, 0.96f);
        private static readonly Color RowEven    = new Color(0.09f, 0.14f, 0.19f, 0.6f);
        private static readonly Color TextMain   = new Color(0.94f, 0.98f, 1f, 1f);
        private static readonly Color TextValue  = new Color(0.66f, 0.9f, 1f, 1f);
        private static readonly Color TextDim    = new Color(0.74f, 0.84f, 0.91f, 1f);
        private static readonly Color TextFaint  = new Color(0.56f, 0.67f, 0.76f, 1f);
        private static readonly Color TextKey    = new Color(0.6f, 0.77f, 0.88f, 1f);
        private static readonly Color TitleCol   = new Color(0.9f, 0.98f, 1f, 1f);
        private static readonly Color Accent     = new Color(0.4f, 0.8f, 0.98f, 0.85f);
        private static readonly Color StGrid     = new Color(0.46f, 0.96f, 0.84f, 1f);
        private static readonly Color StGeo      = new Color(0.98f, 0.87f, 0.66f);
        private static readonly Color StOff      = new Color(0.95f, 0.62f, 0.58f, 1f);
        private static readonly Color StNuke     = new Color(0.66f, 0.96f, 0.72f, 1f);
        private static readonly Color PowerValue = new Color(0.62f, 0.78f, 0.88f, 1f);
        private static readonly Color PowerGrid  = new Color(0.48f, 0.76f, 0.66f, 1f);
        private static readonly Color PowerGeo   = new Color(0.82f, 0.71f, 0.5f, 1f);
        private static readonly Color TechLv     = new Color(0.86f, 0.8f, 0.62f, 1f);
        private static readonly Color Line       = new Color(0.45f, 0.72f, 0.88f, 0.22f);
        private static readonly Color BattBg     = new Color(0.2f, 0.27f, 0.33f, 0.85f);
        private static readonly Color IconBg     = new Color(0.1f, 0.155f, 0.2f, 0.7f);
        private static readonly Color PurgeOn    = new Color(0.62f, 0.2f, 0.16f, 0.96f);
        private static readonly Color PurgeOff   = new Color(0.24f, 0.26f, 0.3f, 0.85f);

        /// <summary>
        /// One panel per window; Ensure destroys and replaces it when a different UIStationWindow
        /// shows up, and Show/Tick treat null as "nothing to manage".
        /// </summary>
        private static StationPanel _inst;
        private static Sprite _white;
        private static Font _font;
        /// <summary>
        /// Together with _logOurs, this remembers the last station id and kind that was logged.
        /// int.MinValue can never match a real id, so the first switch always logs.
        /// </summary>
        private static int _logId = int.MinValue;
        private static bool _logOurs;

        private UIStationWindow _sw;
        private RectTransform _root;
        private int _stationId = -1;
        private Text _state;
        private Text _power;
        private Text _drill;
        private Text _gas;
        private Text _batt;
        private Image _battImg;
        private RectTransform _battFill;
        /// <summary>
        /// Set on the first PowerRow pass so the overlay texts and their diagnostic logs are
        /// created only once per panel instance; it is never cleared.
        /// </summary>
        private bool _powerStyled;
        private Text _geoMw;
        private Text _geoMul;
        /// <summary>
        /// True while the stock power and state texts are disabled in favour of the overlays;
        /// PowerRowRestore uses it to re-enable them only if this class disabled them.
        /// </summary>
        private bool _hostHidden;
        private Text _techLv;
        private Text _techMul;
        private Text _weapon;
        private Text _weaponR;
        private Text _nuke;
        private Text _sumL;
        private Text _sumR;
        private Text _hint;
        private bool _iconLogged;
        private OreRow[] _rows;
        /// <summary>
        /// Unscaled time after which Step may run the next periodic Refresh; it is unaffected by
        /// game pause or time scale.
        /// </summary>
        private float _next;
        /// <summary>
        /// Index of the data row drawn in the first visible row view. Refresh clamps it to [0,
        /// _oreTotal - MaxRows], and Step resets it to 0 on a station switch.
        /// </summary>
        private int _oreTop;
        private int _oreTotal;
        private RectTransform _oreZone;
        private Text _hName;
        private float _scrollNext;
        private Camera _oreCam;
        /// <summary>
        /// The camera lookup for _oreZone happens once. Build clears this flag whenever it makes a
        /// new zone node, so the next PointerIn resolves the camera again.
        /// </summary>
        private bool _oreCamReady;
        private bool _oreScrollLogged;
        private float _zoneNext;
        /// <summary>
        /// With _zoneNext, this throttles EnsureScrollZone to one attempt per second and at most
        /// four attempts; SyncScrollZone resets both when the zone is toggled.
        /// </summary>
        private int _zoneTries;
        private Button _purgeBtn;
        private Image _purgeImg;
        private Text _purgeTxt;
        /// <summary>
        /// Captured by Step each frame so that the button callback, which receives no arguments,
        /// knows which station and factory to act on.
        /// </summary>
        private StationComponent _sc;
        private PlanetFactory _fac;
        private string _purgeMsg;
        /// <summary>
        /// The click result in _purgeMsg replaces the button caption until this unscaled time,
        /// which is 2 s after the click.
        /// </summary>
        private float _purgeMsgUntil;

        /// <summary>
        /// View objects for one visible table row. IconItem records which item's sprite is showing,
        /// so SetOreIcon can skip reassigning the same sprite on every refresh.
        /// </summary>
        private class OreRow
        {
            public RectTransform Root;
            public Image Icon;
            public int IconItem;
            public Text Name;
            public Text Amount;
            public Text Areas;
            public Text Stock;
        }

        /// <summary>
        /// True once a panel instance exists, regardless of whether it is currently visible.
        /// </summary>
        internal static bool Ready { get { return _inst != null; } }
        /// <summary>UIStationWindow 的卡槽数组字段。</summary>
        internal static readonly System.Reflection.FieldInfo SlotsField   // UIStationWindow.storageUIs
            = HarmonyLib.AccessTools.Field(typeof(UIStationWindow), "storageUIs");

        /// <summary>
        /// 站切换一次重排一次。
        /// 原版用同一个 UIStationWindow 前后切换本站/其它站，需按当前站重新判定。
        /// </summary>
        internal static void Reflow(UIStationWindow sw)
        {
            // Any exception is logged as a warning and swallowed, so a layout failure never
            // propagates into the stock window's own code.
            try
            {
                if (sw == null || sw.windowTrans == null || sw.transport == null
                    || sw.transport.stationPool == null) return;
                int sid = sw.stationId;
                // Id 0 and ids past the pool are rejected. The sc.id check below makes sure the
                // pool entry is a live station that really has this id, not a reused or empty
                // slot.
                if (sid <= 0 || sid >= sw.transport.stationPool.Length) return;
                StationComponent sc = sw.transport.stationPool[sid];
                if (sc == null || sc.id != sid) return;   // 没绑定到站：不摆、不碰

                // This single decision drives the slot pitch and scale, whether the window is
                // widened, and whether the column is shown.
                bool ours = IsOurs(sw.factory, sc);

                // 本站卡槽按 54pt 一格、0.7 缩放排列；原版站按 76pt 一格、原尺寸排列。
                MeasureSlot(sw);
                // MeasureSlot runs first because the slot width it reads is used by ColX and
                // ExtraW in FitWidth and Ensure.
                LayoutSlots(sw, ours);

                // 切站时记一次日志。
                LogInternal(sw, sc, ours);

                // Only our stations need the panel. If it cannot be created, the method returns
                // before FitWidth, so the window is not widened for a column that does not exist.
                // Other stations skip Ensure and still reach FitWidth, which narrows the window
                // back.
                if (ours && !Ensure(sw)) return;       // 拿不到引用（字体 / 卡槽容器）就跳过
                FitWidth(sw, ours);
                // 宽度调整后重置并修正窗口高度。
                Patch_StationWindowSize.ResetVertical();
                // Runs after FitWidth so that the height is recomputed against the final width for
                // this station.
                Patch_StationWindowSize.FixHeight(sw, sc);

                if (!ours)
                {
                    // The shared instance is only hidden, not destroyed, so switching back to one
                    // of our stations reuses it.
                    Show(false);
                    return;
                }
                // Refresh(true) repaints everything at once instead of waiting for the 0.25 s timer;
                // the next Step sees the new id and resets scrolling to the top.
                _inst._stationId = -1;                 // 强制重算一次
                _inst.Bind(sw, sc);
                _inst.Refresh(true);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("站体面板: 排布失败 — " + e.Message);
            }
        }
        // 切站日志：同一站同一状态只打印一次。
        private static void LogInternal(UIStationWindow sw, StationComponent sc, bool ours)
        {
            // Repeated Reflow calls for the same station in the same mode produce no log line; a
            // change of id or of ours/stock status logs again.
            if (_logId == sc.id && _logOurs == ours) return;
            _logId = sc.id; _logOurs = ours;
            // Window size formatted as "width×height" with no decimals, or "?" when the window
            // transform is missing.
            string dim = sw.windowTrans != null ? sw.windowTrans.sizeDelta.x.ToString("0") + "×" + sw.windowTrans.sizeDelta.y.ToString("0") : "?";
            Plugin.Log.LogInfo("站体面板: 切到站 id=" + sc.id + " entity=" + sc.entityId
                + (ours ? "（本站）" : "（原版站，保持原样）")
                + " 卡槽=" + SlotCount(sw) + "/" + (sc.storage != null ? sc.storage.Length : 0)
                + " 窗口=" + dim);
        }
        /// <summary>
        /// Same validation as Reflow, packaged as a lookup: returns the bound station or null when
        /// the window is not bound to a live station.
        /// </summary>
        private static StationComponent Current(UIStationWindow sw)
        {
            if (sw == null || sw.transport == null || sw.transport.stationPool == null) return null;
            int sid = sw.stationId;
            if (sid <= 0 || sid >= sw.transport.stationPool.Length) return null;
            var sc = sw.transport.stationPool[sid];
            if (sc == null || sc.id != sid) return null;
            return sc;
        }

        /// <summary>原版 UIStationWindow.OnUpdate 末尾每帧调。</summary>
        internal static void Tick(UIStationWindow sw)
        {
            // Inactive windows are ignored entirely, so a closed window neither shows nor updates
            // the column.
            if (sw == null || !sw.active) return;   // 开着的时候才归它管
            // No panel, or a panel bound to another window, means Reflow has not run for this
            // window yet. Stock stations are just hidden, and only our stations trigger a late
            // Reflow.
            if (_inst == null || _inst._sw != sw)
            {
                // 面板是后建的（没赶上那次 Reflow），先算一次
                var c0 = Current(sw);
                if (c0 == null || !IsOurs(sw.factory, c0)) { Show(false); return; }
                Reflow(sw);
                // If Reflow still could not build the panel (for example no font yet), this frame
                // is skipped and the next Tick tries again; Warn keeps the resulting messages to
                // one per 5 s.
                if (_inst == null || _inst._sw != sw) return;
            }
            try { _inst.Step(sw); }
            catch (Exception e) { Plugin.Log.LogWarning("站体面板刷新失败: " + e.Message); }
        }
        // 本站：按实体的 protoId / modelIndex 判定。
        internal static bool IsOurs(PlanetFactory factory, StationComponent sc)
        {
            // A missing factory, a non-positive entity id or an id outside the entity pool all
            // count as "not ours".
            if (factory == null || sc == null || sc.entityId <= 0 || factory.entityPool == null) return false;
            if (sc.entityId >= factory.entityPool.Length) return false;
            EntityData ed = factory.entityPool[sc.entityId];
            // Either a matching item proto id or a matching model index is enough to mark the
            // station as one of ours.
            return ed.protoId == C.ItemId || ed.modelIndex == C.ModelId;
        }
        internal static int SlotCount(UIStationWindow sw)
        {
            if (sw == null || SlotsField == null) return 0;
            var arr = SlotsField.GetValue(sw) as UIStationStorage[];
            return arr != null ? arr.Length : 0;
        }
        // 诊断：槽位数组的「长度 / 空项 / 未初始化」数量。
        internal static string SlotDescribe(UIStationWindow sw)
        {
            try
            {
                var arr = sw != null && SlotsField != null ? SlotsField.GetValue(sw) as UIStationStorage[] : null;
                if (arr == null) return "null";
                // nn counts null entries and noInit counts entries whose inited flag is false. A
                // ten-slot array with two uninitialised slots yields "10(空0/未初始化2)".
                int nn = 0, noInit = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == null) { nn++; continue; }
                    if (!arr[i].inited) noInit++;
                }
                return arr.Length + "(空" + nn + "/未初始化" + noInit + ")";
            }
            catch (Exception e) { return "err:" + e.Message; }
        }
        private static UIStationStorage[] Slots(UIStationWindow sw)
        {
            if (sw == null || SlotsField == null) return null;
            return SlotsField.GetValue(sw) as UIStationStorage[];
        }
        /// <summary>
        /// 卡槽摆位：本站 54pt 一格、0.7 缩放；原版站 76pt 一格、原尺寸。
        /// </summary>
        private static void LayoutSlots(UIStationWindow sw, bool ours)
        {
            UIStationStorage[] arr = Slots(sw);
            if (arr == null || arr.Length == 0) return;
            // Slot i lands at y = SlotY - pitch × i. With a 54 pitch, slot 3 sits at -90 - 162 =
            // -252. Stock stations use 76, giving -318 for the same slot.
            float pitch = ours ? C.SlotPitch : 76f;
            float scl = ours ? C.SlotScale : 1f;
            for (int i = 0; i < arr.Length; i++)
            {
                var us = arr[i];
                // Null entries or entries without a RectTransform are skipped, but the index still
                // advances, so the remaining slots keep their usual positions.
                if (us == null) continue;
                var rt = us.transform as RectTransform;
                if (rt == null) continue;
                rt.anchoredPosition = new Vector2(SlotX, SlotY - pitch * i);
                rt.localScale = new Vector3(scl, scl, 1f);
            }
        }
        // 取真实卡槽宽度。
        private static void MeasureSlot(UIStationWindow sw)
        {
            // Keeps the previous _slotW when the prefab or its RectTransform is missing, so ColX
            // always has a usable width.
            if (sw == null || sw.storageUIPrefab == null) return;
            var rt = sw.storageUIPrefab.transform as RectTransform;
            // 标尺：预制件矩形的真实宽度，但只在确实像个卡槽（>amt 区）时才采用
            if (rt != null && rt.sizeDelta.x > CAmtW) _slotW = rt.sizeDelta.x;
        }
        private static void FitWidth(UIStationWindow sw, bool ours)
        {
            var rt = sw.windowTrans;
            if (rt == null) return;
            // The width is captured on the first call only. Values under 200 are treated as not
            // yet laid out and reset to -1, so a later call measures again instead of widening
            // from a bad base.
            if (_baseW <= 0f)
            {
                _baseW = rt.sizeDelta.x;               // 窗口宽度必须有效；异常值退回原版布局。
                if (_baseW < 200f) { Plugin.Log.LogWarning("站体面板: 窗口宽度异常（" + _baseW.ToString("0") + "），跳过加宽"); _baseW = -1f; return; }
            }
            if (_baseW < 0f) return;
            // _wide records whether the window is currently widened. Calling again in the same
            // mode changes nothing, so repeated Reflows never grow the window cumulatively.
            if (ours == _wide) return;
            float extra = ExtraW();
            // When the column already fits, the window is left alone and _wide is not changed.
            if (extra <= 0f) return;
            float d = ours ? extra : -extra;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x + d, rt.sizeDelta.y);
            // Shifting the position by d × pivot.x keeps the left edge fixed. With pivot 0.5 and
            // extra 100, the width grows by 100 and the centre moves right by 50, so all the
            // growth appears on the right.
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x + d * rt.pivot.x, rt.anchoredPosition.y);
            _wide = ours;
            Plugin.Log.LogInfo("站体面板: " + (ours ? "本站" : "原版站") + " → 窗口宽 " + rt.sizeDelta.x.ToString("0")
                + "（原宽 " + _baseW.ToString("0") + "，采矿列 " + C.MineColW.ToString("0") + " @x=" + ColX().ToString("0") + "）");
        }
        /// <summary>
        /// Returns true when a panel for this window already exists. Otherwise it builds the column
        /// GameObject inside the slot container and returns false if the container or the font
        /// cannot be found.
        /// </summary>
        private static bool Ensure(UIStationWindow sw)
        {
            if (_inst != null && _inst._sw == sw) return true;
            // An instance bound to another window is destroyed first, so there is never more than
            // one column alive.
            if (_inst != null) { Destroy(_inst.gameObject); _inst = null; }

            // 挂到原版卡槽容器里：与卡槽同一个父节点。
            if (sw.storageUIPrefab == null) { Warn("拿不到 storageUIPrefab，无法定位卡槽容器"); return false; }
            var parent = sw.storageUIPrefab.transform.parent;
            if (parent == null) { Warn("卡槽容器为空，无法挂载采矿列"); return false; }
            // The font must be available before Build, because every Label copies _font.
            if (!EnsureFont(sw)) { Warn("取不到原版字体，无法绘制采矿列"); return false; }
            // Measured again here so the column's x position uses the current slot width even when
            // Ensure is reached without a prior MeasureSlot.
            MeasureSlot(sw);

            var go = new GameObject("hub-mine-column") { layer = parent.gameObject.layer };
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);   // 左上锚定
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(ColX(), SlotY);
            // Height matches H = 540 used by Build for its internal layout.
            rt.sizeDelta = new Vector2(C.MineColW, 540f);
            rt.localScale = Vector3.one;

            _inst = go.AddComponent<StationPanel>();
            _inst._sw = sw;
            _inst._root = rt;
            // Build needs _root and _font in place; it creates every child node and label under
            // _root.
            _inst.Build();

            // 放到第一个卡槽的位置（排在卡槽之前）；没有卡槽时保持原位。
            var slots0 = Slots(sw);
            // The column takes the first slot's sibling index, which puts it before the slots in
            // draw order, so the slots render on top of it. With no first slot it keeps its
            // current index.
            int baseIdx = (slots0 != null && slots0.Length > 0 && slots0[0] != null)
                ? slots0[0].transform.GetSiblingIndex()
                : rt.GetSiblingIndex();
            rt.SetSiblingIndex(baseIdx);
            Plugin.Log.LogInfo("站体面板: 采矿列已挂到窗口内（" + C.MineColW.ToString("0") + "×" + 540f.ToString("0")
                + " @x=" + ColX().ToString("0") + "，卡槽 " + 10 + " 格 " + C.SlotPitch.ToString("0") + "px/"
                + C.SlotScale.ToString("0.00") + " 缩放）");
            return true;
        }

        /// <summary>
        /// Warn prints at most one message per 5 s of unscaled time, which keeps repeated per-frame
        /// failures from flooding the log.
        /// </summary>
        private static float _nextWarn;
        private static void Warn(string msg)
        {
            float now = Time.unscaledTime;
            if (now < _nextWarn) return;
            _nextWarn = now + 5f;
            Plugin.Log.LogWarning("站体面板: " + msg);
        }

        /// <summary>取原版字体：标题 → 名称占位 → 卡槽计数文字，依次回退。</summary>
        private static bool EnsureFont(UIStationWindow sw)
        {
            // Cached statically once found, so later instances reuse it without touching the
            // window's texts again.
            if (_font != null) return true;
            if (sw.titleText != null) _font = sw.titleText.font;
            if (_font == null && sw.namePlaceHolder != null) _font = sw.namePlaceHolder.font;
            if (_font == null && sw.storageUIPrefab != null && sw.storageUIPrefab.countValueText != null)
                _font = sw.storageUIPrefab.countValueText.font;
            return _font != null;
        }

        /// <summary>
        /// Lays out all static UI once. Coordinates are top-left based with y growing downward (see
        /// Node), and the dynamic labels are stored in fields for Refresh and PowerRow to fill.
        /// </summary>
        private void Build()
        {
            // 面板：暗灰蓝底 + 1px 冷青外描边
            var bg = _root.gameObject.AddComponent<Image>();
            bg.sprite = White(); bg.type = Image.Type.Sliced;
            bg.color = BgMine;
            var ol = _root.gameObject.AddComponent<Outline>();
            ol.effectColor = Edge; ol.effectDistance = new Vector2(1f, -1f); ol.useGraphicAlpha = false;

            // Inner width between the left and right padding; most full-width rows and the battery
            // bar use it.
            float iw = C.MineColW - Pad * 2f;   // 内宽：窗口宽 - 左右边距
            float H  = 540f;              // 本列高度
            // 左缘冷青描边条
            var edge = Node(_root, "edge", 0f, 4f, 2f, H - 8f);
            var img = edge.gameObject.AddComponent<Image>();
            img.sprite = White(); img.color = Edge; img.raycastTarget = false;

            // 标题 + 标题下横线
            var title = Label(_root, "head", Pad, 2f, iw, 32f, 24, TitleCol, TextAnchor.MiddleLeft);
            title.text = "当前采矿"; title.fontStyle = FontStyle.Bold;
            var headLine = Node(_root, "head-line", Pad, 37f, ValX, 2f);
            var hl = headLine.gameObject.AddComponent<Image>();
            hl.sprite = White(); hl.color = Accent; hl.raycastTarget = false;
            // Right-aligned on the title row, starting at x 124, so the nuclear status shares the
            // header line with the title.
            _nuke = Label(_root, "nuke", 124f, 2f, iw - CNameW, 32f, 14, TextFaint, TextAnchor.MiddleRight);

            KeyLabel("供电", 44f, 26f);
            // Each value label is paired with a KeyLabel at the same y and height, and the pairs
            // are stacked from y 44 to 166.
            _state  = Label(_root, "state", ValX, 44f, iw - KeyW, 26f, 20, StOff,       TextAnchor.MiddleLeft); _state.fontStyle = FontStyle.Bold;
            KeyLabel("功率", 70f, 24f);
            _power  = Label(_root, "power", ValX, 70f, iw - KeyW, 24f, 16, TextValue, TextAnchor.MiddleLeft);
            KeyLabel("钻孔", 94f, 24f);
            _drill  = Label(_root, "drill", ValX, 94f, iw - KeyW, 24f, 17, TextDim, TextAnchor.MiddleLeft);
            KeyLabel("吸收", 118f, 24f);
            _gas    = Label(_root, "gas", ValX, 118f, iw - KeyW, 24f, 17, TextDim, TextAnchor.MiddleLeft);
            KeyLabel("电池", 142f, 24f);
            _batt   = Label(_root, "batt", ValX, 142f, iw - KeyW, 24f, 17, TextDim, TextAnchor.MiddleLeft);

            // 电池进度条跟随「电池」行
            var battBg = Node(_root, "batt-bg", Pad, 166f, iw, 4f);
            var battBgImg = battBg.gameObject.AddComponent<Image>();
            battBgImg.sprite = White(); battBgImg.color = BattBg; battBgImg.raycastTarget = false;
            // The fill is a child of the bar background. Refresh later sets its width to the inner
            // width × battery fraction, so at 40 % it is 0.4 × iw wide.
            var battFill = Node(battBg, "batt-fill", 0f, 0f, iw, 4f);
            var battFillImg = battFill.gameObject.AddComponent<Image>();
            battFillImg.sprite = White(); battFillImg.color = TextValue; battFillImg.raycastTarget = false;
            _battFill = battFill; _battImg = battFillImg;

            // One-unit rules separate the power block, the tech block and the summary block.
            Rule(173f, iw);
            KeyLabel("科技", 176f, 22f);
            // The tech and weapon rows split into a left label 30 % of iw wide and a right-aligned
            // detail that takes the remaining value width.
            _techLv = Label(_root, "tech-lv", ValX, 176f, iw * 0.3f,  22f, 17, TechLv, TextAnchor.MiddleLeft);
            _techMul = Label(_root, "tech-mul",ValX + iw * 0.3f, 176f, iw - KeyW - iw*0.3f, 22f, 16, TextDim, TextAnchor.MiddleRight);
            KeyLabel("武器", 199f, 22f);
            _weapon = Label(_root, "weapon", ValX, 199f, iw * 0.3f,  22f, 17, TechLv, TextAnchor.MiddleLeft);
            _weaponR = Label(_root, "weapon-r", ValX + iw * 0.3f, 199f, iw - KeyW -iw * 0.3f, 22f, 16, TextDim, TextAnchor.MiddleRight);

            // 储量 / 卡槽汇总
            Rule(223f, iw);
            // The summary line is split 56 % / 44 %: the ore count and total reserves on the left,
            // the auto-slot usage on the right.
            _sumL = Label(_root, "sum-l", Pad, 225f, iw * 0.56f, 20f, 15, TextFaint, TextAnchor.MiddleLeft);
            _sumR = Label(_root, "sum-r", Pad + iw * 0.56f, 225f, iw * 0.44f, 20f, 15, TextFaint, TextAnchor.MiddleRight);
            // The header runs from y 246 to 270, and the first ore row starts at ListTop 271, one
            // unit below it.
            var thead = Node(_root, "thead", Pad, 246f, iw, 24f);
            var h = thead.gameObject.AddComponent<Image>();
            h.sprite = White(); h.color = HeaderBg; h.raycastTarget = false;
            _hName = Label(thead, "h-name", CNameX, 0f, CNameW, 24f, 15, TextFaint, TextAnchor.MiddleLeft);
            _hName.text = "资源";
            Label(thead, "h-amt", CAmtX, 0f, CAmtW, 24f, 16, TextFaint, TextAnchor.MiddleRight).text = "储量";
            Label(thead, "h-area", CAreaX, 0f, CAreaW, 24f, 16, TextFaint, TextAnchor.MiddleRight).text = "处";
            Label(thead, "h-stock", CStockX, 0f, CStockW, 24f, 16, TextFaint, TextAnchor.MiddleRight).text = "库存";
            // 矿种表：先建 9 行视窗，再滚动浏览/重新绑定全部矿种。
            _rows = new OreRow[MaxRows];
            // Row i sits at ListTop + i × RowPitch. The last one, i = 8, starts at 271 + 212 =
            // 483.
            for (int i = 0; i < MaxRows; i++) _rows[i] = BuildRow(i, Pad, ListTop + i * RowPitch, iw);
            // The zone covers the header and all nine rows, 24 + 9 × 26.5 = 262.5 high. It is used
            // both for the cursor hit test and as the UIScrollZone target.
            _oreZone = Node(_root, "ore-zone", Pad, 246f, iw, 24f + MaxRows * RowPitch);
            _oreCamReady = false;                  // 换成新节点：相机下次取
            _oreZone.gameObject.AddComponent<UIScrollZone>();   // 仿原版：光标在列表上时挡住镜头缩放

            // 地爆天星按钮：冷却 / 能量 / 耐久
            const float PURGE_Y = 509.5f;
            var pres = Node(_root, "purge", Pad, PURGE_Y, iw, 24f);
            _purgeImg = pres.gameObject.AddComponent<Image>();
            _purgeImg.sprite = White(); _purgeImg.type = Image.Type.Sliced;
            _purgeImg.color = PurgeOff;
            _purgeBtn = pres.gameObject.AddComponent<Button>();
            _purgeBtn.targetGraphic = _purgeImg;
            _purgeBtn.transition = Selectable.Transition.None;   // 由 Refresh 驱动颜色
            _purgeBtn.onClick.AddListener(OnPurgeClicked);
            _purgeTxt = Label(pres, "t", 0f, 0f, iw, 24f, 15, TextMain, TextAnchor.MiddleCenter);
            _purgeTxt.raycastTarget = false;
            // Initial caption only; RefreshPurge overwrites it on every refresh.
            _purgeTxt.text = "地爆天星 " + StationPurge.Energy(C.PurgeEnergyCost);

            // The hint occupies the table area and is only activated by Refresh when there are no
            // rows to show.
            _hint = Label(_root, "hint", Pad, ListTop, iw, 110f, 16, TextFaint, TextAnchor.UpperLeft);
            _hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hint.lineSpacing = 1.35f;
            _hint.text = "";
        }

        /// <summary>
        /// Key labels are 42 wide, 4 less than KeyW, which leaves a small gap before the value
        /// column at ValX.
        /// </summary>
        private void KeyLabel(string s, float y, float h) { var l = Label(_root, "k-" + s, Pad, y, 42f, h, 16, TextKey, TextAnchor.MiddleLeft); l.text = s; }
        // 1px 横线
        private void Rule(float y, float iw) { var r = Node(_root, "rule" + y.ToString("0"), Pad, y, iw, 1f); var im = r.gameObject.AddComponent<Image>(); im.sprite = White(); im.color = Line; im.raycastTarget = false; }

        private OreRow BuildRow(int i, float x, float y, float w)
        {
            // Rows are direct children of _root at fixed positions; scrolling changes only what
            // they display, never where they are.
            var row = Node(_root, "ore" + i, x, y, w, RowPitch);
            var o = new OreRow { Root = row };
            // 隔行染色
            if ((i & 1) == 0) { var bg = row.gameObject.AddComponent<Image>(); bg.sprite = White(); bg.color = RowEven; bg.raycastTarget = false; }
            // A 26-square icon box offset 0.25 down, with the 24-square icon inset by 1 on each
            // side.
            var icBg = Node(row, "ic-bg", 0f, 0.25f, 26f, 26f);
            var icBgImg = icBg.gameObject.AddComponent<Image>(); icBgImg.sprite = White(); icBgImg.color = IconBg; icBgImg.raycastTarget = false;
            var ic = Node(icBg, "ic", 1f, 1f, 24f, 24f);
            o.Icon = ic.gameObject.AddComponent<Image>();
            // The icon stays disabled until SetOreIcon assigns a sprite, so an empty row never
            // shows a blank image.
            o.Icon.preserveAspect = true; o.Icon.raycastTarget = false; o.Icon.enabled = false;
            o.Name   = Label(row, "nm",   CNameX, 0f, CNameW, RowPitch, 18, TextMain, TextAnchor.MiddleLeft);
            o.Amount = Label(row, "amt",  CAmtX,  0f, CAmtW,  RowPitch, 17, TextValue, TextAnchor.MiddleRight);
            o.Areas  = Label(row, "area", CAreaX, 0f, CAreaW, RowPitch, 16, TextFaint, TextAnchor.MiddleRight);
            o.Stock  = Label(row, "st",   CStockX,0f, CStockW,RowPitch, 17, TextValue, TextAnchor.MiddleRight);
            // Rows start hidden; Refresh activates only as many as there are data rows.
            row.gameObject.SetActive(false);
            return o;
        }

        /// <summary>
        /// Rebinds the panel to the window and makes it visible; the station argument is not stored
        /// here, since Step and Refresh read the station from the window.
        /// </summary>
        private void Bind(UIStationWindow sw, StationComponent sc)
        {
            _sw = sw;
            if (!gameObject.activeSelf) gameObject.SetActive(true);
        }

        // 资源图标：物品 iconSprite 为图集子矩形 Sprite；Image 走 sprite + preserveAspect。
        private void SetOreIcon(OreRow row, ItemProto proto, int itemId)
        {
            // Items without a sprite hide the icon and clear IconItem, so a later row with a
            // sprite is always reassigned.
            var sp = proto != null ? proto.iconSprite : null;
            if (sp == null)
            {
                if (row.Icon.enabled) row.Icon.enabled = false;
                row.IconItem = 0;
                return;
            }
            // Same item, same sprite and already visible means nothing to do. This keeps the 0.25
            // s refresh from touching the Image when nothing has changed.
            if (row.IconItem == itemId && row.Icon.enabled && row.Icon.sprite == sp) return;
            row.IconItem = itemId;
            row.Icon.sprite = sp;
            row.Icon.enabled = true;
            // The sprite details are logged once per panel instance as a diagnostic sample.
            if (!_iconLogged)
            {
                _iconLogged = true;
                var tex = sp.texture;
                Plugin.Log.LogInfo("资源图标: 改用物品 iconSprite（Image + textureRect） 示例 "
                    + (proto != null ? proto.name : "#" + itemId)
                    + " sprite=" + sp.name + " rect=" + sp.textureRect.width + "x" + sp.textureRect.height
                    + " tex=" + (tex != null ? tex.name + " " + tex.width + "²" : "空")
                    + " packed=" + (sp.packed ? "是" : "否"));
            }
        }

        /// <summary>显示 / 隐藏采矿列。</summary>
        private static void Show(bool on)
        {
            // No-op without an instance; SetActive is only called when the state actually changes.
            if (_inst == null) return;
            if (_inst.gameObject.activeSelf != on) _inst.gameObject.SetActive(on);
        }

        /// <summary>每帧调用：不是本站就隐藏；数值 0.25s 刷一次。</summary>
        private void Step(UIStationWindow sw)
        {
            // Each failure path restores the stock power row before hiding, so the stock window is
            // left as it was when the column goes away.
            if (sw == null || sw.transport == null || sw.transport.stationPool == null)
            {
                PowerRowRestore(); Show(false); return;
            }
            int sid = sw.stationId;
            if (sid <= 0 || sid >= sw.transport.stationPool.Length) { PowerRowRestore(); Show(false); return; }
            var sc = sw.transport.stationPool[sid];
            if (sc == null || sc.id != sid || !IsOurs(sw.factory, sc)) { PowerRowRestore(); Show(false); return; }
            if (!gameObject.activeSelf) gameObject.SetActive(true);
            // The power row and scroll handling run every frame, while the rest of the column is
            // repainted on the timer below.
            PowerRow(sc);
            HandleOreScroll();
            _sc = sc; _fac = sw.factory;
            // A new station id resets scrolling to the top and repaints at once, skipping the 0.25
            // s wait.
            if (_stationId != sid) { _stationId = sid; _oreTop = 0; Refresh(true); return; }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.25f;
            Refresh(false);
        }

        /// <summary>
        /// 矿种表滚动浏览：光标在矿表上时按滚轮逐行翻，按住 Shift 整页翻。
        /// </summary>
        private void HandleOreScroll()
        {
            // Scrolling only applies when there are more data rows than the nine views.
            if (_oreZone == null || _oreTotal <= MaxRows) return;
            float wheel;
            // Reading the axis is wrapped because Input.GetAxis throws when the named axis is not
            // configured; in that case scrolling is simply off.
            try { wheel = Input.GetAxis("Mouse ScrollWheel"); } catch { return; }
            // Small wheel values below 0.05 are ignored as noise.
            if (Mathf.Abs(wheel) < 0.05f) return;
            if (!InOreZone()) return;
            EnsureScrollZone();
            // 滚轮节流
            if (Time.unscaledTime < _scrollNext) return;
            // A 0.09 s gap allows about 11 steps per second, however fast the wheel spins.
            _scrollNext = Time.unscaledTime + 0.09f;
            // Wheel up (positive) moves toward the top of the list and wheel down moves toward the
            // bottom. Shift multiplies the step by MaxRows to turn a whole page.
            int step = wheel > 0f ? -1 : +1;
            if (ShiftDown()) step *= MaxRows;
            // With 14 rows the top is clamped to [0, 5]. From top 3, a Shift page down asks for 12
            // and is clamped to 5.
            int top = Mathf.Clamp(_oreTop + step, 0, Mathf.Max(0, _oreTotal - MaxRows));
            // At either end the clamp leaves top unchanged, and no refresh happens.
            if (top == _oreTop) return;
            _oreTop = top;
            if (!_oreScrollLogged)
            {
                _oreScrollLogged = true;
                Plugin.Log.LogInfo("资源表滚轮: 已启用（共 " + _oreTotal + " 行，每页 " + MaxRows + " 行，当前第 " + (_oreTop + 1) + " 行起）" + (ShiftDown() ? "　按住 Shift 可整页翻" : ""));
            }
            Refresh(false);
        }
        private static bool ShiftDown()
        {
            try { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } catch { return false; }
        }

        private bool InOreZone()
        {
            return PointerIn(_oreZone, ref _oreCamReady, ref _oreCam);
        }

        /// <summary>光标是否在 zone 上；相机按 zone 所在 Canvas 取一次，存进 camReady / cam（总控面板详情页也用）。</summary>
        internal static bool PointerIn(RectTransform zone, ref bool camReady, ref Camera cam)
        {
            try
            {
                // The camera is resolved once per caller and cached through the ref parameters. If
                // no Canvas is found, camReady stays false, so the lookup is retried on the next
                // call.
                if (!camReady)
                {
                    // 从自身往上找 Canvas，按其渲染模式取相机（Overlay 用 null）。
                    var canvas = zone != null ? zone.GetComponentInParent<Canvas>() : null;
                    if (canvas == null) return false;
                    camReady = true;
                    var rootCv = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
                    // Overlay canvases use a null camera, as RectangleContainsScreenPoint expects.
                    // Other modes use the root canvas camera, falling back to the nearer canvas's
                    // camera.
                    cam = (rootCv.renderMode != RenderMode.ScreenSpaceOverlay)
                        ? (rootCv.worldCamera != null ? rootCv.worldCamera : canvas.worldCamera)
                        : null;
                }
                return RectTransformUtility.RectangleContainsScreenPoint(zone, Input.mousePosition, cam);
            }
            catch { return false; }
        }

        // 只有矿表行数溢出、需要滚动时才启用 scroll zone。
        private bool _zoneOn = true;
        private void SyncScrollZone(bool on)
        {
            if (_oreZone == null || _zoneOn == on) return;
            // A change of state resets the retry counters, so EnsureScrollZone may try
            // registration again after the zone is re-enabled.
            _zoneOn = on; _zoneTries = 0; _zoneNext = 0f;
            var z = _oreZone.GetComponent<UIScrollZone>();
            if (z == null) return;
            try { z.enabled = on; } catch { }
        }

        /// <summary>
        /// 保证矿表区已登记进 UIScrollZone（光标在其上时挡住镜头缩放）。
        /// 先用「禁用再启用」触发原版 OnEnable 的登记；仍失败则反射补登记一次。
        /// </summary>
        private void EnsureScrollZone()
        {
            if (_oreZone == null || !_zoneOn) return;
            var z = _oreZone.GetComponent<UIScrollZone>();
            if (z == null) { try { z = _oreZone.gameObject.AddComponent<UIScrollZone>(); } catch { } }
            // Once UIScrollZone.inScroll reports true with the cursor over the list, registration
            // is working and no retry is needed.
            if (UIScrollZone.inScroll) return;
            // At most four retries, spaced at least one second apart.
            if (_zoneTries >= 4 || Time.unscaledTime < _zoneNext) return;
            _zoneNext = Time.unscaledTime + 1.0f;
            _zoneTries++;
            if (z != null)
            {
                try { z.enabled = false; z.enabled = true; } catch { }
            }
            if (UIScrollZone.inScroll)
            {
                Plugin.Log.LogInfo("资源表滚轮: scroll zone 已登记（第 " + _zoneTries + " 次重试成功），镜头不会再跟着滚轮缩放");
                return;
            }
            // Falls back to inserting the zone directly into the UIScrollZone static list, using
            // the camera PointerIn cached for the ore zone.
            if (RegisterScrollZoneByReflect(_oreZone, _oreCam) && UIScrollZone.inScroll)
                Plugin.Log.LogInfo("资源表滚轮: 用反射补登记 scroll zone（原版 OnEnable 没拿到相机）");
        }
        /// <summary>
        /// Builds an instance of UIScrollZone's nested Zone type through reflection, sets its trans
        /// and cam fields, and appends it to the static allScrollTrans list. It returns false when
        /// any of these members cannot be found or an exception occurs.
        /// </summary>
        private static bool RegisterScrollZoneByReflect(RectTransform rt, Camera cam)
        {
            try
            {
                var t = typeof(UIScrollZone);
                var zt = t.GetNestedType("Zone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (zt == null) return false;
                var fTrans = zt.GetField("trans");
                var fCam = zt.GetField("cam");
                if (fTrans == null || fCam == null) return false;
                var fAll = t.GetField("allScrollTrans", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (fAll == null) return false;
                var list = fAll.GetValue(null) as System.Collections.IList;
                if (list == null)
                {
                    // A missing list is replaced by a List of the nested Zone type, so later
                    // additions from either side match the element type the field expects.
                    var lt = typeof(System.Collections.Generic.List<>).MakeGenericType(zt);
                    list = (System.Collections.IList)Activator.CreateInstance(lt);
                    fAll.SetValue(null, list);
                }
                // A RectTransform that is already registered returns true without adding a
                // duplicate entry.
                for (int i = 0; i < list.Count; i++)
                {
                    var rtEx = fTrans.GetValue(list[i]) as RectTransform;
                    if (rtEx == rt) return true;
                }
                var z = Activator.CreateInstance(zt);
                fTrans.SetValue(z, rt);
                fCam.SetValue(z, cam);
                list.Add(z);
                return true;
            }
            catch { return false; }
        }

        private void PowerRowRestore()
        {
            // The overlays are always hidden, but the stock texts are re-enabled only if this
            // class disabled them.
            if (_geoMw != null && _geoMw.gameObject.activeSelf) _geoMw.gameObject.SetActive(false);
            if (_geoMul != null && _geoMul.gameObject.activeSelf) _geoMul.gameObject.SetActive(false);
            if (!_hostHidden) return;
            _hostHidden = false;
            if (_sw == null) return;
            if (_sw.powerText != null) _sw.powerText.enabled = true;
            if (_sw.stateText != null) _sw.stateText.enabled = true;
        }
        /// <summary>电力行：用自建 Text 覆盖原版两格，按供电来源标色。</summary>
        private void PowerRow(StationComponent sc)
        {
            if (_sw == null || sc == null) return;
            var powerText = _sw.powerText; var stateText = _sw.stateText;
            if (powerText == null || stateText == null) return;
            if (_font == null) EnsureFont(_sw);
            // -1 when the factory or its planet is missing; the StationDrill lookups below receive
            // it as is.
            int pid = _sw.factory != null && _sw.factory.planet != null ? _sw.factory.planet.id : -1;
            float geo = StationDrill.StrengthOf(sc.entityId, pid);
            // With no geothermal strength and no nuclear fuel, the stock power row is handed back
            // and left untouched.
            if (geo <= 0.001f && !StationNuclear.HasFuel(sc)) { PowerRowRestore(); return; }

            // 整段从自建 Text 绘制，字体、材质、描边自己定。
            if (!_powerStyled)
            {
                _powerStyled = true;
                var rtP = powerText.rectTransform; var rtS = stateText.rectTransform;
                Plugin.Log.LogInfo("站体面板: 电力行 — 组 " + (_sw.powerGroupRect != null ? _sw.powerGroupRect.sizeDelta.x.ToString("0") + "×" + _sw.powerGroupRect.sizeDelta.y.ToString("0") : "?") + " powerText " + rtP.sizeDelta.x.ToString("0") + "×" + rtP.sizeDelta.y.ToString("0") + " stateText " + rtS.sizeDelta.x.ToString("0") + "×" + rtS.sizeDelta.y.ToString("0"));
                Plugin.Log.LogInfo("站体面板: 电力行宿主 " + powerText.GetType().FullName + " 字体 " + FontName(powerText) + " / " + MatName(powerText) + " ；" + stateText.GetType().FullName + " 字体 " + FontName(stateText) + " / " + MatName(stateText));
                // Each overlay is created as a child of a stock text; Overlay reuses an existing
                // child with that name, so a rebuilt panel does not stack copies.
                _geoMw = Overlay(powerText, "hub-geo-mw");
                _geoMul = Overlay(stateText, "hub-geo-mul");
                if (_geoMw != null && _geoMul != null)
                {
                    // The stock texts are cleared and disabled only when both overlays exist.
                    // Otherwise _hostHidden stays false, and the lines are written into the stock
                    // texts further down.
                    powerText.text = ""; stateText.text = ""; powerText.enabled = false; stateText.enabled = false;   // 原版两格清空并停用
                    _hostHidden = true;
                    Plugin.Log.LogInfo("站体面板: 电力行改用自建 Text 覆盖（原版两格已停用）");
                }
                else Plugin.Log.LogWarning("站体面板: 电力行自建 Text 失败，退回改写原版两格");
            }

            // 每帧确认自建 Text 可见、原版两格保持停用。
            if (_geoMw != null && _geoMul != null) { if (!_geoMw.gameObject.activeSelf) _geoMw.gameObject.SetActive(true); if (!_geoMul.gameObject.activeSelf) _geoMul.gameObject.SetActive(true); if (!_hostHidden) { powerText.text = ""; stateText.text = ""; powerText.enabled = false; stateText.enabled = false; _hostHidden = true; } }

            // The powered, grid and megawatt values are read fresh from StationDrill on each call,
            // since this row updates every frame rather than on the 0.25 s timer.
            bool grid = StationDrill.Powered(sc.entityId, pid);
            bool gridOn = StationDrill.GridOn(sc.entityId, pid);
            float geoMw = StationDrill.GeoPowerMw(sc.entityId, pid);
            float gridDraw = StationDrill.GridDrawMw(_sw.factory, sc);
            string line1, line2; Color c1, c2;
            // Priority: grid on, then geothermal at or above C.GeoSelfPowerMin, then powered
            // (nuclear), then off. With the grid on and gridDraw 0.04, the first line reads "电网
            // 已充满" because 0.04 is below 0.05.
            if (gridOn)                                  { line1 = gridDraw >= 0.05f ? "电网 " + gridDraw.ToString("0") + "MW" : "电网 已充满";   line2 = "地热 " + geoMw.ToString("0.0") + "MW"; c1 = PowerGrid; c2 = PowerGeo; }
            else if (geo >= C.GeoSelfPowerMin)           { line1 = "地热 " + geoMw.ToString("0.00") + "MW"; line2 = "地热×" + geo.ToString("0.00"); c1 = PowerValue; c2 = PowerGeo; }
            else if (grid)                               { line1 = "核电 " + StationNuclear.PowerMw.ToString("0.#") + "MW"; line2 = StationNuclear.FuelName(sc) + " " + StationNuclear.FuelCount(sc); c1 = StNuke; c2 = TextDim; }
            else                                         { line1 = "断电"; line2 = geo > 0.001f ? "地热×" + geo.ToString("0.00") + " 不足" : "地热 —"; c1 = StOff; c2 = StOff; }
            // With the overlays active, both lines and colours go to them and the stock texts stay
            // empty; otherwise the stock texts are written directly.
            if (_hostHidden) { SetTxt(_geoMw, line1); SetTxt(_geoMul, line2); if (_geoMw != null) _geoMw.color = c1; if (_geoMul != null) _geoMul.color = c2; return; }
            powerText.text = line1; powerText.color = c1; stateText.text = line2; stateText.color = c2;
        }
        /// <summary>
        /// Repaints every value in the column from the bound station. force comes from a station
        /// switch or a rebuild; the body recomputes everything either way, and exceptions are
        /// logged and swallowed.
        /// </summary>
        private void Refresh(bool force)
        {
            try
            {
                if (_sw == null || _rows == null) return;
                int sid = _sw.stationId;
                if (sid <= 0 || _sw.transport == null || sid >= _sw.transport.stationPool.Length) return;
                var sc = _sw.transport.stationPool[sid];
                if (sc == null || sc.id != sid) return;
                int eid = sc.entityId;
                // Tech values are refreshed before they are read below, so multipliers and levels
                // in this pass are current.
                MiningTech.Refresh(Time.unscaledTime);
                int pid = _sw.factory != null && _sw.factory.planet != null ? _sw.factory.planet.id : -1;
                bool pwr = StationDrill.Powered(eid, pid);
                bool grid = StationDrill.GridOn(eid, pid);
                float geo = StationDrill.StrengthOf(eid, pid);
                float geoMw = StationDrill.GeoPowerMw(eid, pid);
                float gridDraw = StationDrill.GridDrawMw(_sw.factory, sc);
                int fuel = StationNuclear.FuelCount(sc);
                bool hasFuel = StationNuclear.HasFuel(sc);
                float nukeMw = StationNuclear.OutputMw(sc);

                // 供电模式
                if (!pwr)      { _state.text = hasFuel ? "○ 未通电 · 地热不足" : "○ 未通电 · 缺电"; _state.color = StOff; }
                else if (grid) { _state.text = "● 电网供电";                  _state.color = StGrid; }
                else if (geo >= C.GeoSelfPowerMin) { _state.text = "● 地热自供"; _state.color = StGeo; }
                else                                { _state.text = "● 核电供电";                  _state.color = StNuke; }

                string fuelName = StationNuclear.FuelName(sc);
                // Three states: nuclear output above 0.01 MW, fuel present but idle, or no fuel,
                // which points to slot C.FuelSlot + 1 in one-based numbering.
                if (nukeMw > 0.01f) SetTxt(_nuke, "核电 " + nukeMw.ToString("0.#") + "MW · " + fuelName + " " + fuel);
                else if (hasFuel)   SetTxt(_nuke, "核电待机·电池满 · " + fuelName + " " + fuel);
                else                SetTxt(_nuke, "核电无燃料 · 第" + (C.FuelSlot + 1) + "格");
                _nuke.color = nukeMw > 0.01f ? StNuke : hasFuel ? TextDim : TextFaint;

                // 功率：各来源之和
                if (!pwr) { _power.text = "—"; _power.color = TextFaint; }
                else
                {
                    // Builds a "+"-joined list of active sources and then trims the trailing "+".
                    // Grid 12.3 and geothermal 4.56 give "电网12.3+地热4.56", and the total 16.86 is
                    // shown as "=塔顶17MW".
                    string fromS = "";
                    if (grid && gridDraw >= 0.05f) fromS += "电网" + gridDraw.ToString("0.#") + "+";
                    if (geoMw > 0.005f)            fromS += "地热" + geoMw.ToString("0.##") + "+";
                    if (nukeMw > 0.01f)            fromS += "核电" + nukeMw.ToString("0.#") + "+";
                    if (fromS.Length > 0) fromS = fromS.Substring(0, fromS.Length - 1);
                    // Powered but every source below its threshold means the battery is full and
                    // all sources are idle.
                    if (fromS.Length == 0) { _power.text = "电池已满 · 全部待机"; _power.color = TextDim; }
                    else
                    {
                        // Grid draw is added only while the grid is on, matching the sources
                        // listed in fromS.
                        float total = geoMw + (grid ? gridDraw : 0f) + nukeMw;        // 本站塔顶总电力
                        _power.text = fromS + "=塔顶" + total.ToString("0") + "MW"; _power.color = TextValue;
                    }
                }

                float spd = StationMiner.MachineSpeedFactor();
                float cost = MiningTech.CostMul;
                int lvl = MiningTech.Level;

                // 钻机状态：运行　｜　限流　｜　待机
                bool idleNow = pwr && StationMiner.IsIdle(sc.entityId, pid);
                bool throttled = pwr && !idleNow && StationMiner.SupplyRatio(sc.entityId, pid) < 0.98f;
                _drill.text = pwr ? (C.MinePerKindFull ? "每种" : "") + StationMiner.CycleCap(sc.entityId, pid) + " 个 / " + C.MinePeriod.ToString("0.#") + "s · "
                    + StationMiner.MachineCount() + "台 · " + StationMiner.MiningPowerMw(sc.entityId, pid).ToString("0") + "MW" + (idleNow ? " · 待机" : (throttled ? " · 限流" : "")) : "暂停 · 需供电";
                _drill.color = !pwr ? TextFaint : throttled ? StOff : TextDim;

                // 气体吸收状态
                var gp = _sw.factory != null ? _sw.factory.planet : null;
                int gasKinds = StationGas.Kinds(gp);
                int gasOn = StationGas.ConfiguredKinds(sc, gp);
                // Gas states in order: unpowered, no atmosphere, atmosphere but nothing assigned
                // (no free slot or still assigning), or an active rate with a "full" marker.
                if (!pwr)                              { _gas.text = "—"; _gas.color = TextFaint; }
                else if (gasKinds == 0)                { _gas.text = "无大气"; _gas.color = TextFaint; }
                else if (gasOn == 0) { var noFree = StationGas.FreeAutoSlots(sc) <= 0; _gas.text = gasKinds + "种 · " + (noFree ? "无空格" : "分配中"); _gas.color = TextFaint; }
                else { bool full = StationGas.AnyFull(sc, gp); _gas.text = gasKinds + "种 · 吸" + gasOn + " · " + StationGas.ConfiguredRate(sc, gp).ToString("0.#") + "/s" + (full ? " · 满" : ""); _gas.color = full ? StOff : TextDim; }

                // The label shows the level when above 0, else whether the tech is unlocked. The
                // multiplier line stays empty while locked.
                if (lvl > 0)            SetTxt(_techLv, "矿物利用 Lv" + lvl);
                else if (MiningTech.Unlocked) SetTxt(_techLv, "矿物利用 已解锁"); else SetTxt(_techLv, "矿物利用 未解锁");
                _techLv.color = lvl > 0 ? TechLv : (MiningTech.Unlocked ? TextDim : TextFaint);
                SetTxt(_techMul, (lvl > 0 || MiningTech.Unlocked) ? "速度×" + spd.ToString("0.00") + " 耗矿×" + cost.ToString("0.00") + " 地热×" + MiningTech.GeoMul.ToString("0.0") : "");
                _techMul.color = lvl > 0 ? TextDim : TextFaint;

                int wu = MiningTech.WeaponPct;
                // Shown damage is the base damage × the energy-weapon multiplier × the plugin's
                // damage multiplier, rounded to a whole number.
                int gainLaser  = UnityEngine.Mathf.RoundToInt(C.TurretDamage * MiningTech.EnergyWeaponMul * Plugin.DamageMul);
                int gainPlasma = UnityEngine.Mathf.RoundToInt(C.TurretDamageSpace * MiningTech.EnergyWeaponMul * Plugin.DamageMul);
                int eth = MiningTech.EnergyTechLevel;
                // Below 1000 the percentage bonus is appended; from 1000 up only the tech level is
                // shown.
                SetTxt(_weapon, wu < 1000 ? "能量 Lv" + eth + " +" + wu.ToString() + "%" : "能量 Lv" + eth);
                // Shot energies are converted from joules to MJ with one optional decimal.
                SetTxt(_weaponR, "激光" + gainLaser + "/" + (C.LaserShotEnergy / 1e6).ToString("0.#") + "MJ · 电浆" + gainPlasma + "/" + (C.PlasmaShotEnergy / 1e6).ToString("0.#") + "MJ");
                _weapon.color  = wu > 0 ? TechLv : TextFaint;
                _weaponR.color = wu > 0 ? TextDim : TextFaint;

                int extra = GameMain.history != null ? GameMain.history.remoteStationExtraStorage : 0;
                // The fraction is clamped to [0, 1]. A station with energyMax 0 shows 0 instead of
                // dividing by zero.
                float batt = sc.energyMax > 0L ? Mathf.Clamp01((float)sc.energy / sc.energyMax) : 0f;
                // Uses the same inner width as Build, so a full battery fills exactly the
                // background bar.
                if (_battFill != null) { var s = _battFill.sizeDelta; s.x = (C.MineColW - Pad * 2f) * batt; _battFill.sizeDelta = s; }
                // At 15 % or less the bar turns StOff. Powered without the grid uses the
                // geothermal colour, and the rest use the normal value colour.
                if (_battImg != null)  _battImg.color = batt <= 0.15f ? StOff : pwr && !grid ? StGeo : TextValue;
                // Net input is the grid draw while the grid is on; otherwise it is geothermal plus
                // nuclear output.
                float netMw = grid ? gridDraw : (geoMw + nukeMw);
                // U+3000 is a full-width space separating percent, energy and the input rate.
                // Energy formats 2.5e9 J as "2.5GJ".
                SetTxt(_batt, (batt * 100f).ToString("0") + "%\u3000" + Energy(sc.energy) + " / " + Energy(sc.energyMax)
                    + (pwr ? "\u3000+" + netMw.ToString("0.0") + "MW" : "\u3000—"));
                RefreshPurge(sc);

                var bins = StationDrill.PlanetVeinStats(_sw.factory);
                int nOre = bins != null ? bins.Items.Count : 0;
                int nUsed = 0;
                // Counts occupied storage entries from C.AutoSlotStart onward, which are the slots
                // reported as automatic.
                if (sc.storage != null) for (int i = C.AutoSlotStart; i < sc.storage.Length; i++) { if (sc.storage[i].itemId > 0) nUsed++; }
                if (bins == null)          _sumL.text = "本星球数据不可用";
                else if (!bins.HasOre)          _sumL.text = "本星球无可采资源";
                else _sumL.text = nOre + " 种 · 储量 " + StationDrill.Short(bins.Total) + (bins.OceanItem > 0 ? " ＋海洋" : "");
                // Clamped at 0 in case the storage has fewer entries than C.AutoSlotStart.
                int totalSlots = Mathf.Max(0, sc.storage != null ? sc.storage.Length - C.AutoSlotStart : 0);
                _sumR.text = "自动" + nUsed + "/" + totalSlots + " · 每格" + StationDrill.Short(MiningTech.AutoSlotCap(extra));

                // 矿表结构：[0,nOre)=本星矿物；[nOre,nOre+气体数)=大气气体。
                var gasItems = StationGas.AutoGasItems(sc, gp);
                int rows = nOre + gasItems.Count;
                int maxTop = Mathf.Max(0, rows - MaxRows);
                // Re-clamps the scroll position when the list has shrunk since the last scroll, so
                // visible rows never run past the data.
                if (_oreTop > maxTop) _oreTop = maxTop; if (_oreTop < 0) _oreTop = 0;
                _oreTotal = rows;
                // The scroll zone is enabled only when rows overflow, so the camera zoom is
                // blocked over the list only while the wheel actually scrolls it.
                SyncScrollZone(rows > MaxRows);        // 仅溢出滚动时登记
                if (_hName != null)                                 // 表头写明「第几/共几行」
                {
                    // With 14 rows and top 5, the header reads "资源 6-14/14" in the accent colour.
                    if (rows > MaxRows) { _hName.text = "资源 " + (_oreTop + 1) + "-" + Mathf.Min(_oreTop + MaxRows, rows) + "/" + rows; _hName.color = Accent; }
                    else                { _hName.text = "资源"; _hName.color = TextFaint; }
                }
                int visN = Mathf.Min(rows, MaxRows);
                for (int i = 0; i < _rows.Length; i++)
                {
                    var row = _rows[i]; int ri = _oreTop + i;
                    // Views beyond the data are hidden. When bins is null nOre is 0, so every
                    // visible row is a gas row and bins is never indexed.
                    if (i >= visN || ri >= rows) { if (row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(false); continue; }
                    if (!row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(true);
                    bool isGas = ri >= nOre;
                    // Gas rows index gasItems from 0 by subtracting nOre; ore rows index
                    // bins.Items directly.
                    int iid = isGas ? gasItems[ri - nOre] : bins.Items[ri];
                    ItemProto p = LDB.items.Select(iid);
                    if (row.Icon != null) SetOreIcon(row, p, iid);
                    SetTxt(row.Name, p != null ? p.name : "#" + iid);
                    // Finite ores read amount and area count with TryGetValue, so a missing key
                    // shows a shortened 0 and "—".
                    if (isGas) { SetTxt(row.Amount, "大气"); row.Amount.color = StGrid; SetTxt(row.Areas, "—"); row.Areas.color = TextFaint; }
                    else if (bins.IsInfinite(iid)) { SetTxt(row.Amount, "取之不尽"); row.Amount.color = TextDim; SetTxt(row.Areas, "—"); row.Areas.color = TextFaint; }
                    else { int areas = 0; long amt = 0L; if (bins.Areas != null) bins.Areas.TryGetValue(iid, out areas); if (bins.Amount != null) bins.Amount.TryGetValue(iid, out amt); SetTxt(row.Amount, StationDrill.Short(amt)); row.Amount.color = TextValue; SetTxt(row.Areas, areas > 0 ? areas.ToString() : "—"); row.Areas.color = areas > 0 ? TextDim : TextFaint; }
                    // Station stock is shown for both ores and gases; zero or less shows "—" in
                    // the faint colour.
                    long st = StationDrill.StationStock(sc, iid);
                    SetTxt(row.Stock, st > 0L ? StationDrill.Short(st) : "—"); row.Stock.color = (st > 0L ? TextValue : TextFaint);
                }
                // The hint appears only when the table has no rows at all, and its text depends on
                // whether the station is powered.
                bool empty = rows <= 0;
                if (_hint.gameObject.activeSelf != empty) _hint.gameObject.SetActive(empty);
                if (empty) _hint.text = (pwr ? "本星球没有可采资源，或已采空。\n卡槽可以手动配货，靠运输机转运。" : "未通电。\n接入电网、或把站建在地热 ≥ " + C.GeoSelfPowerMin.ToString("0.00") + " 的地方让它自己顶起来。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("站体面板: 刷新数值失败 — " + e.Message);
            }
        }
        // 在原版 Text 下建一个铺满的自建 Text，用原版字体并带投影。
        private UnityEngine.UI.Text Overlay(UnityEngine.UI.Text host, string name)
        {
            if (host == null || _font == null) return null;
            try
            {
                var sibling = host.transform.Find(name);
                GameObject go;
                if (sibling != null) go = sibling.gameObject;
                else { go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(host.transform, false); }
                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(1f, 0.5f);
                // Stretched to the host rect, extended 14 units to the left and 3 above and below.
                // The right pivot and right alignment keep the text flush with the host's right
                // edge.
                rt.offsetMin = new Vector2(-14f, -3f); rt.offsetMax = new Vector2(0f, 3f);
                rt.localScale = Vector3.one;
                var t = go.GetComponent<UnityEngine.UI.Text>(); if (t == null) t = go.AddComponent<UnityEngine.UI.Text>();
                // Uses the font's own material, so the overlay renders with the stock font's
                // atlas.
                t.font = _font; t.material = _font.material; t.fontSize = 15; t.fontStyle = FontStyle.Normal;
                t.alignment = TextAnchor.MiddleRight;
                t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
                t.supportRichText = false; t.raycastTarget = false; t.lineSpacing = 1.0f;
                var shadow = go.GetComponent<Shadow>(); if (shadow == null) shadow = go.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
                shadow.effectDistance = new Vector2(1f, -1f);
                shadow.useGraphicAlpha = true;
                shadow.enabled = true;
                t.enabled = true; go.SetActive(true);
                return t;
            }
            catch (Exception e) { Plugin.Log.LogWarning("站体面板: 覆盖 Text 创建失败 " + name + " — " + e.Message); return null; }
        }
        private static string FontName(UnityEngine.UI.Text t) { return t.font != null ? t.font.name : "null"; }
        private static string MatName(UnityEngine.UI.Text t) { var m = t.material; return m != null ? m.name + "(" + (m.shader != null ? m.shader.name : "?") + ")" : "无材质"; }
        /// <summary>
        /// Skips the assignment when the text is unchanged, so the 0.25 s refresh does not reset
        /// identical strings.
        /// </summary>
        private static void SetTxt(UnityEngine.UI.Text t, string s) { if (t != null && t.text != s) t.text = s; }

        private void OnPurgeClicked()
        {
            // _sc and _fac come from the last Step, so a click before any Step has run does
            // nothing.
            if (_sc == null || _fac == null) return;
            string reason;
            if (StationPurge.TryStart(_fac, _sc, true, out reason, false))
            {
                _purgeMsg = "已启动 · 全球清洗中";
            }
            else
            {
                _purgeMsg = reason;
                Plugin.Log.LogInfo("地爆天星: 手动触发失败 —— " + reason);
            }
            // The message replaces the caption for 2 s, and the button is repainted at once
            // instead of waiting for the next refresh.
            _purgeMsgUntil = Time.unscaledTime + 2f;
            RefreshPurge(_sc);
        }
        /// <summary>
        /// Chooses the purge button caption and enabled state from durability, cooldown, running
        /// state and available energy. It runs both from Refresh and immediately after a click.
        /// </summary>
        private void RefreshPurge(StationComponent sc)
        {
            if (_purgeTxt == null || _purgeBtn == null || _purgeImg == null) return;
            float frac;
            bool ready = StationPurge.Durability(_fac, sc, out frac);
            // 冷却与修复状态按本站所在星球查（实体 id 每个星球各自从 1 起）
            int pid = _fac != null && _fac.planet != null ? _fac.planet.id : -1;
            float cool = StationPurge.CooldownLeft(sc.entityId, pid);
            long cost = C.PurgeEnergyCost;
            // The station pays up to the cost and the remainder must come from the mecha core.
            // With a 100 MJ cost and 30 MJ stored, take is 30 and fromSuit is 70, which the core
            // must cover.
            long take = sc.energy > 0L ? Math.Min(sc.energy, cost) : 0L;
            long fromSuit = cost - take;
            var mecha = GameMain.mainPlayer != null ? GameMain.mainPlayer.mecha : null;
            bool enough = fromSuit <= 0L || (mecha != null && mecha.coreEnergy >= fromSuit);
            string dura = ready ? "耐久 " + (frac * 100f).ToString("0") + "%" : "耐久 —";
            string sub = "";
            if (StationRepair.IsRepairing(sc.entityId, pid)) sub += " 修复中";
            int emp = StationEmp.LastHits(sc.entityId);
            if (emp > 0) sub += " 电障" + emp;
            // Caption priority: the recent click message, then running progress, then cooldown
            // seconds rounded up, then insufficient energy, then the normal ready caption.
            if (Time.unscaledTime < _purgeMsgUntil && !string.IsNullOrEmpty(_purgeMsg))
                _purgeTxt.text = _purgeMsg;
            else if (StationPurge.Running)
                _purgeTxt.text = "全球清洗中 " + StationPurge.ProgressPercent + "%　" + dura + sub;
            else if (cool > 0f)
                _purgeTxt.text = "冷却 " + Mathf.CeilToInt(cool) + "s　" + dura + sub;
            else if (!enough)
                _purgeTxt.text = "地爆天星 " + StationPurge.Energy(cost) + "　能量不足 · " + dura + sub;
            else
                _purgeTxt.text = "地爆天星 " + StationPurge.Energy(cost) + "　" + dura + sub;
            // Clickable only when no purge is running, the cooldown has elapsed and the energy is
            // covered; durability does not affect this.
            bool can = !StationPurge.Running && cool <= 0f && enough;
            _purgeBtn.interactable = can;
            _purgeImg.color = can ? PurgeOn : PurgeOff;
            _purgeTxt.color = can ? TextMain : TextFaint;
        }
        /// <summary>
        /// Values from 1e9 J show in GJ with one decimal; smaller ones show in MJ. 350e6 gives
        /// "350MJ" and 2.5e9 gives "2.5GJ".
        /// </summary>
        private static string Energy(long j) { return j >= 1000000000L ? (j / 1e9).ToString("0.0") + "GJ" : (j / 1e6).ToString("0.#") + "MJ"; }

        // ---- 构件 ----------------------------------------------------------------
        private static Sprite White()
        {
            // Built once and cached statically for all instances: a 4×4 opaque white texture that
            // Images tint through their color.
            if (_white != null) return _white;
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear; tex.Apply();
            // A 1-pixel border on every side lets Sliced images stretch the centre while keeping
            // the edges.
            _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect, new Vector4(1f, 1f, 1f, 1f));
            _white.name = "hub-white";
            return _white;
        }

        /// <summary>
        /// y is given as a positive distance from the top and stored negated, so y 44 becomes
        /// anchoredPosition.y -44 under the top-left anchor and pivot.
        /// </summary>
        private static RectTransform Node(Transform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);   // 左上锚定，坐标自上而下
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            rt.localScale = Vector3.one;
            return rt;
        }

        /// <summary>
        /// Builds a Node and adds a non-raycast, non-rich Text with the cached font and a dark
        /// shadow; _font must already be set, or the text has no font.
        /// </summary>
        private static Text Label(Transform parent, string name, float x, float y, float w, float h,
            int size, Color color, TextAnchor anchor)
        {
            var rt = Node(parent, name, x, y, w, h);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = _font;
            t.fontSize = size; t.color = color; t.alignment = anchor;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            t.supportRichText = false;
            // 深色投影
            var ol = rt.gameObject.AddComponent<Shadow>();
            ol.effectColor = new Color(0f, 0f, 0f, 0.72f); ol.effectDistance = new Vector2(1f, -1f); ol.useGraphicAlpha = false;
            return t;
        }
    }
}
