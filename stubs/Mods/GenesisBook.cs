// Stand-in for the GenesisBook add-on (not served): only its plug-in; its 2318/2319 buildings are
// plain items of the game stand-in that tests or a host add to LDB.
using BepInEx;

namespace GenesisBook
{
    [BepInPlugin("org.LoShin.GenesisBook", "GenesisBook", "3.2.3")]
    public class GenesisBook : BaseUnityPlugin { }
}
