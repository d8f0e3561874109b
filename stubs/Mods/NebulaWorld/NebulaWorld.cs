// Stand-in for Nebula's NebulaWorld assembly: only the session members LogisticsHub's compat code reads by reflection.
namespace NebulaWorld
{
    public static class Multiplayer
    {
        public static MultiplayerSession Session { get; private set; }

        public static void HostGame() { Session = new MultiplayerSession(new LocalPlayer(true)); }
    }

    public class MultiplayerSession
    {
        public MultiplayerSession(LocalPlayer player) { LocalPlayer = player; StationsUI = new StationUIManager(); }
        public LocalPlayer LocalPlayer { get; }
        public StationUIManager StationsUI { get; }
    }

    public class LocalPlayer
    {
        public LocalPlayer(bool isHost) { IsHost = isHost; }
        public bool IsHost { get; }
    }

    public class StationUIManager
    {
        // The slot whose max slider the local player is dragging; -1 none (-2 on a client).
        public int StorageMaxChangeId { get; set; } = -1;
    }
}
