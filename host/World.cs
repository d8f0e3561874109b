// The game's world in the host: galaxy, planets with their factories, veins, stations built through the game's own
// path, belts, tech and history, and the `show` printouts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LogisticsHub.Host;

public static partial class Program
{
    /// <summary>
    /// Factories are kept in creation order, and d.factories is rebuilt from this list on each new
    /// planet.
    /// </summary>
    static readonly List<PlanetFactory> Factories = new();
    /// <summary>
    /// A station's number in commands is its position here plus one.
    /// </summary>
    static readonly List<(PlanetFactory f, int stationId)> Stations = new();
    /// <summary>
    /// One power network per factory, made by the first station built on it with the grid on and
    /// shared by the later ones.
    /// </summary>
    static readonly Dictionary<PlanetFactory, int> Grids = new();
    /// <summary>
    /// The most recently created planet's factory, where veins and stations are placed.
    /// </summary>
    static PlanetFactory _last;

    /// <summary>
    /// Returns the running game, or else builds one with an empty galaxy and a player, sets it up
    /// as a new game, and stores it in GameMain.data. Callers can therefore count on a game
    /// existing.
    /// </summary>
    static GameData Data()
    {
        if (GameMain.data != null) return GameMain.data;
        var d = new GameData { galaxy = new GalaxyData(), mainPlayer = new Player() };
        GameMain.data = d;
        d.SetForNewGame();
        return d;
    }

    static void NewGame()
    {
        // Clearing the game first makes Data() build a fresh one instead of returning the old one.
        GameMain.data = null;
        Data();
        Console.WriteLine("new game: tech 1997 " + TechLine(1997));
    }

    // A save whose history has the old tech id 3996 done.
    static void Load()
    {
        // The save is a separate GameData imported into an empty one, so the printout shows what
        // Import keeps of tech 3996 and what state 1997 ends up in.
        var save = new GameData { galaxy = new GalaxyData(), mainPlayer = new Player() };
        save.history.techStates[3996] = new TechState(true, 1, 1, 36000, 36000, 1);
        var d = new GameData();
        GameMain.data = d;
        d.Import(save);
        Console.WriteLine("loaded: tech 1997 " + TechLine(1997) + ", 3996 " + (d.history.techStates.ContainsKey(3996) ? "kept" : "gone"));
    }

    static string TechLine(int id)
    {
        var h = GameMain.history;
        // Prints "(no state)" both when no game is running and when the tech has no entry.
        if (h == null || !h.techStates.TryGetValue(id, out TechState ts)) return "(no state)";
        return "unlocked=" + ts.unlocked + " level=" + ts.curLevel + " hash=" + ts.hashUploaded + "/" + ts.hashNeeded;
    }

