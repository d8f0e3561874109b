/*
 * Runs scripted game sessions through Host.Run, each in its own host process, and checks the
 * printed text for how the plug-in behaves when other mods are present and when stations use slots
 * past the vanilla ones. Each test builds its world from script lines, advances time with run,
 * prints state with show, and then matches exact lines or regular expressions. Ok is the shared
 * guard that fails a test on a failed command or an error-level log line. Because every Host.Run
 * call starts a new process, one test cannot leave state behind for another.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Logistics and other mods": E1-E3 (slots past the vanilla ones, Select fallback, delivery guard), G1-G3 (OrbitalRing, Nebula, GenesisBook).
public class ModTests
{
    /// <summary>
    /// Two tests skip this guard: the Select fallback test and the GenesisBook test.
    /// </summary>
    static void Ok(string o) { Assert.DoesNotContain("command failed", o); Assert.DoesNotContain("[Error", o); }

    [Fact]
    public void ExtraSlotsSupplyDemandAndNeeds()
    {
        // Station 1 is the hub and station 2 is the vanilla station. The hub writes to indices 12,
        // 7 and 0, which reach past the vanilla slot range, and no script line fills hub index 11.
        string o = Host.Run("start\nplanet 1 radius=200 water=1000\nvein 1004 100000 0,200,20\nstation hub 0,200,0\nstation vanilla 0,0,200\n"
            + "slot 1 12 1001 3000 10000 supply supply\nslot 2 0 1001 0 5000 demand demand\nslot 1 7 1002 0 5000 demand demand\n"
            + "slot 2 1 1002 3000 5000 supply supply\nslot 1 0 1003 0 5000 demand none\nslot 2 2 1004 0 5000 demand demand\n"
            + "run 3\nshow station 1\nshow station 2\nshow pairs\n");
        Ok(o);
        // The drill fills slot 11 with 1004 by itself: the queued re-pairs find the vanilla station's demand for it.
        Assert.Contains("local pair: item 1004 station id 1 slot 11 -> station id 2 slot 2", o);
        // The pattern [1-9]\d* demands a count above zero, so this passes only if some 1004
        // actually arrived at the vanilla station's index 2 within the 3 seconds.
        Assert.Matches(@"\(index 2\): \S+ \(1004\) [1-9]\d* / 5000", o);
        Assert.Contains("remote pair: item 1001 planet 1 station id 1 slot 12 -> planet 1 station id 2 slot 0", o);
        Assert.Contains("local pair: item 1001 station id 1 slot 12 -> station id 2 slot 0", o);
        Assert.Contains("local pair: item 1002 station id 2 slot 1 -> station id 1 slot 7", o);
        // The two exact 300 counts check both directions at once: hub to vanilla for 1001, and
        // vanilla to hub for 1002.
        Assert.Matches(@"\(index 0\): \S+ \(1001\) 300 / 5000", o);
        Assert.Matches(@"\(index 7\): \S+ \(1002\) 300 / 5000", o);
        // The hub's index 0 demand for 1003 is set with remote none, yet it must still appear
        // first in needs. The final 1210 comes from no slot line in this script.
        Assert.Contains("needs 1003,0,0,0,0,1210", o);
    }

    [Fact]
    public void SelectFallsBackWhenTheIndexLosesOurItem()
    {
        string o = Host.Run("start\nselect 8100 drop\n");
        // Even after the item is dropped from the index, Select must still return item 8100, and
        // the fallback must be logged.
        Assert.Contains("LDB.items.Select(8100) = 8100", o);
        Assert.Contains("FindItem 兜底", o);
    }

    [Fact]
    public void DeliveryPanelSyncsAndSurvivesAnEmptyIndexMap()
    {
        string o = Host.Run("start\nopen delivery\nopen delivery break\n");
        Ok(o);
        Assert.Contains("delivery panel opened: package 12 grids, map 12, storage 12 boxes: 1001x10 1002x20", o);
        Assert.Contains("已重算", o);
        // The negative lookahead requires that no "after a frame" report follows the one matched.
        // The last report, which comes after the break run, must therefore still list 1003x120.
        Assert.Matches(@"after a frame: package 12 grids, map 12, storage 12 boxes: 1001x10 .* 1003x120\r?\n(?![\s\S]*after a frame)", o);
    }

    [Fact]
    public void OrbitalRing()
    {
        string o = Host.Run("start OrbitalRing\nplanet 1 radius=200 water=-1\nstation hub 0,200,0\nstation vanilla 0,0,200 item=2103\nstation vanilla 200,0,0\n"
            + "slot 1 3 6251 1000 5000 supply supply\nslot 3 3 6251 1000 5000 supply supply\nslot 1 4 1001 1000 5000 supply none\n"
            + "slot 2 0 1001 0 5000 demand none\nslot 3 0 1001 0 5000 demand none\nhistory logisticShipWarpDrive=true\nrun 3\n"
            + "show station 1\nshow station 3\nshow pairs\nshow protos\nshow field C.PurgeEnergyCost\n");
        Ok(o);
        Assert.Contains("buildIndex=611", o);
        int build = int.Parse(Regex.Match(o, @"item 8100: grid 2610 build (\d+) ").Groups[1].Value);
        // Item 8100's build index is read from the output and must be none of these five values.
        Assert.DoesNotContain(build, new[] { 604, 606, 607, 608, 610 });
        Assert.Contains("tech 1997:", o);
        Assert.Contains("station 1: stellar True local pairs 1 remote pairs 0 warpers 0/50 energy max 12000000000", o);
        Assert.Contains("翘曲器上限 0 → 50", o);
        Assert.Matches(@"\(index 10\): \S+ \(6251\)", o);
        Assert.Contains("local pair: item 1001 station id 1 slot 4 -> station id 2 slot 0", o);
        Assert.DoesNotContain("-> station id 3", o);
        Assert.Matches(@"\(index 3\): \S+ \(6251\) \d+ / 5000, local supply, remote supply", o);
        // Station 3's index 3 was set to supply on both sides. It must keep exactly 1000 and show
        // remote none, while station 1's matching slot may hold any amount.
        Assert.Matches(@"\(index 3\): \S+ \(6251\) 1000 / 5000, local supply, remote none", o);
        Assert.Contains("C.PurgeEnergyCost = 10000000000", o);
    }

    [Fact]
    public void NebulaGuardAtStartOrOnLateLoad()
    {
        // The 12th-slot drag happens with the station panel closed and the 7th-slot drag with it
        // open. Each drag must leave the stored 100 unchanged and raise only the maximum.
        string o = Host.Run("start Nebula\nplanet 1 radius=200 water=1000\nstation hub 0,200,0\nslot 1 12 1001 100 1000 supply supply\n"
            + "slot 1 7 1002 100 1000 supply supply\ninspect 1\nwheel 7\ndrag 1 12 5000\nopen station 1\ndrag 1 7 4000\n");
        Ok(o);
        Assert.Contains("Nebula 兼容: 已在", o);
        Assert.Contains("总控面板 第 12 格", o);
        Assert.Matches(@"released:\s+slot \d+ \(index 12\): \S+ \(1001\) 100 / 5000", o);
        Assert.Matches(@"released:\s+slot \d+ \(index 7\): \S+ \(1002\) 100 / 4000", o);
        // The same guard message must appear when Nebula is loaded after start, not only when it
        // is named at start.
        Assert.Contains("Nebula 兼容: 已在", Host.Run("start\nloadmod Nebula\n"));
    }

    [Fact]
    public void GenesisBookGrid()
    {
        // Under GenesisBook, item 8100 must sit at grid 2701 instead of the 2610 seen in the
        // OrbitalRing test.
        Assert.Contains("item 8100: grid 2701", Host.Run("start GenesisBook\nshow protos\n"));
    }
}
