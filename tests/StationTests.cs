/*
 * Drives a simulated station through host scripts and reads its printed state. The tests cover
 * mining rates, vein depletion, infinite resources, power sources and battery, slot counts and
 * growth, gas collection, fuel rods, belt input and mining-tech levels. The two helpers parse the
 * text printed after a show station command. Most tests assert ranges rather than exact amounts,
 * since the first simulated second is spent on charging.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Running station": jobs C1-C8 and A7, each from a host script.
public class StationTests
{
    /// <summary>
    /// Reads the text from the first "&gt; show station N" onward and takes the first "(item) n / "
    /// after it, e.g. "(1001) 342 / 20000" gives 342.
    /// </summary>
    private static int Count(string o, int station, int item)
    {
        string block = o.Substring(o.IndexOf("> show station " + station));
        return int.Parse(Regex.Match(block, @"\(" + item + @"\) (\d+) / ").Groups[1].Value);
    }

    /// <summary>
    /// Reads, from the same place, the joule count in parentheses after "GJ", e.g. "GJ (3000000 / "
    /// gives 3000000.
    /// </summary>
    private static long Energy(string o, int station) =>
        long.Parse(Regex.Match(o.Substring(o.IndexOf("> show station " + station)), @"GJ \((\d+) / ").Groups[1].Value);

    [Fact]
    public void C1_C5_StationOnSecondPlanetMines36PerKindAndVeinsDeplete()
    {
        // Here geo=1 goes with planet 2, so the station stands on the second planet, and both
        // veins lie 20 units from the station.
        string o = Host.Run("start\nplanet 1\nplanet 2 geo=1\nvein 1001 100000 0,200,20\nvein 1002 100000 20,200,0\nstation hub 0,200,0\nrun 10\nshow station 1\nshow veins\n");
        Assert.Contains("station 1 (planet 2, entity 1", o);
        foreach (int item in new[] { 1001, 1002 })
        {
            int n = Count(o, 1, item);
            Assert.InRange(n, 9 * 36, 10 * 36);          // 36 a second; the first second charges the battery
            // Whatever the station holds must have left its vein, e.g. 342 mined leaves 99658.
            Assert.Contains("item " + item + " amount " + (100000 - n), o);
        }
        // The planet's iron total shows the same amount, so the planet summary follows the vein.
        Assert.Contains("Iron count 1 amount " + (100000 - Count(o, 1, 1001)), o);
    }

    [Fact]
    public void C5_InfiniteResourcesStayAndMiningNeverDrawsBelowTheFloor()
    {
        string o = Host.Run("start\nhistory isInfiniteResource=true\nplanet 1 geo=1.2\nvein 1001 100000 0,200,20\nstation hub 0,200,0 grid=off\nrun 10\nshow station 1\nshow veins\n");
        // With infinite resources on, the station still mines, but the vein stays at 100000.
        Assert.True(Count(o, 1, 1001) > 100, o);
        Assert.Contains("vein 1 item 1001 amount 100000", o);
        Assert.Contains("采矿供电不足", o);
        // With the grid off, only geothermal heat feeds the battery, and mining must stop drawing
        // at the floor, which leaves between 20 and 21 million J.
        Assert.InRange(Energy(o, 1), 20_000_000L, 21_000_000L);

        // Ocean output alone is mining too: it draws its power (79 MW) beyond the 12 MW of heat.
        o = Host.Run("start\nplanet 1 water=1000 geo=1.2\nstation hub 0,200,0 grid=off energy=2000000000\nrun 10\nshow station 1\n");
        Assert.True(Count(o, 1, 1000) > 300, o);
        Assert.InRange(Energy(o, 1), 1_700_000_000L, 1_900_000_000L);
    }

    [Fact]
    public void C2_TwentySlotsAndTheConfiguredEnergyPool()
    {
        string o = Host.Run("start\nplanet 1\nstation hub 0,200,0\nrun 1\nshow station 1\n");
        // A new hub has 20 slots and a 30 GJ energy pool.
        Assert.Contains("slots 20 ", o);
        Assert.Contains(" GJ / 30 GJ", o);
    }

    [Fact]
    public void C3_GridThenGeothermalThenNuclearElseNoPowerSign()
    {
        string o = Host.Run("start\nplanet 1 geo=1.2\nstation hub 0,200,0\nstation hub 0,-200,0 grid=off\n"
            + "run 10\nshow station 1\nshow station 2\n");
        // Station 1 is on the grid and shows grid power. Station 2 has the grid off and falls back
        // to geothermal. Neither shows a warning sign.
        Assert.Matches(@"station 1 .*\n.*\n  power: grid .*\n  sign: none", o);
        Assert.Matches(@"station 2 .*\n.*\n  power: geothermal self-power .*12\.0 MW into the battery\)\n  sign: none", o);
        Assert.InRange(Energy(o, 2), 115_000_000L, 120_000_000L);   // 12 MW for 10 s, nothing to mine
    }

    [Fact]
    public void C4_RightColumnFillsWithThePlanetsResourcesAndGrowsPastTenKinds()
    {
        var s = "start\nplanet 1 water=1000 gas=1120:0.5,1121:0.1\n";
        // Veins 1001 to 1007 lie 10 units apart along x; with 1011, water and two gases they make
        // 11 resource kinds.
        for (int i = 1001; i <= 1007; i++) s += "vein " + i + " 1000 " + (i - 1000) * 10 + ",200,0\n";
        string o = Host.Run(s + "vein 1011 1000 0,200,80\nstation hub 0,200,0\nrun 3\nshow station 1\n");
        Assert.Contains("卡槽扩容: 站 id=1 20 → 21 格", o);
        Assert.Contains("slots 21 ", o);
        // Ten kinds fill slots 11 to 20 and the eleventh needs slot 21, so the pattern accepts
        // slots 11 to 21 for each kind.
        foreach (int item in new[] { 1000, 1007, 1001, 1011, 1120, 1121 })
            Assert.Matches(@"slot (1[1-9]|2[01]) \(index \d+\): \S+ \(" + item + @"\) \d+ / 20000, local supply", o);
    }

    [Fact]
    public void C6_GasIsCollectedAtFiveASecond()
    {
        string o = Host.Run("start\nplanet 1 gas=1120:0.5\nstation hub 0,200,0\nrun 10\nshow station 1\n");
        // Ten seconds at five a second gives at most 50; the lower bound leaves room for startup.
        Assert.InRange(Count(o, 1, 1120), 45, 50);
    }

    [Fact]
    public void C7_FuelRodSlotIsDemandedAndRodsBurnIntoTheBattery()
    {
        // With the grid off and weak geothermal heat, the station first shows an empty rod slot at
        // index 9, printed as slot 10, and a no-power sign; the slot command then puts 10 rods
        // there.
        string o = Host.Run("start\nplanet 1 geo=0.5\nstation hub 0,200,0 grid=off\nrun 1\nshow station 1\nslot 1 9 1802 10\nrun 10\nshow station 1\n");
        Assert.Contains("slot 10 (index 9): 氘核燃料棒 (1802) 0 / 100, local demand", o);
        Assert.Contains("sign: no power", o);
        string last = o.Substring(o.LastIndexOf("> show station 1"));
        Assert.Contains("氘核燃料棒 (1802) 9 / 100, local demand", last);   // 100 MW, 6 s a rod
        Assert.Contains("sign: none", last);
        Assert.InRange(long.Parse(Regex.Match(last, @"GJ \((\d+) / ").Groups[1].Value), 950_000_000L, 1_050_000_000L);   // 1 GJ of rods + 50 MJ geothermal
    }

    [Fact]
    public void C8_BeltFillsSlotTwelve()
    {
        // Index 11, printed as slot 12, is set to supply item 1107 with room for 5000, and then a
        // belt brings 30 of that item over two seconds.
        string o = Host.Run("start\nplanet 1\nstation hub 0,200,0\nslot 1 11 1107 0 5000 supply\nbelt 1 1107 30\nrun 2\nshow station 1\n");
        Assert.Contains("slot 12 (index 11): 钛合金 (1107) 30 /", o);
        Assert.Contains("port 0: input belt 1, last put into slot 12", o);
    }

    [Fact]
    public void A7_ThreeLevelsOfMiningTechGiveSixMachines()
    {
        // Three levels of tech 3606 must give the station six mining machines, shown both in the
        // tech log line and in the station's own count.
        string o = Host.Run("start\ntech 3606 3\nplanet 1\nvein 1001 100000 0,200,20\nstation hub 0,200,0\nrun 3\n");
        Assert.Contains("矿物利用 Lv3 → 6 台矿机", o);
        Assert.Contains("本站 6 台", o);
    }

    [Fact]
    public void C2_C3_OldSaveStationGetsItsTwentySlotsAndLosesLeftoverNodeAndGenerator()
    {
        // The settings slots=12 and legacy=on build an old-save station. The run widens it to 20
        // slots and logs its stored energy going from 12,000,000,000 J to 3,000,000 J.
        string o = Host.Run("start\nplanet 1 geo=1.2\nstation hub 0,200,0 grid=off slots=12 legacy=on\nrun 1\nshow station 1\n");
        Assert.Contains("卡槽扩容: 站 id=1 12 → 20 格", o);
        Assert.Contains("站内能量池: 站 id=1 12000000000 J → 3000000", o);
        string last = o.Substring(o.IndexOf("> show station 1"));
        Assert.Contains("slots 20 ", last);
        Assert.Contains(" GJ / 30 GJ", last);
        // No power node line may remain, and the station must run on geothermal heat instead.
        Assert.DoesNotContain("power node", last);
        Assert.Contains("geothermal self-power", last);
    }
}
