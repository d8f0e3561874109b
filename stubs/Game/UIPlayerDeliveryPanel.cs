// Stand-in for the game's UIPlayerDeliveryPanel (Assembly-CSharp): shows the player's delivery package through a storage it keeps in sync.
using System.Runtime.CompilerServices;

public class UIPlayerDeliveryPanel : ManualBehaviour
{
    public DeliveryPackage deliveryPackage;
    public StorageComponent deliveryStorage;

    // Storage box -> package grid index (the package's active index map).
    private int[] _index_box2player;

    protected override void _OnOpen()
    {
        OnDeliveryBoxChange();
    }

    // The package's boxes changed: rebuild the storage to its active count.
    public void OnDeliveryBoxChange()
    {
        if (deliveryPackage == null) return;
        deliveryStorage = new StorageComponent(deliveryPackage.activeCount);
        _index_box2player = deliveryPackage.activeIndexMap;
        SyncDeliveryStorage();
    }

    // Copies each active package grid into its storage box.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncDeliveryStorage()
    {
        if (deliveryPackage == null || deliveryStorage == null) return;
        for (int i = 0; i < deliveryPackage.activeCount; i++)
        {
            var g = deliveryPackage.grids[_index_box2player[i]];
            deliveryStorage.grids[i].itemId = g.itemId;
            deliveryStorage.grids[i].count = g.count;
            deliveryStorage.grids[i].stackSize = g.stackSizeModified;
        }
    }

    protected override void _OnUpdate()
    {
        if (deliveryPackage == null) return;
        _index_box2player = deliveryPackage.activeIndexMap;
        SyncDeliveryStorage();
    }
}
