// The game's part: a console stand-in for the game that lays out a game folder, lets the stand-in BepInEx load the
// plug-ins, loads the game's protos, builds planets and stations and runs frames, driven by typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace LogisticsHub.Host;

public static partial class Program
{
    /// <summary>
    /// Defaults to "game" under the working folder, made absolute. --dir replaces it.
    /// </summary>
    static string _gameDir = Path.GetFullPath("game");
    /// <summary>
    /// Guards Start, so a second `start` only prints a note.
    /// </summary>
    static bool _started;
    static readonly Dictionary<string, Action<string[], Dictionary<string, string>>> Commands = new();

    public static int Main(string[] args)
    {
        // With the invariant culture, number parsing and printing use '.' on any machine locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        string script = null;
        for (int i = 0; i < args.Length; i++)
        {
            // "--dir PATH" sets the game folder. Any other argument is the script path, and the
            // last one given wins; with no script, commands come from stdin.
            if (args[i] == "--dir" && i + 1 < args.Length) _gameDir = Path.GetFullPath(args[++i]);
            else script = args[i];
        }
        Register();
        TextReader reader = script != null ? new StreamReader(script) : Console.In;
        string line;
        int failed = 0;
        while ((line = reader.ReadLine()) != null)
        {
            // A '#' anywhere starts a comment, so no word can contain '#'.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("> " + line);
            // "enemy air 1,2,3 hp=500" gives positional words [air, 1,2,3] and options {hp: 500}.
            // A word starting with '=' stays positional.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var opts = new Dictionary<string, string>();
            var pos = new List<string>();
            foreach (string w in words.Skip(1))
            {
                int eq = w.IndexOf('=');
                if (eq > 0) opts[w.Substring(0, eq)] = w.Substring(eq + 1); else pos.Add(w);
            }
            // Unknown commands and thrown exceptions are both counted, but the script goes on. The
            // exit code is 1 if any command failed.
            if (!Commands.TryGetValue(words[0], out var cmd)) { Console.WriteLine("unknown command: " + words[0]); failed++; continue; }
            try { cmd(pos.ToArray(), opts); }
            catch (Exception e) { Console.WriteLine("command failed: " + e); failed++; }
        }
        return failed == 0 ? 0 : 1;
    }

    static void Register()
    {
        Commands["start"] = (a, o) => Start(a);
        Commands["quit"] = (a, o) => Quit();
        Commands["run"] = (a, o) => Run(F(a[0]));
        Commands["planet"] = (a, o) => NewPlanet(int.Parse(a[0]), o);
        Commands["local"] = (a, o) => SetLocal(int.Parse(a[0]));
        Commands["vein"] = (a, o) => AddVein(int.Parse(a[0]), int.Parse(a[1]), V3(a[2]));
        Commands["station"] = (a, o) => BuildStation(a[0] == "hub", V3(a[1]), o);
        Commands["slot"] = (a, o) => SetSlot(a);
        Commands["belt"] = (a, o) => Belt(int.Parse(a[0]), int.Parse(a[1]), int.Parse(a[2]));
        Commands["tech"] = (a, o) => Tech(int.Parse(a[0]), a[1]);
        Commands["history"] = (a, o) => History(o);
        Commands["newgame"] = (a, o) => NewGame();
        Commands["load"] = (a, o) => Load();
        Commands["show"] = (a, o) => Show(a, o);
        // Dispatches on the first positional word, and passes every word on, including that first
        // one.
        Commands["open"] = (a, o) =>
        {
            if (!Opens.TryGetValue(a[0], out var open)) throw new ArgumentException("open what? " + a[0]);
            open(a, o);
        };
        // These run after the core entries, so a part that reuses a key overwrites the core
        // command.
        RegisterTech();
        RegisterWindows();
        RegisterModel();
        RegisterCombat();
        RegisterMods();
    }

