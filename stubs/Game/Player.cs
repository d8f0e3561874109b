// Stand-in for the game's Player and Mecha (Assembly-CSharp): only the members LogisticsHub calls; the host sets the fields.
public class Player
{
    public PlanetData planetData;
    public Mecha mecha = new Mecha();
    public int inhandItemId;
    public int inhandItemCount;
    public int inhandItemInc;

    public void SetHandItems(int itemId, int count, int inc)
    {
        inhandItemId = itemId;
        inhandItemCount = count;
        inhandItemInc = inc;
    }

    public PlanetFactory factory { get { return planetData != null ? planetData.factory : null; } }
}

public class Mecha
{
    public double coreEnergy;

    public void MarkEnergyChange(int func, double change)
    {
    }
}
