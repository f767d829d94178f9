// Small working replacement for the part of HarmonyX (the Harmony that the BepInEx loader ships) that the
// plugin calls and the real Lib.Harmony package lacks: UnpatchSelf, over Lib.Harmony's UnpatchAll(id).
using HarmonyLib;

namespace BepInEx
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
