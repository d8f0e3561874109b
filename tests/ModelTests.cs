/*
 * Runs host scripts that place a hub station and then read back the show model and show rig
 * reports. The tests check the station's prefab numbers, mesh, materials, berths and the rig drawn
 * over each station. Some scripts remove game data with data drop before start, so the tests also
 * cover a missing material template or relay model, and materials being repaired once the template
 * is added. The rig checks compare a powered station with an unpowered one, and compare the game
 * drawing the body with the rig drawing it.
 */
using Xunit;

namespace LogisticsHub.Tests;

// Issue "Station model": B1 prefab desc, B2 body mesh and materials, B3 berth rings, B4 the rig over each station.
public class ModelTests
{
    /// <summary>
    /// Shared world for most tests: one hub on planet 1 at 0,200,0, which with radius 200 is on the
    /// surface at the pole.
    /// </summary>
    const string World = "start\nplanet 1 radius=200\nstation hub 0,200,0\n";

    [Fact]
    public void PrefabDescMeshAndBerths()
    {
        string o = Host.Run(World + "show model\nshow rig\n");
        Assert.Contains("ports 12: radius 8.6..8.6, y 0.2, facing outward True", o);
        // \d{4} lets the last four digits of the energy vary, as long as it still prints as 30 GJ.
        Assert.Matches(@"berths 50, slots 20 x 500000, drones 200, ships 50, energy 3000000\d{4} J \(30 GJ\)", o);
        Assert.Contains("colliders 3: collider-saucer", o);
        Assert.Contains("tables at 673: modelArray ours, PlanetFactory.PrefabDescByModelIndex ours, SpaceSector.PrefabDescByModelIndex ours", o);
        Assert.Contains("SkillSystem at 673: rough radius 8.15 width 16.3 height 4.05, bar width 16.3 height 4.05", o);
        Assert.Contains("GPU instancing at 673: prefabDesc ours, lods 1", o);
        Assert.Matches("mesh \"logistics-hub\": \\d+ vertices, \\d+ triangles, 7 submeshes, height 0..91.3", o);
        for (int i = 0; i < 7; i++) Assert.Matches("material " + i + " \\(\\d+ triangles\\): logistics-hub-mat-" + i + ", shader VF/(Standard|Glass)", o);
        Assert.Contains("berths 50 = 25 at dy 7.08 r 29.5, 25 at dy -6.37 r 29.5", o);
        Assert.DoesNotContain("[Error", o);
    }

    [Fact]
    public void MaterialsComeOnceTheTemplateIsThere()
    {
        string o = Host.Run("data drop model 41\ndata drop item 2209\nstart\nshow model\n"
            + "data model 41 desc.isPowerExchanger=true mats=exchanger-main:VF/Standard,exchanger-glass:VF/Glass\ndata item 2209 ModelIndex=41\n"
            + "planet 1\nshow model\n");
        // Output before this index comes from the template-less start, and output after it comes
        // from the repaired state.
        int later = o.IndexOf("> data model 41");
        Assert.Contains("[Error  :空中采矿机物流运输站] 找不到可用的原版建筑材质模板", o.Substring(0, later));
        Assert.Contains("logistics-hub-mat-0, shader VF Shaders/Forward/PBR Standard,", o.Substring(0, later));
        Assert.Contains("已补上原版建筑材质", o.Substring(later));
        Assert.Contains("logistics-hub-mat-0, shader VF/Standard,", o.Substring(later));
        Assert.Contains("logistics-hub-mat-4, shader VF/Glass,", o.Substring(later));
    }

    [Fact]
    public void RigFollowsPowerAndTheGameDrawsTheBody()
    {
        // Model 288 is dropped, so the beam finds no relay model. The second hub sits at 200,0,0
        // with grid=off, to compare against the powered first one.
        string o = Host.Run("data drop model 288\n" + World + "station hub 200,0,0 grid=off\nrun 3\nshow rig\n");
        Assert.Contains("光柱: 找不到黑雾中继站模型", o);      // our own station is no relay to take the beam from
        // Splitting at "station 2 (" leaves station 1's rig report in st[0] and station 2's in
        // st[1].
        string[] st = o.Substring(o.IndexOf("> show rig")).Split("station 2 (");
        Assert.Contains("rigs: 2", st[0]);
        Assert.Contains("turret x22: active 22, renderers on 22/22, meshes plasma x18, hub-turret x4", st[0]);
        Assert.Contains("beam: active 1", st[0]);
        Assert.Contains("beam-ring x5: active 5", st[0]);
        Assert.Contains("signal-band x4: active 4", st[0]);
        Assert.Matches("cargo x8: active 8, .*, wound to their normals 12/12", st[0]);
        Assert.Contains("shield: active 1, renderers on 1/1", st[0]);
        Assert.Contains("body drawn by the game (instanced", st[0]);
        // On the unpowered station, the beam rings, signal bands and cargo are all inactive, and
        // the shield stays active but with its renderer off.
        Assert.Contains("beam-ring x5: active 0", st[1]);
        Assert.Contains("signal-band x4: active 0", st[1]);
        Assert.Contains("cargo x8: active 0", st[1]);
        Assert.Contains("shield: active 1, renderers on 0/1", st[1]);
    }

    [Fact]
    public void RenderModeSelfDrawsTheBodyInTheRig()
    {
        // With Body RenderMode set to self, the rig draws the hub body with its own renderer, and
        // the game's instanced copy gives way, as logged.
        string o = Host.Run("config Body RenderMode self\n" + World + "run 1\nshow rig\n");
        Assert.Contains("hub-body: active 1, renderers on 1/1, meshes hub-body-opaque", o);
        Assert.Contains("body drawn by the rig (hub-body)", o);
        Assert.Contains("原版实例化那份已让位", o);
    }
}
