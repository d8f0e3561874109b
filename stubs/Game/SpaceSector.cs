// Stand-in for the game's SpaceSector, AstroData, EnemyDFHiveSystem and AstroOrbitData (Assembly-CSharp): astro frames, space enemies and hives,
// and the sector's SkillSystem. Hive astro ids start at 1000000 (hive index = astroId - 1000000).
using System.Runtime.CompilerServices;
using UnityEngine;

public class SpaceSector
{
    public static PrefabDesc[] PrefabDescByModelIndex;

    public GameData gameData;
    public AstroData[] galaxyAstros = new AstroData[0];
    public EnemyDFHiveSystem[] dfHivesByAstro = new EnemyDFHiveSystem[0];
    public EnemyData[] enemyPool = new EnemyData[8];
    public int enemyCursor = 1;
    public SkillSystem skillSystem;

    // Builds the per-model tables from LDB.models, one astro frame per planet of the galaxy and of the factories (at the origin, unrotated), and the sector's SkillSystem.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(GameData data)
    {
        gameData = data;
        ModelProto[] models = LDB.models != null ? LDB.models.modelArray : null;
        int n = models != null ? models.Length : 0;
        PrefabDescByModelIndex = new PrefabDesc[n];
        SkillSystem.RoughRadiusByModelIndex = new float[n];
        SkillSystem.RoughWidthByModelIndex = new float[n];
        SkillSystem.RoughHeightByModelIndex = new float[n];
        SkillSystem.BarWidthByModelIndex = new float[n];
        SkillSystem.BarHeightByModelIndex = new float[n];
        for (int i = 0; i < n; i++)
        {
            PrefabDesc desc = models[i] != null ? models[i].prefabDesc : null;
            if (desc == null) continue;
            PrefabDescByModelIndex[i] = desc;
            SkillSystem.RoughRadiusByModelIndex[i] = desc.roughRadius;
            SkillSystem.RoughWidthByModelIndex[i] = desc.roughWidth;
            SkillSystem.RoughHeightByModelIndex[i] = desc.roughHeight;
            SkillSystem.BarWidthByModelIndex[i] = desc.barWidth;
            SkillSystem.BarHeightByModelIndex[i] = desc.barHeight;
        }

        int maxAstro = 0;
        GalaxyData galaxy = data != null ? data.galaxy : null;
        if (galaxy != null && galaxy.stars != null)
            foreach (StarData star in galaxy.stars)
                if (star != null && star.planets != null)
                    foreach (PlanetData planet in star.planets)
                        if (planet != null && planet.astroId > maxAstro) maxAstro = planet.astroId;
        if (data != null && data.factories != null)
            foreach (PlanetFactory factory in data.factories)
                if (factory != null && factory.planet != null && factory.planet.astroId > maxAstro) maxAstro = factory.planet.astroId;
        galaxyAstros = new AstroData[maxAstro + 1];
        for (int i = 0; i < galaxyAstros.Length; i++)
            galaxyAstros[i] = new AstroData { id = i, uRot = Quaternion.identity };

        skillSystem = new SkillSystem(this);
    }

    public bool IsHiveAstro(int astroId)
    {
        return astroId >= 1000000;
    }

    // The frame of astroId; an unknown id is the universe frame itself.
    public AstroData AstroById(int astroId)
    {
        if (galaxyAstros != null && astroId > 0 && astroId < galaxyAstros.Length) return galaxyAstros[astroId];
        return new AstroData { id = 0, uRot = Quaternion.identity };
    }

    public void TransformFromAstro_ref(int astroId, ref VectorLF3 uPos, ref VectorLF3 lPos)
    {
        AstroData astro = AstroById(astroId);
        uPos = astro.uPos + Maths.QRotateLF(astro.uRot, lPos);
    }

    public void InverseTransformToAstro_ref(int astroId, ref VectorLF3 uPos, ref VectorLF3 lPos)
    {
        AstroData astro = AstroById(astroId);
        lPos = Maths.QInvRotateLF(astro.uRot, uPos - astro.uPos);
    }
}

public struct AstroData
{
    public int id;
    public VectorLF3 uPos;
    public Quaternion uRot;
    public Vector3 uVel;

    // Universe velocity of a point at lpos on this astro (the astro does not spin here).
    public void VelocityU(ref Vector3 lpos, ref Vector3 velU)
    {
        velU = uVel;
    }
}

public class EnemyDFHiveSystem
{
    public int hiveAstroId;
    public StarData starData;
    public AstroOrbitData hiveAstroOrbit = new AstroOrbitData();
}

public class AstroOrbitData
{
    public float orbitRadius;
    public float orbitalPeriod;

    // How far the orbiting point moves in t seconds.
    public float GetEstimatePointOffset(float t)
    {
        return orbitalPeriod > 0f ? 2f * Mathf.PI * orbitRadius / orbitalPeriod * t : 0f;
    }
}
