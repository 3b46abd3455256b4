/*
 * Applies every Harmony patch in this assembly when the mod loads.
 */
using HarmonyLib;
using Verse;

namespace KFD;

public class KFDMod : Mod
{
    public KFDMod(ModContentPack content) : base(content)
    {
        new Harmony("com.kfd.mod").PatchAll();
    }
}