    static void NewPlanet(int id, Dictionary<string, string> o)
    {
        GameData d = Data();
        // Each planet gets a star of its own, numbered starCount + 1, so the third planet sits on
        // star 3.
        var star = new StarData { id = d.galaxy.starCount + 1 };
        var planet = new PlanetData { id = id, name = "planet-" + id, star = star };
        if (o.TryGetValue("radius", out string r)) planet.radius = F(r);
        if (o.TryGetValue("water", out string w)) planet.waterItemId = int.Parse(w);
        if (o.TryGetValue("gas", out string g))
        {
            // The gas option is ITEM:SPEED pairs, e.g. gas=7:0.5,9:0.25 gives items [7,9] and
            // speeds [0.5,0.25]. Heat values come from the item protos, and an unknown item gives
            // 0.
            var pairs = g.Split(',').Select(s => s.Split(':')).ToArray();
            planet.gasItems = pairs.Select(p => int.Parse(p[0])).ToArray();
            planet.gasSpeeds = pairs.Select(p => F(p[1])).ToArray();
            planet.gasHeatValues = pairs.Select(p => (float)(LDB.items.Select(int.Parse(p[0]))?.HeatValue ?? 0L)).ToArray();
        }
        star.planets = new[] { planet };
        star.planetCount = 1;
        // The stars array grows by one copy per planet, and starCount is kept equal to its length.
        d.galaxy.stars = d.galaxy.stars.Append(star).ToArray();
        d.galaxy.starCount = d.galaxy.stars.Length;
        var f = new PlanetFactory(planet);
        if (o.TryGetValue("geo", out string geo)) f.powerSystem.geothermalStrength = F(geo);
        Factories.Add(f);
        d.factories = Factories.ToArray();
        d.factoryCount = Factories.Count;
        // Only the first planet becomes the local planet and the player's planet.
        if (d.localPlanet == null) { d.localPlanet = planet; d.mainPlayer.planetData = planet; }
        // The space sector is rebuilt on every new planet, and all factories, earlier ones
        // included, are pointed at the new one and its skill system.
        d.spaceSector = new SpaceSector();
        d.spaceSector.Init(d);
        foreach (PlanetFactory pf in Factories) { pf.sector = d.spaceSector; pf.skillSystem = d.spaceSector.skillSystem; }
        // Made once. BuildStation registers every station's model with it.
        if (GameMain.gpuiManager == null) { GameMain.gpuiManager = new GPUInstancingManager(); GameMain.gpuiManager.Init(); }
        _last = f;
        Console.WriteLine("planet " + id + (d.localPlanet == planet ? " (local)" : "") + " radius " + planet.radius);
    }

    static void SetLocal(int id)
    {
        // First throws when no planet has that id.
        PlanetFactory f = Factories.First(x => x.planet.id == id);
        if (GameMain.localPlanet != f.planet) Windows.Game?.ShutStationWindow();   // leaving a planet closes its station window
        GameMain.data.localPlanet = f.planet;
        GameMain.data.mainPlayer.planetData = f.planet;
        Console.WriteLine("local planet " + id);
    }

    static void AddVein(int item, int amount, Vector3 pos)
    {
        // The vein type is the id of the first vein proto that mines the item. First throws when
        // none does.
        VeinProto proto = LDB.veins.dataArray.First(v => v.MiningItem == item);
        var type = (EVeinType)proto.ID;
        // A vein joins an existing group of its type whose position lies within 0.1 of the vein's
        // direction. For example, (0,200,0) and (5,200,0) normalise about 0.025 apart, so they
        // share a group; otherwise a new group is added.
        int group = Array.FindIndex(_last.veinGroups, gr => gr.type == type && (gr.pos - pos.normalized).magnitude < 0.1f);
        if (group < 0) group = _last.AddVeinGroup(type, pos.normalized);
        int id = _last.AddVeinData(new VeinData { type = type, productId = item, amount = amount, pos = pos, groupIndex = group });
        Console.WriteLine("vein " + id + " item " + item + " amount " + amount + " group " + group);
    }

