using System;
using GameData;
using Gear;
using Player;
using SNetwork;
using UnityEngine;

namespace Fendavex.CustomLevelDifficulty.Example
{
    /// <summary>
    /// Does the host's part: loads the plugin as BepInEx does, then plays the game's part from
    /// commands typed on standard input.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument the path is null, and Directory.Exists(null) is false, so the stub
            // reports no custom content.
            MTFO.Managers.ConfigManager.CustomPath = args.Length > 0 ? args[0] : null;
            SetUpGame();
            new CustomLevelDifficultyPlugin().Load();
            GameStateManager.ChangeState(eGameStateName.Startup);
            // The tests show the plugin tracks the chosen expedition only while the game is in
            // Lobby, so the loop starts there.
            GameStateManager.ChangeState(eGameStateName.Lobby);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits on spaces and drops empty entries, so "  equip   4 " becomes ["equip",
                // "4"] and a blank line is skipped.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Cleared before each command, so the "favourites saved" line printed afterwards
                // shows only what that command did.
                GearManager.FavoritesSaved = false;
                Run(words);
                // Printed after every command, including unknown ones, so each step's effect on
                // the local loadout is visible.
                PrintLoadout();
            }
        }

        /// <summary>
        /// Gear 1-12, three for each slot, four players with the local one in slot 0, and the local
        /// loadout of gear 1, 4, 7 and 10.
        /// </summary>
        public static void SetUpGame()
        {
            // Clearing first lets the tests call SetUpGame again without duplicate gear; item
            // blocks are not cleared, but AddBlock overwrites them by ID.
            GearManager.AllGear.Clear();
            GearManager.EquippedGear.Clear();
            GearManager.FavoritesData = new GearFavoritesData();
            GearManager.FavoritesSaved = false;
            for (uint id = 1; id <= 12; id++)
            {
                // The slot is (id - 1) / 3: ids 1-3 give GearStandard, 4-6 GearSpecial, 7-9
                // GearMelee and 10-12 GearClass; for example, id 5 gives 4 / 3 = 1, which is
                // GearSpecial.
                GameDataBlockBase<ItemDataBlock>.AddBlock(id, new ItemDataBlock { inventorySlot = (InventorySlot)((id - 1) / 3) });
                // The instance ID "OfflineGear_ID_n" is the key used by EquippedGear and by the
                // tests' ban checks, and PlayfabItemId "Item_n" is what ends up in the favourites.
                GearIDRange gear = new GearIDRange { PlayfabItemInstanceId = "OfflineGear_ID_" + id, PlayfabItemId = "Item_" + id, PublicGearName = "Gear " + id };
                // The ItemData component ID equals the block's persistent ID, which is how SlotOf
                // and the stubs find a gear's slot.
                gear.CompIDs[eGearComponent.ItemData] = id;
                GearManager.AllGear.Add(gear);
            }

            SNet.Lobby = new SNet_Lobby();
            // Backpacks are keyed by player object, so the old entries must go when a new lobby's
            // players are created.
            PlayerBackpackManager.Backpacks.Clear();
            for (int character = 0; character < 4; character++)
            {
                // Each character index equals the player's position in the list, and only
                // character 0 is local.
                SNet_Player player = new SNet_Player { IsLocal = character == 0, CharacterIndex = character };
                SNet.Lobby.Players.Add(player);
                PlayerBackpackManager.Backpacks[player] = new PlayerBackpack();
            }
            // LocalBackpack is looked up through SNet.LocalPlayer, so this must be set before the
            // loop below.
            SNet.LocalPlayer = SNet.Lobby.Players[0];
            for (int slot = 0; slot < 4; slot++)
            {
                // slot * 3 picks the indexes 0, 3, 6 and 9, which are gear 1, 4, 7 and 10.
                PlayerBackpackManager.LocalBackpack.SetGear((InventorySlot)slot, GearManager.AllGear[slot * 3]);
            }

            // These are the baseline values; the tests expect health 25 when no override applies.
            PlayerDataBlock health = new PlayerDataBlock { health = 25, healthRegenStartDelayAfterDamage = 4, healthRegenRelMax = 0.2f, healthRegenDelay = 1, healthRegenPerSecond = 1 };
            PlayerManager.LocalPlayerAgent = new PlayerAgent { PlayerData = health };
        }

        private static void Run(string[] words)
        {
            GearIDRange gear = null;
            int number = 0;
            // For any command longer than one word, the last word is read as a gear number;
            // outside 1-12 it leaves gear null, so "player" and "equip" fall through to the
            // unknown-command branch.
            if (words.Length > 1 && int.TryParse(words[words.Length - 1], out number) && number >= 1 && number <= 12)
            {
                gear = GearManager.AllGear[number - 1];
            }

            eRundownTier tier;
            InventorySlot slot;
            int character;
            // Enum.TryParse accepts names such as TierB and numbers such as "2"; number is
            // overwritten here with the expedition index.
            if (words[0] == "expedition" && words.Length == 3 && Enum.TryParse(words[1], out tier) && int.TryParse(words[2], out number))
            {
                if (GameStateManager.CurrentStateName != eGameStateName.Lobby)
                {
                    // Leaving another state for Lobby makes the plugin treat a re-selected
                    // expedition as a change, as the tests show.
                    GameStateManager.ChangeState(eGameStateName.Lobby);
                }
                RundownManager.ActiveExpedition = new pActiveExpedition { tier = tier, expeditionIndex = number };
                // One frame lets the plugin's listener see the new expedition in its Update.
                GameObject.RunFrame();
            }
            else if (words[0] == "player" && words.Length == 3 && gear != null && int.TryParse(words[1], out character) && character >= 1 && character <= 3)
            {
                PlayerBackpackManager.Backpacks[SNet.Lobby.Players[character]].SetGear(SlotOf(gear), gear);
            }
            else if (words[0] == "menu" && words.Length == 2 && Enum.TryParse(words[1], out slot))
            {
                // The menu is fetched through the call the plugin filters, so banned gear is left
                // out.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> menu = GearManager.GetAllGearForSlot(slot);
                for (int i = 0; i < menu.Length; i++)
                {
                    Console.WriteLine("menu: " + menu[i].PublicGearName);
                }
            }
            else if (words[0] == "equip" && words.Length == 2 && gear != null)
            {
                // Follows the game's order of a pick: equip into the backpack first, then register
                // the slot.
                PlayerBackpackManager.EquipLocalGear(gear);
                GearManager.RegisterGearInSlotAsEquipped(gear.PlayfabItemInstanceId, SlotOf(gear));
            }
            else if (words[0] == "synced" && words.Length == 1)
            {
                // Only an event for the local player makes the plugin recheck the loadout.
                SNet_GlobalManager.OnPlayerEvent(SNet.LocalPlayer, SNet_PlayerEvent.InSessionHubSynced, SNet_PlayerEventReason.None);
            }
            else if (words[0] == "drop" && words.Length == 1)
            {
                // Generating comes before InLevel; entering InLevel is when the health overrides
                // are applied.
                GameStateManager.ChangeState(eGameStateName.Generating);
                GameStateManager.ChangeState(eGameStateName.InLevel);
                GameObject.RunFrame();
                PlayerDataBlock block = PlayerManager.GetLocalPlayerAgent().PlayerData;
                Console.WriteLine($"health: {block.health}, regen start delay after damage: {block.healthRegenStartDelayAfterDamage}, regen rel max: {block.healthRegenRelMax}, regen delay: {block.healthRegenDelay}, regen per second: {block.healthRegenPerSecond}");
            }
            else
            {
                Console.WriteLine("Unknown command or gear: " + string.Join(' ', words));
            }
        }

        private static InventorySlot SlotOf(GearIDRange gear)
        {
            return GameDataBlockBase<ItemDataBlock>.GetBlock(gear.GetCompID(eGearComponent.ItemData)).inventorySlot;
        }

        private static void PrintLoadout()
        {
            string loadout = "loadout:";
            for (int slot = 0; slot < 4; slot++)
            {
                BackpackItem item;
                string registered;
                GearIDRange equipped;
                // Every slot was filled by SetUpGame, so item is set for all four slots.
                PlayerBackpackManager.LocalBackpack.TryGetBackpackItem((InventorySlot)slot, out item);
                GearManager.EquippedGear.TryGetValue((InventorySlot)slot, out registered);
                // If a slot was never registered, registered is null, no gear matches, and "none"
                // is printed.
                GearManager.TryGetGear(registered, out equipped);
                loadout += $" {(InventorySlot)slot}={item.GearIDRange.PublicGearName} (registered: {equipped?.PublicGearName ?? "none"})";
            }
            Console.WriteLine(loadout);
            GearFavoritesData favorites = GearManager.FavoritesData;
            Console.WriteLine($"favourites: Standard={favorites.LastEquipped_Standard} Special={favorites.LastEquipped_Special} Melee={favorites.LastEquipped_Melee} Class={favorites.LastEquipped_Class}");
            Console.WriteLine("favourites saved: " + (GearManager.FavoritesSaved ? "yes" : "no"));
        }
    }
}
