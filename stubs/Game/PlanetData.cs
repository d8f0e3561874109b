// Stand-in for the game's PlanetData (Assembly-CSharp): only the members LogisticsHub uses, set by the host.
public class PlanetData
{
    public int id;
    public string name;
    public float radius = 200f;
    public StarData star;
    public PlanetFactory factory;
    public bool factoryLoaded;

    // A positive value is the ocean's liquid item; -1 is a lava sea, -2 an ice sea, 0 none.
    public int waterItemId;
    public int[] gasItems;
    public float[] gasSpeeds;
    public float[] gasHeatValues;

    public int astroId => id;
    public float realRadius => radius;
}
