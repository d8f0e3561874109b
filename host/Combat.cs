// The host's combat commands: `enemy ground|air|space X,Y,Z [hp=N]`, `show enemies`, `damage STATION HP` (an attack
// through the game's damage call) and `kill STATION` (the game's PlanetFactory.KillEntityFinally).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LogisticsHub.Host;

public static partial class Program
{
    /// <summary>
    /// Every enemy the `enemy` command adds, kept as its kind and its index in the pool it went to.
    /// "space" enemies index the sector's enemyPool, and "ground" and "air" enemies index the local
    /// factory's pool; ShowEnemies reads them back in the order they were added.
    /// </summary>
    static readonly List<(string kind, int id)> Enemies = new();

    static partial void RegisterCombat()
    {
        // Positional words are the kind, then X,Y,Z for V3. The optional hp= option falls back to
        // 100000, and a non-number throws, which Main counts as a failed command.
        Commands["enemy"] = (a, o) => AddEnemy(a[0], V3(a[1]), o.TryGetValue("hp", out string hp) ? int.Parse(hp) : 100000);
        Commands["damage"] = (a, o) => Damage(a[0], int.Parse(a[1]));
        Commands["kill"] = (a, o) => Kill(a[0]);
        Shows["enemies"] = (a, o) => ShowEnemies();
    }

    /// <summary>
    /// Read again on every call, so after `local` switches planets, later calls use the new local
    /// planet's factory.
    /// </summary>
    static PlanetFactory LocalFactory() => GameMain.localPlanet.factory;

    // Ground and air enemies join the local planet's pool (with a unit the EMP can slow); space ones the sector's,
    // sent from a hive of the local planet's star (hive frames sit at the planet's origin here).
    static void AddEnemy(string kind, Vector3 pos, int hp)
    {
        PlanetFactory f = LocalFactory();
        SpaceSector sector = GameMain.data.spaceSector;
        SkillSystem ss = sector.skillSystem;
        // Every kind gets a new combat stat from the sector's skill system. The enemy's
        // combatStatId points back at it, and ShowEnemies prints its hp from there.
        ref CombatStat cs = ref ss.combatStats.Add();
        cs.hp = cs.hpMax = hp;
        cs.objectType = ETargetType.Enemy;
        int id;
        if (kind == "space")
        {
            // Reuses the first hive whose star is the local planet's star. If there is none, one
            // is appended, so its index is the old array length: with 3 entries the new hive is
            // index 3 and gets astroId 1000003.
            int hive = Array.FindIndex(sector.dfHivesByAstro, h => h != null && h.starData == f.planet.star);
            if (hive < 0)
            {
                hive = sector.dfHivesByAstro.Length;
                sector.dfHivesByAstro = sector.dfHivesByAstro.Append(new EnemyDFHiveSystem { hiveAstroId = 1000000 + hive, starData = f.planet.star }).ToArray();
            }
            // The cursor gives the next slot. When it reaches the pool length, the pool doubles
            // (64 becomes 128), so the write below stays in range.
            id = sector.enemyCursor++;
            if (id >= sector.enemyPool.Length) Array.Resize(ref sector.enemyPool, sector.enemyPool.Length * 2);
            sector.enemyPool[id] = new EnemyData { id = id, astroId = 1000000 + hive, originAstroId = 1000000 + hive, pos = pos, combatStatId = cs.id };
            cs.astroId = 1000000 + hive;
        }
        else
        {
            // The ground system is made on demand when the factory has none, so there is a unit
            // list to take the enemy's unit from.
            f.enemySystem ??= new EnemyDFGroundSystem();
            ref EnemyUnitComponent unit = ref f.enemySystem.units.Add();
            id = f.enemyCursor++;
            if (id >= f.enemyPool.Length) Array.Resize(ref f.enemyPool, f.enemyPool.Length * 2);
            f.enemyPool[id] = new EnemyData { id = id, protoId = kind == "air" ? 8129 : 0, astroId = f.planet.astroId, pos = pos, unitId = unit.id, combatStatId = cs.id };
            cs.astroId = f.planet.astroId;
        }
        // Set after the branch because the id comes from whichever pool was used.
        cs.objectId = id;
        Enemies.Add((kind, id));
        Console.WriteLine("enemy " + id + " " + kind + " at " + pos + " hp " + hp);
    }