    static void BuildStation(bool hub, Vector3 pos, Dictionary<string, string> o)
    {
        PlanetFactory f = _last;
        // The hub uses item 8100. Other stations use the item option, or 2104 by default.
        ItemProto item = LDB.items.Select(hub ? 8100 : o.TryGetValue("item", out string it) ? int.Parse(it) : 2104);
        ModelProto model = LDB.models.Select(item.ModelIndex);
        PrefabDesc desc = model.prefabDesc;
        int net = 0;
        // The grid is on unless the option says otherwise; grid=off leaves net at 0 and the
        // station gets no network.
        if (!o.TryGetValue("grid", out string grid) || grid == "on")
        {
            if (!Grids.TryGetValue(f, out net)) Grids[f] = net = f.powerSystem.NewNetwork(1.0);
        }
        Quaternion rot = Quaternion.FromToRotation(Vector3.up, pos.normalized);
        var e = new EntityData { protoId = item.ID, modelIndex = model.ID, pos = pos, rot = rot };
        int eid = f.AddEntityDataWithComponents(e, desc, net);
        // The model is registered for instanced drawing, and its id is stored on the entity.
        f.entityPool[eid].modelId = GameMain.gpuiManager.AddModel(model.ID, eid, pos, rot);
        // The station component is reached through the stationId that AddEntityDataWithComponents
        // gave the entity.
        StationComponent sc = f.transport.stationPool[f.entityPool[eid].stationId];
        if (o.TryGetValue("energy", out string en)) sc.energy = long.Parse(en);
        // As a save from an older version holds it: fewer slots, a power node and a generator on the station.
        if (o.TryGetValue("slots", out string sl)) Array.Resize(ref sc.storage, int.Parse(sl));
        if (o.TryGetValue("legacy", out string lg) && lg == "on")
        {
            // legacy=on adds a power node and a generator on the station's own entity.
            f.powerSystem.NewNodeComponent(eid);
            f.powerSystem.NewGeneratorComponent(eid, 50000, true);
            sc.energyMax = LDB.items.Select(2104).prefabDesc.stationMaxEnergyAcc;   // the vanilla pool it was saved with
        }
        // The printed station number equals the list's count after adding, which is the number St
        // expects.
        Stations.Add((f, sc.id));
        Console.WriteLine("station " + Stations.Count + ": planet " + f.planet.id + " entity " + eid + " station id " + sc.id
            + " slots " + sc.storage.Length + " energy " + sc.energy + "/" + sc.energyMax);
    }

    internal static (PlanetFactory f, StationComponent sc) St(string n)
    {
        // n is 1-based, so "1" is Stations[0]. The component is looked up in the pool on every
        // call.
        var (f, id) = Stations[int.Parse(n) - 1];
        return (f, f.transport.stationPool[id]);
    }

    // slot STATION INDEX ITEM COUNT [MAX] [LOCAL] [REMOTE]
    static void SetSlot(string[] a)
    {
        var (f, sc) = St(a[0]);
        int idx = int.Parse(a[1]), item = int.Parse(a[2]), count = int.Parse(a[3]);
        // MAX defaults to the larger of COUNT and 5000, so a count of 8000 gives 8000 and a count
        // of 100 gives 5000.
        int max = a.Length > 4 ? int.Parse(a[4]) : Math.Max(count, 5000);
        // Logic names are parsed ignoring case, e.g. "supply", and default to None.
        var local = a.Length > 5 ? Enum.Parse<ELogisticStorage>(a[5], true) : ELogisticStorage.None;
        var remote = a.Length > 6 ? Enum.Parse<ELogisticStorage>(a[6], true) : ELogisticStorage.None;
        f.transport.SetStationStorage(sc.id, idx, item, max, local, remote, GameMain.mainPlayer);
        // The count is written only when the index exists and the slot still holds the item after
        // SetStationStorage; otherwise the count the game left stands.
        if (idx < sc.storage.Length && sc.storage[idx].itemId == item) sc.storage[idx].count = count;
        Console.WriteLine(SlotLine(sc, idx));
    }

    static void Belt(int n, int item, int count)
    {
        var (f, sc) = St(n.ToString());
        int belt = f.cargoTraffic.NewBeltComponent(0);
        // The belt goes into the first port without a belt. With every port taken, k is -1 and the
        // indexing throws.
        int k = Array.FindIndex(sc.slots, s => s.beltId == 0);
        sc.slots[k].dir = IODir.Input;
        sc.slots[k].beltId = belt;
        f.cargoTraffic.PutItemOnBelt(belt, item, count, 0);
        Console.WriteLine("belt " + belt + " into station " + n + " port " + k + ": " + count + " x " + item);
    }

