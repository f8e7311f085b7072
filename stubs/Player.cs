// Stand-in for the game's player types (Player): inventory slots, backpacks and the local agent.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using Gear;
using SNetwork;

namespace Player
{
    public enum InventorySlot
    {
        GearStandard,
        GearSpecial,
        GearMelee,
        GearClass
    }

    public class BackpackItem
    {
        public GearIDRange GearIDRange { get; set; }
    }

    /// <summary>
    /// The gear a player holds, one item a slot.
    /// </summary>
    public class PlayerBackpack
    {
        private readonly Dictionary<InventorySlot, BackpackItem> items = new Dictionary<InventorySlot, BackpackItem>();

        public void SetGear(InventorySlot slot, GearIDRange gear)
        {
            items[slot] = new BackpackItem { GearIDRange = gear };
        }

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item)
        {
            return items.TryGetValue(slot, out item);
        }

        public bool HasGear(GearIDRange gear, InventorySlot slot)
        {
            BackpackItem item;
            return TryGetBackpackItem(slot, out item) && item.GearIDRange.PlayfabItemInstanceId == gear.PlayfabItemInstanceId;
        }
    }

    public static class PlayerBackpackManager
    {
        public static Dictionary<SNet_Player, PlayerBackpack> Backpacks { get; } = new Dictionary<SNet_Player, PlayerBackpack>();

        /// <summary>
        /// How often the local ammo storage was reset.
        /// </summary>
        public static int LocalAmmoResets { get; set; }

        public static PlayerBackpack LocalBackpack => Backpacks[SNet.LocalPlayer];

        public static bool TryGetBackpack(SNet_Player player, ref PlayerBackpack pack)
        {
            return Backpacks.TryGetValue(player, out pack);
        }

        public static void ResetLocalAmmoStorage(bool full)
        {
            LocalAmmoResets++;
        }

        /// <summary>
        /// Puts the gear into the local backpack, in the slot that its item block gives.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EquipLocalGear(GearIDRange gearSetup)
        {
            InventorySlot slot = GameDataBlockBase<ItemDataBlock>.GetBlock(gearSetup.GetCompID(eGearComponent.ItemData)).inventorySlot;
            LocalBackpack.SetGear(slot, gearSetup);
        }
    }

    public class PlayerAgent
    {
        public PlayerDataBlock PlayerData { get; set; }
    }

    public static class PlayerManager
    {
        public static PlayerAgent LocalPlayerAgent { get; set; }

        public static PlayerAgent GetLocalPlayerAgent()
        {
            return LocalPlayerAgent;
        }
    }
}
