// Stand-in for the game's EnemyData, EnemyDFGroundSystem and EnemyUnitComponent (Assembly-CSharp): only the members LogisticsHub uses, plus the combat stat link and model that damage goes through.
public struct EnemyData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public int astroId;
    public int originAstroId;
    public int dfRelayId;
    public int unitId;
    public int combatStatId;
    public bool isInvincible;
    public VectorLF3 pos;
}

public class EnemyDFGroundSystem
{
    public DataPool<EnemyUnitComponent> units = new DataPool<EnemyUnitComponent>();
}

public struct EnemyUnitComponent
{
    public int id;
    public float disturbValue;
}
