// Stand-in for the game's VeinProto (Assembly-CSharp): only the members LogisticsHub calls.
public class VeinProto : Proto
{
    public int MiningItem;
}
