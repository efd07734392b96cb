/*
 * Stand-in for the Vikings Archer mod. SecondaryAttacks only checks that a plug-in with this GUID
 * is loaded, so the stand-in is the plug-in alone.
 */
using BepInEx;

namespace Vikings_Archer
{
    [BepInPlugin("examplemodder.Vikings_Archer", "Vikings Archer", "1.0.0")]
    public class VikingsArcherPlugin : BaseUnityPlugin
    {
    }
}
