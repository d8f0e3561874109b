// Stand-in for the game's GameData and GameDesc (Assembly-CSharp): the save-wide data LogisticsHub reads; the host fills the fields.
using System.Runtime.CompilerServices;

public class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public GalaxyData galaxy;
    public SpaceSector spaceSector;
    public GalacticTransport galacticTransport = new GalacticTransport();
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public PlanetData localPlanet;
    public Player mainPlayer;
    public GameHistoryData history = new GameHistoryData();
    public bool guideStarted;
    public bool guideComplete;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForNewGame()
    {
        if (history == null) history = new GameHistoryData();
        history.SetForNewGame();
    }

    // The host builds the saved data itself; importing takes it over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(GameData save)
    {
        // The game's Import reads a save from a BinaryReader. This stub instead takes another
        // GameData's field references as they are, and only history goes through its own Import.
        gameDesc = save.gameDesc;
        galaxy = save.galaxy;
        spaceSector = save.spaceSector;
        galacticTransport = save.galacticTransport;
        factories = save.factories;
        factoryCount = save.factoryCount;
        localPlanet = save.localPlanet;
        mainPlayer = save.mainPlayer;
        if (history == null) history = new GameHistoryData();
        history.Import(save.history);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipStandardModeGuide()
    {
        PlanetFactory factory = localPlanet.factory;
        guideComplete = factory != null && mainPlayer != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartStandardModeGuide()
    {
        PlanetFactory factory = localPlanet.factory;
        guideStarted = factory != null && mainPlayer != null;
    }
}

public class GameDesc
{
    public bool isInfiniteResource;
}
