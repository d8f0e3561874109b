// The game's own protos, read from host/data/protos.txt: one proto a line, `Kind ID name=.. field=value ...`,
// fields set by name; `desc.FIELD=` sets the model's prefabDesc, `mats=NAME:SHADER,...` its LOD0 materials, `prefab=` its prefab.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LogisticsHub.Host;

internal static class GameProtos
{
    /// <summary>
    /// These lines are appended after the file's lines in Load(path), so an Extra line with the
    /// same KIND ID comes after the file's line.
    /// </summary>
    public static readonly List<string> Extra = new();   // lines the `data` command adds before start
    /// <summary>
    /// A key is a line's first two words joined by one space. Runs of spaces are dropped when
    /// splitting, so "item   1001 name=X" matches "item 1001".
    /// </summary>
    public static readonly HashSet<string> Dropped = new();   // `KIND ID` of the file's lines `data drop` leaves out

    public static void Load(string path) =>
        Load(File.ReadAllLines(path).Where(l => !Dropped.Contains(string.Join(" ", l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)))).Concat(Extra), false);

    // Loads proto lines into LDB: the whole tables at start, or added to the loaded ones (`live`, the `data` command after start).
    public static void Load(IEnumerable<string> lines, bool live)
    {
        var items = new List<ItemProto>();
        var recipes = new List<RecipeProto>();
        var techs = new List<TechProto>();
        var models = new List<ModelProto>();
        var veins = new List<VeinProto>();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Blank lines and lines starting with '#' are skipped. An unknown first word throws
            // InvalidDataException carrying the line.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Proto p = w[0] switch
            {
                "item" => Add(items, new ItemProto()),
                "recipe" => Add(recipes, new RecipeProto()),
                "tech" => Add(techs, new TechProto()),
                "model" => Add(models, new ModelProto()),
                "vein" => Add(veins, new VeinProto()),
                _ => throw new InvalidDataException(line)
            };
            // The second word is the ID. A line with only a kind word throws here.
            p.ID = int.Parse(w[1]);
            foreach (string kv in w.Skip(2))
            {
                int eq = kv.IndexOf('=');
                // Underscores in a value become spaces, because words are split on spaces:
                // name=Iron_Ore gives "Iron Ore". A word with no '=' makes eq -1, and Substring
                // throws.
                string key = kv.Substring(0, eq), val = kv.Substring(eq + 1).Replace('_', ' ');
                // Both Name and name get the value.
                if (key == "name") { p.Name = p.name = val; continue; }
                var model = p as ModelProto;
                if (model != null && (key.StartsWith("desc.") || key == "mats" || key == "prefab"))
                {
                    // The prefabDesc is created on the first desc., mats or prefab key, with
                    // modelIndex set to the model's ID. Later keys on the line fill the same desc.
                    model.prefabDesc ??= new PrefabDesc { modelIndex = model.ID };
                    if (key == "mats") SetMaterials(model.prefabDesc, val);
                    else if (key == "prefab") model.prefabDesc.prefab = Prefab(val);
                    else Set(model.prefabDesc, key.Substring(5), val);
                    continue;
                }
                Set(p, key, val);
            }
        }
        // All five tables are replaced or extended before any Preload runs.
        Fill(LDB.models, models, live);
        Fill(LDB.items, items, live);
        Fill(LDB.recipes, recipes, live);
        Fill(LDB.techs, techs, live);
        Fill(LDB.veins, veins, live);
        foreach (ModelProto m in models) m.Preload();
        // The index passed is the item's position in the filled array, where new items sit at the
        // end: with 10 old and 3 new, the first new item gets 10.
        for (int i = 0; i < items.Count; i++) items[i].Preload(LDB.items.dataArray.Length - items.Count + i);
        for (int i = 0; i < recipes.Count; i++) recipes[i].Preload(LDB.recipes.dataArray.Length - recipes.Count + i);
        foreach (TechProto t in techs) t.Preload();
        // Preload2 runs for the techs only after every one of them has had Preload.
        foreach (TechProto t in techs) t.Preload2();
        Console.WriteLine("game protos: " + items.Count + " items, " + recipes.Count + " recipes, " + techs.Count + " techs, " + models.Count + " models");
    }

    static T Add<T>(List<T> list, T p) { list.Add(p); return p; }

    static void Fill<T>(ProtoSet<T> set, List<T> list, bool live) where T : Proto
    {
        // In live mode the new protos are appended to the existing array; otherwise the array
        // becomes just the new ones. OnAfterDeserialize then runs on the resulting array.
        set.dataArray = live ? set.dataArray.Concat(list).ToArray() : list.ToArray();
        set.OnAfterDeserialize();
    }

    // The exchanger's materials: the first is its body material, "glass" ones use a transparent shader.
    static void SetMaterials(PrefabDesc desc, string val)
    {
        var mats = new List<Material>();
        foreach (string spec in val.Split(','))
        {
            // Each spec is NAME:SHADER. A spec without ':' throws on p[1].
            string[] p = spec.Split(':');
            var shader = Shader.Find(p[1]);
            shader.AddProperty("_EmissionTex", UnityEngine.Rendering.ShaderPropertyType.Texture);   // the game's building shaders take an emission texture
            var m = new Material(shader) { name = p[0] };
            m.SetColor("_Color", Color.white);
            m.SetColor("_EmissionColor", Color.black);
            mats.Add(m);
        }
        desc.materials = mats.ToArray();
        // A single LOD level, whose materials are the same array as the body's.
        desc.lodMaterials = new[] { desc.materials };
        desc.lodCount = 1;
    }

    // `prefab=ROOT:PART,PART,...`: the model's prefab object and its named parts.
    static GameObject Prefab(string val)
    {
        string[] p = val.Split(':');
        var root = new GameObject(p[0]);
        // "Hub:Body,Arm" gives root "Hub" with children "Body" and "Arm". A value without ':'
        // gives a root with no children.
        if (p.Length > 1) foreach (string part in p[1].Split(',')) new GameObject(part).transform.SetParent(root.transform, false);
        return root;
    }

    static void Set(object target, string name, string val)
    {
        Type t = target.GetType();
        // Only public instance fields are matched. Properties and non-public fields throw, naming
        // the type and the field.
        FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (f == null) throw new InvalidDataException(t.Name + " has no field " + name);
        f.SetValue(target, Parse(f.FieldType, val));
    }

    static object Parse(Type type, string val)
    {
        var ci = CultureInfo.InvariantCulture;
        if (type == typeof(int)) return int.Parse(val, ci);
        if (type == typeof(long)) return long.Parse(val, ci);
        if (type == typeof(float)) return float.Parse(val, ci);
        if (type == typeof(double)) return double.Parse(val, ci);
        if (type == typeof(bool)) return bool.Parse(val);
        if (type == typeof(string)) return val;
        if (type.IsEnum) return Enum.Parse(type, val);
        // An empty value gives an empty array, not a parse of "". Otherwise the value is
        // comma-separated: "1,2,3".
        if (type == typeof(int[])) return val.Length == 0 ? new int[0] : val.Split(',').Select(int.Parse).ToArray();
        if (type == typeof(double[])) return val.Length == 0 ? new double[0] : val.Split(',').Select(s => double.Parse(s, ci)).ToArray();
        // A Vector2 is written as "x,y" and parsed with the invariant culture through Program.F.
        if (type == typeof(Vector2)) { var p = val.Split(','); return new Vector2(Program.F(p[0]), Program.F(p[1])); }
        // Any other field type throws.
        throw new InvalidDataException("cannot parse " + type.Name);
    }
}
