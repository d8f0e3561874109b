// The game's open windows in the host: created, opened, updated each frame and printed as trees.
namespace LogisticsHub.Host;

internal static class Windows
{
    public static void Update() { }
}
