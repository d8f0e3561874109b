// Stand-in for the game's DeliveryPackage (Assembly-CSharp): the player's delivery grids; only the members LogisticsHub uses.
public class DeliveryPackage
{
    public struct GRID
    {
        public int itemId;
        public int count;
        public int stackSizeModified;
    }

    public GRID[] grids = new GRID[0];
    public int activeCount;
    // Active slot -> grid index.
    public int[] activeIndexMap = new int[0];

    public void RecalcIndexMaps()
    {
        int n = grids != null ? System.Math.Min(activeCount, grids.Length) : 0;
        activeIndexMap = new int[n];
        for (int i = 0; i < n; i++) activeIndexMap[i] = i;
    }
}
