// Stand-in for the game's GameMain and DSPGame (Assembly-CSharp): the static game state LogisticsHub reads and the per-tick entry the host drives.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class GameMain
{
    public static GameData data;
    public static long gameTick;
    public static GPUInstancingManager gpuiManager;

    public static GameHistoryData history { get { return data != null ? data.history : null; } }
    public static PlanetData localPlanet { get { return data != null ? data.localPlanet : null; } }
    public static Player mainPlayer { get { return data != null ? data.mainPlayer : null; } }

    // One logic frame: advances gameTick, runs each loaded factory's per-tick work, then the skill systems.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FixedUpdate()
    {
        GameData d = data;
        if (d == null) return;
        gameTick++;
        List<SkillSystem> skills = new List<SkillSystem>();
        if (d.spaceSector != null && d.spaceSector.skillSystem != null) skills.Add(d.spaceSector.skillSystem);
        if (d.factories != null)
        {
            int count = System.Math.Min(d.factoryCount, d.factories.Length);
            for (int i = 0; i < count; i++)
            {
                PlanetFactory factory = d.factories[i];
                if (factory == null || factory.planet == null || !factory.planet.factoryLoaded) continue;
                factory.GameTick(gameTick, factory.planet == d.localPlanet);
                if (factory.skillSystem != null && !skills.Contains(factory.skillSystem)) skills.Add(factory.skillSystem);
            }
        }
        foreach (SkillSystem s in skills) s.GameTick(gameTick);
    }
}

public static class DSPGame
{
    public static bool IsMenuDemo;
}
