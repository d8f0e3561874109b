/*
 * Starts the plug-in through the host and checks four things: every Harmony patch class applies,
 * the config file gets all its sections, out-of-range and unknown values fall back with a log
 * line, and quitting removes every patch.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Start": A1 plug-in start, A2 config, A6 unload, through the host's start command.
public class StartTests
{
    [Fact]
    public void StartAppliesEveryPatchClassAndRegisters()
    {
        string o = Host.Run("start\n");
        // Group 1 is the patch class count, group 2 the target count, and group 3 the rest of the
        // line, which must not report skipped classes.
        Match m = Regex.Match(o, @"Harmony patch 完成: (\d+) 个补丁类 / (\d+) 个目标(.*)");
        Assert.True(m.Success, o);
        Assert.True(int.Parse(m.Groups[1].Value) > 40, o);
        Assert.DoesNotContain("跳过", m.Groups[3].Value);
        Assert.DoesNotContain("[Error", o);
        Assert.Contains("proto 注册完成", o);
    }

    [Fact]
    public void ConfigIsWrittenEditedClampedAndChecked()
    {
        string dir = Host.NewDir();
        // A first start writes the default config, so the edits below have a file to work on.
        Host.Run("start\n", dir);
        string cfg = Path.Combine(dir, "game", "BepInEx", "config", "com.lanravo.logisticshub.cfg");
        string text = File.ReadAllText(cfg);
        foreach (string sec in new[] { "Mining", "Logistics", "Power", "Turret", "Emp", "Purge", "Repair", "Fusion", "Gas", "Panel", "Compat", "Body", "LDBTool" })
            Assert.Contains("[" + sec + "]", text);

        // The regex replaces every line beginning "Radius = ", and a second start must read 60
        // back.
        File.WriteAllText(cfg, Regex.Replace(text, @"(?m)^Radius = .*$", "Radius = 60"));
        Assert.Contains("C.MineRadius = 60", Host.Run("start\nshow field C.MineRadius\n", dir));

        text = File.ReadAllText(cfg);
        // A radius of 1000 must come back as 300, both in the field and in the file written back.
        // The unknown RenderMode falls back to auto and logs why.
        text = Regex.Replace(text, @"(?m)^Radius = .*$", "Radius = 1000");
        File.WriteAllText(cfg, Regex.Replace(text, @"(?m)^RenderMode = .*$", "RenderMode = weird"));
        string o = Host.Run("start\nshow field C.MineRadius\nshow field Plugin.BodyRenderMode\n", dir);
        Assert.Contains("C.MineRadius = 300", o);
        Assert.Matches(@"(?m)^Radius = 300\r?$", File.ReadAllText(cfg));
        Assert.Contains("Plugin.BodyRenderMode = auto", o);
        Assert.Contains("配置 Body/RenderMode 读取失败（按默认值）：不认识的值「weird」，按 auto 处理", o);
    }

    [Fact]
    public void QuitRemovesAllPatches()
    {
        string o = Host.Run("start\nquit\n");
        // After quit, the host counts the game methods that still carry the plug-in's patches;
        // zero means unloading undid them all.
        Assert.Contains("game methods still patched by the plug-in: 0", o);
    }
}
