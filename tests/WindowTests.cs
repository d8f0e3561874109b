/*
 * Opens the game's windows through host commands on one shared world: a planet with water, gas,
 * geothermal heat and two veins, plus one hub and one vanilla station. The tests check the UI
 * nodes the host prints, with their sizes, positions, texts and whether each is on. Part cuts the
 * output into one chunk per command, and Has looks for a text inside a node's quoted label, so
 * each assertion is tied to the command that produced it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Windows": F1-F7, the game's windows reshaped for our station, through the host's window commands.
public class WindowTests
{
    /// <summary>
    /// Station 1 is the hub at 0,200,0, and station 2 is the vanilla one on the far side of the
    /// planet.
    /// </summary>
    private const string World = "start\nplanet 1 radius=200 water=1000 gas=1120:0.5 geo=1\nvein 1001 100000 0,200,20\nvein 1002 100000 20,200,0\n"
        + "station hub 0,200,0\nstation vanilla 0,-200,0\n";

    // What the host printed for the N-th (from 1) command starting with CMD.
    private static string Part(string o, string cmd, int n = 1)
    {
        // Splitting at each line that starts with "> " gives one piece per echoed command, with
        // the command itself as the piece's first line.
        string[] parts = Regex.Split(o, @"(?m)^> ");
        // Matching the command plus a line break keeps "open station 1" from also matching "open
        // station 10". The count n starts at 1, so Part(o, "close", 3) is the third close.
        return parts.Where(p => p.StartsWith(cmd + "\n") || p.StartsWith(cmd + "\r\n")).ElementAt(n - 1);
    }

    private static void Has(string part, string node, string text) =>
        Assert.Matches(@"(?m)^\s+" + Regex.Escape(node) + @" [^\n]*""[^""\n]*" + Regex.Escape(text), part);

    [Fact]
    public void F1_StationWindowOfOurs()
    {
        // Six more veins, at x from -15 to 10 in steps of 5, raise the total to 8 ores, water and
        // two gases, 11 kinds in all, which the resource header pages through nine at a time.
        string veins = string.Join("", new[] { 1003, 1004, 1005, 1006, 1007, 1011 }.Select((v, i) => $"vein {v} 100000 {i * 5 - 15},200,-20\n"));
        // The third station is a second hub given 20 GJ of energy, which its purge click below
        // relies on.
        string o = Host.Run(World.Replace("gas=1120:0.5", "gas=1120:0.5,1121:0.2") + veins
            + "station hub 200,0,0 energy=20000000000\nrun 2\nopen station 1\nwheel 1\nclick purge\nopen station 2\nopen station 3\nclick purge\nclick purge\n");
        string ours = Part(o, "open station 1");
        Assert.Contains("Station Window size=880x916 ", ours);
        // The hub's window grows to 880x916, and its storage row 9 sits at y -576 at scale 0.7.
        Assert.Contains("storage-ui-9 size=520x70 pos=40,-576 scale=0.7", ours);
        Has(ours, "head", "当前采矿");
        foreach (string n in new[] { "state", "power", "drill", "gas", "batt", "tech-lv", "weapon" }) Assert.Matches(@"(?m)^\s+" + n + @" size=\S+ pos=\S+ "".+""", ours);
        Has(ours, "nm", "铁矿");
        Has(ours, "h-name", "资源 1-9/11");
        Has(ours, "hub-geo-mw", "电网");
        Assert.Matches(@"power-text [^\n]*\[text off\]", ours);
        // One wheel step shifts the header from 1-9 to 2-10 of 11, while opening station 3 starts
        // again at 1-9.
        Has(Part(o, "wheel 1"), "h-name", "资源 2-10/11");
        Has(Part(o, "open station 3"), "h-name", "资源 1-9/11");
        string poor = Part(o, "click purge");
        // Station 1 lacks energy, so its purge button is not interactable and shows an
        // insufficient-energy label.
        Assert.Contains("button purge is not interactable", poor);
        Has(poor, "t", "能量不足");
        string vanilla = Part(o, "open station 2");
        // The vanilla station keeps the 600x756 window and its first storage row at -166, and the
        // hub's mining column is off.
        Assert.Contains("Station Window size=600x756 ", vanilla);
        Assert.Matches(@"storage-ui-1 size=520x70 pos=40,-166\r?\n", vanilla);
        Assert.Contains("hub-mine-column [off]", vanilla);
        // The second purge click, on station 3, starts the purge; the third finds the button not
        // interactable again.
        Assert.Contains("地爆天星: 启动（手动）", Part(o, "click purge", 2));
        Assert.Contains("button purge is not interactable", Part(o, "click purge", 3));
    }

    [Fact]
    public void F2_F3_FuelSlotTakesHeldRod_WindowReopenedThreeTimes()
    {
        // Holding item 1107 and clicking the rod slot leaves the hand as it was. Holding rods of
        // item 1803 and clicking swaps them in and empties the hand.
        string o = Host.Run(World + "run 1\nopen station 1\nhold 1107 5\nclick slot 9\nhold 1803 5\nclick slot 9\nclose\nclose\nclose\nclose\nopen station 2\nclose\n");
        Assert.Contains("hand 1107 x5", Part(o, "click slot 9"));
        string rod = Part(o, "click slot 9", 2);
        Assert.Contains("手动换棒 氘棒 → 反物质棒", rod);
        Assert.Contains("hand 0 x0", rod);
        Has(rod, "item-name", "反物质燃料棒");
        Has(rod, "count-value", "5\"");
        Has(rod, "max-value", "100");
        Has(rod, "local-logic", "Demand");
        // The window is reopened after each of the first three closes and not after the fourth, so
        // exactly three reopen lines appear.
        Assert.Equal(3, Regex.Matches(o, "站体窗口被原版关掉了，重开第").Count);
        Assert.Contains("重开第 3 次", Part(o, "close", 3));
        Assert.Contains("Station Window [off]", Part(o, "close", 4));
        Assert.Contains("Station Window [off]", Part(o, "close", 5));
        // The fifth close, of the vanilla station's window, logs a diagnostic line.
        Assert.Contains("[诊断] 站体窗口被关闭", Part(o, "close", 5));
    }

    [Fact]
    public void F4_ControlPanelEntryAndInspectorRows()
    {
        // Slot 0 gets 10 of item 1107 so the panel has a filled row. The same script is run again
        // below with other settings.
        string script = World + "slot 1 0 1107 10\nrun 2\nopen panel\ninspect 1\nwheel 10\nopen station 2\nwheel 3\ninspect 1\ninspect 2\n";
        string o = Host.Run(script);
        string panel = Part(o, "open panel");
        // The hub's entry is 86 px tall, 26 px more than the 60 px entry below it, which starts at
        // -86.
        Assert.Contains("entry-0 size=900x86 ", panel);
        Assert.Contains("entry-1 size=900x60 pos=0,-86", panel);
        Assert.Contains("hub-item-5 size", panel);
        Assert.Contains("\"显示 1-6 / 共 20 格\"", Part(o, "inspect 1"));
        string wheel = Part(o, "wheel 10");
        Assert.Contains("\"显示 11-16 / 共 20 格\"", wheel);
        // Wheel 10 scrolls the rows to the zero-based slots 10 to 15, which the label prints as
        // 11-16.
        Assert.Contains("rows show slots 10:1120,11:1000,12:1001,13:1002,14,15", wheel);
        Assert.Contains("\"显示 11-16 / 共 20 格\"", Part(o, "inspect 1", 2));   // the wheel over another window leaves it
        string vanilla = Part(o, "inspect 2");
        Assert.Contains("hub-rows-label [off]", vanilla);
        // The vanilla station's rows stay at slots 0 to 4 with no label. Removing \r lets the
        // trailing \n match on any line ending.
        Assert.Contains("rows show slots 0,1,2,3,4\n", vanilla.Replace("\r", ""));

        o = Host.Run("config Panel ExpandRows false\n" + script);
        // With ExpandRows off, the rows list only the slots that hold items: here 0, 9 and 10 to
        // 13.
        Assert.Contains("rows show slots 0:1107,9:1802,10:1120,11:1000,12:1001,13:1002", Part(o, "wheel 10"));
        Assert.DoesNotContain("hub-rows-label", o);

        // A row with stretched vertical anchors grows by the same 26 px through its sizeDelta.
        o = Host.Run(World + "slot 1 0 1107 10\nrun 2\nopen panel stretch=on\n");
        // The values -634 and -660 differ by the same 26 px as 86 and 60.
        Assert.Contains("entry-0 size=900x-634 ", o);
        Assert.Contains("entry-1 size=900x-660 pos=0,-86", o);
    }

    [Fact]
    public void F5_F6_BuildMenuCellAndGuard_BriefIcons()
    {
        string o = Host.Run(World + "run 1\nopen buildmenu\nopen buildmenu missing=1\nrun 2\nopen brief 1\n");
        // The hub item takes page 6, cell 1 of the build menu; with missing=1 it moves to cell 2.
        Assert.Contains("protos[6,1] = 8100", Part(o, "open buildmenu"));
        string moved = Part(o, "open buildmenu missing=1");
        Assert.Contains("已改放 页6 格2", moved);
        Assert.Contains("protos[6,2] = 8100", moved);
        int reports = Regex.Matches(o, "建造栏 UI 空引用（已吞掉").Count;
        // The build bar's null references must be caught and reported one to three times, and no
        // command may fail.
        Assert.InRange(reports, 1, 3);
        Assert.DoesNotContain("command failed", o);
        Assert.Contains("brief icons 28", Part(o, "open brief 1"));
    }

    [Fact]
    public void F7_GuideWaitsForThePlanet()
    {
        // Calling guide before any planet exists only defers it. Once a planet loads and a tick
        // runs, the call is sent again and the guide starts.
        string o = Host.Run("start\nguide\nplanet 1 radius=200\nshow guide\nrun 1\nshow guide\n");
        Assert.Contains("started False", Part(o, "guide"));
        Assert.Contains("推迟到星球加载完成后", Part(o, "guide"));
        Assert.Contains("guide started False", Part(o, "show guide"));
        Assert.Contains("星球已就绪，补发开局引导调用", Part(o, "run 1"));
        Assert.Contains("guide started True", Part(o, "show guide", 2));
    }
}