    static void Tech(int id, string level)
    {
        GameHistoryData h = Data().history;
        TechProto p = LDB.techs.Select(id);
        if (level == "done")
        {
            // For "done" the proto's Level, MaxLevel and HashNeeded are passed, with HashNeeded
            // used twice. An unknown tech id gives zeros.
            h.techStates[id] = new TechState(true, p?.Level ?? 0, p?.MaxLevel ?? 0, p?.HashNeeded ?? 0, p?.HashNeeded ?? 0, 1);
        }
        else
        {
            int lv = int.Parse(level);
            // A number counts as unlocked only above 0, and the second argument is the proto's
            // Level plus the number, so proto level 1 with `tech ID 2` passes 3.
            h.techStates[id] = new TechState(lv > 0, (p?.Level ?? 0) + lv, p?.MaxLevel ?? lv, 0, p?.GetHashNeeded(lv) ?? 0, 1);
        }
        Console.WriteLine("tech " + id + " " + TechLine(id));
    }

    static void History(Dictionary<string, string> o)
    {
        GameHistoryData h = Data().history;
        foreach (var kv in o)
        {
            // A key that is no history field may be one of the game's settings (GameDesc, e.g. isInfiniteResource).
            object target = h;
            // GetField(string) finds public fields only.
            var field = typeof(GameHistoryData).GetField(kv.Key);
            if (field == null) { target = Data().gameDesc; field = typeof(GameDesc).GetField(kv.Key) ?? throw new ArgumentException("no history or gameDesc field " + kv.Key); }
            // Values are converted with the invariant culture into the field's type, so "1.5" and
            // "true" work whatever the machine's locale.
            field.SetValue(target, Convert.ChangeType(kv.Value, field.FieldType, CultureInfo.InvariantCulture));
            Console.WriteLine((target == h ? "history " : "gameDesc ") + kv.Key + " = " + field.GetValue(target));
        }
    }

    // ---------------------------------------------------------------- show

    static void Show(string[] a, Dictionary<string, string> o)
    {
        // The built-in printouts are matched first, then the registered Shows such as `guide` and
        // `window`. Any other word throws.
        switch (a[0])
        {
            case "station": ShowStation(a[1]); break;
            case "veins": ShowVeins(); break;
            case "protos": ShowProtos(); break;
            case "field": ShowField(a[1]); break;
            default:
                if (!Shows.TryGetValue(a[0], out var show)) throw new ArgumentException("show what? " + a[0]);
                show(a, o);
                break;
        }
    }

    // Slots are numbered as the game's window shows them (1..N); the index is the storage array's.
    static string SlotLine(StationComponent sc, int i)
    {
        StationStore s = sc.storage[i];
        // "?" is printed for an item id that has no proto.
        string name = s.itemId > 0 ? LDB.items.Select(s.itemId)?.name ?? "?" : "empty";
        return "  slot " + (i + 1) + " (index " + i + "): " + name + " (" + s.itemId + ") " + s.count + " / " + s.max
            + ", local " + s.localLogic.ToString().ToLowerInvariant() + ", remote " + s.remoteLogic.ToString().ToLowerInvariant();
    }

