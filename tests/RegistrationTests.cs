/*
 * Checks, through scripted host runs, that starting the plug-in registers its model, item, recipe
 * and tech. It also checks that registration moves them when the game already holds the same IDs
 * or grid cells, that an LDBTool custom-ID setting cannot move the tech, and that the tech's
 * unlocked state drives the recipe. Each test feeds a newline-separated command script and
 * searches the returned text, and two of them also inspect the files the run leaves in a fresh
 * directory.
 */
using System.IO;
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Registration, preload and tech": A3 registration, A4 preload, A5 tech state, through the host.
public class RegistrationTests
{
    [Fact]
    public void StartRegistersAndPreloadsOurProtos()
    {
        // A fresh directory means the LDBTool config file check below sees only what this run
        // wrote.
        string dir = Host.NewDir();
        string o = Host.Run("start\nshow protos\n", dir);
        Assert.Contains("model 673: prefabDesc True, modelArray[673] True", o);
        Assert.Contains("item 8100: grid 2801 build 601 model 673 icon logistics-hub-icon 80x80 prefabDesc True", o);
        Assert.Contains("recipe 320: 2104 星际物流运输站 x2, 1303 处理器 x20, 1107 钛合金 x40, 1210 空间翘曲器 x2 -> 8100", o);
        Assert.Contains("tech 1997: prerequisite 1606 position (45.0, -7.0) hash 36000 items 6001,6002,6003 recipes 320 arrays pre 1 items 3 recipes 1 icon logistics-hub-icon 80x80", o);
        Assert.Contains("string LogisticsHub.Tech.Name = 空中采矿枢纽 | Aerial Mining Hub", o);
        Assert.DoesNotContain("[Error", o);
        // The CustomID file can exist only if LDBTool's config binding ran during start.
        Assert.False(File.Exists(Path.Combine(dir, "game", "BepInEx", "config", "LDBTool", "LDBTool.CustomID.cfg")), "LDBTool's Bind ran");
    }

    [Fact]
    public void GameThatTakesOurIdAndCellsMovesUs()
    {
        // The data lines put tech 1997 at position 45,-7 and an item on grid 2801 and build cell
        // 601 before start, so registration finds its ID, position and cells already taken.
        string o = Host.Run("data tech 1997 name=别的科技 Position=45,-7\ndata item 9001 name=别的物品 GridIndex=2801 BuildIndex=601 Type=Logistics\n"
            + "start\nshow protos\nnewgame\ntech 1999 done\nopen replicator\n");
        Assert.Contains("科技 ID 1997 已被占用", o);
        // Each clash moves one step on: grid 2801 becomes 2802, build 601 becomes 602, and the
        // tech moves from 1997 to 1999 with its x going from 45 to 37.
        Assert.Contains("item 8100: grid 2802 build 602", o);
        Assert.Contains("tech 1999: prerequisite 1606 position (37.0, -7.0) hash 36000", o);
        // Completing the relocated tech 1999 still unlocks recipe 320, so the unlock follows the
        // tech's new ID.
        Assert.Contains("recipe 320 unlocked False -> True", o);
    }

    [Fact]
    public void LdbToolCustomIdCannotMoveOurTech()
    {
        string dir = Host.NewDir();
        // The LDBTool settings ask for tech 2050; the run must log that request and still keep
        // 1997.
        string o = Host.Run("config LDBTool UseLDBToolCustomID true\nconfig TechProto LogisticsHub.Tech.Name 2050 file=LDBTool/LDBTool.CustomID.cfg\nstart\nshow protos\n", dir);
        Assert.Contains("科技 ID 被 LDBTool 配置改成 2050", o);
        Assert.Contains("tech 1997: prerequisite 1606", o);
        // The file must be rewritten with 1997; the \r?$ lets the match pass with CRLF line ends.
        Assert.Matches(@"(?m)^LogisticsHub\.Tech\.Name = 1997\r?$", File.ReadAllText(Path.Combine(dir, "game", "BepInEx", "config", "LDBTool", "LDBTool.CustomID.cfg")));
    }

    [Fact]
    public void TechStateUnlocksRecipeAndFillsNodeArrays()
    {
        // The replicator is opened before and after tech 1997 is done, so the first open shows the
        // recipe still locked and the second shows it unlocked; load then checks that the state
        // survives.
        string o = Host.Run("start\nnewgame\nopen replicator\ntech 1997 done\nopen replicator\nopen technode 1997 clear\nload\nopen itempicker\n");
        Assert.Contains("new game: tech 1997 unlocked=False level=0 hash=0/36000", o);
        Assert.Contains("Replicator Window opened: recipe 320 unlocked False -> False", o);
        Assert.Contains("Replicator Window opened: recipe 320 unlocked False -> True, recipes shown 320", o);
        Assert.Contains("tech 1997 arrays before: pre null post null recipes null items null", o);
        // After the tech node window opens on cleared arrays, they hold 1 prerequisite, 0
        // followers, 1 recipe and 3 items.
        Assert.Contains("tech 1997 arrays after: pre 1 post 0 recipes 1 items 3", o);
        Assert.Contains("loaded: tech 1997 unlocked=True", o);
        Assert.Contains("Item Picker opened: recipe 320 unlocked False -> True, items shown 8100", o);
    }
}
