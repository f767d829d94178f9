/*
 * Checks how the UnlockMode rules appear on the monitor's CenterStatus and CamLabel texts and in
 * the feed's field of view. It also checks the shop roll that decides whether the Helmet Cam
 * upgrade is offered, and who a consumed box grants levels to. With level scaling, field of view
 * is 69 + 5 × level: level 1 gives 74 and level 2 gives 79.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TruckHelmetCams.Tests
{
    /// <summary>The UnlockMode rules as the monitor shows them, the shop roll and who a box grants.</summary>
    public class UnlockAndShopTests
    {
        [Fact]
        public void AnyMemberUnlocked_OneBuyerOpensTheTvButEachPlayerNeedsAndUsesTheirOwnLevel()
        {
            using var w = new World();
            w.Level();
            // The teammate's three levels unlock the TV, but Local's channel shows NO HELMET CAM
            // with the screen off until Local has a level of its own.
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 3);
            w.Frames(2);
            Assert.Equal("Local\nNO HELMET CAM", w.Status);
            Assert.False(w.Live);

            w.Consume(w.Local);
            w.Frames(2);
            Assert.True(w.Live);
            Assert.Equal("CAM 1/2 Local [L1]", w.Label);
            // 74 = 69 + 5 × 1, taken from Local's own level, not the teammate's 3.
            Assert.Equal(74f, w.Renders[^1].fov);
        }

        [Fact]
        public void AllMembersUnlocked_TvStaysOfflineUntilEveryNonNullPlayerBought()
        {
            using var w = new World();
            Plugin.UnlockModeConfig.Value = UnlockMode.AllMembersUnlocked;
            w.Level();
            w.Consume(w.Local);
            w.Frames(2);
            // Only Local has bought, so the TV stays offline and even the teammate's own check
            // fails.
            Assert.Equal("TV OFFLINE\nALL MEMBERS NEED HELMET CAM UPGRADE", w.Status);
            Assert.False(w.Live);
            Assert.False(UnlockState.HasHelmetCam(w.Teammate, w.Director.PlayerList));

            // A null entry is skipped by the all-members check, yet it still counts toward the
            // channel total, giving 1/3.
            w.Director.PlayerList.Add(null);
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 2);
            w.Frames(2);
            Assert.True(w.Live);
            Assert.Equal("CAM 1/3 Local [L1]", w.Label);
            // A list holding only null entries does not unlock the TV.
            Assert.False(UnlockState.IsTvUnlocked(new List<PlayerAvatar> { null }));
        }

        [Fact]
        public void TeamShare_OneBuyerGivesEveryoneACamAtTheHighestLevelClampedAtFive()
        {
            using var w = new World();
            Plugin.UnlockModeConfig.Value = UnlockMode.TeamShare;
            w.Level();
            w.Frames(2);
            Assert.Equal("TV OFFLINE\nBUY HELMET CAM UPGRADE IN SHOP", w.Status);

            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 2);
            w.Frames(2);
            Assert.True(w.Live);
            // The teammate's purchase shows at level 2 on Local's channel, and 79 = 69 + 5 × 2.
            Assert.Equal("CAM 1/2 Local [L2]", w.Label);
            Assert.Equal(79f, w.Renders[^1].fov);

            // 2 + 5 makes level 7, which the label shows as MAX.
            HelmetCamShopUpgrade.Upgrade.AddLevel(w.Teammate, 5);
            w.Frames(2);
            Assert.Equal("CAM 1/2 Local [MAX]", w.Label);
            // Level 7 is drawn as level 5: 69° + 5 × 5° and the 110 m draw distance.
            Assert.Equal((94f, 110f), (w.Renders[^1].fov, w.Renders[^1].far));
        }

        [Fact]
        public void Free_ShowsEveryFeedWithoutPurchaseOrLevelTag()
        {
            using var w = new World();
            Plugin.UnlockModeConfig.Value = UnlockMode.Free;
            w.Level();
            w.Frames(2);
            // No status text, the screen is live and the label has no level tag; field of view is
            // 80 without any purchase.
            Assert.True(w.Live);
            Assert.Null(w.Status);
            Assert.Equal("CAM 1/2 Local", w.Label);
            Assert.Equal(80f, w.Renders[^1].fov);
            w.Frames(5, KeyCode.RightBracket);
            Assert.Equal("CAM 2/2 Teammate", w.Label);
        }

        [Fact]
        public void ShopRoll_FullChanceKeepsTheItemOnceAndAddsItFirstWhenTheShopLeftItOut()
        {
            using var w = new World(runStart: false);
            Plugin.ShopSpawnChance.Value = 100;
            // As in the game, a vanilla upgrade is listed before the Helmet Cam.
            Item vanilla = Resources.Load<GameObject>("Items/Item Upgrade Map Player Count").GetComponent<ItemAttributes>().item;
            w.Stats.itemDictionary[vanilla.name] = vanilla;
            w.Stats.RunStartStats();
            w.Shop.GetAllItemsFromStatsManager();
            // At 100% the item appears once and the log records the guarantee.
            Assert.Equal(new[] { "Map Player Count Upgrade", "Helmet Cam" }, w.Shop.potentialItemUpgrades.Select(i => i.itemName));
            Assert.Contains("Shop roll: GUARANTEED 'Helmet Cam' (100%)", w.Log);

            w.Stats.itemDictionary.Remove("Item Upgrade Helmet Cam");
            // Once the Helmet Cam is gone from itemDictionary, GetAllItemsFromStatsManager adds it
            // itself, ahead of the vanilla upgrade.
            w.Shop.GetAllItemsFromStatsManager();
            Assert.Equal(new[] { "Helmet Cam", "Map Player Count Upgrade" }, w.Shop.potentialItemUpgrades.Select(i => i.itemName));
        }

        [Fact]
        public void ShopRoll_PartialChanceIncludesAboutThatShareSkipsRemoveEveryCopyAndAHiddenItemGetsNoRoll()
        {
            using var w = new World();
            Item item = HelmetCamShopUpgrade.IndividualUpgradeItem;
            // A second key for the same item lists it twice. Each roll keeps both copies or drops
            // both, never just one.
            w.Stats.itemDictionary["Second copy"] = item;
            Plugin.ShopSpawnChance.Value = 25;
            // Seed 7 makes the 200 rolls repeatable.
            Random.InitState(7);
            var counts = new List<int>();
            for (int i = 0; i < 200; i++)
            {
                w.Shop.GetAllItemsFromStatsManager();
                counts.Add(w.Shop.potentialItemUpgrades.Count(x => x == item));
            }
            Assert.Equal(new[] { 0, 2 }, counts.Distinct().OrderBy(c => c));
            // 200 rolls at 25% include it about 50 times.
            Assert.InRange(counts.Count(c => c == 2), 30, 70);

            // In Free mode the 201st call logs no roll, so the count of "Shop roll" lines stays at
            // 200.
            Plugin.UnlockModeConfig.Value = UnlockMode.Free;
            w.Shop.GetAllItemsFromStatsManager();
            Assert.Equal(200, w.Log.Split("Shop roll").Length - 1);
        }

        [Fact]
        public void TeamBox_GrantsEveryPlayerOnceSkippingNullEntries()
        {
            using var w = new World();
            // The null placed between the two players is skipped: each real player gets exactly
            // one level and the log counts two players.
            w.Director.PlayerList.Insert(1, null);
            w.Consume(w.Local, team: true);
            Assert.Equal((1, 1), (HelmetCamShopUpgrade.GetPlayerLevel(w.Local), HelmetCamShopUpgrade.GetPlayerLevel(w.Teammate)));
            Assert.Contains("Granted +1 Helmet Cam level to all 2 players.", w.Log);
        }

        [Fact]
        public void ConsumerLookup_FallsBackToTheLocalAvatarOnlyInSinglePlayerAndIgnoresRemoteConsumers()
        {
            using var w = new World();
            // A photon ID of -1 in single player falls back to the local avatar.
            w.Consume(null);
            Assert.Equal(1, HelmetCamShopUpgrade.GetPlayerLevel(w.Local));

            // In multiplayer, a -1 consumer and a teammate's boxes, team box included, grant
            // nothing, so Local stays at 1 and Teammate at 0.
            SemiFunc.Multiplayer = true;
            w.Consume(null);
            w.Consume(w.Teammate);
            w.Consume(w.Teammate, team: true);
            Assert.Equal((1, 0), (HelmetCamShopUpgrade.GetPlayerLevel(w.Local), HelmetCamShopUpgrade.GetPlayerLevel(w.Teammate)));
        }
    }
}
