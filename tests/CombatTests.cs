using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Repair and combat": C9 repair, D1 lasers, D2 plasma, D3 EMP band, D4 purge and last stand.
public class CombatTests
{
    // Runs SCRIPT with CFG as the plug-in's config file (the plug-in fills in the rest).
    private static string Run(string script, string cfg = null)
    {
        string dir = Host.NewDir();
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "game", "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "game", "BepInEx", "config", "com.lanravo.logisticshub.cfg"), cfg);
        }
        return Host.Run(script, dir);
    }

    private static long[] Energies(string o)
    {
        var ms = Regex.Matches(o, @"energy [^\n]*?(\d{6,}) / ");
        var r = new long[ms.Count];
        for (int i = 0; i < r.Length; i++) r[i] = long.Parse(ms[i].Groups[1].Value);
        return r;
    }

    private static int Hp(string o, string enemy) => int.Parse(Regex.Match(o, "enemy " + enemy + @" hp (\d+) / ").Groups[1].Value);

    // Two stations on two planets: the local one fights, the other (alike, no enemies) shows what the battery would hold.
    private const string Twins = "start\nplanet 1\nstation hub 0,200,0 energy=1000000000\nplanet 2\nstation hub 0,200,0 energy=1000000000\n";

    [Fact]
    public void RepairClimbsPaidFromTheBatteryAndCanBeOff()
    {
        const string script = "start\nplanet 2\nstation hub 0,200,0 grid=off energy=1000000000\nrun 1\n"
            + "damage 1 100000\nrun 5\ndamage 1 60000\nrun 2\nshow station 1\n";
        string o = Run(script);
        Assert.Contains("damage 60000: station 1 stays: hp 60000 / 200000, energy 900000000 J", o);   // 50% -> 60% in 5 s, 100 MJ
        Assert.Contains("hp 76000 / 200000", o);                                                         // 30% -> 38% in 2 s
        Assert.Equal(820000000, Energies(o)[^1]);
        o = Run(script, "[Repair]\nEnable = false\n");
        Assert.Contains("damage 60000: station 1 stays: hp 40000 / 200000, energy 1000000000 J", o);
        Assert.DoesNotContain("站体修复", o);
    }

    [Fact]
    public void LasersHitGroundEnemies18MJAShot()
    {
        string o = Run(Twins + "enemy ground 30,198,0 hp=100000\nrun 1\nshow station 1\nshow station 2\nshow enemies\n", "[Emp]\nDamage = 0\n");
        int lost = 100000 - Hp(o, "1 ground");
        Assert.True(lost > 0 && lost % 520 == 0, o);
        long[] e = Energies(o);
        Assert.Equal(lost / 520 * 18000000L, e[^1] - e[^2]);

        // A target the lasers can't kill is given up after 8 s of firing.
        o = Run(Twins + "enemy ground 30,198,0 hp=100000000\nrun 10\n", "[Emp]\nDamage = 0\n");
        Assert.Contains("炮塔目标放弃: enemyId=1 连续开火 8s", o);
    }

    [Fact]
    public void PlasmaHitsAirAndSpaceEnemies20MJAShot()
    {
        string o = Run(Twins + "enemy air 300,300,0 hp=100000\nenemy space 0,1200,0 hp=100000\nrun 1\nshow station 1\nshow station 2\nshow enemies\n");
        int air = 100000 - Hp(o, "1 air"), space = 100000 - Hp(o, "1 space");
        Assert.True(air > 0 && space > 0 && air % 1800 == 0 && space % 1800 == 0, o);
        long[] e = Energies(o);
        Assert.Equal((air + space) / 1800 * 20000000L, e[^1] - e[^2]);
    }

    [Fact]
    public void EmpBandHitsAndSlowsGroundEnemiesWithoutPowerNoLaserShots()
    {
        string o = Run("start\nplanet 1\nstation hub 0,200,0 grid=off energy=1000000000\n"
            + "enemy ground 30,198,0 hp=100000\nenemy ground 75,185,0 hp=100000\nenemy ground 0,-200,0 hp=100000\n"
            + "run 1\nshow station 1\nrun 1\nshow station 1\nshow enemies\n");
        // 5 hits of 500 at 27-tick spacing in 2 s, and no 520 laser shot from the unpowered station.
        Assert.Contains("enemy 1 ground hp 97500 / 100000 slowed 0.75", o);
        Assert.Matches(@"enemy 2 ground hp 97500 / 100000 slowed 0\.[0-6]\d", o);
        Assert.Contains("enemy 3 ground hp 100000 / 100000 slowed 0.00", o);
        long[] e = Energies(o);
        Assert.InRange(e[^2] - e[^1], 30000000L - 10, 30000000L + 10);
    }

    // Planet 1's station and planet 3's share entity 1: the hold and the window's cooldown belong to planet 3's alone,
    // and leaving planet 1 closes its station's window.
    [Fact]
    public void PurgeStartsAtLowHpCoolsDownAndSavesTheStation()
    {
        string o = Run("start\nplanet 1\nstation hub 0,200,0\nplanet 3\nstation hub 0,200,0 energy=30000000000\nlocal 3\n"
            + "enemy ground 150,132,0 hp=100000\nrun 1\ndamage 2 130000\nrun 1\nshow station 2\nopen station 1\nkill 1\nlocal 3\n"
            + "run 29\nshow enemies\ndamage 2 130000\nrun 2\nopen station 2\nrun 29\nkill 2\n");
        Assert.Contains("地爆天星: 启动（自动）站 id=1 行星 3 · 代价 15 GJ（站内 15 GJ + 机甲 0 J）", o);
        Assert.Contains("hp 200000 / 200000", o);
        Assert.Contains("kill: station 1 removed", o);
        Assert.Contains("enemy 1 ground gone", o);
        Assert.Matches(@"purge [^\n]*\n\s+t [^\n]*""冷却 2\ds", o.Substring(o.IndexOf("> open station 2")));
        string late = o.Substring(o.IndexOf("> run 2\n"));
        Assert.Contains("地爆天星: 结束（完成）进度 100%", late);          // 30 s after the start
        Assert.Contains("已到触发线，但冷却 31s", late);                   // cooldown kept on planet 3
        Assert.Contains("启动（最后一搏）", late);
        Assert.Contains("kill: station 2 stays: hp 200000 / 200000", late);
    }
}
