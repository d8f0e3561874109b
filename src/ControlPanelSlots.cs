/*
 * Extends the item area of station entries in the control panel past their five built-in slots,
 * adding one row per five filled storage entries. RowsFor turns a station's filled storage count
 * into a row count. RowExtra answers height queries from a per-frame cache and only for entries
 * IsOurs accepts. Prepare is called with an entry's base slots and its station, and does the work
 * in order: it saves the entry's original geometry once, clones extra slots, grows the row, lays
 * the slots out again when rows or height changed, and returns the slot array to fill. Per-entry
 * State is kept in a map by instance ID so the saved geometry survives between calls, and Restore
 * writes it back and hides the clones.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LogisticsHub
{
    /// <summary>
    /// 物流枢纽站的控制面板物品区扩容。
    ///
    /// 原版条目固定 5 个物品格。库存超过 5 格时，给本站条目补克隆物品格，
    /// 按 5 列换行排布，撑格走 anchoredPosition + localScale，
    /// 并撑高本行（根节点 sizeDelta.y）。
    ///
    /// 只作用于本站条目，其它站的条目不动。
    /// </summary>
    internal static class ControlPanelSlots
    {
        /// <summary>
        /// Geometry and layout bookkeeping for one entry. Pos, Scl, RowW0, RowH0 and SizeDeltaY0
        /// are captured once, before anything is moved, so single-row layout and Restore can write
        /// the original values back. Laid, LastRows and LastH decide when Layout has to run again.
        /// </summary>
        private sealed class State
        {
            public UIControlPanelStorageItem[] Extra;    // 额外克隆槽，复用
            /// <summary>
            /// Original anchoredPosition of each base slot, indexed like baseSlots; Layout takes
            /// column X positions from it.
            /// </summary>
            public Vector2[] Pos;
            public float RowH0;
            public float RowW0;
            public float SizeDeltaY0;
            /// <summary>
            /// Always slot height times (Rows − 1); for example 26 × 2 = 52 for three rows.
            /// </summary>
            public int ExtraH;                           // 已撑出的高度
            public bool Saved;                           // 原始几何已记录
            public bool Laid;                            // 已按当前库存排过一次
            public bool WaitWidth;                       // 上次缩放算时物品区宽度还没算出来
            public int WidthTick;
            public bool Dumped;
            public bool StretchWarned;
            public bool LayoutKilled;
            /// <summary>
            /// Starts at 1 so an entry that has not been prepared yet counts as a single row.
            /// </summary>
            public int Rows = 1;
            public Vector3 Scl = Vector3.one;
            public float ColPitch;
            /// <summary>
            /// -1 never equals a measured height, so the first comparison in Prepare always
            /// differs.
            /// </summary>
            public float LastH = -1f;
            public int LastRows = -1;
        }

        /// <summary>
        /// Keyed by the entry's GetInstanceID, so each entry object keeps its own State; nothing in
        /// this class removes entries from it.
        /// </summary>
        private static readonly Dictionary<int, State> Map = new Dictionary<int, State>();
        /// <summary>
        /// Key is astroId in the high 32 bits and objId in the low 32 bits; cleared at the start of
        /// each new frame by CachedRows.
        /// </summary>
        private static readonly Dictionary<long, int> RowCache = new Dictionary<long, int>();
        /// <summary>
        /// -1 never equals Time.frameCount, so the first CachedRows call always starts from an
        /// empty cache.
        /// </summary>
        private static int _cacheFrame = -1;

        /// <summary>5 列 —— 与原版物品区一致。</summary>
        internal const int Columns = 5;

        /// <summary>最少保留 1 行 —— 库存为空时仍给一行，窗口高度不塌。</summary>
        internal const int MinRows = 1;

        /// <summary>上限固定 8 行（40 格）。</summary>
        internal const int MaxRows = 8;

        /// <summary>放大上限。</summary>
        private const float MaxScale = 1.45f;

        /// <summary>缩小下限 —— 撑格不能把物品挤没。</summary>
        private const float MinScale = 0.78f;

        /// <summary>
        /// Lazily creates the State on first use; Restore instead uses TryGetValue so it never
        /// creates one.
        /// </summary>
        private static State Get(UIControlPanelStationEntry e)
        {
            int id = e.GetInstanceID();
            State st;
            if (!Map.TryGetValue(id, out st))
            {
                st = new State();
                Map[id] = st;
            }
            return st;
        }

        // ---------------------------------------------------------------
        // 库存读取
        // ---------------------------------------------------------------

        /// <summary>只数 itemId&gt;0 的格（格子不紧凑，可能有空洞）。</summary>
        internal static int FilledCount(StationComponent sc)
        {
            // Storage can have gaps, so slots are counted one by one; items in slots 0, 2 and 7
            // give 3.
            if (sc == null || sc.storage == null) return 0;
            int n = 0;
            for (int i = 0; i < sc.storage.Length; i++)
                if (sc.storage[i].itemId > 0) n++;
            return n;
        }

        /// <summary>
        /// 物品格占的行数。0-5 格占 1 行（就是原版那一行），之后每 5 格多 1 行。
        /// 封顶 = max(1, 仓储格数/5)，再硬封顶 MaxRows —— 不超过站的实际槽容量。
        /// </summary>
        internal static int RowsFor(StationComponent sc)
        {
            // No station, or a station with no storage, still gets one row so the entry keeps its
            // normal height.
            if (sc == null || sc.storage == null || sc.storage.Length == 0) return MinRows;
            int filled = FilledCount(sc);
            if (filled <= Columns) return MinRows;
            // Ceiling division: 6 filled gives (6+4)/5 = 2 rows, 10 gives 2, 11 gives 3.
            int need = (filled + Columns - 1) / Columns;
            // Caps rows at what the station can hold. With 12 storage entries the cap is 2 rows.
            // With 45 or more entries it is clamped to MaxRows, which is 8.
            int slotRows = sc.storage.Length / Columns;
            if (slotRows < MinRows) slotRows = MinRows;
            if (slotRows > MaxRows) slotRows = MaxRows;
            if (need > slotRows) need = slotRows;
            return need < MinRows ? MinRows : need;
        }

        /// <summary>条目绑定的那座站的 StationComponent（按天体 + 实体索引取）。</summary>
        internal static StationComponent StationOf(ControlPanelTarget t)
        {
            // Resolves the planet from astroId, the entity from objId, then the entity's stationId
            // in the planet's transport stationPool. Any missing link or exception returns null,
            // which RowsFor turns into one row.
            try
            {
                if (t.objId <= 0) return null;
                if (GameMain.data == null || GameMain.data.galaxy == null) return null;
                PlanetData pd = GameMain.data.galaxy.PlanetById(t.astroId);
                if (pd == null || pd.factory == null) return null;
                EntityData[] pool = pd.factory.entityPool;
                if (pool == null || t.objId >= pool.Length) return null;
                int sid = pool[t.objId].stationId;
                PlanetTransport pt = pd.factory.transport;
                if (pt == null || pt.stationPool == null) return null;
                if (sid <= 0 || sid >= pt.stationPool.Length) return null;
                StationComponent sc = pt.stationPool[sid];
                if (sc == null || sc.id <= 0) return null;   // 站已被拆
                return sc;
            }
            catch { return null; }
        }

        /// <summary>
        /// 按站（天体 + 实体）缓存行数，RowExtra 会被反复调用。
        /// 每帧清空一次：站的库存这帧可能变了。
        /// </summary>
        private static int CachedRows(ControlPanelTarget t)
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame != _cacheFrame)
            {
                RowCache.Clear();
                _cacheFrame = frame;
            }
            // The uint cast stops a negative objId from sign-extending into the astroId half of
            // the key.
            long key = ((long)t.astroId << 32) | (uint)t.objId;
            int rows;
            if (RowCache.TryGetValue(key, out rows)) return rows;
            rows = RowsFor(StationOf(t));
            RowCache[key] = rows;
            return rows;
        }

        // ---------------------------------------------------------------
        // 条目高度
        // ---------------------------------------------------------------

        /// <summary>
        /// 本站条目在原版行高之上要额外撑出多高。
        /// 贡献 = round(物品格 sizeDelta.y) × (行数-1)。
        /// </summary>
        internal static int RowExtra(UIControlPanelWindow w, ControlPanelTarget t)
        {
            try
            {
                // Only entries accepted by IsOurs grow; every failure returns 0, which means no
                // extra height.
                if (w == null || !IsOurs(t)) return 0;
                UIControlPanelObjectEntry[] protos = w.objectEntryPrefabs;
                if (protos == null) return 0;
                int ti = (int)t.entryType;
                if (ti < 0 || ti >= protos.Length) return 0;
                UIControlPanelStationEntry e = protos[ti] as UIControlPanelStationEntry;
                if (e == null || e.storageItem0 == null || e.storageItem0.rectTransform == null) return 0;

                // The slot height is read from the window's prefab for this entry type, which is
                // objectEntryPrefabs indexed by entryType, and not from a live entry.
                float h = e.storageItem0.rectTransform.sizeDelta.y;
                // A slot height outside the range above 1 and up to 200 counts as unmeasured, and
                // then no extra height is added.
                if (h <= 1f || h > 200f) return 0;
                int rows = CachedRows(t);
                if (rows <= 1) return 0;
                // For example, a slot height of 26 with 3 rows gives 26 × 2 = 52 extra pixels.
                return Mathf.RoundToInt(h) * (rows - 1);
            }
            catch { return 0; }
        }

        // ---------------------------------------------------------------
        // 摆位
        // ---------------------------------------------------------------

        internal static bool IsOurs(ControlPanelTarget t)
        {
            try
            {
                // Only local and interstellar station entries whose entity has protoId C.ItemId match.
                // Any lookup failure counts as no match.
                if (t.objId <= 0) return false;
                if (t.entryType != EControlPanelEntryType.InterstellarStation
                    && t.entryType != EControlPanelEntryType.LocalStation) return false;
                if (GameMain.data == null || GameMain.data.galaxy == null) return false;
                PlanetData pd = GameMain.data.galaxy.PlanetById(t.astroId);
                if (pd == null || pd.factory == null || pd.factory.entityPool == null) return false;
                if (t.objId >= pd.factory.entityPool.Length) return false;
                return pd.factory.entityPool[t.objId].protoId == C.ItemId;
            }
            catch { return false; }
        }

        /// <summary>
        /// 总入口：按库存行数准备槽位，不够就克隆。
        /// 返回要写入 storageItems[] 的槽位数组。
        /// </summary>
        internal static UIControlPanelStorageItem[] Prepare(UIControlPanelStationEntry e,
            UIControlPanelStorageItem[] baseSlots, StationComponent sc)
        {
            // Without a usable first slot, the input is returned unchanged and no State is
            // created.
            if (e == null || baseSlots == null || baseSlots.Length == 0
                || baseSlots[0] == null || baseSlots[0].rectTransform == null)
                return baseSlots;

            State st = Get(e);
            try
            {
                // Geometry is recorded only on the first call, because later calls see slots that
                // Layout has already moved and scaled.
                if (!st.Saved)
                {
                    st.Pos = new Vector2[baseSlots.Length];
                    for (int i = 0; i < baseSlots.Length; i++)
                        if (baseSlots[i] != null) st.Pos[i] = baseSlots[i].rectTransform.anchoredPosition;
                    st.Scl = baseSlots[0].rectTransform.localScale;
                    if (e.rectTransform != null)
                    {
                        st.RowW0 = e.rectTransform.sizeDelta.x;
                        st.RowH0 = BaseRowH(e);
                        st.SizeDeltaY0 = e.rectTransform.sizeDelta.y;
                    }
                    st.Saved = true;
                }

                int rows = RowsFor(sc);
                if (rows < MinRows) rows = MinRows;
                if (rows > MaxRows) rows = MaxRows;
                // Number of clones needed beyond the base slots: 3 rows with 5 base slots needs 15
                // − 5 = 10 clones.
                int need = rows * Columns - baseSlots.Length;       // 额外克隆槽数
                if (need < 0) need = 0;

                // EnsureExtra only grows the clone pool; shrinking is handled by the hide loop
                // below.
                if (need > 0) EnsureExtra(e, st, baseSlots, need);
                st.Rows = rows;
                // Unlike RowExtra, this uses the live slot's height through SlotH, which falls
                // back to 26.
                st.ExtraH = Mathf.RoundToInt(SlotH(baseSlots)) * (rows - 1);

                // 库存缩回去时，多余的克隆槽下次就不会被写入，隐掉免得残留上一次的物品
                if (st.Extra != null)
                    for (int i = need; i < st.Extra.Length; i++)
                    {
                        if (st.Extra[i] == null) continue;
                        st.Extra[i].index = -1;
                        st.Extra[i].SetVisible(false);
                    }

                // Runs before the row height is read below, so cur already reflects the new
                // sizeDelta.
                ApplyRowHeight(e, st);

                // 重排触发：首次 / 行数变化 / 本行实际高度变化；
                // 宽度还没量出来时每 20 次调用再试一次。
                float cur;
                if (e.rectTransform == null) cur = 0f;
                else { cur = e.rectTransform.rect.height; }
                // A 0.5 pixel tolerance keeps small rounding changes in height from causing
                // another layout.
                bool relay = !st.Laid || st.LastRows != rows || Mathf.Abs(cur - st.LastH) > 0.5f;
                // Only when nothing else forced a layout: after Layout reported the available
                // width as unmeasured, every 20th call lays out again so the width is measured
                // once the panel has settled.
                if (!relay && st.WaitWidth && ++st.WidthTick >= 20)
                {
                    st.WidthTick = 0;
                    relay = true;
                }
                if (relay)
                {
                    Layout(e, st, baseSlots);
                    st.Laid = true;
                    st.LastH = cur;
                    st.LastRows = rows;
                }

                // Geometry is logged once per entry, after its first layout.
                if (!st.Dumped)
                {
                    st.Dumped = true;
                    DumpGeometry(e, st, baseSlots);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("总控面板: 扩槽失败，退回原版 5 格显示: " + ex.Message);
                return baseSlots;
            }

            // The array holds base slots first, then clones in pool order. With Rows = 3 that is
            // 15 entries: 5 base slots and 10 clones. A clone that could not be created leaves a
            // null at its position.
            int total = st.Rows * Columns;
            List<UIControlPanelStorageItem> all = new List<UIControlPanelStorageItem>(total);
            for (int i = 0; i < baseSlots.Length; i++) all.Add(baseSlots[i]);
            int extra = total - baseSlots.Length;
            for (int i = 0; i < extra; i++)
                all.Add(st.Extra != null && i < st.Extra.Length ? st.Extra[i] : null);
            return all.ToArray();
        }

        /// <summary>本站条目的原始行高（优先取 ControlPanelRows 记录的行高）。</summary>
        private static float BaseRowH(UIControlPanelStationEntry e)
        {
            try
            {
                UIControlPanelWindow w = e.masterWindow;
                if (w != null)
                {
                    // Prefers the height ControlPanelRows keeps for this entry type when it is
                    // above 1; otherwise the entry's own rect height is used, then its
                    // sizeDelta.y.
                    int[] heights = ControlPanelRows.Heights(w);
                    int ti = (int)e.target.entryType;
                    if (heights != null && ti >= 0 && ti < heights.Length && heights[ti] > 1)
                        return heights[ti];
                }
            }
            catch { }
            // 兜底：用条目自身的 rect 高度，量不到再用 sizeDelta.y
            if (e.rectTransform == null) return 0f;
            float h = e.rectTransform.rect.height;
            if (h <= 1f) h = e.rectTransform.sizeDelta.y;
            return h;
        }

        private static float SlotH(UIControlPanelStorageItem[] baseSlots)
        {
            // Fallback chain: sizeDelta.y, then rect.height, then 26, each used only when the
            // earlier value is outside the range above 1 and up to 200.
            float h = baseSlots[0].rectTransform.sizeDelta.y;
            if (h <= 1f || h > 200f) h = baseSlots[0].rectTransform.rect.height;
            if (h <= 1f || h > 200f) h = 26f;
            return h;
        }

        /// <summary>
        /// 克隆额外槽，复用已创建的克隆件（缩回去时只是不再摆位，下次还用得上）。
        /// 首次创建时顺手关掉物品槽容器上的布局组，改用手工摆位。
        /// </summary>
        private static void EnsureExtra(UIControlPanelStationEntry e, State st,
            UIControlPanelStorageItem[] baseSlots, int need)
        {
            // The pool never shrinks; if it already has at least need clones, nothing is created.
            if (st.Extra != null && st.Extra.Length >= need) return;

            UIControlPanelStorageItem src = baseSlots[0];
            Transform prt = src.rectTransform.parent;

            // The parent's LayoutGroup is disabled at most once per entry, because an enabled
            // group would position its children itself and overwrite the anchoredPosition values
            // Layout writes.
            if (!st.LayoutKilled && prt != null)
            {
                st.LayoutKilled = true;
                LayoutGroup lg = prt.GetComponent<LayoutGroup>();
                if (lg != null && lg.enabled)
                {
                    lg.enabled = false;
                    Plugin.Log.LogInfo("总控面板: 物品槽容器带 " + lg.GetType().Name
                        + "，已对本站这一行关闭（改用手工摆位）");
                }
            }

            int have = st.Extra != null ? st.Extra.Length : 0;
            // Existing clones are copied into the larger array so they are reused instead of
            // instantiated again.
            UIControlPanelStorageItem[] grown = new UIControlPanelStorageItem[need];
            if (have > 0) Array.Copy(st.Extra, grown, have);

            for (int j = have; j < need; j++)
            {
                // Clones are created under the same parent as slot 0, so they share its coordinate
                // space.
                GameObject go = UnityEngine.Object.Instantiate(src.gameObject, prt);
                // Names continue after the base slots: with 5 base slots, the first clone is
                // hub-item-5.
                go.name = "hub-item-" + (baseSlots.Length + j);
                UIControlPanelStorageItem it = go.GetComponent<UIControlPanelStorageItem>();
                // A clone without the component leaves its array entry null; Layout and Prepare
                // skip null entries.
                if (it == null) continue;
                it.parentEntry = e;
                if (it.masterWindow == null) it.masterWindow = src.masterWindow;
                it.index = -1;                               // 初始不指向任何格子
                it.SetVisible(false);
                grown[j] = it;
            }
            st.Extra = grown;

            Plugin.Log.LogInfo("总控面板: 本站条目槽位池扩到 " + need + " 个克隆件（+ 原版 " + baseSlots.Length + " 格）");
        }

        /// <summary>
        /// 排版：列间距 = 原版格 0→1 的水平差（量不到时 = 物品宽度 + 6）。
        /// 单行时恢复原版坐标与缩放。
        /// 多行时按两维缩放：
        ///   · 高度方向 = (本行实际高度 − 6) ÷ (行数 × 物品高度)；
        ///   · 宽度方向 = 物品区可用宽度 ÷ 横排总宽。
        /// 取两者较小值，压在 MaxScale 上限，低于 MinScale 时按高度方向回退。
        /// 行中心取本行在父节点中的实际中心 Y。
        /// </summary>
        private static void Layout(UIControlPanelStationEntry e, State st, UIControlPanelStorageItem[] baseSlots)
        {
            if (baseSlots == null || baseSlots.Length == 0
                || baseSlots[0] == null || baseSlots[0].rectTransform == null) return;

            RectTransform rt0 = baseSlots[0].rectTransform;
            RectTransform prt = rt0.parent as RectTransform;
            if (prt == null) return;

            int rows = st.Rows < 1 ? 1 : st.Rows;
            int total = rows * Columns;

            // Width or height outside the range above 1 and up to 200 falls back to 26.
            float w = rt0.rect.width;
            float h = rt0.rect.height;
            if (w <= 1f || w > 200f) w = 26f;
            if (h <= 1f || h > 200f) h = 26f;

            // Column pitch is the distance from slot 0's saved X to slot 1's current X, used when
            // it is above 1; otherwise it is width + 6.
            float pitch = w + 6f;
            if (baseSlots.Length > 1 && baseSlots[1] != null && baseSlots[1].rectTransform != null)
            {
                float d = Mathf.Abs(baseSlots[1].rectTransform.anchoredPosition.x - st.Pos[0].x);
                if (d > 1f) pitch = d;
            }

            // With w = 26 and pitch = 32, the span is 4 × 32 + 26 = 154.
            float baseSpan = (Columns - 1) * pitch + w;   // 5 列横向跨度

            // 单行：恢复原版坐标与缩放
            if (rows <= 1)
            {
                for (int i = 0; i < baseSlots.Length; i++)
                {
                    if (baseSlots[i] == null || baseSlots[i].rectTransform == null) continue;
                    baseSlots[i].rectTransform.localScale = st.Scl;
                    baseSlots[i].rectTransform.anchoredPosition = st.Pos[i];
                }
                st.ColPitch = pitch;
                return;
            }

            // Uses the live row height when available; otherwise the saved base height plus
            // ExtraH.
            float myH = e.rectTransform != null
                ? e.rectTransform.rect.height
                : st.RowH0 + st.ExtraH;
            // Example: row height 86, 3 rows, h = 26 gives (86 − 6) / 78 ≈ 1.03.
            float sH = myH > 1f ? (myH - 6f) / (rows * h) : 1f;

            // 横向撑格量按本站物品区可用宽度；量不到时先按 1 处理，稍后再量
            float sX = baseSpan > 1f ? AvailableWidth(e, rt0, st.Pos[0].x) / baseSpan : 0f;
            st.WaitWidth = sX <= 0.1f;
            if (st.WaitWidth) sX = 1f;
            // Example: sX = 1.2 and sH = 1.03 gives sW = 1.03; both above 1.45 gives 1.45.
            float sW = Mathf.Min(MaxScale, Mathf.Min(sX, sH));

            // 放小到头了也不解 —— 重叠比出滚动线好
            if (sW < MinScale) sW = Mathf.Max(0.1f, Mathf.Min(MinScale, sH));
            float pitchS = pitch * sW;
            // h = 26 at sW = 1 gives a gap of 2.08; the gap is clamped between 1 and 4.
            float dH = Mathf.Clamp(h * sW * 0.08f, 1f, 4f);    // 行间缝随缩放变化
            float rowHS = h * sW + dH;
            float rowCY = RowCenterY(e, prt);

            for (int i = 0; i < total; i++)
            {
                // Index i below the base count maps to a base slot; above it, it maps to clone i −
                // baseSlots.Length.
                UIControlPanelStorageItem si = i < baseSlots.Length ? baseSlots[i]
                    : (st.Extra != null && i - baseSlots.Length < st.Extra.Length
                        ? st.Extra[i - baseSlots.Length] : null);
                if (si == null || si.rectTransform == null) continue;

                RectTransform rt = si.rectTransform;
                int col = i % Columns;
                int row = i / Columns;

                // 把锚点偏移换算成「父节点 pivot 坐标系下的 Y」，与锚点设置无关
                float y0 = ((rt.anchorMin.y == rt.anchorMax.y ? rt.anchorMin.y : 0.5f) - prt.pivot.y) * prt.rect.height;

                // 各行围绕本行中心上下对称排布
                float curY = rowCY + ((rows - 1) * 0.5f - row) * rowHS;
                // X comes from the saved column positions so every row lines up under the original
                // columns. Past the saved positions, X is extended by the unscaled pitch.
                float curX = col < st.Pos.Length ? st.Pos[col].x : st.Pos[0].x + col * pitch;

                rt.localScale = st.Scl * sW;
                // The y0 offset is subtracted because anchoredPosition is measured from the anchor
                // point, not from the parent's pivot.
                rt.anchoredPosition = new Vector2(curX, curY - y0);
            }

            // Only the scaled pitch is stored; the X positions above do not use it.
            st.ColPitch = pitchS;
        }

        /// <summary>本站行在父节点坐标系下的垂直中心。</summary>
        private static float RowCenterY(UIControlPanelStationEntry e, RectTransform prt)
        {
            RectTransform row = e != null ? e.rectTransform : null;
            if (row == null || prt == null) return 0f;

            // Offset from the row's pivot to its rect center in the row's local space. For
            // example, pivot y = 1 and height 80 gives y = −40. It is then mapped through world
            // space into the parent's space.
            Vector2 pv = row.pivot;
            Vector3 local = new Vector3((0.5f - pv.x) * row.rect.width,
                                        (0.5f - pv.y) * row.rect.height, 0f);
            Vector3 world = row.TransformPoint(local);
            return prt.InverseTransformPoint(world).y;
        }

        /// <summary>
        /// 物品区可用宽度 = 右侧活动设施组（无人机/运输船/翘曲器/电力）最靠左那个的左缘
        /// − 本站格 0 左缘 − 4px 边距。量不到时返回 0。
        /// </summary>
        private static float AvailableWidth(UIControlPanelStationEntry e, RectTransform rt0, float x0)
        {
            try
            {
                Transform prt = rt0.parent;
                if (e == null || prt == null) return 0f;

                // Only active groups count; the leftmost left edge among them bounds the item
                // area.
                GameObject[] groups = { e.droneGroupGo, e.shipGroupGo, e.warperGroupGo, e.powerGroupGo };
                Vector3[] buf = new Vector3[4];
                float minLeft = 0f;
                for (int i = 0; i < groups.Length; i++)
                {
                    GameObject go = groups[i];
                    if (go == null) continue;
                    RectTransform rtc = go.transform as RectTransform;
                    if (rtc == null || !rtc.gameObject.activeInHierarchy) continue;

                    rtc.GetWorldCorners(buf);                       // 0左下 1左上 2右上 3右下
                    // Corners 0 and 1 are the bottom-left and top-left corners, so their midpoint
                    // lies on the left edge.
                    Vector3 progL = (buf[0] + buf[1]) * 0.5f;       // 左边缘中点（世界）
                    float left = prt.InverseTransformPoint(progL).x; // 到父节点坐标系
                    if (minLeft <= 0f || left < minLeft) minLeft = left;
                }

                // No active group found returns 0, which Layout treats as width not yet measured.
                if (minLeft <= 0f) return 0f;

                // 格 0 左缘在父节点坐标系下的 X
                float rtL = prt.InverseTransformPoint(rt0.TransformPoint(
                    new Vector3(-rt0.rect.width * 0.5f, 0f, 0f))).x;
                // Example: groups starting at x = 300 and slot 0's left edge at 100 give 300 − 100
                // − 4 = 196.
                float avail = minLeft - rtL - 4f;                  // 留 4px 边距
                return avail > 1f ? avail : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// 本站这一行加高：改根节点 sizeDelta.y，并同步与本行等高、非纵向拉伸的子节点。
        /// 纵向拉伸锚点时高度由父节点决定，只能按 sizeDelta 增减。
        /// </summary>
        private static void ApplyRowHeight(UIControlPanelStationEntry e, State st)
        {
            // Needs a saved base height above 1; otherwise the row is left alone.
            if (e == null || e.rectTransform == null || st.RowH0 <= 1f) return;
            RectTransform rt = e.rectTransform;
            bool stretchY = rt.anchorMin.y != rt.anchorMax.y;
            float targetH = st.RowH0 + st.ExtraH;
            float cur = rt.sizeDelta.y;
            // A non-stretched row's sizeDelta.y is its height, so it is set to RowH0 + ExtraH. A
            // vertically stretched row's sizeDelta.y is an offset from the size the parent gives
            // it, so ExtraH is added to the saved offset.
            float newSd = stretchY ? st.SizeDeltaY0 + st.ExtraH : targetH;
            // Skips the write when sizeDelta.y already matches within 0.5.
            if (Mathf.Abs(cur - newSd) <= 0.5f) return;

            if (stretchY && !st.StretchWarned)
            {
                st.StretchWarned = true;
                Plugin.Log.LogWarning("总控面板: 本站行是纵向拉伸锚点（高度由父节点决定），"
                    + "只能靠 sizeDelta 挤出 " + st.ExtraH + " px，排版可能偏挤");
            }

            rt.sizeDelta = new Vector2(rt.sizeDelta.x, newSd);

            int cc = rt.childCount;
            for (int k = 0; k < cc; k++)
            {
                RectTransform c = rt.GetChild(k) as RectTransform;
                if (c == null) continue;
                // Only children that were exactly as tall as the row (within 1.5 of the old
                // sizeDelta.y) and are not vertically stretched follow it to the new height.
                if (Mathf.Abs(c.sizeDelta.y - cur) > 1.5f) continue;    // 只同步与本行等高的子节点
                if (c.anchorMin.y != c.anchorMax.y) continue;
                c.sizeDelta = new Vector2(c.sizeDelta.x, targetH);
            }
        }

        // ---------------------------------------------------------------
        // 还原
        // ---------------------------------------------------------------

        /// <summary>恢复原版 5 格与原版行高，克隆件归 -1 并隐掉。</summary>
        internal static void Restore(UIControlPanelStationEntry e, UIControlPanelStorageItem[] baseSlots)
        {
            // An entry that Prepare never saw has no State, and the call does nothing.
            if (e == null || baseSlots == null) return;
            State st;
            if (!Map.TryGetValue(e.GetInstanceID(), out st)) return;
            try
            {
                if (st.Saved)
                {
                    for (int i = 0; i < baseSlots.Length; i++)
                    {
                        if (baseSlots[i] == null || baseSlots[i].rectTransform == null) continue;
                        baseSlots[i].rectTransform.localScale = st.Scl;
                        baseSlots[i].rectTransform.anchoredPosition = st.Pos[i];
                    }
                    // Clearing these forces the next Prepare call to run Layout again.
                    st.Laid = false;
                    st.LastH = -1f;
                    st.LastRows = -1;
                }
                if (e.rectTransform != null && st.RowH0 > 1f)
                {
                    RectTransform rt = e.rectTransform;
                    // Uses the same stretched or non-stretched rule as ApplyRowHeight to pick the
                    // original sizeDelta.y.
                    float back = rt.anchorMin.y != rt.anchorMax.y ? st.SizeDeltaY0 : st.RowH0;
                    // cur is taken before the write so children can be matched against the old row
                    // height.
                    float cur = rt.sizeDelta.y;
                    if (Mathf.Abs(rt.sizeDelta.y - back) > 0.5f)
                    {
                        rt.sizeDelta = new Vector2(rt.sizeDelta.x, back);
                        int cc = rt.childCount;
                        for (int k = 0; k < cc; k++)
                        {
                            RectTransform c = rt.GetChild(k) as RectTransform;
                            if (c == null || c.anchorMin.y != c.anchorMax.y) continue;
                            if (Mathf.Abs(c.sizeDelta.y - cur) > 1.5f) continue;
                            c.sizeDelta = new Vector2(c.sizeDelta.x, st.RowH0);
                        }
                    }
                }
                // ExtraH and Rows go back to their single-row values.
                st.ExtraH = 0;
                st.Rows = 1;
                // 克隆件不再使用：归 -1 并隐掉
                if (st.Extra != null)
                    for (int i = 0; i < st.Extra.Length; i++)
                        if (st.Extra[i] != null) { st.Extra[i].index = -1; st.Extra[i].SetVisible(false); }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("总控面板: 还原原版槽位失败: " + ex.Message);
            }
        }

        #region 几何 dump（诊断用）

        /// <summary>
        /// Logs one diagnostic line with the row's rect, pivot, anchors, sizeDelta and position,
        /// the parent's name and size, slot 0's geometry and the saved heights. Prepare's Dumped
        /// flag limits this to once per entry, and any exception here is ignored.
        /// </summary>
        private static void DumpGeometry(UIControlPanelStationEntry e, State st, UIControlPanelStorageItem[] baseSlots)
        {
            try
            {
                RectTransform rte = e != null ? e.rectTransform : null;
                RectTransform rt0 = baseSlots[0].rectTransform;
                RectTransform prt = rt0.parent as RectTransform;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[总控面板几何] ");
                if (rte != null)
                {
                    sb.Append("行 rect=").Append(rte.rect.width.ToString("0.#")).Append("×").Append(rte.rect.height.ToString("0.#"))
                      .Append(" pivot=").Append(rte.pivot).Append(" anchor=").Append(rte.anchorMin).Append("~").Append(rte.anchorMax)
                      .Append(" sizeDelta=").Append(rte.sizeDelta).Append(" pos=").Append(rte.anchoredPosition);
                }
                sb.Append(" | 父=").Append(prt != null ? prt.name : "null");
                if (prt != null)
                    sb.Append(" ").Append(prt.rect.width.ToString("0.#")).Append("×").Append(prt.rect.height.ToString("0.#"))
                      .Append(" pivot=").Append(prt.pivot);
                sb.Append(" | 格0 rect=").Append(rt0.rect.width.ToString("0.#")).Append("×").Append(rt0.rect.height.ToString("0.#"))
                  .Append(" anchor=").Append(rt0.anchorMin).Append("~").Append(rt0.anchorMax)
                  .Append(" pos=").Append(st.Pos.Length > 0 ? st.Pos[0].ToString() : "n/a")
                  .Append(" | 行高0=").Append(st.RowH0.ToString("0.#")).Append(" +").Append(st.ExtraH).Append(" 行数=").Append(st.Rows);
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }

        #endregion
    }
}