    // Each part of the host adds its commands (and `show` pages, in Shows) in its own file.
    static partial void RegisterTech();
    static partial void RegisterWindows();
    static partial void RegisterModel();
    static partial void RegisterCombat();
    static partial void RegisterMods();
    static readonly Dictionary<string, Action<string[], Dictionary<string, string>>> Shows = new();
    static readonly Dictionary<string, Action<string[], Dictionary<string, string>>> Opens = new();

    internal static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    internal static Vector3 V3(string s)
    {
        // Needs exactly three comma-separated numbers with no spaces, since command words are
        // split on spaces.
        string[] p = s.Split(',');
        return new Vector3(F(p[0]), F(p[1]), F(p[2]));
    }

    // ---------------------------------------------------------------- start / quit

    static void Start(string[] mods)
    {
        if (_started) { Console.WriteLine("already started"); return; }
        _started = true;
        // Creates the BepInEx config and plugins folders under the game folder if they are
        // missing.
        string plugins = Path.Combine(_gameDir, "BepInEx", "plugins");
        Directory.CreateDirectory(Path.Combine(_gameDir, "BepInEx", "config"));
        Directory.CreateDirectory(plugins);
        string bin = AppContext.BaseDirectory;
        var files = new List<string> { "LDBTool.dll", "CommonAPI.dll", "LogisticsHub.dll" };
        foreach (string mod in mods) files.AddRange(ModFiles(mod));
        // Files are copied from the program's folder and overwrite older copies on each start.
        foreach (string f in files) File.Copy(Path.Combine(bin, f), Path.Combine(plugins, f), true);

        // The plug-ins are loaded and started before the protos load. The protos then load before
        // VFPreload's load-ended event, the prefab desc array, the windows and the first frame.
        BepInEx.Bootstrap.Chainloader.Initialize(_gameDir);
        BepInEx.Bootstrap.Chainloader.Start();
        GameProtos.Load(Path.Combine(bin, "data", "protos.txt"));
        VFPreload.InvokeOnLoadWorkEnded();
        PlanetFactory.InitPrefabDescArray();
        Windows.Create();
        Frame();   // the first frame: the plug-in's Update sees the loaded data
    }

    static IEnumerable<string> ModFiles(string mod)
    {
        switch (mod)
        {
            case "OrbitalRing": return new[] { "OrbitalRing.dll" };
            case "Nebula": return new[] { "NebulaWorld.dll", "NebulaPatcher.dll" };
            case "GenesisBook": return new[] { "GenesisBook.dll" };
            default: throw new ArgumentException("unknown mod " + mod);
        }
    }

    static void Quit()
    {
        // The plug-in's GameObject is destroyed only if the chainloader holds an instance of it.
        // The methods its Harmony id still patches are then counted.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.lanravo.logisticshub", out var info) && info.Instance != null)
            UnityEngine.Object.Destroy(info.Instance.gameObject);
        int left = HarmonyLib.Harmony.GetAllPatchedMethods()
            .Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("com.lanravo.logisticshub"));
        Console.WriteLine("game methods still patched by the plug-in: " + left);
    }

    // ---------------------------------------------------------------- frames

    internal static void Frame()
    {
        // Each frame advances exactly 1/60 s, and game time, unscaled time and real time stay
        // equal.
        Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
        Time.time += 1f / 60f;
        Time.unscaledTime = Time.realtimeSinceStartup = Time.time;
        Time.frameCount++;
        // Each frame runs the fixed update first, then the loop's Update, then the windows.
        GameMain.FixedUpdate();
        StandInLoop.Update();
        Windows.Update();
    }

    static void Run(float seconds)
    {
        // Seconds are rounded to whole frames: 0.5 gives 30 frames, and 0.005 gives 0.
        int frames = Mathf.RoundToInt(seconds * 60f);
        for (int i = 0; i < frames; i++) Frame();
        Console.WriteLine("ran " + frames + " frames, gameTick " + GameMain.gameTick);
    }
}
