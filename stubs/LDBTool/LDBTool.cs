// Stand-in for LDBTool (xiaoye97): PreAddProto applies the custom id (Bind) and queues; the data phases after VFPreload.InvokeOnLoadWorkEnded add the protos to LDB and preload them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace xiaoye97
{
    [BepInPlugin("me.xiaoye97.plugin.Dyson.LDBTool", "LDBTool", "1.0.0")]
    public class LDBTool : BaseUnityPlugin
    {
        public static Action PreAddDataAction;
        public static Action PostAddDataAction;

        private static readonly string[] KindNames = { "ModelProto", "ItemProto", "RecipeProto", "TechProto" };
        // Custom ids kept in config/LDBTool/LDBTool.CustomID.cfg: one dictionary per kind (KindNames), proto Name -> entry.
        private static Dictionary<string, ConfigEntry<int>>[] IDDict = KindNames.Select(k => new Dictionary<string, ConfigEntry<int>>()).ToArray();
        private static ConfigFile CustomIDConfig;
        private static readonly List<Proto> PreToAdd = new List<Proto>();
        private static readonly ManualLogSource Log = new ManualLogSource("LDBTool");

        private void Awake()
        {
            var harmony = new Harmony("me.xiaoye97.plugin.Dyson.LDBTool");
            harmony.Patch(AccessTools.Method(typeof(VFPreload), "InvokeOnLoadWorkEnded"),
                postfix: new HarmonyMethod(typeof(LDBTool), nameof(InvokeOnLoadWorkEndedPostfix)));
        }

        public static void PreAddProto(Proto proto)
        {
            if (proto == null) return;
            Bind(proto);
            if (!PreToAdd.Contains(proto)) PreToAdd.Add(proto);
        }

        private static int KindOf(Proto proto)
        {
            if (proto is ModelProto) return 0;
            if (proto is ItemProto) return 1;
            if (proto is RecipeProto) return 2;
            if (proto is TechProto) return 3;
            return -1;
        }

        // Remembers the proto's id in the custom-id config on first sight; the configured id then replaces the proto's.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Bind(Proto proto)
        {
            int kind = KindOf(proto);
            if (kind < 0 || string.IsNullOrEmpty(proto.Name)) return;
            if (CustomIDConfig == null)
                CustomIDConfig = new ConfigFile(Path.Combine(Paths.ConfigPath, "LDBTool", "LDBTool.CustomID.cfg"), true,
                    (BepInPlugin)Attribute.GetCustomAttribute(typeof(LDBTool), typeof(BepInPlugin)));
            ConfigEntry<int> entry;
            if (!IDDict[kind].TryGetValue(proto.Name, out entry))
            {
                entry = CustomIDConfig.Bind(KindNames[kind], proto.Name, proto.ID, "Custom ID of " + KindNames[kind] + " " + proto.Name);
                IDDict[kind][proto.Name] = entry;
            }
            proto.ID = entry.Value;
        }

        private static void InvokeOnLoadWorkEndedPostfix()
        {
            Run("PreAddDataAction", PreAddDataAction);

            Proto[] queued = PreToAdd.ToArray();
            PreToAdd.Clear();
            ModelProto[] models = queued.OfType<ModelProto>().ToArray();
            ItemProto[] items = queued.OfType<ItemProto>().ToArray();
            RecipeProto[] recipes = queued.OfType<RecipeProto>().ToArray();
            TechProto[] techs = queued.OfType<TechProto>().ToArray();
            foreach (Proto p in queued.Where(p => KindOf(p) < 0))
                Log.LogWarning("Cannot add " + p.GetType().Name + " " + p.ID + ": no LDB set for it");
            AddTo(LDB.models, models);
            AddTo(LDB.items, items);
            AddTo(LDB.recipes, recipes);
            AddTo(LDB.techs, techs);

            foreach (ModelProto m in models) Run(m, () => m.Preload());
            foreach (ItemProto it in items) Run(it, () => it.Preload(Array.IndexOf(LDB.items.dataArray, it)));
            foreach (RecipeProto r in recipes) Run(r, () => r.Preload(Array.IndexOf(LDB.recipes.dataArray, r)));
            foreach (TechProto t in techs) Run(t, () => t.Preload());
            foreach (TechProto t in techs) Run(t, () => t.Preload2());

            Run("PostAddDataAction", PostAddDataAction);
        }

        private static void AddTo<T>(ProtoSet<T> set, T[] protos) where T : Proto
        {
            if (protos.Length == 0) return;
            if (set == null) { Log.LogError("Cannot add " + protos.Length + " " + typeof(T).Name + ": LDB set missing"); return; }
            T[] old = set.dataArray ?? new T[0];
            T[] grown = new T[old.Length + protos.Length];
            Array.Copy(old, grown, old.Length);
            Array.Copy(protos, 0, grown, old.Length, protos.Length);
            set.dataArray = grown;
            set.OnAfterDeserialize();
            foreach (T p in protos) Log.LogInfo("Add " + typeof(T).Name + " " + p.ID + " " + p.Name);
        }

        private static void Run(string what, Action action)
        {
            if (action == null) return;
            foreach (Action a in action.GetInvocationList())
            {
                try { a(); }
                catch (Exception e) { Log.LogError(what + " error: " + e); }
            }
        }

        private static void Run(Proto p, Action preload)
        {
            try { preload(); }
            catch (Exception e) { Log.LogError(p.GetType().Name + " " + p.ID + " Preload error: " + e); }
        }
    }
}
