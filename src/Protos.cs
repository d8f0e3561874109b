/*
 * Builds one building's model, item and recipe, plus a tech that unlocks the recipe, and registers
 * them with LDBTool. Later it repairs and preloads them once the game's proto tables exist.
 * RegisterAll runs first: it creates each proto with IDs from C, passes it to PreAddProto and
 * caches the instance. PreloadAll runs later and needs Registered plus all three protos found in
 * the LDB tables. It then repairs dataIndices, picks a crafting-grid cell and a build-bar slot,
 * and resolves recipe ingredients by name. Finally it preloads each proto, and PreloadTech may
 * renumber, re-parent, move and re-icon the tech before rebuilding the whole tech table.
 * EnsureTechState and UnlockRecipe write into the save's GameHistoryData, and icons are drawn in
 * code and written straight into private _iconSprite fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using xiaoye97;

namespace LogisticsHub
{
    /// <summary>用 LDBTool 注册三份原型：模型 / 物品 / 配方，外加一项科技。</summary>
    internal static partial class Protos
    {
        /// <summary>
        /// Becomes true only after RegisterAll has passed model, item and recipe to PreAddProto;
        /// PreloadAll does nothing while it is false.
        /// </summary>
        public static bool Registered { get; private set; }
        /// <summary>
        /// Set inside RegisterTech just before PreAddProto, so it stays null if tech registration
        /// throws earlier; FindTech then falls back to a scan by C.TechId.
        /// </summary>
        public static TechProto Tech { get; private set; }
        /// <summary>
        /// Set by PreloadAll only after the tables and all three protos are found, so an early
        /// return before that point lets a later call try again.
        /// </summary>
        private static bool _preloaded;

        // 自己建原型对象，再交给 PreAddProto。
        private static ModelProto _modelProto;
        private static ItemProto _itemProto;
        private static RecipeProto _recipeProto;

        public static bool IsPreloaded { get { return _preloaded; } }

        /// <summary>
        /// Guards RegisterStrings so the localization keys are registered at most once per process.
        /// </summary>
        private static bool _stringsDone;

        /// <summary>
        /// Called by RegisterAll before any proto is built, so the string keys that the Name and
        /// Description fields refer to are registered first.
        /// </summary>
        public static void EnsureStrings()
        {
            if (_stringsDone) return;
            // The flag is set before the call, so a RegisterStrings that throws is logged once and
            // never retried.
            _stringsDone = true;
            try { RegisterStrings(); }
            catch (System.Exception e) { Plugin.Log.LogError("字符串注册失败: " + e); }
        }

        /// <summary>
        /// Returns at once after a successful run; a call that throws before the end leaves
        /// Registered false, so a later call repeats every step and calls PreAddProto again.
        /// </summary>
        public static void RegisterAll()
        {
            if (Registered) return;
            // Runs before the protos are built, so C.LItemName and the other keys below already
            // have text.
            EnsureStrings();

            // ---- 模型（ModelProto） ----
            ModelProto model = new ModelProto();
            model.ID = C.ModelId;
            model.Name = C.ItemId.ToString();        // Name 取物品 ID
            model.SID = "";
            model.sid = "";
            model.OverrideName = "";
            model.ObjectType = EObjectType.Entity;
            model.RendererType = 0;
            model.RotSymmetry = 12;                  // 旋转对称
            model.HpMax = 200000;
            model.HpUpgrade = 0;
            model.HpRecover = 0;
            model.RuinType = ERuinType.None;
            model.RuinId = 0;
            model.RuinCount = 0;
            model.RuinLifeTime = 0;
            model.PrefabPath = "";
            // The instance kept in _modelProto is trusted later only while that same object is in
            // LDB.models; FindModel returns null if the table holds a different copy.
            LDBTool.PreAddProto(model);
            _modelProto = model;

            // ---- 物品（ItemProto） ----
            ItemProto item = new ItemProto();
            item.ID = C.ItemId;
            item.Name = C.LItemName;
            item.SID = "";
            item.Type = EItemType.Logistics;         // 物流类建筑物品
            item.SubID = 0;
            // Stack size of the building item in inventory slots.
            item.StackSize = 10;
            item.Grade = 0;
            // Empty arrays rather than null, like the other array fields set on these protos.
            item.Upgrades = new int[0];
            item.IsEntity = true;
            item.CanBuild = true;
            item.BuildInGas = false;
            // This must equal model.ID. Model, item, recipe and tech point at each other by
            // C.ModelId, C.ItemId and C.RecipeId, which also appear in FindModel, FindItem,
            // FindRecipe and UnlockRecipe.
            item.ModelIndex = C.ModelId;
            item.ModelCount = 1;
            item.HpMax = 12000;
            item.IconPath = "";
            item.Description = C.LItemDesc;
            // Starting values only: PreloadAll runs FixGridCell and ResolveBuildIndex on the
            // table's copy of the item and may replace both.
            item.GridIndex = C.GridIndex;
            item.BuildIndex = C.BuildIndex;
            item.BuildMode = 1;
            item.UnlockKey = 0;
            item.PreTechOverride = 0;
            item.DescFields = new int[0];
            // Draws the icon now; the call in PreloadAll then returns early because _iconSprite is
            // already set, unless a different instance is in the table.
            ApplyIcon(item);
            LDBTool.PreAddProto(item);
            _itemProto = item;

            // ---- 配方（RecipeProto） ----
            RecipeProto recipe = new RecipeProto();
            recipe.ID = C.RecipeId;
            recipe.Name = C.LRecipeName;
            recipe.SID = "";
            recipe.Type = ERecipeType.Assemble;
            recipe.TimeSpend = C.RecipeTimeSpend;
            // ResolveRecipeItems replaces each of these four slots on its own, so any name it
            // cannot find keeps its placeholder while the others change.
            recipe.Items = new int[] { 2206, 2206, 2206, 2206 };    // 占位，预加载时按名字换成 星际物流运输站 / 处理器 / 钛合金 / 空间翘曲器
            // Parallel to Items: entry i is the count for ingredient i, and ResolveRecipeItems
            // logs indexes 0 to 3 of both arrays, so both need at least four entries.
            recipe.ItemCounts = new int[] { C.RecipeItemCount1, C.RecipeItemCount2, C.RecipeItemCount3, C.RecipeItemCount4 };
            // One craft yields a single unit of this building's item.
            recipe.Results = new int[] { C.ItemId };
            recipe.ResultCounts = new int[] { 1 };
            recipe.GridIndex = C.GridIndex;
            // Allows the recipe in the player's hand-crafting window as well as in assemblers.
            recipe.Handcraft = true;
            recipe.Explicit = true;
            recipe.Description = C.LRecipeDesc;
            recipe.IconPath = "";
            recipe.IconTag = "";
            recipe.NonProductive = false;
            LDBTool.PreAddProto(recipe);
            _recipeProto = recipe;

            // ---- 科技（TechProto） ----
            RegisterTech();

            // RegisterTech catches its own exceptions, so a tech failure still lets model, item
            // and recipe count as registered.
            Registered = true;
            Plugin.Log.LogInfo("proto 注册完成: model=" + C.ModelId + " item=" + C.ItemId + " recipe=" + C.RecipeId + " buildIndex=" + C.BuildIndex);
        }

        /// <summary>
        /// Picks the tech ID, looks up the prerequisite and a free tree position, builds the
        /// TechProto, hands it to LDBTool and then checks that LDBTool left the ID alone. Every
        /// step sits in one try, so a failure leaves Tech null or partly set and is only logged.
        /// </summary>
        private static void RegisterTech()
        {
            try
            {
                // 科技 ID ≥ 2000 会落到升级页，先挑一个没被占的 ID。
                PickFreeTechId();

                // 前置：「气态行星开采」
                int prereq = FindGasGiantTechId();
                // Select is called only for a found ID, so a missing prerequisite gives null
                // instead of a lookup for ID 0.
                TechProto gasGiant = prereq > 0 ? LDB.techs.Select(prereq) : null;

                // Without a prerequisite the node starts at (0,0); PreloadTech looks for the
                // prerequisite again and recomputes the position if it finds one.
                UnityEngine.Vector2 pos = gasGiant != null ? FindTechSpot(gasGiant.Position)
                                                           : new UnityEngine.Vector2(0f, 0f);

                TechProto tech = new TechProto();
                tech.ID = C.TechId;
                tech.Name = C.LTechName;
                tech.SID = "";
                tech.Desc = C.LTechDesc;
                tech.Conclusion = C.LTechConclusion;
                tech.Published = true;
                tech.IsHiddenTech = false;
                tech.IsObsolete = false;
                // IsLabTech=false 的科技不会被研究站接收
                tech.IsLabTech = true;
                // Level and MaxLevel are both 0, so EnsureTechState builds a locked state with
                // GetHashNeeded(0), and a migrated state also uses level 0.
                tech.Level = 0;
                tech.MaxLevel = 0;
                tech.LevelCoef1 = 0;
                tech.LevelCoef2 = 0;
                tech.PreItem = new int[0];
                // Left empty when no prerequisite was found; PreloadTech looks for PreTechs ==
                // null or Length == 0 to decide whether to try again.
                tech.PreTechs = prereq > 0 ? new int[] { prereq } : new int[0];
                tech.PreTechsImplicit = new int[0];
                tech.PreTechsMax = false;
                // 研究材料：电磁 / 能量 / 结构矩阵
                tech.Items = new int[] { 6001, 6002, 6003 };
                // Cloned so that later changes to this tech's array do not write back into the
                // shared C.TechItemPoints.
                tech.ItemPoints = (int[])C.TechItemPoints.Clone();
                // Also feeds TechCostText and the per-station estimate in PreloadTech, which both
                // divide by 3600 in integer math.
                tech.HashNeeded = C.TechHashNeeded;
                // This must equal recipe.ID; UnlockRecipe also adds C.RecipeId directly.
                tech.UnlockRecipes = new int[] { C.RecipeId };
                tech.UnlockFunctions = new int[0];
                tech.UnlockValues = new double[0];
                tech.AddItems = new int[0];
                tech.AddItemCounts = new int[0];
                tech.PropertyOverrideItems = new int[0];
                tech.PropertyItemCounts = new int[0];
                // Chosen by FindTechSpot before Tech is set, so the occupancy check here cannot
                // skip this node; it is not yet in the table anyway.
                tech.Position = pos;
                // 图标在预加载时挂上
                tech.IconPath = "";
                tech.IconTag = "";

                // Assigned before PreAddProto, so TechOccupied skips this very object and FindTech
                // can return it once it is in the table.
                Tech = tech;
                LDBTool.PreAddProto(tech);
                // Checked straight after PreAddProto because, per the note on EnforceTechId,
                // LDBTool's config can replace the ID during that call.
                EnforceTechId(tech);

                // The page is derived only from the ID: 1 when it is 2000 or above, otherwise 0.
                Plugin.Log.LogInfo("科技注册: id=" + tech.ID + "（页 " + (tech.ID >= 2000 ? 1 : 0) + "） 前置=" + prereq
                    + (gasGiant != null ? "（" + gasGiant.Name + "）" : "（未找到气态行星开采，退回独立科技）")
                    + " 位置=(" + pos.x + "," + pos.y + ")"
                    + (gasGiant != null ? " 前置位置=(" + gasGiant.Position.x + "," + gasGiant.Position.y + ")" : "")
                    + " 图标=" + (tech.IconPath.Length > 0 ? tech.IconPath : "（本站自绘，Preload 后写入）"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("科技注册失败: " + e);
            }
        }

        // LDBTool 的配置会用缓存的旧值覆盖 PreAddProto 写进去的 ID —— 强制改回 C.TechId，并改写配置项。
        private static void EnforceTechId(TechProto tech)
        {
            // Does nothing when the ID already matches. For example, if the tech came back with ID
            // 2050, the ID is reset to C.TechId, a warning is logged, and the LDBTool config entry
            // stored under the tech's name is rewritten.
            if (tech == null || tech.ID == C.TechId) return;
            int bad = tech.ID;
            tech.ID = C.TechId;
            Plugin.Log.LogWarning("科技 ID 被 LDBTool 配置改成 " + bad + "（≥2000 会落到升级页，且后续按 " + C.TechId + " 找不到它），已强制改回 " + C.TechId);
            RewriteLdbToolCustomId(tech.Name, C.TechId);
        }

        // LDBTool 把自定义原型的 ID 存在配置项里（IDDict），下次启动会拿它覆盖；把对应配置项改成 want。
        private static void RewriteLdbToolCustomId(string name, int want)
        {
            try
            {
                // Reads LDBTool's static IDDict field by reflection (GetValue(null) because it is
                // static) and treats it as a sequence of dictionaries keyed by proto name.
                System.Collections.IEnumerable set = HarmonyLib.AccessTools.Field(typeof(xiaoye97.LDBTool), "IDDict")?.GetValue(null) as System.Collections.IEnumerable;
                // With no field or no name there is nothing to match, so only a warning is written
                // and the stored ID stays as it was.
                if (set == null || string.IsNullOrEmpty(name)) { Plugin.Log.LogWarning("改 LDBTool 配置: 找不到 IDDict，配置里可能还留着旧 ID"); return; }
                // Every inner dictionary that holds the name and maps it to a ConfigEntry<int> is
                // updated, not just the first one found.
                foreach (object o in set)
                {
                    var dict = o as System.Collections.IDictionary;
                    // Dictionaries that are not IDictionary or do not contain this name are
                    // skipped, so entries for other protos are never touched.
                    if (dict == null || !dict.Contains(name)) continue;
                    var cfg = dict[name] as BepInEx.Configuration.ConfigEntry<int>;
                    if (cfg == null) continue;
                    cfg.Value = want;
                    Plugin.Log.LogInfo("已把 LDBTool 配置项 " + name + " 改回 " + want + "（下次启动就不会再覆盖了）");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("改 LDBTool 配置失败（不影响本次运行）: " + e.Message); }
        }

        // 读档后 techStates 里可能没有本科技的状态，这里补一条：
        // 旧 ID 3996 的科技已解锁时把解锁状态迁过来，否则按当前等级的 hash 需求新建一条未解锁状态。
        public static void EnsureTechState(GameHistoryData h = null)
        {
            try
            {
                // With no argument it works on the current GameMain.history; PreloadTech calls it
                // that way, and history may not exist yet at that point.
                if (h == null) h = GameMain.history;
                // Prefers the cached Tech without checking that it is still in the table; FindTech
                // is used only when Tech is null.
                var tech = Tech ?? FindTech();
                if (h == null || h.techStates == null || tech == null) return;
                int id = tech.ID;
                // Only IDs from 1 to 11999 get a state; anything else returns without change.
                if (id <= 0 || id >= 12000) return;
                // An existing state is never replaced, so repeated calls after the first add
                // nothing.
                if (h.techStates.ContainsKey(id)) return;
                // 旧 ID 的科技在存档里已解锁 —— 把解锁状态迁过来
                if (id != 3996 && h.techStates.ContainsKey(3996) && h.techStates[3996].unlocked)
                {
                    h.techStates[id] = new TechState(true, tech.MaxLevel, tech.MaxLevel, 0,
                        0, 0) { unlockTick = GameMain.gameTick };
                    Plugin.Log.LogInfo("科技状态迁移: 旧 ID " + 3996 + " 已解锁 → 新 ID " + id);
                }
                else
                {
                    // Otherwise adds a locked state at tech.Level, with the hash required for that
                    // level taken from GetHashNeeded.
                    h.techStates[id] = new TechState(false, tech.Level, tech.MaxLevel, 0,
                        tech.GetHashNeeded(tech.Level), 0);
                    Plugin.Log.LogInfo("科技状态补建: id=" + id + " 需要 hash=" + tech.GetHashNeeded(tech.Level));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("补建科技状态失败: " + e.Message); }
        }

        /// <summary>确保科技派生数组（preTechArray/postTechArray/unlockRecipeArray/itemArray）已构建，
        /// 缺了就补跑一次 Preload / Preload2。</summary>
        public static void EnsureTechArrays(TechProto proto)
        {
            // A null proto is ignored, and the tech is left alone when all four derived arrays
            // already exist.
            if (proto == null) return;
            if (proto.preTechArray != null && proto.postTechArray != null
                && proto.unlockRecipeArray != null && proto.itemArray != null) return;
            try
            {
                Plugin.Log.LogWarning("科技 " + proto.ID + " 的派生数组缺失（Preload2 没跑过），补一次");
                // Preload runs before Preload2, the same order RebuildTechs uses for the whole
                // table.
                proto.Preload();
                proto.Preload2();
            }
            catch (Exception e) { Plugin.Log.LogError("补跑 TechProto.Preload2 失败: " + e); }
        }

        // ---------- 科技 ID / 位置 / 前置 / 图标 ----------

        /// <summary>科技 ID 不在 [1000,1999]、已被占用或被星环保留时，从 1999 往下到 1900 挑一个空位。</summary>
        private static void PickFreeTechId()
        {
            // Keeps C.TechId when it lies in 1000 to 1999, no tech in the table uses it and
            // OrbitalRingCompat does not reserve it.
            int cur = C.TechId;
            if (cur < 2000 && cur >= 1000 && !TechExists(cur) && !OrbitalRingCompat.TechIdReserved(cur)) return;
            // Scans from C.TechIdMax down to C.TechIdMin and writes the first free ID back into
            // C.TechId, so every later lookup by C.TechId follows the change.
            for (int id = C.TechIdMax; id >= C.TechIdMin; id--)
            {
                if (!TechExists(id) && !OrbitalRingCompat.TechIdReserved(id))
                {
                    Plugin.Log.LogWarning("科技 ID " + cur + " 已被占用（或落在星环的 1900~1992 区间），改用 " + id);
                    C.TechId = id;
                    return;
                }
            }
            // When every ID in the range is taken, C.TechId keeps its old value and only an error
            // is logged.
            Plugin.Log.LogError("科技 ID 区间 " + C.TechIdMin + "~" + C.TechIdMax + " 全被占用，本站科技可能与别的 mod 冲突");
        }

        /// <summary>
        /// A table that is not loaded yet reports every ID as free, so early in loading the first
        /// check in PickFreeTechId can pass on the ID alone.
        /// </summary>
        private static bool TechExists(int id)
        {
            var set = LDB.techs;
            if (set == null || set.dataArray == null) return false;
            for (int i = 0; i < set.dataArray.Length; i++)
                if (set.dataArray[i] != null && set.dataArray[i].ID == id) return true;
            return false;
        }

        /// <summary>「气态行星开采」的科技 ID（按键名与显示名识别）；找不到返回 0。</summary>
        private static int FindGasGiantTechId()
        {
            // Returns the ID of the first table entry, in array order, whose key name or display
            // name contains one of the substrings; 0 when the table is missing or nothing matches.
            var set = LDB.techs;
            if (set == null || set.dataArray == null) return 0;
            for (int i = 0; i < set.dataArray.Length; i++)
            {
                TechProto t = set.dataArray[i];
                // Skips this mod's own tech so it can never be chosen as its own prerequisite.
                if (t == null || t.ID == C.TechId) continue;
                string key = t.name ?? "";
                string disp = t.Name ?? "";
                if (key.Contains("气态行星") || disp.Contains("Gas Giant")
                    || key.Contains("Gas Giant") || disp.Contains("Gas Giants"))
                    return t.ID;
            }
            return 0;
        }

        /// <summary>在 origin 附近找一个没被占的位置；装了创世之书时走密排树的找法。</summary>
        private static UnityEngine.Vector2 FindTechSpot(UnityEngine.Vector2 origin)
        {
            // ModCompat.HasGenesis chooses the row-end search for that tree layout; otherwise the
            // vanilla search around the origin is used.
            return ModCompat.HasGenesis ? FindGenesisTechSpot(origin) : FindVanillaTechSpot(origin);
        }

        /// <summary>原版科技树：同行左右各试 8 格（间距 4），再在右侧一列上下各试 4 格。</summary>
        private static UnityEngine.Vector2 FindVanillaTechSpot(UnityEngine.Vector2 origin)
        {
            // Tries the same row first, alternating right then left at steps of 4. From origin
            // (10,20) the order is (14,20), (6,20), (18,20), (2,20), and so on out to 32 units.
            var set = LDB.techs;
            for (int i = 1; i <= 8; i++)
            {
                UnityEngine.Vector2 p = new UnityEngine.Vector2(origin.x + 4 * i, origin.y);
                if (!TechOccupied(set, p, null)) return p;
                UnityEngine.Vector2 q = new UnityEngine.Vector2(origin.x - 4 * i, origin.y);
                if (!TechOccupied(set, q, null)) return q;
            }
            // Then tries the column 4 units to the right, below before above: (14,16), (14,24),
            // (14,12), (14,28) for the same origin, out to 16 units.
            for (int j = 1; j <= 4; j++)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    UnityEngine.Vector2 p = new UnityEngine.Vector2(origin.x + 4, origin.y + s * 4 * j);
                    if (!TechOccupied(set, p, null)) return p;
                }
            }
            // When every candidate is taken it returns the origin itself, which sits on the
            // prerequisite node.
            return new UnityEngine.Vector2(origin.x, origin.y);
        }

        /// <summary>创世之书密排树：沿 origin 所在行向两侧找到已占节点的端点，取端点外的空位；
        /// 整行都占满时再试相邻的行。</summary>
        private static UnityEngine.Vector2 FindGenesisTechSpot(UnityEngine.Vector2 origin)
        {
            // With no tech table the origin is returned unchanged.
            var set = LDB.techs;
            if (set == null || set.dataArray == null) return origin;
            float row = origin.y;
            float maxX = origin.x;                  // 往右最远的已占端点
            // Steps right 4 units at a time while the next spot is occupied, at most 16 steps;
            // maxX ends on the last occupied spot. With origin x=0 and nodes at 4 and 8, it stops
            // with maxX=8.
            for (int k = 0; k < 16; k++)
            {
                UnityEngine.Vector2 p = new UnityEngine.Vector2(maxX + 4f, row);
                if (!TechOccupied(set, p, null)) break;
                maxX = p.x;
            }
            float minX = origin.x;                  // 往左最远的已占端点
            // The same walk to the left, leaving minX on the last occupied spot on that side.
            for (int k = 0; k < 16; k++)
            {
                UnityEngine.Vector2 p = new UnityEngine.Vector2(minX - 4f, row);
                if (!TechOccupied(set, p, null)) break;
                minX = p.x;
            }
            UnityEngine.Vector2 pr = new UnityEngine.Vector2(maxX + 4f, row);
            // In the example above this tests (12,row) and returns it; it is only still occupied
            // if the walk used all 16 steps.
            if (!TechOccupied(set, pr, null)) return pr;
            UnityEngine.Vector2 pl = new UnityEngine.Vector2(minX - 4f, row);
            if (!TechOccupied(set, pl, null)) return pl;
            // 整行挤满：试上下相邻的行
            for (int j = 1; j <= 8; j++)
            {
                UnityEngine.Vector2 below = new UnityEngine.Vector2(origin.x + 4f, row - 4 * j);
                if (!TechOccupied(set, below, null)) return below;
                UnityEngine.Vector2 above = new UnityEngine.Vector2(origin.x + 4f, row + 4 * j);
                if (!TechOccupied(set, above, null)) return above;
            }
            // As in the vanilla search, a completely full neighbourhood returns the origin.
            return new UnityEngine.Vector2(origin.x, origin.y);
        }

        private static bool TechOccupied(ProtoSet<TechProto> set, UnityEngine.Vector2 p, TechProto skip)
        {
            // A missing table counts every spot as free.
            if (set == null || set.dataArray == null) return false;
            TechProto[] arr = set.dataArray;
            for (int m = 0; m < arr.Length; m++)
            {
                TechProto o = arr[m];
                // The cached Tech is always skipped as well as the skip argument, so this mod's
                // node never blocks a spot for itself.
                if (o == null || o == skip || o == Tech) continue;
                // Any other node closer than 3.5 units counts as occupying the spot, which is less
                // than the 4-unit step the searches use between candidates.
                if (UnityEngine.Vector2.Distance(o.Position, p) < 3.5f) return true;
            }
            return false;
        }

        /// <summary>取本 mod 的科技原型（缓存引用仍在表里时优先，否则按 ID 扫表）。</summary>
        public static TechProto FindTech()
        {
            // The cached instance is used only if that exact object is still in LDB.techs;
            // otherwise the first tech with ID C.TechId is returned, or null.
            if (Tech != null && InTechTable(Tech)) return Tech;
            return FindInSet(LDB.techs, C.TechId, t => t.ID == C.TechId);
        }

        private static bool InTechTable(TechProto t)
        {
            TechProto[] arr = LDB.techs == null ? null : LDB.techs.dataArray;
            if (arr == null) return false;
            // Compares references, so a different object with the same ID does not count.
            for (int k = 0; k < arr.Length; k++) if (ReferenceEquals(arr[k], t)) return true;
            return false;
        }

        /// <summary>
        /// Runs in this order: ID check, index repair, duplicate-ID handling, prerequisite retry,
        /// layout check, full tech-table rebuild, icon, save state, IsLabTech check. The rebuild
        /// runs after every ID and position change, so the tree links are built from final values.
        /// </summary>
        private static void PreloadTech(TechProto tech)
        {
            if (tech == null) { Plugin.Log.LogError("科技预加载: 表里找不到本 mod 的科技（ID " + C.TechId + "）"); return; }
            try
            {
                EnforceTechId(tech);
                // Rebuilds dataIndices so that Select, used below for the prerequisite, finds
                // protos by their current IDs.
                RepairIndices(LDB.techs, "科技");
                // 表里出现多个同 ID 的科技时，本 mod 换一个空号
                int dupes = 0;
                TechProto[] tdata = LDB.techs.dataArray;
                // Counts every non-null tech with this ID, including this one, so a count above 1
                // means another mod uses the same ID.
                for (int i = 0; i < tdata.Length; i++) if (tdata[i] != null && tdata[i].ID == tech.ID) dupes++;
                if (dupes > 1)
                {
                    int id = tech.ID;
                    // This tech is excluded by reference, so the search only avoids IDs held by
                    // other techs.
                    int alt = PickAltTechId(tech);
                    if (alt > 0)
                    {
                        tech.ID = alt;
                        // C.TechId is updated too, because FindTech, PickFreeTechId and
                        // UnlockRecipe all look the tech up through C.TechId.
                        C.TechId = alt;
                        // The dictionary is keyed by ID, so after a renumber it must be repaired
                        // again or the old entry would point at this tech.
                        RepairIndices(LDB.techs, "科技");       // 改 ID 后重建 dataIndices
                        Plugin.Log.LogWarning("科技 ID 冲突: " + id + " 在表里出现了 " + dupes + " 次（别的 mod 也占了），本 mod 改用 " + alt);
                    }
                    else Plugin.Log.LogError("科技 ID 冲突: " + id + " 在表里出现了 " + dupes + " 次（别的 mod 也占了），没有空号可换，节点可能显示异常");
                }
                // Only runs when registration found no prerequisite; a tech that already has one
                // keeps its PreTechs and position here.
                if (tech.PreTechs == null || tech.PreTechs.Length == 0)
                {
                    // 注册时还没找到前置，这里再找一次，并以前置为基点重算位置
                    int prereq = FindGasGiantTechId();
                    TechProto prereqProto = prereq > 0 ? LDB.techs.Select(prereq) : null;
                    if (prereq > 0)
                    {
                        tech.PreTechs = new int[] { prereq };
                        // The position is recomputed around the prerequisite, because the (0,0)
                        // fallback from RegisterTech is not tied to it.
                        tech.Position = prereqProto != null ? FindTechSpot(prereqProto.Position) : tech.Position;
                        // The icon path and tag are copied from the prerequisite only when still
                        // empty, which they are after RegisterTech.
                        if (prereqProto != null && string.IsNullOrEmpty(tech.IconPath)) tech.IconPath = prereqProto.IconPath;
                        if (prereqProto != null && string.IsNullOrEmpty(tech.IconTag)) tech.IconTag = prereqProto.IconTag;
                        Plugin.Log.LogInfo("科技前置补齐: 挂到 " + prereq + "（" + (prereqProto != null ? prereqProto.Name : "?") + "）位置=(" + tech.Position.x + "," + tech.Position.y + ")");
                    }
                    else Plugin.Log.LogWarning("科技前置补齐: 仍然找不到「气态行星开采」，本科技保持独立");
                }
                // Only acts when the table holds more than 144 techs; see ResolveTechLayout.
                ResolveTechLayout(tech);
                RebuildTechs();                   // 整表重跑 Preload / Preload2，补齐所有科技的连线
                ApplyTechIcon(tech);
                // Adds a state for the tech when a save's history is already loaded; without
                // history it returns at once.
                EnsureTechState(null);
                // Checked after the rebuild, so the logged value below is the final one.
                if (!tech.IsLabTech)
                {   // 本科技必须 IsLabTech=true，否则研究站不研究它
                    tech.IsLabTech = true;
                    Plugin.Log.LogWarning("科技 " + tech.ID + " 的 IsLabTech 不是 true，已强制改回 —— 否则研究站不会研究它（进度恒 0%）");
                }
                Plugin.Log.LogInfo("科技预加载完成: " + tech.ID + "「" + tech.name + "」 页=" + tech.page
                    + " 位置=(" + tech.Position.x + "," + tech.Position.y + ") 布局=" + (ModCompat.HasGenesis ? "创世之书（密排网格·接行端点）" : "原版（同行 ±8 格）")
                    + " 前置=" + Len(tech.preTechArray) + " 后置=" + Len(tech.postTechArray)
                    + " 解锁配方=" + Len(tech.unlockRecipeArray) + " 研究材料=" + Len(tech.itemArray) + " 研究站可研究=" + (tech.IsLabTech ? "是" : "否")
                    + " hash=" + tech.HashNeeded + " 材料数量=" + TechCostText(tech)
                    + " 单站约=" + (tech.HashNeeded / 3600) + "分 图标=" + (tech.iconSprite != null ? "ok" : "空")
                    + " 树线=" + DescribeTreeLine(tech));
            }
            catch (Exception e) { Plugin.Log.LogError("科技预加载失败: " + e); }
        }

        /// <summary>科技表比原版大（装了别的 mod）时检查本科技的位置：与别的节点重叠，
        /// 或离前置不是相邻格（创世之书：不在同一行；原版：距离既不是 4 也不是 5.66），就以前置为基点重新找位置。</summary>
        private static void ResolveTechLayout(TechProto tech)
        {
            // Does nothing without a tech table, and skips the check when the table has 144 or
            // fewer non-null techs.
            if (tech == null || LDB.techs == null || LDB.techs.dataArray == null) return;
            if (CountTechs(LDB.techs.dataArray) <= 144) return;
            try
            {
                // Only the first prerequisite is used as the reference point.
                TechProto firstPrereq = tech.PreTechs != null && tech.PreTechs.Length > 0 ? LDB.techs.Select(tech.PreTechs[0]) : null;
                // Passes the tech as skip, so its own node is not counted against its current
                // spot.
                bool occupied = TechOccupied(LDB.techs, tech.Position, tech);
                bool genesis = ModCompat.HasGenesis;
                bool offTree = false;
                if (firstPrereq != null)
                {
                    if (genesis)
                    {
                        // Example: prerequisite at y=8 and tech at y=12 differ by 4, more than 1,
                        // so the tech counts as off the tree.
                        offTree = Mathf.Abs(firstPrereq.Position.y - tech.Position.y) > 1f;      // 密排树里只有同行算接在一起
                    }
                    else
                    {
                        float dist = UnityEngine.Vector2.Distance(firstPrereq.Position, tech.Position);
                        // Example: prerequisite at (0,0) and tech at (4,4) are 5.657 apart, within
                        // 0.6 of 5.66, so it stays; a tech at (8,0) is 8 away and gets moved.
                        offTree = Mathf.Abs(dist - 4f) > 0.5f && Mathf.Abs(dist - 5.66f) > 0.6f;   // 原版：正邻 4 格或斜邻 5.66 格
                    }
                }
                if (!occupied && !offTree) return;
                UnityEngine.Vector2 before = tech.Position;
                UnityEngine.Vector2 origin = firstPrereq != null ? firstPrereq.Position : tech.Position;
                tech.Position = FindTechSpot(origin);
                // If the search returns the same spot (within 0.01), the move is abandoned and a
                // warning explains why.
                if (UnityEngine.Vector2.Distance(before, tech.Position) < 0.01f)
                {
                    Plugin.Log.LogWarning("科技布局: " + tech.ID + " 位置 (" + before.x + "," + before.y + ") 既不重叠也没法再挪（"
                        + (genesis ? "创世之书布局下同行已满" : "周边都被占") + "），保持不动");
                    return;
                }
                Plugin.Log.LogWarning("科技布局: " + tech.ID + " (" + before.x + "," + before.y + ") "
                    + (occupied ? "与其它 mod 的节点重叠" : "离前置太远（前置被挪到 (" + origin.x + "," + origin.y + ")）")
                    + " → 改到 (" + tech.Position.x + "," + tech.Position.y + ")"
                    + (genesis ? "（创世之书布局：接在前置所在行的端点）" : ""));
            }
            catch (Exception e) { Plugin.Log.LogWarning("科技布局检查失败（保持原坐标）: " + e.Message); }
        }

        /// <summary>
        /// Skips null slots, so the 144 threshold counts real techs rather than the array length.
        /// </summary>
        private static int CountTechs(TechProto[] data)
        {
            int n = 0; for (int i = 0; i < data.Length; i++) if (data[i] != null) n++;
            return n;
        }

        /// <summary>ID 冲突时找一个没人用的备用 ID（从 1999 往下扫到 1900）。</summary>
        private static int PickAltTechId(TechProto self)
        {
            var set = LDB.techs;
            if (set == null || set.dataArray == null) return 0;
            for (int id = C.TechIdMax; id >= C.TechIdMin; id--)            // 留在 1900~1999，不被升级页吃掉
            {
                // Reserved IDs are skipped before any table scan.
                if (OrbitalRingCompat.TechIdReserved(id)) continue;
                bool used = false;
                foreach (TechProto t in set.dataArray)
                {
                    if (t == null || ReferenceEquals(t, self)) continue;
                    if (t.ID == id) { used = true; break; }
                }
                if (!used) return id;
            }
            return 0;
        }

        /// <summary>对科技整表做一遍 OnAfterDeserialize、修索引，再逐条 Preload / Preload2。
        /// 逐条 try/catch，单个科技失败不影响整张树。</summary>
        private static void RebuildTechs()
        {
            var set = LDB.techs;
            if (set == null || set.dataArray == null) return;
            // A failure here is only logged, and the index repair and both passes still run.
            try { set.OnAfterDeserialize(); }
            catch (Exception e) { Plugin.Log.LogWarning("科技表 OnAfterDeserialize 失败: " + e.Message); }
            RepairIndices(set, "科技");
            TechProto[] arr = set.dataArray;
            // Separate counters for each pass: p1 and p2 count successes, and e1 and e2 count
            // failures, each logging at most its first three.
            int p1 = 0, p2 = 0, e1 = 0, e2 = 0;       // 失败计数（只打前 3 条日志，剩下的只汇总）
            for (int i = 0; i < arr.Length; i++)
            {
                TechProto t = arr[i];
                if (t == null) continue;
                try  { t.Preload();  p1++; }
                catch (Exception e) { e1++; if (e1 <= 3) Plugin.Log.LogWarning("科技 " + t.ID + ".Preload 失败: " + e.Message); }
            }
            for (int i = 0; i < arr.Length; i++)
            {
                TechProto t = arr[i];
                if (t == null) continue;
                try  { t.Preload2(); p2++; }
                catch (Exception e) { e2++; if (e2 <= 3) Plugin.Log.LogWarning("科技 " + t.ID + ".Preload2 失败: " + e.Message); }
            }
            Plugin.Log.LogInfo("科技整表预加载: Preload " + p1 + " 个 / Preload2 " + p2 + " 个（表长 " + arr.Length + "，失败 " + e1 + "/" + e2 + "）");
        }

        /// <summary>把本 mod 建筑的图标挂到科技节点上。</summary>
        private static void ApplyTechIcon(TechProto tech)
        {
            // Nothing happens when the private field accessor is missing.
            if (tech == null || _techIconRef == null) return;
            try
            {
                // Makes sure the item has its generated sprite before it is read, so the tech node
                // shows the same picture as the building.
                EnsureIcon();
                ItemProto item = FindItem();
                Sprite s = item != null ? item.iconSprite : null;
                if (s == null) { Plugin.Log.LogWarning("科技图标: 建筑图标还是空的，节点会退回默认图标"); return; }
                // Writes straight into TechProto's private _iconSprite through the field
                // reference.
                _techIconRef(tech) = s;
            }
            catch (Exception e) { Plugin.Log.LogWarning("科技图标设置失败: " + e.Message); }
        }

        /// <summary>诊断科技树连线：列出每个前置的后置数、是否包含本科技、距离以及是否同行。</summary>
        private static string DescribeTreeLine(TechProto tech)
        {
            // For each prerequisite it reports that node's postTechArray length, a check mark when
            // this tech appears there, the distance to one decimal place, and whether the rows
            // differ by no more than 1 unit.
            if (tech == null || tech.preTechArray == null || tech.preTechArray.Length == 0) return "无前置（独立节点，本来就没有线）";
            string s = "";
            for (int i = 0; i < tech.preTechArray.Length; i++)
            {
                TechProto pre = tech.preTechArray[i];
                if (pre == null) continue;
                // A missing postTechArray is treated as empty, so it shows as 0 with a cross.
                TechProto[] back = pre.postTechArray ?? new TechProto[0];
                bool listed = false;
                for (int j = 0; j < back.Length; j++) if (back[j] != null && back[j].ID == tech.ID) { listed = true; break; }
                if (s.Length > 0) s += " / ";
                s += pre.ID + ":后置=" + back.Length + (listed ? "✓" : "✗") + " 格距=" + UnityEngine.Vector2.Distance(pre.Position, tech.Position).ToString("0.#")
                    + (Mathf.Abs(pre.Position.y - tech.Position.y) <= 1f ? " 同行" : " 跨行(无线)");
            }
            return s;
        }

        private static string TechCostText(TechProto tech)
        {
            // Returns "无" when there are no item points, so the log always has a value.
            if (tech == null || tech.ItemPoints == null || tech.ItemPoints.Length == 0) return "无";
            var sb = new StringBuilder();
            for (int i = 0; i < tech.ItemPoints.Length; i++)
            {
                if (i > 0) sb.Append('/');
                // Integer arithmetic, so values are truncated; for example HashNeeded 36000 with
                // 20 points gives 36000*20/3600 = 200.
                sb.Append(tech.HashNeeded * tech.ItemPoints[i] / 3600);
            }
            return sb.ToString();
        }

        /// <summary>修索引、挑格子、补图标，再对本 mod 的模型 / 物品 / 配方 / 科技做预加载。</summary>
        public static void PreloadAll()
        {
            // Runs once: after _preloaded is set, later calls return here.
            if (_preloaded) return;
            if (!Registered) return;   // 我们根本没注册过

            var items = LDB.items;
            var models = LDB.models;
            var recipes = LDB.recipes;
            // Any missing table returns before the flag is set, so a later call can try again.
            if (items == null || items.dataArray == null ||
                models == null || models.dataArray == null ||
                recipes == null || recipes.dataArray == null) return;

            // 缓存引用必须仍在 LDB 表里才算数，否则按 ID 重扫
            ModelProto model = FindModel();
            ItemProto item = FindItem();
            RecipeProto recipe = FindRecipe();
            // The same holds if any of the three protos is not in the tables yet.
            if (model == null || item == null || recipe == null) return;

            // Set before the work below, so a step that throws later is not repeated by another
            // call.
            _preloaded = true;
            Plugin.Log.LogInfo("开始预加载 mod proto…");

            // ---------- 先修索引表 ----------
            RepairIndices(items, "物品");
            RepairIndices(recipes, "配方");
            RepairIndices(models, "模型");

            // Fresh lookups are passed so that the cell is written onto the objects that are in
            // the tables.
            FixGridCell(FindItem(), FindRecipe());

            // Patch_ModelArray.Ensure is called both before and after model.Preload.
            Patch_ModelArray.Ensure();

            if (model != null)
            {
                try  { model.Preload(); }
                catch (Exception e) { Plugin.Log.LogError("ModelProto.Preload 失败: " + e); }
            }

            Patch_ModelArray.Ensure();

            // Ingredients are swapped for real IDs before recipe.Preload runs, so the preloaded
            // recipe sees the resolved items.
            RecipeProto run = FindRecipe();
            ResolveRecipeItems(run);

            ItemProto it = FindItem();
            if (it != null)
            {
                // Normally a no-op because the icon was drawn at registration; it draws one only
                // when this instance has no sprite.
                ApplyIcon(it);
                try
                {
                    // Preload gets the item's position in dataArray, found by reference.
                    it.Preload(IndexOf(items.dataArray, it));
                    Plugin.Log.LogInfo("ItemProto 预加载完成: index=" + it.index + " buildIndex=" + it.BuildIndex + " gridIndex=" + it.GridIndex + " canBuild=" + it.CanBuild + " prefabDesc=" + (it.prefabDesc != null ? "ok" : "null"));
                }
                catch (Exception e) { Plugin.Log.LogError("ItemProto.Preload 失败: " + e); }
            }
            if (run != null)
            {
                try  { run.Preload(IndexOf(recipes.dataArray, run)); }
                catch (Exception e) { Plugin.Log.LogError("RecipeProto.Preload 失败: " + e); }

                // 建造栏落点
                if (it != null) it.BuildIndex = ResolveBuildIndex(it);
                Plugin.Log.LogInfo("配方/物品落位: 建造栏=" + (it == null ? (int?)null : it.BuildIndex) + " 制造窗口格子=" + (run != null ? run.GridIndex : 0) + " 图标=" + (run?.iconSprite != null ? "ok" : "MISSING"));
            }

            // The tech goes last, after the item exists, because ApplyTechIcon copies the item's
            // sprite.
            PreloadTech(FindTech());
            // Logging errors from OrbitalRingCompat are caught here so they cannot stop the
            // closing log line.
            try { OrbitalRingCompat.LogState(); } catch (Exception e) { Plugin.Log.LogWarning("星环兼容日志失败: " + e.Message); }
            Plugin.Log.LogInfo("mod proto 预加载完成");
        }

        /// <summary>校正 dataIndices：删掉指错的条目，补齐缺项。</summary>
        private static void RepairIndices<T>(ProtoSet<T> set, string tag) where T : Proto
        {
            // Works on the private dataIndices dictionary of ProtoSet<T>, read by reflection; a
            // null dictionary is replaced with an empty one.
            if (set == null || set.dataArray == null) return;
            try
            {
                var fi = HarmonyLib.AccessTools.Field(typeof(ProtoSet<T>), "dataIndices");
                if (fi == null) { Plugin.Log.LogWarning("修索引: 找不到 dataIndices 字段（" + tag + "）"); return; }
                var map = fi.GetValue(set) as System.Collections.Generic.Dictionary<int, int>;
                if (map == null) { map = new System.Collections.Generic.Dictionary<int, int>(); fi.SetValue(set, map); }

                T[] data = set.dataArray;

                // 1) 清除指向越界、空位或别的 ID 的条目
                var stale = new System.Collections.Generic.List<int>();
                foreach (var kv in map)
                {
                    int i = kv.Value;
                    // An entry is stale when its index is out of range, points at an empty slot,
                    // or points at a proto with a different ID; for example 5→3 is dropped when
                    // data[3].ID is 7.
                    if (i < 0 || i >= data.Length || data[i] == null || data[i].ID != kv.Key) stale.Add(kv.Key);
                }
                // Keys are removed after the loop, because removing during the foreach over the
                // dictionary is not allowed.
                for (int k = 0; k < stale.Count; k++) map.Remove(stale[k]);
                int removedStale = stale.Count;
                // 2) 补齐缺项索引（dataArray 非 null 但字典里没有或指错的条目）
                int added = 0;
                for (int m = 0; m < data.Length; m++)
                {
                    var p = data[m];
                    if (p == null) continue;
                    int id = p.ID;
                    int existing;
                    // Each non-null proto's ID is mapped to its index; when two protos share an
                    // ID, the later index wins, and every such overwrite is counted as added.
                    if (!map.TryGetValue(id, out existing) || existing != m) { map[id] = m; added++; }
                }
                Plugin.Log.LogInfo("修索引[" + tag + "]: 表长=" + data.Length + " 原有错位=" + removedStale + " 重写/新增=" + added);
            }
            catch (Exception e) { Plugin.Log.LogWarning("修索引[" + tag + "] 失败: " + e.Message); }
        }

        // ---------- gridIndex：制造窗口格子 ----------
        /// <summary>GridIndex = 2000 + 行*100 + 列（行 1~8、列 1~14）。物品表和配方表都算占用；
        /// 装了星环时先试 C.GridIndex 这一格，否则从最下一行往上找第一个空格。</summary>
        private static void FixGridCell(ItemProto item, RecipeProto recipe)
        {
            try
            {
                if (LDB.items == null || LDB.items.dataArray == null) return;
                if (LDB.recipes == null || LDB.recipes.dataArray == null) return;

                // ---------- 按实际占用找空格（不硬编码） ----------
                var used = new bool[8, 14];                       // [行-1, 列-1]
                Mark(LDB.items.dataArray, used, item);
                Mark(LDB.recipes.dataArray, used, recipe);
                MarkReservedGrid(used);                           // 星环保留的格子也算占用

                bool genesis = ModCompat.HasGenesis;
                bool ring = ModCompat.HasOrbitalRing;
                // With ModCompat.HasGenesis only 7 rows are searched; otherwise all 8.
                int maxRow = genesis ? 7 : 8;
                int maxCol = 14;
                int r = -1, c = -1;
                int free = 0;
                bool fixedCell = false;
                if (ring)
                {
                    // Decodes C.GridIndex into zero-based row and column: 2312 gives fr = 312/100
                    // - 1 = 2 and fc = 12 - 1 = 11.
                    int fr = (C.GridIndex - 2000) / 100 - 1;
                    int fc = C.GridIndex % 100 - 1;
                    // The fixed cell is used only when OrbitalRing is present, the cell is inside
                    // the searched rows and columns, and nobody holds it.
                    fixedCell = fr >= 0 && fr < maxRow && fc >= 0 && fc < maxCol && !used[fr, fc];
                    if (fixedCell) { r = fr; c = fc; }
                }
                // Scans from the lowest searched row upward and left to right; r stays on the
                // fixed cell or the first free one, while free counts all empty cells.
                for (int row = maxRow - 1; row >= 0; row--)
                {
                    for (int col = 0; col < maxCol; col++)
                    {
                        if (used[row, col]) continue;
                        free++;
                        if (r < 0) { r = row; c = col; }
                    }
                }
                // With no free cell, GridIndex on both protos keeps its previous value.
                if (r < 0)
                {
                    Plugin.Log.LogError("制造窗口格子全满（行 1~" + maxRow + " 列 1~" + maxCol + "），无处安放");
                    return;
                }
                // Re-encodes the cell: row index 7 and column index 0 give 2000 + 8*100 + 1 =
                // 2801.
                int gridIndex = 2000 + (r + 1) * 100 + (c + 1);
                if (item != null) item.GridIndex = gridIndex;
                // Item and recipe receive the same cell.
                if (recipe != null) recipe.GridIndex = gridIndex;

                var map = new StringBuilder();
                // The logged map always shows all 8 rows, even when only 7 were searched.
                for (int row = 0; row < 8; row++)
                {
                    map.Append("\n  行" + (row + 1) + ": ");
                    for (int col = 0; col < 14; col++) map.Append(used[row, col] ? 'o' : '.');
                }

                Plugin.Log.LogInfo("制造窗口格子: 落在 行" + (r + 1) + " 列" + (c + 1) + " → GridIndex=" + gridIndex + "（该页空格 " + free + " 个·行上限 " + maxRow
                    + "·创世之书=" + (genesis ? "有" : "无") + (fixedCell ? "·用星环固定格" : "·按实际占用扫描") + "）" + map);
            }
            catch (Exception e) { Plugin.Log.LogWarning("挑格子失败: " + e.Message); }
        }

        private static void MarkReservedGrid(bool[,] used)
        {
            // Without OrbitalRingCompat.Present no cells are reserved.
            if (!OrbitalRingCompat.Present) return;
            var reserved = OrbitalRingCompat.ReservedGridCellList;
            for (int i = 0; i < reserved.Count; i++)
            {
                int gi = reserved[i];
                // Only page-2 indices are decoded: 2514 gives row index 4 and column index 13.
                if (gi / 1000 != 2) continue;   // 只看制造窗口第 2 页
                int r = (gi - (gi / 1000) * 1000) / 100 - 1, c = gi % 100 - 1;
                if (r >= 0 && r < 8 && c >= 0 && c < 14) used[r, c] = true;
            }
        }

        private static void Mark<T>(T[] data, bool[,] used, Proto self) where T : Proto
        {
            for (int i = 0; i < data.Length; i++)
            {
                T p = data[i];
                if (p == null || ReferenceEquals(p, self)) continue;
                int gi = GridIndexOf(p);
                // Indices below 1101, including unset 0, cannot be a valid cell, so they are
                // skipped.
                if (gi < 1101) continue;
                int page = gi / 1000;
                // A page-1 value such as 1205 gives page 1 and is ignored.
                if (page != 2) continue;                      // 只看制造窗口第 2 页
                int r = (gi - page * 1000) / 100 - 1, c = gi % 100 - 1;
                if (r >= 0 && r < 8 && c >= 0 && c < 14) used[r, c] = true;
            }
        }

        /// <summary>
        /// Items and recipes are the only kinds with a grid cell; any other proto returns 0, which
        /// Mark skips.
        /// </summary>
        private static int GridIndexOf(Proto p)
        {
            ItemProto i = p as ItemProto;
            if (i != null) return i.GridIndex;
            RecipeProto r = p as RecipeProto;
            if (r != null) return r.GridIndex;
            return 0;
        }

        // ---------- BuildIndex：建造栏落点 ----------
        private static int ResolveBuildIndex(ItemProto self)
        {
            try
            {
                ItemProto[] data = LDB.items.dataArray;

                // ---------- 1) 选页：前 9 页里占得最满的一页；同类建筑最集中的一页优先；星际物流运输站所在页再优先。 ----------
                var used = new System.Collections.Generic.Dictionary<int, int>();
                for (int i = 0; i < data.Length; i++)
                {
                    ItemProto p = data[i];
                    if (p == null || p.ID == self.ID || p.BuildIndex <= 0) continue;
                    int pg = p.BuildIndex / 100, sl = p.BuildIndex % 100;
                    // Only pages 1 to 9 and slots 1 to 12 are counted; other values are not
                    // treated as build-bar positions.
                    if (pg < 1 || pg > 9 || sl < 1 || sl > 12) continue;
                    int cnt;
                    used.TryGetValue(pg, out cnt);
                    used[pg] = cnt + 1;
                }
                int maxPage = -1, maxUsed = 0;
                // Uses a strict greater-than, so on a tie the page met first while enumerating the
                // dictionary is kept.
                foreach (var kv in used) if (kv.Value > maxUsed) { maxUsed = kv.Value; maxPage = kv.Key; }

                // 同类（Type 相同）建筑最集中的那一页
                var typeUsed = new System.Collections.Generic.Dictionary<int, int>();
                for (int i = 0; i < data.Length; i++)
                {
                    ItemProto p = data[i];
                    if (p == null || p.ID == self.ID || p.BuildIndex <= 0 || p.Type != self.Type) continue;
                    int pg = p.BuildIndex / 100, sl = p.BuildIndex % 100;
                    if (pg < 1 || pg > 9 || sl < 1 || sl > 12) continue;
                    int cnt;
                    typeUsed.TryGetValue(pg, out cnt);
                    typeUsed[pg] = cnt + 1;
                }
                int typeMaxPage = -1, typeMaxUsed = 0;
                foreach (var kv in typeUsed) if (kv.Value > typeMaxUsed) { typeMaxUsed = kv.Value; typeMaxPage = kv.Key; }
                // Overrides the busiest page whenever at least one building of the same Type has a
                // slot.
                if (typeMaxPage > 0) maxPage = typeMaxPage;

                // 星际物流运输站所在的页作为锚点
                int hubId = FindItemIdByName("星际物流运输站", "星际物流站", "Interstellar Logistics Station");
                for (int i = 0; i < data.Length; i++)
                {
                    ItemProto p = data[i];
                    if (p == null || p.ID == self.ID || p.BuildIndex <= 0) continue;
                    // Matches by the resolved ID when one was found; otherwise compares key names
                    // directly.
                    if (!(hubId > 0 ? p.ID == hubId : p.name == "星际物流运输站" || p.name == "Interstellar Logistics Station")) continue;
                    int pg0 = p.BuildIndex / 100, sl0 = p.BuildIndex % 100;
                    // The anchor counts only when its slot is 1 to 11; a hub in slot 12 leaves
                    // maxPage as it was.
                    if (pg0 >= 1 && pg0 <= 9 && sl0 >= 1 && sl0 <= 11)
                    {
                        maxPage = pg0;
                        Plugin.Log.LogInfo("建造栏锚点: 「" + p.name + "」(id=" + p.ID + ") 在页" + pg0 + " 格" + sl0);
                        break;
                    }
                }

                // Reached only when no item in the table has a valid build slot, so the configured
                // default is used.
                if (maxPage <= 0) return C.BuildIndex;          // 既没有页也没有锚点，就保留原值

                // ---------- 2) 找该页第 1~11 格里第一个空格（星环保留的格子也算占用）。 ----------
                var occ = new bool[13];
                for (int i = 0; i < data.Length; i++)
                {
                    ItemProto p = data[i];
                    if (p == null || p.ID == self.ID || p.BuildIndex <= 0 || p.BuildIndex / 100 != maxPage) continue;
                    int sl = p.BuildIndex % 100;
                    // Index 0 and 12 of occ are never set; only slots 1 to 11 can be chosen, so
                    // slot 12 is never returned.
                    if (sl >= 1 && sl <= 11) occ[sl] = true;
                }
                var resv = OrbitalRingCompat.ReservedBuildSlotList;
                for (int k = 0; k < resv.Count; k++)
                {
                    int bi = resv[k];
                    // Reserved slots count only on the chosen page.
                    if (bi / 100 != maxPage) continue;
                    int sl = bi % 100;
                    if (sl >= 1 && sl <= 11) occ[sl] = true;
                }
                for (int s = 1; s <= 11; s++)
                {
                    if (!occ[s])
                    {
                        Plugin.Log.LogInfo("建造栏落位: 页" + maxPage + " 格" + s + "（该页原版已占 " + maxUsed + " 个，同类建筑最多的一页）");
                        // Example: on page 6 with slots 1 to 9 taken, this returns 6*100 + 10 =
                        // 610.
                        return maxPage * 100 + s;
                    }
                }

                Plugin.Log.LogWarning("建造栏: 页" + maxPage + " 已满，保留 BuildIndex=" + self.BuildIndex);
                // A full page keeps the item's current BuildIndex.
                return self.BuildIndex;
            }
            catch (Exception e) { Plugin.Log.LogWarning("挑建造栏槽位失败: " + e.Message); return self.BuildIndex; }
        }

        /// <summary>
        /// Adds C.RecipeId to the save's unlocked recipes once this tech's state exists and is
        /// unlocked; it reads C.TechId at call time, so a renumber made by PreloadTech is followed.
        /// </summary>
        public static void UnlockRecipe()
        {
            try
            {
                GameHistoryData h = GameMain.history;
                // No history or no unlock set means no save is loaded, so nothing is done.
                if (h == null || h.recipeUnlocked == null) return;
                // Together with the state check below, this makes repeated calls add C.RecipeId at
                // most once, and only after the tech state exists and is unlocked.
                if (h.recipeUnlocked.Contains(C.RecipeId)) return;          // 已解锁就不重复加
                // 只在本科技已完成时解锁
                if (h.techStates == null || !h.techStates.ContainsKey(C.TechId) || !h.techStates[C.TechId].unlocked) return;
                // Only this mod's recipe is added; nothing else in the history changes.
                h.recipeUnlocked.Add(C.RecipeId);
                Plugin.Log.LogInfo("已解锁配方 " + C.RecipeId + "（科技 " + C.TechId + " 已完成）");
            }
            catch (Exception e) { Plugin.Log.LogWarning("解锁配方失败: " + e.Message); }
        }

        /// <summary>
        /// Gives -1 for a null array, so the log can tell a missing array from an empty one.
        /// </summary>
        private static int Len<T>(T[] arr) { return arr == null ? -1 : arr.Length; }
        /// <summary>
        /// Compares references, not IDs; returns -1 when the object is not in the array.
        /// </summary>
        private static int IndexOf<T>(T[] arr, T value) where T : class
        {
            for (int i = 0; i < arr.Length; i++) if (ReferenceEquals(arr[i], value)) return i;
            return -1;
        }

        /// <summary>
        /// When an instance is cached, it is returned only if that same object is in LDB.models,
        /// and null otherwise, with no scan by ID; the scan by C.ModelId happens only when nothing
        /// is cached.
        /// </summary>
        public static ModelProto FindModel() { return _modelProto != null ? (InSet(LDB.models, _modelProto) ? _modelProto : null) : FindInSet(LDB.models, C.ModelId, m => m.ID == C.ModelId); }
        /// <summary>
        /// Same rule for the item: the cached object must be in LDB.items, and the scan by C.ItemId
        /// is used only when nothing was cached.
        /// </summary>
        public static ItemProto FindItem()   { return _itemProto  != null ? (InSet(LDB.items,  _itemProto)  ? _itemProto  : null) : FindInSet(LDB.items,  C.ItemId, i => i.ID == C.ItemId); }
        /// <summary>
        /// Same rule for the recipe against LDB.recipes and C.RecipeId.
        /// </summary>
        private static RecipeProto FindRecipe() { return _recipeProto != null ? (InSet(LDB.recipes, _recipeProto) ? _recipeProto : null) : FindInSet(LDB.recipes, C.RecipeId, r => r.ID == C.RecipeId); }

        /// <summary>缓存的对象只有仍是 LDB 表里那一份才算数。</summary>
        private static bool InSet<T>(ProtoSet<T> set, T proto) where T : Proto
        {
            // Any null argument or missing table counts as not present.
            if (proto == null || set == null || set.dataArray == null) return false;
            foreach (T t in set.dataArray) if (ReferenceEquals(t, proto)) return true;
            return false;
        }

        /// <summary>按条件扫 LDB 表的 dataArray；不走 set.Select（Select 的兜底补丁会回调 FindItem）。</summary>
        private static T FindInSet<T>(ProtoSet<T> set, int id, Func<T, bool> match) where T : Proto
        {
            if (set == null || set.dataArray == null) return null;
            // Returns the first match in array order, skipping null slots.
            foreach (T t in set.dataArray) if (t != null && match(t)) return t;
            return null;
        }

        /// <summary>把配方原料换成按名字查到的真实物品 ID；查不到时保留占位值。</summary>
        private static void ResolveRecipeItems(RecipeProto recipe)
        {
            // Needs a recipe and a loaded item table; otherwise all four placeholders stay.
            if (recipe == null || LDB.items == null || LDB.items.dataArray == null) return;
            // Each ingredient tries its names in the order given and keeps the first match.
            int station = FindItemIdByName("星际物流运输站", "星际物流站", "Interstellar Logistics Station");
            int processor = FindItemIdByName("处理器", "Processor");
            int alloy = FindItemIdByName("钛合金", "Titanium Alloy");
            int warper = FindItemIdByName("空间翘曲器", "Space Warper");
            if (station > 0) recipe.Items[0] = station;
            if (processor > 0) recipe.Items[1] = processor;
            if (alloy > 0) recipe.Items[2] = alloy;
            if (warper > 0) recipe.Items[3] = warper;
            // Logs each ingredient ID together with its count, resolved or not.
            Plugin.Log.LogInfo("配方原料: " + recipe.Items[0] + "×" + recipe.ItemCounts[0] + " / " + recipe.Items[1] + "×" + recipe.ItemCounts[1]
                + " / " + recipe.Items[2] + "×" + recipe.ItemCounts[2] + " / " + recipe.Items[3] + "×" + recipe.ItemCounts[3]);
        }

        /// <summary>按物品键名或显示名查 ID（依次试每个名字）；找不到返回 0。</summary>
        private static int FindItemIdByName(params string[] names)
        {
            // Expects LDB.items.dataArray to be non-null; the caller here has already checked it.
            ItemProto[] data = LDB.items.dataArray;
            // Names take priority by argument order: the table is searched in full for the first
            // name before the next name is tried.
            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrEmpty(names[i])) continue;
                for (int j = 0; j < data.Length; j++)
                {
                    if (data[j] == null) continue;
                    // Matches either the key name or the display name exactly, with no partial
                    // matching.
                    if (data[j].name == names[i] || data[j].Name == names[i]) return data[j].ID;
                }
            }
            // A warning is logged once for the whole list, and 0 tells the caller to keep its
            // placeholder.
            Plugin.Log.LogWarning("找不到物品名: " + string.Join(" / ", names) + "（配方原料保留占位）");
            return 0;
        }

        // ---------- 图标（程序生成：深色底 + 环带 + 中心箭头 + 橙色刻度） ----------
        // 直接写 ItemProto / TechProto 的私有字段 _iconSprite。
        private static readonly HarmonyLib.AccessTools.FieldRef<ItemProto, Sprite> _iconRef =
            HarmonyLib.AccessTools.FieldRefAccess<ItemProto, Sprite>("_iconSprite");
        /// <summary>
        /// Built once when the class is set up; ApplyTechIcon skips its work when this reference is
        /// null.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<TechProto, Sprite> _techIconRef =
            HarmonyLib.AccessTools.FieldRefAccess<TechProto, Sprite>("_iconSprite");

        #region 图标

        /// <summary>
        /// Works on the item found in the table, so the sprite goes onto the instance the game
        /// uses.
        /// </summary>
        public static void EnsureIcon()
        {
            ApplyIcon(FindItem());
        }

        private static void ApplyIcon(ItemProto item)
        {
            // With a null item or no field accessor there is nowhere to write the sprite.
            if (item == null || _iconRef == null) return;
            try
            {
                // 已有图标时不再生成
                if (_iconRef(item) != null) return;

                // 80x80 程序生成图标
                Texture2D tex = new Texture2D(80, 80, TextureFormat.ARGB32, false);
                tex.name = "logistics-hub-icon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                Color bg = new Color(0.07f, 0.12f, 0.18f);        // 底板
                Color body = new Color(0.16f, 0.26f, 0.36f);      // 主体
                Color glow = new Color(0.30f, 0.85f, 1.00f);      // 亮蓝
                Color steel = new Color(0.80f, 0.86f, 0.93f);     // 钢灰
                Color alert = new Color(1.00f, 0.62f, 0.26f);     // 橙色刻度
                var px = new Color[80 * 80];
                for (int y = 0; y < 80; y++)
                {
                    for (int x = 0; x < 80; x++)
                    {
                        // u and v run from about -0.5 to 0.5 with the pixel centre at the image
                        // centre; for pixel (40,40) both are 0.00625.
                        float u = (x + 0.5f) / 80f - 0.5f;
                        float v = (y + 0.5f) / 80f - 0.5f;
                        float r = Mathf.Sqrt(u * u + v * v);
                        // Background shading: full body colour at the centre, fading to the base
                        // colour once r reaches about 0.59.
                        Color c = Color.Lerp(bg, body, Mathf.Clamp01(1f - r * 1.7f));
                        // Scaling v by 2.6 turns the circles tested on ar into flat ellipses.
                        float vy = v * 2.6f;                                      // 压扁
                        float ar = Mathf.Sqrt(u * u + vy * vy);
                        // Each test overwrites c, so later shapes are drawn over earlier ones; the
                        // ticks, tested last, sit on top of everything else.
                        if (Mathf.Abs(ar - 0.385f) < 0.036f) c = steel;           // 白环
                        if (Mathf.Abs(ar - 0.348f) < 0.010f) c = glow;           // 蓝环
                        if (ar < 0.098f) c = Color.Lerp(steel, body, Mathf.Clamp01(ar / 0.098f) * 0.55f);   // 中心淡灰球
                        // Color multiplication also scales alpha, which is one reason alpha is
                        // reset to 1 below.
                        if (ar < 0.040f) c = glow * 1.15f;                       // 中心亮点
                        // 中央竖条
                        if (Mathf.Abs(u) < 0.014f && vy > -0.06f && vy < 0.16f) c = steel;
                        // Maps the angle around the centre to the range 0 to 12, so the tick test
                        // matches 12 evenly spaced angles.
                        float ang = Mathf.Repeat(Mathf.Atan2(vy, u) / (Mathf.PI * 2f), 1f) * 12f;
                        // A pixel is a tick when it lies in the band at radius 0.215 ± 0.026 and
                        // its angle is within 0.13 of a whole step.
                        if (Mathf.Abs(ar - 0.215f) < 0.026f && Mathf.Abs(ang - Mathf.Round(ang)) < 0.13f) c = alert;
                        c.a = 1f;                      // 图标按 alpha 混合，alpha<1 会半透明
                        px[y * 80 + x] = c;
                    }
                }
                tex.SetPixels(px);
                // No mipmaps are built, and the texture stays readable.
                tex.Apply(false, false);
                // Uses the whole 80×80 texture with a centred pivot at 100 pixels per unit and a
                // full-rect mesh.
                Sprite s = Sprite.Create(tex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                s.name = "logistics-hub-icon";
                // Written through the private field, so the icon does not depend on IconPath,
                // which is left empty.
                _iconRef(item) = s;
            }
            catch (Exception e) { Plugin.Log.LogWarning("生成图标失败（不影响功能）: " + e.Message); }
        }

        #endregion

        /// <summary>
        /// Each call binds one key to an English text and a Chinese text through CommonAPI's
        /// ProtoRegistry; the keys are the same C constants stored in the protos' Name,
        /// Description, Desc and Conclusion fields.
        /// </summary>
        private static void RegisterStrings()
        {
            // 名称 / 描述走本地化表（英文 / 中文）
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LItemName,    "Aerial Mining Logistics Station",       "空中采矿机物流运输站");
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LItemDesc,    "A station-grade logistics hub that mines the planet it stands on.\n12 belt ports; two docking decks of 25 berths each; 16 drone launch lanes; 50 vessels and 200 drones per station.\n22 turrets (18 on the saucer, 4 on the base) with a 43 m shield: 83 m along the ground, 193 m against air, 10.5 km against fleets. The saucer only engages air and space; relay stations are ignored unless Turret/AttackRelay is on.\nThe base is a drill and a geothermal generator at once: 10 MW x ground heat x (1 + 0.15 per Mineral Exploitation level, up to x4), feeding its own battery - a station on a hot spot can run off-grid.\nScans every resource on the planet (ore, crude oil, ocean) and fills 10 mining slots automatically. Mining runs 3 + Mineral Exploitation levels machines; 1 machine = 2,160/min at 26.46 MW, throttled (not stopped) on low power.\n20 slots x 500,000: 10 for manual cargo, 10 for the drill. Slot 10 takes fuel rods as a fusion reactor: 100 MW, +200 MW every 3 Mineral Exploitation levels.\nAn energy column lifts the saucer to 82 m (same height as a Dark Fog relay), with 4 thinner bands carrying cargo between base and hub.",   "建在行星轨道层上的超大型物流枢纽，底部钻机直接开采脚下星球。\n12 个传送带接口；上下两层泊位各 25 个；16 条运输机发射道；每站 50 艘星际货船、200 架运输机。\n22 座炮塔（碟顶 18 + 基座 4）配 43 m 护盾：地面 83 m（地表弧长）、对空 193 m、对太空 10.5 km。碟顶只打空中与太空，中继站默认不打（Turret/AttackRelay）。\n底座既是钻孔机也是地热发电机：功率 10 MW × 地热强度 ×（1 + 0.15 × 矿物利用等级，上限 ×4），直接充站内电池，建在热点可不接电缆。\n自动扫描全星球资源（矿脉 / 原油 / 海洋）并占用 10 格采矿仓储；采矿台数 = 3 + 矿物利用等级，1 台 = 2160/min、耗电 26.46 MW，电量不足按比例降速。\n20 格卡槽 × 50 万：左 10 格手动配货，右 10 格留给钻机；第 10 格放燃料棒即核电，100 MW 起，矿物利用每满 3 级 +200 MW。\n中央光柱把碟体托到 82 m（与黑雾中继站同高），外围 4 条能量带在底座与塔顶之间送货。");
            // ---------- 科技（TechProto） ----------
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LTechName,    "Aerial Mining Hub",                   "空中采矿枢纽");
            // The tech's description text, bound to the key that RegisterTech stores in tech.Desc.
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LTechDesc,    "Unlocks the Aerial Mining Logistics Station.\nThe station's drill also inherits Mineral Exploitation: every level of that upgrade adds +1 mining machine (a vanilla Advanced Mining Machine at 300%), -6% ore consumed per mining cycle and +26.46 MW of mining load, plus +15% geothermal power conversion (capped at 4x). The fuel-rod reactor in slot 10 scales with it too: 100 MW base, +200 MW for every 3 levels. Turret damage follows the vanilla Energy Weapon Damage upgrade instead (+10% / +10% / +20% / +30% / +30% for Lv1-5, +20% per level from Lv6 on; laser turrets and plasma cannons alike).",   "解锁「空中采矿机物流运输站」。\n站体钻孔同时继承「矿物利用」升级：该升级每提升一级，站体采矿 +1 台（1 台 = 原版大型采矿机拉到 300% 的产出），每次采矿作业消耗的矿物 -6%，耗电同步增加 26.46 MW；以及地热能量转换 +15%（底座打洞取到的地热发电量，最高 ×4）。\n左列第 10 格的燃料棒核电也跟着这条科技长：基础 100 MW，每满 3 级 +200 MW。\n炮塔伤害不跟这条科技走：基座激光塔与塔顶电浆炮都吃原版「升级 → 能量武器伤害」—— 该升级是阶梯加成：Lv1 +10%、Lv2 +10%、Lv3 +20%、Lv4 +30%、Lv5 +30%、Lv6 起每级 +20%（与原版炮塔同一口径）。");
            // The line shown when the tech finishes, bound to the key stored in tech.Conclusion.
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LTechConclusion, "The drill under the hub reads the crust like a book.", "枢纽底下的钻孔，把地壳读成一本书。");
            // ---------- 配方 ----------
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LRecipeName,  "Aerial Mining Logistics Station",             "空中采矿机物流运输站");
            // The recipe's description, bound to the key stored in recipe.Description.
            CommonAPI.Systems.ProtoRegistry.RegisterString(C.LRecipeDesc,  "Assemble an Aerial Mining Logistics Station.",      "组装空中采矿机物流运输站。");
        }
    }
}
