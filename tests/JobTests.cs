using System.IO;
using System.Linq;
using Fendavex.CustomLevelDifficulty.Example;
using GameData;
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fendavex.CustomLevelDifficulty.Tests
{
    /// <summary>
    /// Drives the plugin through the stand-in game: one test for each job, then the rules they rest
    /// on.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Tier 1 is TierA; the single quotes become double quotes when Start writes the file.
        /// </summary>
        private const string TierA0 = "{'Tier':1,'ExpeditionIndex':0}";
        /// <summary>
        /// Blacklists expedition 1 of tier A, and its values differ from SetUpGame's 25, 4, 0.2, 1
        /// and 1 so that a change is visible.
        /// </summary>
        private const string Override = "{'Tier':1,'BlacklistedExpeditions':[1],'Data':{'health':50,'healthRegenStartDelayAfterDamage':1,'healthRegenRelMax':0.5,'healthRegenDelay':2,'healthRegenPerSecond':3}}";

        /// <summary>
        /// Runs once before the first test, so all tests share one loaded plugin.
        /// </summary>
        static JobTests()
        {
            new CustomLevelDifficultyPlugin().Load();
        }

        /// <summary>
        /// For example, Rule(2, true, TierA0) gives Gear 2, enabled, using the blacklist, with
        /// BlacklistedLevels [TierA0] and an empty whitelist; the bools are lowered because
        /// bool.ToString gives "True".
        /// </summary>
        private static string Rule(int id, bool useBlacklist, string blacklisted = "", string whitelisted = "", bool enabled = true)
        {
            return $"{{'OfflineDataPersistentID':{id},'name':'Gear {id}','internalEnabled':{enabled.ToString().ToLower()},'UseBlacklist':{useBlacklist.ToString().ToLower()},'BlacklistedLevels':[{blacklisted}],'WhitelistedLevels':[{whitelisted}]}}";
        }

        /// <summary>
        /// Writes the config to a new custom folder, sets up the game, enters startup and then the
        /// lobby at tier A, expedition 0.
        /// </summary>
        private static void Start(string restrictions, string overrides = "")
        {
            // A new folder on each call keeps one test's config from reaching the next.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "GameData_CustomDifficultyData_bin.json"), ("{'WeaponRestrictions':[" + restrictions + "],'PlayerOverrides':[" + overrides + "]}").Replace('\'', '"'));
            MTFO.Managers.ConfigManager.CustomPath = folder;
            Program.SetUpGame();
            GameStateManager.ChangeState(eGameStateName.Startup);
            // A frame after Startup lets the listener run before the first selection.
            GameObject.RunFrame();
            Select(eRundownTier.TierA, 0);
        }

        private static void Select(eRundownTier tier, int index)
        {
            if (GameStateManager.CurrentStateName != eGameStateName.Lobby)
            {
                GameStateManager.ChangeState(eGameStateName.Lobby);
            }
            RundownManager.ActiveExpedition = new pActiveExpedition { tier = tier, expeditionIndex = index };
            GameObject.RunFrame();
        }

        private static GearIDRange Gear(int id) => GearManager.AllGear[id - 1];

        private static bool Banned(int id) => GameInfo.IsGearBannedForLevel("OfflineGear_ID_" + id);

        /// <summary>
        /// Puts the gear into the standard slot of any character, whatever the gear's own slot;
        /// character 0 is the local player.
        /// </summary>
        private static void Hold(int character, int id) => PlayerBackpackManager.Backpacks[SNet.Lobby.Players[character]].SetGear(InventorySlot.GearStandard, Gear(id));

        private static string[] Loadout()
        {
            BackpackItem item;
            // Lists the gear name in each slot, or null where a slot is empty.
            return Enumerable.Range(0, 4).Select(slot => PlayerBackpackManager.LocalBackpack.TryGetBackpackItem((InventorySlot)slot, out item) ? item.GearIDRange.PublicGearName : null).ToArray();
        }

        private static float[] Health()
        {
            PlayerDataBlock block = PlayerManager.GetLocalPlayerAgent().PlayerData;
            return new[] { block.health, block.healthRegenStartDelayAfterDamage, block.healthRegenRelMax, block.healthRegenDelay, block.healthRegenPerSecond };
        }

        [Fact]
        public void LoadRegistersTheListenerAndAppliesEveryPatch()
        {
            Assert.True(ClassInjector.IsRegistered(typeof(ExpeditionChangeListener)));
            // Seven methods are patched after Load.
            Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
        }

        [Fact]
        public void StartupReadsTheRulesFromTheCustomFolder()
        {
            Start(Rule(2, true, TierA0));
            Assert.Equal("Gear 2", Assert.Single(GameInfo.DifficultyData.WeaponRestrictions).name);
        }

        [Fact]
        public void StartupWithoutAFileLeavesAnEmptyConfig()
        {
            // Pointing at an empty folder and entering Startup again clears the earlier rules
            // instead of keeping them.
            Start(Rule(2, true, TierA0));
            MTFO.Managers.ConfigManager.CustomPath = Directory.CreateTempSubdirectory().FullName;
            GameStateManager.ChangeState(eGameStateName.Startup);
            Assert.Empty(GameInfo.DifficultyData.WeaponRestrictions);
        }

        [Fact]
        public void TheListenerFollowsTheLobbyAndResetsOutsideIt()
        {
            // Tier 2 is TierB, so Gear 1 is allowed at A0 and banned at B0, where the first
            // allowed standard gear, Gear 2, replaces it.
            Start(Rule(1, true, "{'Tier':2,'ExpeditionIndex':0}"));
            Assert.Equal("Gear 1", Loadout()[0]);
            Select(eRundownTier.TierB, 0);
            Assert.Equal(eRundownTier.TierB, GameInfo.Tier);
            Assert.Equal("Gear 2", Loadout()[0]);

            // Holding Gear 1 again and running a frame without a new selection leaves it in place,
            // so the check happens on a change of expedition.
            Hold(0, 1);
            GameObject.RunFrame();
            Assert.Equal("Gear 1", Loadout()[0]);
            // Leaving the lobby resets the listener, so selecting B0 again counts as a change and
            // swaps the gear again.
            GameStateManager.ChangeState(eGameStateName.Generating);
            GameObject.RunFrame();
            Select(eRundownTier.TierB, 0);
            Assert.Equal("Gear 2", Loadout()[0]);

            Select(eRundownTier.TierB, 1);
            Assert.Equal(1, GameInfo.ExpeditionIndex);
        }

        [Fact]
        public void BlacklistBansOnlyTheListedLevels()
        {
            Start(Rule(2, true, TierA0));
            Assert.True(Banned(2));
            Select(eRundownTier.TierA, 1);
            Assert.False(Banned(2));
        }

        [Fact]
        public void WhitelistBansTheUnlistedLevels()
        {
            Start(Rule(2, false, whitelisted: TierA0));
            Assert.False(Banned(2));
            Select(eRundownTier.TierA, 1);
            Assert.True(Banned(2));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MaxInstancesCountsOnlyTheOtherPlayers(bool useBlacklist)
        {
            // MaxInstances is 2: the local holder is not counted, so one other holder still allows
            // the gear and a second one bans it; both list modes give the same result.
            Start(Rule(2, useBlacklist, whitelisted: "{'Tier':1,'ExpeditionIndex':0,'MaxInstances':2}"));
            Hold(0, 2);
            Hold(1, 2);
            Assert.False(Banned(2));
            Hold(2, 2);
            Assert.True(Banned(2));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CharacterRestrictionsApplyToTheLocalPlayersSlot(bool useBlacklist)
        {
            // The local player starts as character 0, which is disabled; switching to character 1,
            // which is enabled, allows the gear.
            Start(Rule(2, useBlacklist, whitelisted: "{'Tier':1,'ExpeditionIndex':0,'CharacterRestrictions':[{'CharacterIndex':0,'Enabled':false},{'CharacterIndex':1,'Enabled':true}]}"));
            Assert.True(Banned(2));
            SNet.LocalPlayer.CharacterIndex = 1;
            Assert.False(Banned(2));
        }

        [Fact]
        public void DisabledEntriesAndNoConfigAllowTheGear()
        {
            Start(Rule(2, true, TierA0, enabled: false));
            Assert.False(Banned(2));
            // With no config at all, nothing is banned.
            GameInfo.DifficultyData = null;
            Assert.False(Banned(2));
        }

        [Fact]
        public void BannedGearIsSwappedForTheFirstAllowedGearOfItsSlot()
        {
            // The counter is static, so it is reset before counting this test's resets.
            PlayerBackpackManager.LocalAmmoResets = 0;
            // With Gear 1 and Gear 2 banned, the standard slot falls to Gear 3; the other slots
            // keep their gear, and the ammo is reset once.
            Start(Rule(1, true, TierA0) + "," + Rule(2, true, TierA0));
            Assert.Equal(new[] { "Gear 3", "Gear 4", "Gear 7", "Gear 10" }, Loadout());
            Assert.Equal("OfflineGear_ID_3", GearManager.EquippedGear[InventorySlot.GearStandard]);
            Assert.Equal(1, PlayerBackpackManager.LocalAmmoResets);
        }

        [Fact]
        public void TheMenuOffersOnlyAllowedGear()
        {
            Start(Rule(2, true, TierA0));
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> menu = GearManager.GetAllGearForSlot(InventorySlot.GearStandard);
            Assert.Equal(new[] { "Gear 1", "Gear 3" }, Enumerable.Range(0, menu.Length).Select(i => menu[i].PublicGearName));
        }

        [Fact]
        public void PickedBannedGearIsSwappedAndBecomesTheFavourite()
        {
            // Bans the second gear of each slot: 2, 5, 8 and 11.
            Start(string.Join(",", new[] { 2, 5, 8, 11 }.Select(id => Rule(id, true, TierA0))));
            foreach (int id in new[] { 2, 5, 8, 11 })
            {
                PlayerBackpackManager.EquipLocalGear(Gear(id));
                // (id - 1) / 3 gives each gear's slot, as in SetUpGame.
                GearManager.RegisterGearInSlotAsEquipped(Gear(id).PlayfabItemInstanceId, (InventorySlot)((id - 1) / 3));
            }

            Assert.Equal(new[] { "Gear 1", "Gear 4", "Gear 7", "Gear 10" }, Loadout());
            Assert.Equal(new[] { "OfflineGear_ID_1", "OfflineGear_ID_4", "OfflineGear_ID_7", "OfflineGear_ID_10" }, Enumerable.Range(0, 4).Select(slot => GearManager.EquippedGear[(InventorySlot)slot]));
            GearFavoritesData favorites = GearManager.FavoritesData;
            // The favourites store PlayfabItemId ("Item_n"), not the instance ID.
            Assert.Equal(new[] { "Item_1", "Item_4", "Item_7", "Item_10" }, new[] { favorites.LastEquipped_Standard, favorites.LastEquipped_Special, favorites.LastEquipped_Melee, favorites.LastEquipped_Class });
            Assert.True(GearManager.FavoritesSaved);
        }

        [Fact]
        public void JoiningTheSessionHubRechecksTheLocalLoadout()
        {
            Start(Rule(1, true, TierA0));
            Hold(0, 1);
            // An event for another player leaves the local loadout untouched.
            SNet_GlobalManager.OnPlayerEvent(SNet.Lobby.Players[1], SNet_PlayerEvent.InSessionHubSynced, SNet_PlayerEventReason.None);
            Assert.Equal("Gear 1", Loadout()[0]);
            SNet_GlobalManager.OnPlayerEvent(SNet.LocalPlayer, SNet_PlayerEvent.InSessionHubSynced, SNet_PlayerEventReason.None);
            Assert.Equal("Gear 2", Loadout()[0]);
        }

        [Fact]
        public void EnteringTheLevelOverridesTheLocalPlayersHealth()
        {
            Start("", Override);
            GameStateManager.ChangeState(eGameStateName.Generating);
            GameStateManager.ChangeState(eGameStateName.InLevel);
            Assert.Equal(new[] { 50f, 1f, 0.5f, 2f, 3f }, Health());
        }

        [Fact]
        public void AnOverrideSkipsItsBlacklistedExpeditions()
        {
            // Expedition 1 is blacklisted by the override, so health stays at the baseline 25.
            Start("", Override);
            Select(eRundownTier.TierA, 1);
            GameStateManager.ChangeState(eGameStateName.Generating);
            GameStateManager.ChangeState(eGameStateName.InLevel);
            Assert.Equal(25f, Health()[0]);
        }
    }
}
