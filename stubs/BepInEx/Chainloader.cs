// Stand-in for BepInEx.Bootstrap.Chainloader: loads BepInEx/plugins/**/*.dll, orders by [BepInDependency], one GameObject per plug-in; host hooks Initialize(gameRoot), Start().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static bool _resolverSet;

        public static void Initialize(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            PluginInfos.Clear();
            Plugins.Clear();
            if (!_resolverSet)
            {
                _resolverSet = true;
                AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugins;
            }
        }

        public static void Start()
        {
            var found = new List<KeyValuePair<Type, PluginInfo>>();
            var files = Directory.Exists(Paths.PluginPath)
                ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
            foreach (string file in files)
            {
                Assembly asm;
                try { asm = LoadAssembly(file); }
                catch (Exception e) { Log.LogWarning("Could not load " + file + ": " + e.Message); continue; }
                foreach (Type t in GetTypes(asm))
                {
                    if (t == null || !t.IsClass || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null) continue;
                    if (found.Any(f => f.Value.Metadata.GUID == meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning("Skipping [" + meta.Name + " " + meta.Version + "]: a plugin with GUID " + meta.GUID + " is already present");
                        continue;
                    }
                    var deps = (BepInDependency[])Attribute.GetCustomAttributes(t, typeof(BepInDependency));
                    found.Add(new KeyValuePair<Type, PluginInfo>(t, new PluginInfo { Metadata = meta, Dependencies = deps, Location = file }));
                }
            }

            // Dependencies first; otherwise in file order.
            var ordered = new List<KeyValuePair<Type, PluginInfo>>();
            var visiting = new HashSet<string>();
            void Visit(KeyValuePair<Type, PluginInfo> p)
            {
                string guid = p.Value.Metadata.GUID;
                if (ordered.Any(o => o.Value.Metadata.GUID == guid) || !visiting.Add(guid)) return;
                foreach (var d in p.Value.Dependencies)
                    foreach (var q in found.Where(f => f.Value.Metadata.GUID == d.DependencyGUID)) Visit(q);
                ordered.Add(p);
            }
            foreach (var p in found) Visit(p);

            foreach (var p in ordered)
            {
                PluginInfo info = p.Value;
                BepInPlugin meta = info.Metadata;
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                PluginInfos[meta.GUID] = info;
                try
                {
                    // Each plug-in gets its own GameObject named after it, and this stub never
                    // calls DontDestroyOnLoad on it. BepInEx instead adds every plug-in component
                    // to one shared manager object that it keeps across scene loads.
                    var go = new UnityEngine.GameObject(meta.Name);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(p.Key);
                    Plugins.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    Log.LogError("Error loading [" + meta.Name + " " + meta.Version + "] : " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
            }
        }

        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == name) return a;
            return Assembly.LoadFrom(file);
        }

        private static IEnumerable<Type> GetTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private static Assembly ResolveFromPlugins(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            if (string.IsNullOrEmpty(Paths.PluginPath) || !Directory.Exists(Paths.PluginPath)) return null;
            string file = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file != null ? Assembly.LoadFrom(file) : null;
        }
    }
}
