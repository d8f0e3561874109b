/*
 * Patches the build menu, the station window and a few icon lists so that the hub item and
 * stations with more than six storage entries work in the vanilla UI. After each
 * UIBuildMenu.StaticLoad, the item from Protos.FindItem is written into the static protos grid at
 * its BuildIndex, where page = index / 100 and column = index % 100. If that cell is taken, the
 * item moves to another cell on the same page. Opening the menu clears staticLoaded, reruns that
 * load, and moves the item if the button arrays lack its column. An _OnUpdate finalizer swallows
 * null-reference and index errors, while the station patches clamp the window height and forward
 * each frame to StationPanel.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 建造栏落位与诊断：StaticLoad 之后把我们的项按 BuildIndex 放进 UIBuildMenu.protos；
    /// 原格被占就在本页顺移，本页没空位则保留原 BuildIndex。
    /// </summary>
    [HarmonyPatch(typeof(UIBuildMenu), nameof(UIBuildMenu.StaticLoad))]
    internal static class Patch_BuildMenuDiag
    {
        /// <summary>
        /// Both fields are static, so they are read with GetValue(null). protos is a [page, column]
        /// grid of ItemProto. Either handle is null if the field is not found, and every user
        /// checks for that. The open prefix and the _OnUpdate guard share these handles.
        /// </summary>
        internal static readonly FieldInfo ProtosField = AccessTools.Field(typeof(UIBuildMenu), "protos");
        internal static readonly FieldInfo StaticLoadedField = AccessTools.Field(typeof(UIBuildMenu), "staticLoaded");

        static bool _quiet;          // 我们的位置已经验证过，后续轮次不再刷屏

        /// <summary>
        /// Runs after every StaticLoad, including the forced reruns from Patch_BuildMenuOpen.
        /// Because of that, it must leave an item that is already in the grid alone and only fill a
        /// gap.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                // A null here means the proto is not loaded yet. The open prefix reruns StaticLoad
                // later, which gives this postfix another chance.
                var item = Protos.FindItem();
                if (item == null)
                {
                    Plugin.Log.LogInfo("建造栏: proto 尚未进表（LDBTool 未 Add），落位推迟到打开建造栏时");
                    return;
                }
                var protos = ProtosField != null ? ProtosField.GetValue(null) as ItemProto[,] : null;
                if (protos == null) { Plugin.Log.LogWarning("建造栏: 读不到 UIBuildMenu.protos 字段"); return; }
                // This check must come before the diagnostics below, or every quiet round would
                // print the full block again.
                if (_quiet && Placed(protos) >= 0) return;   // 已稳妥，不再逐轮刷屏

                int pages = protos.GetLength(0);
                // Worked example: BuildIndex 612 gives page 6 and column 12. Column 12 fails the
                // 1..11 check in step 2, so step 3 puts the item in the first empty column of page
                // 6.
                int page  = item.BuildIndex / 100;
                int col   = item.BuildIndex % 100;

                // Only logged. Placement does not depend on whether the item is unlocked.
                bool unlocked = GameMain.history != null && GameMain.history.ItemUnlocked(C.ItemId);

                Plugin.Log.LogInfo("=== 建造栏诊断 ===");
                Plugin.Log.LogInfo($"item: id={item.ID} name={item.name} buildIndex={item.BuildIndex} gridIndex={item.GridIndex} unlockKey={item.UnlockKey} canBuild={item.CanBuild} isEntity={item.IsEntity} icon={item.iconSprite != null} prefabDesc={(item.prefabDesc != null && item.prefabDesc.mesh != null ? "ok" : "MISSING")}");
                Plugin.Log.LogInfo($"history.ItemUnlocked({C.ItemId}) = {unlocked}");

                // 1) 先看是否已在表中
                int placed = Placed(protos);
                // The log reports the page and column taken from BuildIndex, not the cell Placed
                // actually found.
                if (placed >= 0)
                {
                    Plugin.Log.LogInfo($"建造栏: 已在表中（页{page} 格{col}）");
                    _quiet = true;
                    return;
                }

                // 2) 按 BuildIndex 放原格位
                bool ok = false;
                // Only pages from 1 and columns 1..11 are written; page 0 and column 0 are never
                // filled. Step 2 succeeds only if the exact cell is empty.
                if (page >= 1 && page < pages && col >= 1 && col <= 11 && protos[page, col] == null)
                {
                    protos[page, col] = item;
                    ok = true;
                }
                // 3) 原格被占 → 在页内顺移

                if (!ok && page >= 1 && page < pages)
                {
                    // Scans columns 1..11 left to right and takes the first empty one. The warning
                    // still names the originally requested column.
                    for (int c = 1; c <= 11 && !ok; c++)
                        if (protos[page, c] == null) { protos[page, c] = item; ok = true; Plugin.Log.LogWarning($"建造栏: [{page},{col}] 被占，改放 [{page},{c}]"); }
                }
                if (!ok)
                {
                    // Reached when the page is out of range or all 11 columns of the page are
                    // full. No other page is tried here; FindSafeSlot in the open patch does try
                    // other pages.
                    Plugin.Log.LogWarning($"建造栏: 页{page} 没有空位，保留 BuildIndex={item.BuildIndex}（不跨页硬塞，避免落到没绑按钮的格子）");
                }

                Plugin.Log.LogInfo($"建造栏注册: 目标[{page},{col}] → {(ok ? "OK" : "跳过")}");

                // 4) 诊断：看看原版建造栏里到底有没有我们的项
                for (int p = 1; p < pages && p <= 10; p++)
                {
                    // Prints one character per column 1..12: '.' for empty, '#' for this item, 'o'
                    // for any other item. Pages 1..10 are printed, limited by the grid size.
                    int cnt = 0; var sb = new System.Text.StringBuilder(13);
                    for (int c = 1; c <= 12; c++)
                    {
                        var it = protos[p, c];
                        if (it == null) { sb.Append('.'); continue; }
                        cnt++;
                        sb.Append(it.ID == C.ItemId ? '#' : 'o');
                    }
                    Plugin.Log.LogInfo($"  页{p}: 占{cnt}  {sb}");
                }
                _quiet = ok;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"建造栏诊断异常: {e.Message}"); }
        }

        /// <summary>我们的位置（页*100+列），没有返回 -1</summary>
        internal static int Placed(ItemProto[,] protos)
        {
            // Scans the whole grid, including page 0 and column 0, and returns the first match
            // encoded as p * 100 + c; for example, cell [3,7] gives 307. Callers decode this with
            // / 100 and % 100.
            for (int p = 0; p < protos.GetLength(0); p++)
                for (int c = 0; c < protos.GetLength(1); c++)
                {
                    var it = protos[p, c];
                    if (it != null && it.ID == C.ItemId) return p * 100 + c;
                }
            return -1;
        }
    }

    /// <summary>
    /// 建造栏按钮「在场」检查：各按钮数组在该格的引用都在才算齐全。
    /// </summary>
    internal static class BuildMenuSlots
    {
        /// <summary>
        /// Filled on first access and then reused. Names that do not resolve to a field are
        /// dropped, so the array can be shorter than FieldNames.
        /// </summary>
        static FieldInfo[] _fields;
        private static FieldInfo[] Fields
        {
            get
            {
                if (_fields != null) return _fields;
                var l = new System.Collections.Generic.List<FieldInfo>();
                for (int i = 0; i < FieldNames.Length; i++)
                {
                    var f = AccessTools.Field(typeof(UIBuildMenu), FieldNames[i]);
                    if (f != null) l.Add(f);
                }
                _fields = l.ToArray();
                return _fields;
            }
        }
        static readonly string[] FieldNames =
            { "childButtons", "childBgs", "childIcons", "childTips", "childNumTexts" };

        /// <summary>
        /// slot is a column index into each per-column button array; the page plays no part.
        /// Returns true only if every resolved array is long enough and has a non-null entry at
        /// slot. A null menu or a negative slot gives false, and no resolved fields gives true.
        /// </summary>
        internal static bool Ok(UIBuildMenu menu, int slot)
        {
            if (menu == null || slot < 0) return false;
            var fs = Fields;
            if (fs.Length == 0) return true;     // 读不到字段就不误杀
            for (int i = 0; i < fs.Length; i++)
            {
                var arr = fs[i].GetValue(menu) as Array;
                if (arr == null || slot >= arr.Length) return false;
                if (arr.GetValue(slot) == null) return false;   // 按钮缺失
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(UIBuildMenu), "_OnOpen")]
    internal static class Patch_BuildMenuOpen
    {
        /// <summary>
        /// Ensures the "buttons complete" message is logged only once per session.
        /// </summary>
        static bool _okLogged;

        /// <summary>
        /// 打开建造栏前先清 staticLoaded 再重跑 StaticLoad（否则原版直接 return），
        /// 然后检查我们那一格的按钮是否齐全，不齐就挪到安全格。
        /// </summary>
        private static void Prefix(UIBuildMenu __instance)
        {
            try
            {
                // Clearing the flag makes the rerun below go through, so the diagnostic postfix
                // gets another chance once the proto exists. RelocateIfUnsafe must run after the
                // rerun, because it reads the grid that the rerun fills.
                if (Patch_BuildMenuDiag.StaticLoadedField != null)
                    Patch_BuildMenuDiag.StaticLoadedField.SetValue(null, false);
                UIBuildMenu.StaticLoad();
                RelocateIfUnsafe(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"重跑 StaticLoad 失败: {e.Message}"); }
        }

        /// <summary>把我们的项挪到有原版按钮的格子；找不到就只记警告。</summary>
        private static void RelocateIfUnsafe(UIBuildMenu menu)
        {
            if (menu == null || Patch_BuildMenuDiag.ProtosField == null) return;
            var protos = Patch_BuildMenuDiag.ProtosField.GetValue(null) as ItemProto[,];
            if (protos == null) return;
            int placed = Patch_BuildMenuDiag.Placed(protos);
            if (placed < 0) return;                      // 压根没登记（proto 未就绪）

            // Decodes the value from Placed; for example, 307 gives page 3 and slot 7.
            int page = placed / 100, slot = placed % 100;
            if (BuildMenuSlots.Ok(menu, slot))
            {
                if (!_okLogged)
                {
                    _okLogged = true;
                    Plugin.Log.LogInfo($"建造栏: 页{page} 格{slot} 的按钮齐全（不会空引用）");
                }
                return;
            }

            // Fetched again so its BuildIndex can be updated to the new cell. Later lookups by
            // BuildIndex then agree with the grid.
            var item = Protos.FindItem();
            int free = FindSafeSlot(menu, protos, page);
            if (free < 0)
            {
                Plugin.Log.LogWarning($"建造栏: 页{page} 格{slot} 的原版按钮缺失（打开这页会刷空引用），但找不到其它安全格；请把 BuildIndex 改到别的页");
                return;
            }
            // The old cell is cleared before the new one is written, so the item is never listed
            // twice. A duplicate would make Placed return the earlier cell.
            protos[page, slot] = null;
            protos[free / 100, free % 100] = item;
            if (item != null) item.BuildIndex = free;
            Plugin.Log.LogWarning($"建造栏: 页{page} 格{slot} 的按钮在原版 prefab 里是空的（会导致打开该页刷空引用）→ 已改放 页{free / 100} 格{free % 100}");
        }

        /// <summary>
        /// 有原版按钮的空格：先找本页，再找其它页。
        /// </summary>
        private static int FindSafeSlot(UIBuildMenu menu, ItemProto[,] protos, int page)
        {
            // Tries the item's own page first, columns 1..11, then pages 1..9 in order, skipping
            // its own page. Returns page * 100 + column or -1. Example: page 3 has no safe gap and
            // page 1 column 4 is empty and safe, so the result is 104.
            int pages = protos.GetLength(0), cols = protos.GetLength(1);
            for (int c = 1; c <= 11 && c < cols; c++)
                if (protos[page, c] == null && Safe(menu, protos, page, c)) return page * 100 + c;
            // The loop starts at 1, so page 0 is never used as a target.
            for (int p = 1; p <= 9 && p < pages; p++)    // 页 0 不动
            {
                if (p == page) continue;
                for (int c = 1; c <= 11 && c < cols; c++)
                    if (protos[p, c] == null && Safe(menu, protos, p, c))
                        return p * 100 + c;
            }
            return -1;
        }

        /// <summary>有原版按钮，且不是兼容 mod 预占的格</summary>
        private static bool Safe(UIBuildMenu menu, ItemProto[,] protos, int page, int slot)
        {
            // Checks the column's buttons first, then whether a compatibility mod reserved the
            // encoded index (page * 100 + slot).
            if (!BuildMenuSlots.Ok(menu, slot)) return false;                          // 没原版按钮 → 空引用
            if (OrbitalRingCompat.BuildSlotReserved(page * 100 + slot)) return false;  // 兼容 mod 预占的格
            return true;
        }
    }

    /// <summary>
    /// _OnUpdate 兜底：吞掉空引用/数组越界，前几次把诊断信息记进日志。
    /// </summary>
    [HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
    internal static class Patch_BuildMenuGuard
    {
        /// <summary>
        /// Counts every exception this patch swallows. Only the first three produce a report.
        /// </summary>
        static int _reported = 0;

        /// <summary>只吞空引用/数组越界，其它异常原样放过。</summary>
        private static System.Exception Finalizer(UIBuildMenu __instance, System.Exception __exception)
        {
            if (__exception == null) return null;
            if (!(__exception is NullReferenceException) && !(__exception is IndexOutOfRangeException))
                return __exception;                          // 不是目标异常就原样放过
            // Post-increment: reports run at counts 0, 1 and 2. The report is wrapped in its own
            // try, so a failing report cannot stop the original exception from being swallowed.
            if (_reported++ < 3)
            {
                try { Report(__instance, __exception); } catch { }
            }
            // 吞掉异常，让 UI 继续跑
            return null;
        }

        /// <summary>当前分类，读不到返回 -1</summary>
        internal static int Category(UIBuildMenu menu)
        {
            try
            {
                // The field is looked up on every call. Both a missing field and a failed cast
                // give -1.
                var f = AccessTools.Field(typeof(UIBuildMenu), "currentCategory");
                return f != null ? (int)f.GetValue(menu) : -1;
            }
            catch { return -1; }
        }

        private static void Report(UIBuildMenu menu, Exception e)
        {
            // Builds a single warning. Each part is guarded separately, so a failure in one part
            // still logs the parts before it.
            var sb = new System.Text.StringBuilder();
            sb.Append("建造栏 UI 空引用（已吞掉，不再刷屏）: ").Append(e.GetType().Name).Append(": ").Append(e.Message);
            try { sb.Append("  当前分类 = ").Append(Category(menu)); } catch { }
            // 各页的占位图（#=我们的项，o=其它）
            try
            {
                var protos = Patch_BuildMenuDiag.ProtosField != null
                    ? Patch_BuildMenuDiag.ProtosField.GetValue(null) as ItemProto[,] : null;
                if (protos != null)
                {
                    sb.Append("\n  我们的位置: ").Append(Patch_BuildMenuDiag.Placed(protos));
                    // Prints pages 1..9, columns 0..12, using the same '.'/'#'/'o' map as the
                    // diagnostic in the StaticLoad postfix. Only pages with at least one entry
                    // appear.
                    for (int p = 1; p <= 9; p++)
                    {
                        var seq = new System.Text.StringBuilder();
                        bool any = false;
                        for (int c = 0; c <= 12; c++)
                        {
                            var it = protos[p, c];
                            if (it == null) { seq.Append('.'); continue; }
                            any = true;
                            seq.Append(it.ID == C.ItemId ? '#' : 'o');
                        }
                        if (any) sb.Append("\n  页").Append(p).Append(": ").Append(seq);
                    }
                }
                // 顺手把各按钮数组里缺的下标记出来
                foreach (var name in new[] { "childButtons", "childBgs", "childIcons", "childTips", "childNumTexts" })
                {
                    var f = AccessTools.Field(typeof(UIBuildMenu), name);
                    var arr = f != null ? f.GetValue(menu) as Array : null;
                    if (arr == null) { sb.Append("\n  ").Append(name).Append(" = null"); continue; }
                    var miss = new System.Text.StringBuilder();
                    // Lists the indices of null entries with a trailing comma, for example "3,7,".
                    // An empty list prints the no-gaps text.
                    for (int i = 0; i < arr.Length; i++) if (arr.GetValue(i) == null) miss.Append(i).Append(',');
                    sb.Append("\n  ").Append(name).Append(" len=").Append(arr.Length)
                      .Append(" 空下标: ").Append(miss.Length > 0 ? miss.ToString() : "无");
                }
            }
            catch { }
            Plugin.Log.LogWarning(sb.ToString());
        }
    }

    /// <summary>
    /// 刷新配方/物品图标前确保我们的配方已解锁。
    /// </summary>
    [HarmonyPatch(typeof(UIReplicatorWindow), "RefreshRecipeIcons")]
    internal static class Patch_RecipeUnlock
    {
        /// <summary>
        /// Runs before the replicator window refreshes its recipe icons, so the recipe is already
        /// unlocked when that list is built.
        /// </summary>
        private static void Prefix() => Protos.UnlockRecipe();
    }

    [HarmonyPatch(typeof(UIItemPicker), "RefreshIcons")]
    internal static class Patch_ItemPickerUnlock
    {
        /// <summary>
        /// Does the same as the replicator patch, but before the item picker rebuilds its icons.
        /// </summary>
        private static void Prefix() => Protos.UnlockRecipe();
    }

    /// <summary>
    /// 物品简报图标位从 20 扩到 28（卡槽 20 + 装备 8），多出的位克隆第一个图标。
    /// </summary>
    [HarmonyPatch(typeof(UIEntityBriefInfo), "_OnCreate")]
    internal static class Patch_EntityBriefIcons
    {
        /// <summary>
        /// Number of extra icon slots added after the first 20, giving 28 in total.
        /// </summary>
        private const int Extra = 8;

        /// <summary>
        /// Grows icons to 28 on each new UIEntityBriefInfo. Existing entries are copied over, and
        /// the new ones are clones of icons[0] under the same parent, starting hidden. The length
        /// check makes a repeated call do nothing.
        /// </summary>
        private static void Postfix(UIEntityBriefInfo __instance)
        {
            try
            {
                var old = __instance.icons;
                if (old == null || old.Length == 0) return;
                int total = 20 + Extra;
                if (old.Length >= total) return;          // 已扩容过
                var arr = new UIIconCountInc[total];
                Array.Copy(old, arr, old.Length);
                var template = old[0];                    // 复用一个图标组件做模板
                var parent = template.transform.parent;
                for (int i = old.Length; i < total; i++)
                {
                    var go = UnityEngine.Object.Instantiate(template, parent);
                    CommonUtils.SetTransformIdentity(go);
                    go.visible = false;
                    arr[i] = go;
                }
                __instance.icons = arr;
                Plugin.Log.LogInfo($"物品简报图标位: {old.Length} → {total}（卡槽 {20} + 装备 {Extra}）");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"扩充物品简报图标位失败: {e.Message}"); }
        }
    }

    [HarmonyPatch(typeof(UIStationWindow), "RefreshTrans")]
    internal static class Patch_StationWindowSize
    {
        /// <summary>
        /// Also used by the storage and supply/demand patches as the first expanded storage index,
        /// so stations with six or fewer entries keep vanilla behaviour everywhere.
        /// </summary>
        internal const int VanillaSlots = 6;

        private static FieldInfo _tabField;

        /// <summary>
        /// Limits the vertical position correction to once, until ResetVertical clears the flag.
        /// </summary>
        private static bool _vFixed;
        internal static void ResetVertical() { _vFixed = false; }

        /// <summary>按卡槽数把原版窗口高度夹正，超出屏幕就截到屏高，首次还把窗口底部推回屏内。</summary>
        internal static void FixHeight(UIStationWindow sw, StationComponent station)
        {
            if (station == null || station.storage == null || sw == null) return;
            int slots = station.storage.Length;
            if (slots <= VanillaSlots) return;                      // 原版上限内不扩窗
            if (!StationPanel.IsOurs(sw.factory, station)) return;  // 只管我们的站
            var win = sw.windowTrans;
            if (win == null) return;

            // Worked example for 10 slots: extra = 760 - 540 = 220. An interstellar station on tab
            // 0 without the piler tech has a vanilla height of 340 + 760 + 36 = 1136, so want =
            // 916.
            float extra = 76f * slots - 540f;
            float want = VanillaHeight(sw, station) - extra;
            // If the estimate drops below 240, the current height is used as the base instead.
            if (want < 240f) want = win.sizeDelta.y - extra;        // 太矮就按当前高度算
            win.sizeDelta = new Vector2(win.sizeDelta.x, want);

            // 不超过屏高
            float screenH = 1080f;
            var parentT = win.parent as RectTransform;
            // Falls back to 1080 when the window has no RectTransform parent or the parent reports
            // a height of 1 or less.
            if (parentT != null && parentT.rect.height > 1f) screenH = parentT.rect.height;
            float height = win.sizeDelta.y;
            if (height > screenH - 20f)
            {
                height = screenH - 20f;
                win.sizeDelta = new Vector2(win.sizeDelta.x, height);
            }

            // 只挪一次：底部出屏就上移，顶部不超过屏幕上沿
            if (!_vFixed)
            {
                _vFixed = true;
                float y = win.anchoredPosition.y;
                // Worked example: screenH 1080, y = -100, height 1060 gives bottom = -100 + 540 -
                // 1060 = -620. minBottom is -520, so shift = 100 and newY = min(0, 524) = 0. The
                // window is only ever moved up, never down.
                float bottom = y + screenH * 0.5f - height;
                float minBottom = -screenH * 0.5f + 20f;
                if (bottom < minBottom)
                {
                    float shift = minBottom - bottom;
                    float maxY = screenH * 0.5f - 16f;
                    float newY = Mathf.Min(y + shift, maxY);
                    if (newY > y) win.anchoredPosition = new Vector2(win.anchoredPosition.x, newY);
                }
            }

            // Logs once each time the slot count differs from the last one logged.
            if (_loggedN != slots)
            {
                _loggedN = slots;
                Plugin.Log.LogInfo($"站体窗口: storage={slots} 格 → 铺 10 行 × 54px（-{extra:0}px）→ {win.sizeDelta.x:0}×{win.sizeDelta.y:0} pos={win.anchoredPosition.x:0},{win.anchoredPosition.y:0}；第 11 格起为自动矿，只在右侧清单里显示");
            }
        }
        private static int _loggedN = -1;

        private static void Postfix(UIStationWindow __instance, StationComponent station)
        {
            try
            {
                FixHeight(__instance, station);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"夹正原版窗口高度失败: {e.Message}");
            }
        }

        /// <summary>
        /// Caches the field handle. A missing field or a failed read gives tab 0.
        /// </summary>
        private static int TabIndex(UIStationWindow sw)
        {
            try
            {
                if (_tabField == null)
                    _tabField = AccessTools.Field(typeof(UIStationWindow), "tabIndex");
                return _tabField != null ? (int)_tabField.GetValue(sw) : 0;
            }
            catch { return 0; }
        }

        /// <summary>分拣器相关科技（3803）已解锁且有效时为真</summary>
        private static bool PilerTech()
        {
            try
            {
                // Needs both the unlock in history and a first unlock value of at least 1. Any
                // exception counts as not unlocked.
                if (GameMain.history == null || !GameMain.history.TechUnlocked(3803)) return false;
                var tech = LDB.techs.Select(3803);
                return tech != null && tech.UnlockValues != null && tech.UnlockValues.Length != 0
                    && (int)tech.UnlockValues[0] >= 1;
            }
            catch { return false; }
        }

        /// <summary>按原版各站型的布局估算的窗口高度</summary>
        private static float VanillaHeight(UIStationWindow sw, StationComponent sc)
        {
            // Each height is a base for the station kind plus 76 per storage entry plus 36. The
            // piler tech adds 20 to most bases. An interstellar station on tab 1 uses a fixed base
            // of 360 plus 94.
            int count = sc.storage != null ? sc.storage.Length : 0;
            bool piler = PilerTech();
            if (sc.isCollector)
                return 100f + 76f * count + 36f;
            if (sc.isVeinCollector)
                return (piler ? 268f : 248f) + 76f * count + 36f;
            if (sc.isStellar)
            {
                if (TabIndex(sw) == 1)
                    return 360f + 76f * count + 36f + 94f;
                return (piler ? 360f : 340f) + 76f * count + 36f;
            }
            return (piler ? 300f : 280f) + 76f * count + 36f;
        }
    }

    /// <summary>
    /// 每帧交给 StationPanel.Tick。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), "_OnUpdate")]
    internal static class Patch_StationPanelTick
    {
        private static void Postfix(UIStationWindow __instance)
        {
            // Not wrapped in try, so any exception from Tick reaches the _OnUpdate caller.
            StationPanel.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(UIGame), nameof(UIGame.OpenStationWindow))]
    internal static class Patch_OpenStationDiag
    {
        private static void Postfix()
        {
            try
            {
                // Logs the window state after it opens. A null UIRoot or game UI only produces a
                // warning.
                var ug = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                var sw = ug != null ? ug.stationWindow : null;
                if (sw == null) { Plugin.Log.LogWarning("开站窗口: stationWindow 为空（UIRoot 未就绪）"); return; }
                Plugin.Log.LogInfo($"开站窗口: active={sw.active} inited={sw.inited} stationId={sw.stationId} 卡槽={StationPanel.SlotCount(sw)} 窗口={(sw.windowTrans == null ? "?" : sw.windowTrans.sizeDelta.x.ToString("0") + "×" + sw.windowTrans.sizeDelta.y.ToString("0"))}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"开站窗口日志失败: {e.Message}"); }
        }
    }
}
