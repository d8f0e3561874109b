// Stand-in for the game's GalaxyData and StarData (Assembly-CSharp): stars holding their planets; the host builds them.
public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public int starCount;

    public PlanetData PlanetById(int planetId)
    {
        if (stars == null) return null;
        for (int s = 0; s < starCount && s < stars.Length; s++)
        {
            StarData star = stars[s];
            if (star == null || star.planets == null) continue;
            for (int p = 0; p < star.planetCount && p < star.planets.Length; p++)
                if (star.planets[p] != null && star.planets[p].id == planetId) return star.planets[p];
        }
        return null;
    }
}

public class StarData
{
    public int id;
    public VectorLF3 uPosition;
    public PlanetData[] planets = new PlanetData[0];
    public int planetCount;
}
