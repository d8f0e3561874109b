// The host's registration and tech commands: `data` (a game proto line loaded at start or, after it, added live; `data drop KIND ID` leaves a line of the file out), `config` (a config value
// written before start), and the replicator, item picker and tech node windows (`open replicator|itempicker|technode ID [clear]`).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LogisticsHub.Host;

public static partial class Program
{
    static partial void RegisterTech()
    {
        Commands["data"] = (a, o) =>
        {
            if (a[0] == "drop" && !_started) { GameProtos.Dropped.Add(a[1] + " " + a[2]); Console.WriteLine("game data - " + a[1] + " " + a[2]); return; }
            string line = string.Join(" ", a.Concat(o.Select(kv => kv.Key + "=" + kv.Value)));
            if (_started) GameProtos.Load(new[] { line }, true); else GameProtos.Extra.Add(line);
            Console.WriteLine("game data + " + line);
        };
        Commands["config"] = (a, o) => SetConfig(o.TryGetValue("file", out string f) ? f : "com.lanravo.logisticshub.cfg", a[0], a[1], a[2]);
        Opens["replicator"] = (a, o) => RefreshUnlocks(Windows.Game.replicator,
            () => "recipes shown " + string.Join(",", Windows.Game.replicator.shownRecipes.Select(r => r.ID)));
        Opens["itempicker"] = (a, o) => RefreshUnlocks(Windows.Game.itemPicker,
            () => "items shown " + string.Join(",", Windows.Game.itemPicker.shownItems.Select(i => i.ID)));
        Opens["technode"] = (a, o) =>
        {
            TechProto t = LDB.techs.Select(int.Parse(a[1]));
            if (a.Length > 2 && a[2] == "clear") { t.preTechArray = t.postTechArray = null; t.unlockRecipeArray = null; t.itemArray = null; }
            Console.WriteLine("tech " + t.ID + " arrays before: " + TechArrays(t));
            Windows.Game.techNode.SetTechProto(t);
            Console.WriteLine("tech " + t.ID + " arrays after: " + TechArrays(t) + ", node shows \"" + Windows.Game.techNode.titleText.text + "\"");
        };
    }

    static string TechArrays(TechProto t)
    {
        static string N<T>(T[] arr) => arr == null ? "null" : arr.Length.ToString();
        return "pre " + N(t.preTechArray) + " post " + N(t.postTechArray) + " recipes " + N(t.unlockRecipeArray) + " items " + N(t.itemArray);
    }

    // Opens (or reopens) the window, which refreshes its icons.
    static void RefreshUnlocks(ManualBehaviour w, Func<string> shown)
    {
        bool before = Data().history.recipeUnlocked.Contains(320);
        w._Close();
        w._Open();
        Console.WriteLine(w.name + " opened: recipe 320 unlocked " + before + " -> " + GameMain.history.recipeUnlocked.Contains(320) + ", " + shown());
    }

    // Writes KEY = VALUE into [SECTION] of a config file under BepInEx/config (read at the next start).
    static void SetConfig(string file, string section, string key, string value)
    {
        string path = Path.Combine(_gameDir, "BepInEx", "config", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        int sec = lines.FindIndex(l => l.Trim() == "[" + section + "]");
        if (sec < 0) { lines.Add("[" + section + "]"); sec = lines.Count - 1; }
        int end = lines.FindIndex(sec + 1, l => l.Trim().StartsWith("["));
        if (end < 0) end = lines.Count;
        int at = lines.FindIndex(sec + 1, end - sec - 1, l => l.Split('=')[0].Trim() == key && l.Contains('='));
        if (at >= 0) lines[at] = key + " = " + value; else lines.Insert(end, key + " = " + value);
        File.WriteAllLines(path, lines);
        Console.WriteLine("config " + file + " [" + section + "] " + key + " = " + value + (_started ? " (read at the next start)" : ""));
    }
}
