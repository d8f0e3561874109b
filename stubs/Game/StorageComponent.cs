// Stand-in for the game's StorageComponent (Assembly-CSharp): a grid storage (the player's delivery storage); only the members LogisticsHub uses.
public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int count;
        public int stackSize;
    }

    public int size;
    public GRID[] grids;

    public StorageComponent(int _size)
    {
        size = _size;
        grids = new GRID[_size];
    }
}
