/*
 * Harmony postfixes tie the helmet cams to the game's lifecycle: once level generation finishes
 * the manager is told the level is ready, and leaving to the main menu removes the monitor.
 */
using HarmonyLib;

namespace TruckHelmetCams
{
    [HarmonyPatch]
    internal static class LifecyclePatches
    {
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.OnLevelGenDone))]
        [HarmonyPostfix]
        private static void OnLevelGenDonePostfix()
        {
            HelmetCamManager.OnLevelReady();
        }

        [HarmonyPatch(typeof(RunManager), nameof(RunManager.LeaveToMainMenu))]
        [HarmonyPostfix]
        private static void OnLeaveToMainMenuPostfix()
        {
            HelmetCamManager.CleanupMonitor();
        }
    }
}
