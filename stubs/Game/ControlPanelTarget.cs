// Stand-in for the game's ControlPanelTarget and EControlPanelEntryType (Assembly-CSharp): one row of the control panel's result list.
public enum EControlPanelEntryType
{
    None = 0,
    LocalStation = 2,
    InterstellarStation = 3,
    Max = 4
}

public struct ControlPanelTarget
{
    public int objId;
    public int astroId;
    public EControlPanelEntryType entryType;

    public ControlPanelTarget(int objId, int astroId, EControlPanelEntryType entryType)
    {
        this.objId = objId;
        this.astroId = astroId;
        this.entryType = entryType;
    }

    public bool SameAs(ControlPanelTarget other)
    {
        return objId == other.objId && astroId == other.astroId && entryType == other.entryType;
    }
}
