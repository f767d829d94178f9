/*
 * Decides from the configured unlock mode whether the TV can be watched, whether a given player
 * has the helmet cam, and at what level it runs. Each check reads Plugin.UnlockModeConfig when
 * called, so a changed setting applies on the next call. In TeamShare mode, HasHelmetCam follows
 * IsTvUnlocked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TruckHelmetCams
{
    public enum UnlockMode
    {
        AnyMemberUnlocked,
        AllMembersUnlocked,
        TeamShare,
        Free
    }

    /// <summary>
    /// Who may watch, and at what level, under the UnlockMode setting. A player bought the Helmet
    /// Cam at level 1 or more; null players in the list count for nothing.
    /// </summary>
    internal static class UnlockState
    {
        private const int MaxLevel = 5;

        private static bool Bought(PlayerAvatar player) => player != null && HelmetCamShopUpgrade.GetPlayerLevel(player) >= 1;

        public static bool IsTvUnlocked(List<PlayerAvatar> players)
        {
            switch (Plugin.UnlockModeConfig.Value)
            {
                case UnlockMode.Free:
                    return true;
                case UnlockMode.AllMembersUnlocked:
                    // Needs at least one buyer and no non-null player who hasn't bought, so an
                    // empty or all-null list gives false.
                    return players.Exists(Bought) && players.TrueForAll(p => p == null || Bought(p));
                default:
                    // Covers AnyMemberUnlocked and TeamShare, where one buyer is enough.
                    return players.Exists(Bought);
            }
        }

        public static bool HasHelmetCam(PlayerAvatar player, List<PlayerAvatar> players)
        {
            switch (Plugin.UnlockModeConfig.Value)
            {
                case UnlockMode.Free:
                    return true;
                case UnlockMode.TeamShare:
                    // One upgrade unlocks all teammates.
                    return IsTvUnlocked(players);
                default:
                    // AnyMemberUnlocked and AllMembersUnlocked gate each player on their own
                    // purchase.
                    return Bought(player);
            }
        }

        public static int GetEffectiveCamLevel(PlayerAvatar player, List<PlayerAvatar> players)
        {
            int level = HelmetCamShopUpgrade.GetPlayerLevel(player);
            if (Plugin.UnlockModeConfig.Value == UnlockMode.TeamShare)
            {
                // Takes the team's highest level: own 1 with a teammate at 3 gives 3.
                foreach (PlayerAvatar p in players) level = Mathf.Max(level, HelmetCamShopUpgrade.GetPlayerLevel(p));
            }
            // A level of 7 is capped to 5.
            return Mathf.Clamp(level, 0, MaxLevel);
        }
    }
}
