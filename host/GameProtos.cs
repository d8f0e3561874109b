// The game's own protos, read from host/data/protos.txt: one proto a line, `Kind ID name=.. field=value ...`,
// fields set by name; `desc.FIELD=` sets the model's prefabDesc, `mats=NAME:SHADER,...` its LOD0 materials.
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
    public static void Load(string path)
    {
        var items = new List<ItemProto>();
        var recipes = new List<RecipeProto>();
        var techs = new List<TechProto>();
        var models = new List<ModelProto>();
        var veins = new List<VeinProto>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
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
            p.ID = int.Parse(w[1]);
            foreach (string kv in w.Skip(2))
            {
                int eq = kv.IndexOf('=');
                string key = kv.Substring(0, eq), val = kv.Substring(eq + 1).Replace('_', ' ');
                if (key == "name") { p.Name = p.name = val; continue; }
                var model = p as ModelProto;
                if (model != null && (key.StartsWith("desc.") || key == "mats"))
                {
                    model.prefabDesc ??= new PrefabDesc { modelIndex = model.ID };
                    if (key == "mats") SetMaterials(model.prefabDesc, val);
                    else Set(model.prefabDesc, key.Substring(5), val);
                    continue;
                }
                Set(p, key, val);
            }
        }
        Fill(LDB.models, models);
        Fill(LDB.items, items);
        Fill(LDB.recipes, recipes);
        Fill(LDB.techs, techs);
        Fill(LDB.veins, veins);
        foreach (ModelProto m in models) m.Preload();
        for (int i = 0; i < items.Count; i++) items[i].Preload(i);
        for (int i = 0; i < recipes.Count; i++) recipes[i].Preload(i);
        foreach (TechProto t in techs) t.Preload();
        foreach (TechProto t in techs) t.Preload2();
        Console.WriteLine("game protos: " + items.Count + " items, " + recipes.Count + " recipes, " + techs.Count + " techs, " + models.Count + " models");
    }

    static T Add<T>(List<T> list, T p) { list.Add(p); return p; }

    static void Fill<T>(ProtoSet<T> set, List<T> list) where T : Proto
    {
        set.dataArray = list.ToArray();
        set.OnAfterDeserialize();
    }

    // The exchanger's materials: the first is its body material, "glass" ones use a transparent shader.
    static void SetMaterials(PrefabDesc desc, string val)
    {
        var mats = new List<Material>();
        foreach (string spec in val.Split(','))
        {
            string[] p = spec.Split(':');
            var shader = Shader.Find(p[1]);
            var m = new Material(shader) { name = p[0] };
            m.SetColor("_Color", Color.white);
            m.SetColor("_EmissionColor", Color.black);
            mats.Add(m);
        }
        desc.materials = mats.ToArray();
        desc.lodMaterials = new[] { desc.materials };
        desc.lodCount = 1;
    }

    static void Set(object target, string name, string val)
    {
        Type t = target.GetType();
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
        if (type == typeof(int[])) return val.Length == 0 ? new int[0] : val.Split(',').Select(int.Parse).ToArray();
        if (type == typeof(double[])) return val.Length == 0 ? new double[0] : val.Split(',').Select(s => double.Parse(s, ci)).ToArray();
        if (type == typeof(Vector2)) { var p = val.Split(','); return new Vector2(Program.F(p[0]), Program.F(p[1])); }
        throw new InvalidDataException("cannot parse " + type.Name);
    }
}