    static void ShowEnemies()
    {
        PlanetFactory f = LocalFactory();
        SpaceSector sector = GameMain.data.spaceSector;
        CombatStat[] stats = sector.skillSystem.combatStats.buffer;
        foreach (var (kind, id) in Enemies)
        {
            bool space = kind == "space";
            EnemyData e = space ? sector.enemyPool[id] : f.enemyPool[id];
            // An entry whose stored id no longer matches its index is reported as gone, and
            // nothing more is read from it.
            if (e.id != id) { Console.WriteLine("enemy " + id + " " + kind + " gone"); continue; }
            // The slow is the ground unit's disturbValue. Space enemies have no unit and always
            // show 0.
            float slowed = !space && f.enemySystem != null ? f.enemySystem.units.buffer[e.unitId].disturbValue : 0f;
            Console.WriteLine("enemy " + id + " " + kind + " hp " + stats[e.combatStatId].hp + " / " + stats[e.combatStatId].hpMax + " slowed " + slowed.ToString("0.00"));
        }
    }

    static string StationState(string n, PlanetFactory f, int eid)
    {
        // Same id check as for enemies: a pool slot that no longer carries the station's entity id
        // means the station is reported as removed.
        if (f.entityPool[eid].id != eid) return "station " + n + " removed";
        var (_, sc) = St(n);
        int sid = f.entityPool[eid].combatStatId;
        // A combat stat id of 0 or less means the station never got a stat, and its hp is shown as
        // "full".
        string hp = sid > 0 ? f.skillSystem.combatStats.buffer[sid].hp + " / " + f.skillSystem.combatStats.buffer[sid].hpMax : "full";
        return "station " + n + " stays: hp " + hp + ", energy " + sc.energy + " J";
    }

    // An attack on the station: the game's damage call lowers its hp (and at 0 the game kills it).
    static void Damage(string n, int hp)
    {
        var (f, sc) = St(n);
        int eid = sc.entityId;
        var target = new SkillTargetLocal { type = ETargetType.None, id = eid };
        var caster = new SkillTargetLocal { type = ETargetType.Enemy, id = 0 };
        // The hp argument is passed as the damage amount, with the target being the station's
        // entity id and the caster an enemy with id 0.
        f.skillSystem.DamageGroundObjectByLocalCaster(f, hp, 1, ref target, ref caster);
        Console.WriteLine("damage " + hp + ": " + StationState(n, f, eid));
    }

    // The station's hp is gone: the game removes it through KillEntityFinally with its combat stat at 0.
    static void Kill(string n)
    {
        var (f, sc) = St(n);
        int eid = sc.entityId;
        SkillSystem ss = f.skillSystem;
        // A station that never took damage has no combat stat. One is made with the model's HpMax
        // and linked to the entity, so KillEntityFinally has a stat to receive.
        int sid = f.entityPool[eid].combatStatId;
        if (sid <= 0)
        {
            ref CombatStat c = ref ss.combatStats.Add();
            c.hpMax = LDB.models.Select(f.entityPool[eid].modelIndex).HpMax;
            c.astroId = f.planet.astroId;
            c.objectId = eid;
            sid = f.entityPool[eid].combatStatId = c.id;
        }
        // Hp is forced to 0 before the call, whether the stat was just made or already existed.
        ss.combatStats.buffer[sid].hp = 0;
        f.KillEntityFinally(eid, ref ss.combatStats.buffer[sid]);
        Console.WriteLine("kill: " + StationState(n, f, eid));
    }
}
