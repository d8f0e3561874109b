// Stand-in for the GenesisBook mod: only what LogisticsHub's compat code looks for (its plug-in GUID).
using BepInEx;

namespace GenesisBook
{
    [BepInPlugin("GenesisBook", "GenesisBook", "1.0.0")]
    public class GenesisBookPlugin : BaseUnityPlugin
    {
    }
}
