// Stand-in for the game's gear types (Gear): the gear list, equipped slots and favourites.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;

namespace Gear
{
    public enum eGearComponent
    {
        ItemData
    }

    /// <summary>
    /// One gear item: its IDs, its name and the data blocks of its components.
    /// </summary>
    public class GearIDRange
    {
        public string PlayfabItemInstanceId { get; set; }
        public string PlayfabItemId { get; set; }
        public string PublicGearName { get; set; }
        public Dictionary<eGearComponent, uint> CompIDs { get; } = new Dictionary<eGearComponent, uint>();

        public uint GetCompID(eGearComponent component)
        {
            return CompIDs[component];
        }
    }

    public class GearFavoritesData
    {
        public string LastEquipped_Standard;
        public string LastEquipped_Special;
        public string LastEquipped_Class;
        public string LastEquipped_Melee;
    }

    public static class GearManager
    {
        public static List<GearIDRange> AllGear { get; } = new List<GearIDRange>();

        /// <summary>
        /// The instance ID of the gear registered as equipped in each slot.
        /// </summary>
        public static Dictionary<InventorySlot, string> EquippedGear { get; } = new Dictionary<InventorySlot, string>();

        public static GearFavoritesData FavoritesData { get; set; } = new GearFavoritesData();

        public static bool FavoritesSaved { get; set; }

        public static bool TryGetGear(string playfabItemInstanceId, out GearIDRange gear)
        {
            gear = AllGear.Find(g => g.PlayfabItemInstanceId == playfabItemInstanceId);
            return gear != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Il2CppReferenceArray<GearIDRange> GetAllGearForSlot(InventorySlot slot)
        {
            return AllGear.FindAll(g => GameDataBlockBase<ItemDataBlock>.GetBlock(g.GetCompID(eGearComponent.ItemData)).inventorySlot == slot).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterGearInSlotAsEquipped(string itemInstanceKey, InventorySlot slot)
        {
            EquippedGear[slot] = itemInstanceKey;
        }

        public static void SaveFavoritesData()
        {
            FavoritesSaved = true;
        }
    }
}