    // A static member of the plug-in (the copy the chainloader loaded), called by name.
    static object Plug(string type, string name, params object[] args)
    {
        // GetType with true throws when the type is missing from the plug-in's assembly.
        Type t = BepInEx.Bootstrap.Chainloader.PluginInfos["com.lanravo.logisticshub"].Instance.GetType().Assembly.GetType("LogisticsHub." + type, true);
        const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        // A field wins over a method. Among methods, the first one found with that name and
        // argument count is called, and property getters are reached as "get_Name".
        if (t.GetField(name, all) is { } fi) return fi.GetValue(null);
        return t.GetMethods(all).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);
    }

    // The power source as the plug-in decided it this tick, in the order its station window reads it.
    static string PowerLine(PlanetFactory f, StationComponent sc)
    {
        int eid = sc.entityId, pid = f.planet.id;
        // The casts unbox, so each plug-in member has to return exactly a float or a bool.
        float geo = (float)Plug("StationDrill", "StrengthOf", eid, pid);
        float min = (float)Plug("C", "GeoSelfPowerMin");
        if (!(bool)Plug("StationDrill", "Powered", eid, pid))
            return "none (no grid power, geothermal strength " + geo.ToString("0.00") + " below " + min.ToString("0.00") + ", " + Plug("StationNuclear", "FuelCount", sc) + " fuel rods)";
        string heat = "geothermal strength " + geo.ToString("0.00") + ", " + ((float)Plug("StationDrill", "GeoPowerMw", eid, pid)).ToString("0.0") + " MW into the battery";
        // The serve ratio is the power system's consumer ratio for the station's consumer id.
        if ((bool)Plug("StationDrill", "GridOn", eid, pid)) return "grid (serve ratio " + f.powerSystem.ConsumerRatio(sc.pcId).ToString("0.00") + "; " + heat + ")";
        if (geo >= min) return "geothermal self-power (" + heat + ")";
        return "nuclear (" + Plug("StationNuclear", "FuelCount", sc) + " fuel rods in slot 10, " + ((float)Plug("StationNuclear", "get_PowerMw")).ToString("0") + " MW while the battery is not full; " + heat + ")";
    }

    static void ShowStation(string n)
    {
        var (f, sc) = St(n);
        EntityData e = f.entityPool[sc.entityId];
        var sb = new StringBuilder();
        sb.AppendLine("station " + n + " (planet " + f.planet.id + (f.planet == GameMain.localPlanet ? ", local" : "") + ", entity " + sc.entityId + ", id " + sc.id + ")");
        // Joules are divided by 1e9, so 12000000000 J prints as 12.000 GJ.
        sb.AppendLine("  energy " + (sc.energy / 1e9).ToString("0.000") + " GJ / " + (sc.energyMax / 1e9).ToString("0.###") + " GJ (" + sc.energy + " / " + sc.energyMax + " J)");
        sb.AppendLine("  power: " + PowerLine(f, sc));
        if (e.powerNodeId > 0 || e.powerGenId > 0) sb.AppendLine("  power node " + e.powerNodeId + " generator " + e.powerGenId);
        // A sign type of 1 prints as "no power", 0 as "none", and any other value as its number.
        sb.AppendLine("  sign: " + (f.entitySignPool[sc.entityId].signType == 1u ? "no power" : f.entitySignPool[sc.entityId].signType == 0u ? "none" : "type " + f.entitySignPool[sc.entityId].signType));
        int hpMax = LDB.models.Select(e.modelIndex)?.HpMax ?? 0;
        // Live hp needs both a combat stat and a skill system. Otherwise the model's HpMax is
        // printed on both sides, or 0 when the model is missing.
        if (e.combatStatId > 0 && f.skillSystem != null)
        {
            CombatStat cs = f.skillSystem.combatStats.buffer[e.combatStatId];
            sb.AppendLine("  hp " + cs.hp + " / " + cs.hpMax);
        }
        else sb.AppendLine("  hp " + hpMax + " / " + hpMax + " (never damaged)");
        int empty = sc.storage.Count(s => s.itemId == 0);
        sb.AppendLine("  slots " + sc.storage.Length + " (" + empty + " empty)  needs " + string.Join(",", sc.needs ?? new int[0]));
        // Empty slots are counted above but not listed.
        for (int i = 0; i < sc.storage.Length; i++) if (sc.storage[i].itemId != 0) sb.AppendLine(SlotLine(sc, i));
        // Only ports with a belt are listed. A storageIdx of 0 prints "nothing taken yet".
        for (int k = 0; k < sc.slots.Length; k++)
            if (sc.slots[k].beltId > 0)
                sb.AppendLine("  port " + k + ": " + sc.slots[k].dir.ToString().ToLowerInvariant() + " belt " + sc.slots[k].beltId
                    + (sc.slots[k].storageIdx > 0 ? ", last put into slot " + sc.slots[k].storageIdx : ", nothing taken yet"));
        Console.Write(sb);
    }

    static void ShowVeins()
    {
        foreach (PlanetFactory f in Factories)
        {
            // Vein ids start at 1, and entries whose stored id differs from their index are
            // skipped.
            for (int i = 1; i < f.veinCursor; i++)
                if (f.veinPool[i].id == i)
                    Console.WriteLine("planet " + f.planet.id + " vein " + i + " item " + f.veinPool[i].productId + " amount " + f.veinPool[i].amount);
            for (int g = 0; g < f.veinGroups.Length; g++)
                Console.WriteLine("planet " + f.planet.id + " group " + g + " " + f.veinGroups[g].type + " count " + f.veinGroups[g].count + " amount " + f.veinGroups[g].amount);
        }
    }

    static void ShowProtos()
    {
        ModelProto m = LDB.models.Select(673);
        // Besides whether the model exists, this checks that modelArray holds the same object that
        // Select returned.
        Console.WriteLine("model 673: " + (m == null ? "missing" : "prefabDesc " + (m.prefabDesc != null) + ", modelArray[673] " + (LDB.models.modelArray.Length > 673 && LDB.models.modelArray[673] == m)));
        ItemProto it = LDB.items.dataArray.FirstOrDefault(i => i.ID == 8100);
        if (it != null)
            Console.WriteLine("item 8100: grid " + it.GridIndex + " build " + it.BuildIndex + " model " + it.ModelIndex + " icon " + Icon(it.iconSprite) + " prefabDesc " + (it.prefabDesc != null));
        RecipeProto r = LDB.recipes.Select(320);
        if (r != null)
            Console.WriteLine("recipe 320: " + string.Join(", ", r.Items.Select((id, k) => id + " " + LDB.items.Select(id)?.name + " x" + r.ItemCounts[k])) + " -> " + string.Join(",", r.Results));
        // Only techs whose name starts with "LogisticsHub" are listed.
        foreach (TechProto t in LDB.techs.dataArray.Where(t => t.Name != null && t.Name.StartsWith("LogisticsHub")))
            Console.WriteLine("tech " + t.ID + ": prerequisite " + string.Join(",", t.PreTechs) + " position " + t.Position + " hash " + t.HashNeeded
                + " items " + string.Join(",", t.Items) + " recipes " + string.Join(",", t.UnlockRecipes)
                + " arrays pre " + (t.preTechArray?.Length.ToString() ?? "null") + " items " + (t.itemArray?.Length.ToString() ?? "null")
                + " recipes " + (t.unlockRecipeArray?.Length.ToString() ?? "null") + " icon " + Icon(t.iconSprite));
        // Each registry string prints its value at index 1 first, then index 0.
        foreach (var kv in CommonAPI.Systems.ProtoRegistry.Strings) Console.WriteLine("string " + kv.Key + " = " + kv.Value[1] + " | " + kv.Value[0]);
    }

    // A static field or property of the plug-in, e.g. `show field C.MineRadius`.
    static void ShowField(string name)
    {
        // The split is at the last dot, so "C.MineRadius" gives type LogisticsHub.C and member
        // MineRadius, while "A.B.X" gives type LogisticsHub.A.B.
        int dot = name.LastIndexOf('.');
        Type t = BepInEx.Bootstrap.Chainloader.PluginInfos["com.lanravo.logisticshub"].Instance.GetType().Assembly
            .GetType("LogisticsHub." + name.Substring(0, dot), true);
        const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        string m = name.Substring(dot + 1);
        // A field is tried before a property. When neither exists, v is null and an empty value is
        // printed.
        object v = t.GetField(m, all)?.GetValue(null) ?? t.GetProperty(m, all)?.GetValue(null);
        Console.WriteLine(name + " = " + Convert.ToString(v, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Prints the sprite's name and texture size, or "none" when there is no sprite.
    /// </summary>
    static string Icon(Sprite s) => s == null ? "none" : s.name + " " + s.texture.width + "x" + s.texture.height;
}
