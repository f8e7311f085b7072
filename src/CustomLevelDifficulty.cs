/*
 * Enforces per-level weapon restrictions and player health overrides for the local player, read
 * from a JSON file when the game starts. Load registers the listener type with IL2CPP and applies
 * the Harmony patches. The startup patch then loads the config into GameInfo.DifficultyData and
 * creates one persistent listener. While in the lobby, the listener copies the active expedition's
 * tier and index into GameInfo and swaps banned gear out of the local loadout.
 * IsGearBannedForLevel makes every ban decision: the patches call it to filter gear lists, block
 * registering banned gear as equipped, and substitute allowed gear when equipping. On entering a
 * level, matching health overrides are written into the local player's data block.
 */
using GameData;
using BepInEx;
using BepInEx.IL2CPP;
using HarmonyLib;
using SNetwork;
using Il2CppInterop.Runtime.Injection;
using Player;
using System;
using UnityEngine;
using Gear;
using Fendavex.CustomLevelDifficulty.Data;
using Fendavex.CustomLevelDifficulty;

namespace Fendavex.CustomLevelDifficulty
{
    /// <summary>
    /// Plugin entry point. The GUID also serves as the Harmony instance ID used for patching.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class CustomLevelDifficultyPlugin : BasePlugin
    {

        public const string GUID = "dev.fendavex.gtfo.CustomLevelDifficulty";
        public const string NAME = "CustomLevelDifficulty";
        public const string VERSION = "1.0.1";
        public const string AUTHOR = "Fendavex";

        /// <summary>
        /// Registration must come before ExpeditionChangeListener.Create adds the component at
        /// startup, because an injected MonoBehaviour can't be attached until IL2CPP knows the
        /// type. PatchAll picks up every nested HarmonyPatch class under Patches.
        /// </summary>
        public override void Load()
        {
            ClassInjector.RegisterTypeInIl2Cpp<ExpeditionChangeListener>();
            new Harmony(GUID).PatchAll();
        }
    }

    /// <summary>
    /// Per-frame watcher that notices when the selected expedition changes in the lobby and
    /// triggers a gear re-check. It lives on its own GameObject, which survives scene loads.
    /// </summary>
    public class ExpeditionChangeListener : MonoBehaviour
    {
        // Singleton in case of duplication
        private static ExpeditionChangeListener instance;

        /// <summary>
        /// Last expedition seen in the lobby. Update compares it with the active expedition each
        /// frame, so the work runs only on a change.
        /// </summary>
        private int expIndex;
        /// <summary>
        /// Tier starts at 99, the value Update checks as nothing recorded yet; Update restores it
        /// whenever the lobby is left.
        /// </summary>
        private eRundownTier tier = (eRundownTier)99;

        /// <summary>
        /// Pointer constructor that IL2CPP-injected types need, so the runtime can wrap the native
        /// object created by AddComponent.
        /// </summary>
        public ExpeditionChangeListener(IntPtr value) : base(value)
        {
        }

        /// <summary>
        /// In the lobby, GameInfo is resynced and banned gear stripped only when the tier or index
        /// differs from the stored pair. In any other state the stored pair is cleared, so the next
        /// lobby visit resyncs even for the same expedition.
        /// </summary>
        void Update()
        {
            if (GameStateManager.CurrentStateName == eGameStateName.Lobby)
            {
                // Forces a sync on the first lobby frame. This is needed because expIndex defaults
                // to 0 and could already equal the active index.
                bool noSet = tier == (eRundownTier)99;

                pActiveExpedition activeExpedition = RundownManager.GetActiveExpeditionData();

                if (noSet || tier != activeExpedition.tier || expIndex != activeExpedition.expeditionIndex)
                {
                    // GameInfo must be updated before RemoveBannedGear, because
                    // IsGearBannedForLevel matches restrictions against GameInfo.Tier and
                    // GameInfo.ExpeditionIndex.
                    GameInfo.ExpeditionIndex = activeExpedition.expeditionIndex;
                    GameInfo.Tier = activeExpedition.tier;
                    tier = activeExpedition.tier;
                    expIndex = activeExpedition.expeditionIndex;
                    Debug.Log($"> Current Expedition Changed (Tier: {(int)tier}, ExpIndex: {expIndex})");
                    GameInfo.RemoveBannedGear();
                }
            }
            else
            {
                // Leaving the lobby, for example into a level, resets both values. Returning to
                // the lobby then counts as a change and re-runs the gear check.
                tier = (eRundownTier)99;
                expIndex = -1;
            }
        }

        /// <summary>
        /// Creates the listener at most once per process; later calls see the static instance and
        /// do nothing. DontDestroyOnLoad keeps the object alive across scene changes.
        /// </summary>
        public static void Create()
        {
            if (instance == null)
            {
                Debug.Log("> Creating shitass");

                GameObject golistener = new GameObject();

                instance = golistener.AddComponent<ExpeditionChangeListener>();
                DontDestroyOnLoad(golistener);
            }
        }
    }

    /// <summary>
    /// Static state shared by the listener and the patches: the current level and the loaded
    /// configuration.
    /// </summary>
    public static class GameInfo
    {
        public static eRundownTier Tier { get; set; }

        public static int ExpeditionIndex { get; set; }

        /// <summary>
        /// Null until the startup patch runs. After that it holds either an empty config or the one
        /// parsed from the JSON file.
        /// </summary>
        public static DifficultyData DifficultyData { get; set; }

        /// <summary>
        /// Scans restrictions in order and considers only those that are enabled and have a
        /// matching ID. A whitelist-mode match always returns a verdict. A blacklist-mode match
        /// returns true if the level is blacklisted or a limit is hit; otherwise the scan continues
        /// to later restrictions. If no restriction decides, the result is false, and it is also
        /// false with no config loaded.
        /// </summary>
        public static bool IsGearBannedForLevel(string gearPlayfabInstanceID)
        {
            if (DifficultyData == null) return false;

            System.Collections.Generic.List<WeaponRestrictionData> weaponRestrictions = DifficultyData.WeaponRestrictions;
            for (int i = 0; i < weaponRestrictions.Count; i++)
            {
                WeaponRestrictionData weaponRestrictionData = weaponRestrictions[i];

                // PlayfabInstanceID is built from OfflineDataPersistentID, so only keys of the
                // form OfflineGear_ID_ followed by a number can match here.
                if (weaponRestrictionData.internalEnabled && weaponRestrictionData.PlayfabInstanceID == gearPlayfabInstanceID)
                {
                    // Blacklist mode: a listed level bans the gear outright. Otherwise the gear
                    // stays allowed, but a whitelist entry for the current level can still ban it
                    // through the instance cap or the character rules. A level matches only when
                    // both tier and expedition index agree.
                    if (weaponRestrictionData.UseBlacklist)
                    {
                        for (int j = 0; j < weaponRestrictionData.BlacklistedLevels.Count; j++)
                        {
                            var blacklistedLevel = weaponRestrictionData.BlacklistedLevels[j];

                            if (blacklistedLevel.Tier == Tier && blacklistedLevel.ExpeditionIndex == ExpeditionIndex)
                            {
                                Debug.Log("> " + weaponRestrictionData.name + " is blacklisted");
                                return true;
                            }
                        }

                        // The limit checks need the lobby, to see other players, and the gear's
                        // data. If the lobby is null or the ID is not known gear, this restriction
                        // bans nothing.
                        SNet_Lobby lobby = SNet.Lobby;
                        GearIDRange gear;
                        if (lobby != null && GearManager.TryGetGear(gearPlayfabInstanceID, out gear))
                        {

                            Debug.Log("> Found SNET lobby and gear");
                            // The item data block supplies the inventory slot that HasGear checks
                            // in each other player's backpack.
                            ItemDataBlock dataBlock = GameDataBlockBase<ItemDataBlock>.GetBlock(gear.GetCompID(eGearComponent.ItemData));
                            if (dataBlock != null)
                            {
                                // A missing whitelist is treated as empty, which leaves only the
                                // blacklist check in effect.
                                System.Collections.Generic.List<SpecificWeaponLevelData> whitelistedLevels = weaponRestrictionData.WhitelistedLevels ?? new System.Collections.Generic.List<SpecificWeaponLevelData>();

                                for (int j = 0; j < whitelistedLevels.Count; j++)
                                {
                                    var whitelist = whitelistedLevels[j];

                                    if (whitelist.Tier == Tier && whitelist.ExpeditionIndex == ExpeditionIndex)
                                    {
                                        // Check equipping player count limit
                                        if (whitelist.MaxInstances > 0)
                                        {
                                            // Example: MaxInstances 2 with two teammates already
                                            // carrying this gear in its slot gives count 2 >= 2,
                                            // so it is banned for the local player; one teammate
                                            // leaves it allowed. The local player's own copy is
                                            // never counted, and a MaxInstances of 0 or less skips
                                            // the cap.
                                            int count = 0;

                                            // Count instances of gear in other players
                                            for (int l = 0; l < lobby.Players.Count; l++)
                                            {
                                                SNet_Player player = lobby.Players[l];
                                                if (player != null && !player.IsLocal)
                                                {
                                                    PlayerBackpack pack = null;
                                                    if (Player.PlayerBackpackManager.TryGetBackpack(player, ref pack) && pack.HasGear(gear, dataBlock.inventorySlot))
                                                    {
                                                        count += 1;
                                                    }
                                                }
                                            }

                                            if (count >= whitelist.MaxInstances)
                                            {
                                                Debug.Log("> Blacklisting " + weaponRestrictionData.name + " because greater than max instances");
                                                return true;
                                            }
                                        }

                                        // Check slot count restrictions
                                        if (whitelist.CharacterRestrictions != null && whitelist.CharacterRestrictions.Count > 0)
                                        {
                                            // Character rules use the local player's
                                            // CharacterIndex. The first entry with that index
                                            // decides and bans when Enabled is false; later
                                            // duplicates are ignored, and an index with no entry
                                            // is allowed.
                                            SNet_Player localPlayer = SNet.LocalPlayer;
                                            if (localPlayer != null)
                                            {
                                                Debug.Log($"> Using Slot Restrictions (Player slot index: {localPlayer.CharacterIndex})");

                                                for (int y = 0; y < whitelist.CharacterRestrictions.Count; y++)
                                                {
                                                    var characterRestriction = whitelist.CharacterRestrictions[y];
                                                    if (characterRestriction.CharacterIndex == localPlayer.CharacterIndex)
                                                    {
                                                        if (!characterRestriction.Enabled)
                                                        {
                                                            Debug.Log("> Blacklisting " + weaponRestrictionData.name + " because not allowed for slot");
                                                            return true;
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Whitelist mode: the gear is allowed only on listed levels. Even on a
                        // listed level, the same instance cap and character rules apply as in
                        // blacklist mode.
                        for (int j = 0; j < weaponRestrictionData.WhitelistedLevels.Count; j++)
                        {
                            var whitelistedLevel = weaponRestrictionData.WhitelistedLevels[j];
                            if (whitelistedLevel.Tier == Tier && whitelistedLevel.ExpeditionIndex == ExpeditionIndex)
                            {
                                SNet_Lobby lobby = SNet.Lobby;
                                GearIDRange gear;
                                // If the lobby or the gear lookup fails, the limit checks are
                                // skipped and the listed level simply allows the gear.
                                if (lobby != null && GearManager.TryGetGear(gearPlayfabInstanceID, out gear))
                                {
                                    ItemDataBlock dataBlock = GameDataBlockBase<ItemDataBlock>.GetBlock(gear.GetCompID(eGearComponent.ItemData));
                                    if (dataBlock != null)
                                    {
                                        // Check equipping player count limit
                                        if (whitelistedLevel.MaxInstances > 0)
                                        {
                                            int count = 0;

                                            // Count instances of gear in other players
                                            for (int j2 = 0; j2 < lobby.Players.Count; j2++)
                                            {
                                                SNet_Player player = lobby.Players[j2];
                                                if (player != null && !player.IsLocal)
                                                {
                                                    PlayerBackpack pack = null;
                                                    if (Player.PlayerBackpackManager.TryGetBackpack(player, ref pack) && pack.HasGear(gear, dataBlock.inventorySlot))
                                                    {
                                                        count += 1;
                                                    }
                                                }
                                            }

                                            if (count >= whitelistedLevel.MaxInstances)
                                            {
                                                Debug.Log("> Blacklisting " + weaponRestrictionData.name + " because greater than max instances");
                                                return true;
                                            }
                                        }

                                        // Check slot count restrictions
                                        if (whitelistedLevel.CharacterRestrictions != null && whitelistedLevel.CharacterRestrictions.Count > 0)
                                        {
                                            SNet_Player localPlayer = SNet.LocalPlayer;
                                            if (localPlayer != null)
                                            {
                                                for (int y = 0; y < whitelistedLevel.CharacterRestrictions.Count; y++)
                                                {
                                                    var characterRestriction = whitelistedLevel.CharacterRestrictions[y];
                                                    if (characterRestriction.CharacterIndex == localPlayer.CharacterIndex)
                                                    {
                                                        if (!characterRestriction.Enabled)
                                                        {
                                                            Debug.Log("> Blacklisting " + weaponRestrictionData.name + " because not allowed for slot");
                                                            return true;
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Reached when the level is listed and no limit applied, so this
                                // restriction ends the scan with an allow.
                                Debug.Log("> " + weaponRestrictionData.name + " is whitelisted");
                                return false;
                            }
                        }
                        // No listed level matched the current tier and index, so whitelist mode
                        // bans the gear.
                        Debug.Log("> " + weaponRestrictionData.name + " not in whitelist (blacklisted)");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// If the gear now in the slot is banned, equips the first allowed gear for that slot. If
        /// the slot is empty or no allowed gear exists, nothing changes.
        /// </summary>
        private static void RemoveBannedGearFromSlot(PlayerBackpack pack, InventorySlot slot)
        {
            BackpackItem bannedItem;
            if (pack.TryGetBackpackItem(slot, out bannedItem) && IsGearBannedForLevel(bannedItem.GearIDRange.PlayfabItemInstanceId))
            {
                // Get all guns in slot that are not restricted
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> gearInSlot = GearManager.GetAllGearForSlot(slot);

                // GetAllGearForSlot is itself patched to drop banned gear, so the check below
                // repeats that filter.
                for (int i = 0; i < gearInSlot.Length; i++)
                {
                    GearIDRange goodGear = gearInSlot[i];
                    if (!IsGearBannedForLevel(goodGear.PlayfabItemInstanceId))
                    {
                        // Local ammo storage is reset before the swap; then the replacement is
                        // equipped and registered as the slot's equipped gear. Registration passes
                        // NoEquipPatch because the replacement is not banned.
                        Player.PlayerBackpackManager.ResetLocalAmmoStorage(false);
                        Player.PlayerBackpackManager.EquipLocalGear(goodGear);
                        GearManager.RegisterGearInSlotAsEquipped(goodGear.PlayfabItemInstanceId, slot);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the four gear slots of the local backpack. Called by the listener on an
        /// expedition change and by PlayerEventHook after the hub sync.
        /// </summary>
        public static void RemoveBannedGear()
        {
            PlayerBackpack pack = Player.PlayerBackpackManager.LocalBackpack;
            RemoveBannedGearFromSlot(pack, Player.InventorySlot.GearStandard);
            RemoveBannedGearFromSlot(pack, Player.InventorySlot.GearSpecial);
            RemoveBannedGearFromSlot(pack, Player.InventorySlot.GearMelee);
            RemoveBannedGearFromSlot(pack, Player.InventorySlot.GearClass);
        }
    }

    // Harmony patches for custom difficulty configuration
    static class Patches
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so banned gear is never
        /// registered as equipped.
        /// </summary>
        [HarmonyPatch(typeof(GearManager), "RegisterGearInSlotAsEquipped")]
        static class NoEquipPatch
        {
            public static bool Prefix(string itemInstanceKey) => !GameInfo.IsGearBannedForLevel(itemInstanceKey);
        }

        /// <summary>
        /// Narrows the game's gear list for a slot to allowed gear, so callers such as
        /// RemoveBannedGearFromSlot and NoEquipPatch2 only see allowed items.
        /// </summary>
        [HarmonyPatch(typeof(GearManager), "GetAllGearForSlot")]
        static class GetNonBannedGearPatch
        {
            public static void Postfix(ref Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> __result)
            {
                System.Collections.Generic.List<GearIDRange> allowedGear = new System.Collections.Generic.List<GearIDRange>();
                for (int i = 0; i < __result.Length; i++)
                {
                    if (!GameInfo.IsGearBannedForLevel(__result[i].PlayfabItemInstanceId))
                    {
                        allowedGear.Add(__result[i]);
                    }
                }
                // The filtered managed array replaces the result; if everything is banned, callers
                // get an empty array.
                __result = allowedGear.ToArray();
            }
        }

        [HarmonyPatch(typeof(PlayerBackpackManager), "EquipLocalGear")]
        static class NoEquipPatch2
        {
            /// <summary>
            /// Because gearSetup is passed by ref, replacing it makes the original EquipLocalGear
            /// equip the substitute instead. The substitute is the first allowed gear in the same
            /// slot, with the slot read from the gear's item data block. If none exists, gearSetup
            /// stays as passed in.
            /// </summary>
            public static void Prefix(ref GearIDRange gearSetup)
            {
                if (GameInfo.IsGearBannedForLevel(gearSetup.PlayfabItemInstanceId))
                {
                    Debug.Log("> SWITCHING TO BANNED GEAR IS NOT ALLOWED!");

                    InventorySlot gearSlot = GameDataBlockBase<ItemDataBlock>.GetBlock(gearSetup.GetCompID(eGearComponent.ItemData)).inventorySlot;

                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GearIDRange> gearInSlot = GearManager.GetAllGearForSlot(gearSlot);
                    if (gearInSlot != null)
                    {
                        for (int i = 0; i < gearInSlot.Length; i++)
                        {
                            GearIDRange goodGear = gearInSlot[i];
                            if (!GameInfo.IsGearBannedForLevel(goodGear.PlayfabItemInstanceId))
                            {
                                Debug.Log($"> Found replacement ({goodGear.PublicGearName})");

                                gearSetup = goodGear;

                                // Stores the replacement's PlayfabItemId as the slot's
                                // last-equipped favorite and saves it, so the saved loadout points
                                // at allowed gear.
                                switch (gearSlot)
                                {
                                    case InventorySlot.GearStandard:
                                        GearManager.FavoritesData.LastEquipped_Standard = goodGear.PlayfabItemId;
                                        break;
                                    case InventorySlot.GearSpecial:
                                        GearManager.FavoritesData.LastEquipped_Special = goodGear.PlayfabItemId;
                                        break;
                                    case InventorySlot.GearClass:
                                        GearManager.FavoritesData.LastEquipped_Class = goodGear.PlayfabItemId;
                                        break;
                                    case InventorySlot.GearMelee:
                                        GearManager.FavoritesData.LastEquipped_Melee = goodGear.PlayfabItemId;
                                        break;
                                }

                                GearManager.SaveFavoritesData();
                                GearManager.RegisterGearInSlotAsEquipped(goodGear.PlayfabItemInstanceId, gearSlot);
                                break;
                            }
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(SNet_GlobalManager), "OnPlayerEvent")]
        static class PlayerEventHook
        {
            /// <summary>
            /// Runs after the game handles a player event. Once the local player's session hub sync
            /// completes, the loadout is re-checked against the current level.
            /// </summary>
            public static void Postfix(SNet_Player player, SNet_PlayerEvent playerEvent, SNet_PlayerEventReason reason)
            {
                if (playerEvent == SNet_PlayerEvent.InSessionHubSynced && player.IsLocal)
                {
                    GameInfo.RemoveBannedGear();
                }
            }
        }

        /// <summary>
        /// Applies every tier-matching override whose expedition is not excluded. Later matches
        /// overwrite the earlier ones, so the last match wins.
        /// </summary>
        private static void OnLevelEnter()
        {
            System.Collections.Generic.List<PlayerBalancingData> playerOverrides = GameInfo.DifficultyData.PlayerOverrides;
            PlayerAgent agent = PlayerManager.GetLocalPlayerAgent();

            for (int i = 0; i < playerOverrides.Count; i++)
            {
                var overrideData = playerOverrides[i];

                if (overrideData.Tier == GameInfo.Tier)
                {
                    bool use = true;
                    // Example: BlacklistedExpeditions [0, 2] with ExpeditionIndex 2 sets use to
                    // false, so this override is skipped; with index 1 it applies.
                    for (int j = 0; j < overrideData.BlacklistedExpeditions.Count; j++)
                    {
                        if (overrideData.BlacklistedExpeditions[j] == GameInfo.ExpeditionIndex)
                        {
                            use = false;
                            break;
                        }
                    }

                    if (use)
                    {
                        Debug.Log("Found valid player data");

                        // Only the five health fields are copied from the override, and the rest
                        // of the block keeps its values. The block is then assigned back to the
                        // agent.
                        PlayerDataBlock block = agent.PlayerData;

                        block.health = overrideData.Data.health;
                        block.healthRegenStartDelayAfterDamage = overrideData.Data.healthRegenStartDelayAfterDamage;
                        block.healthRegenRelMax = overrideData.Data.healthRegenRelMax;
                        block.healthRegenDelay = overrideData.Data.healthRegenDelay;
                        block.healthRegenPerSecond = overrideData.Data.healthRegenPerSecond;

                        agent.PlayerData = block;
                    }
                }
            }
        }

        /// <summary>
        /// Applies overrides after the in-level state is entered. Together with
        /// GeneratingLevelPatch this can run twice per level; the same config values are written
        /// each time, so the outcome is unchanged.
        /// </summary>
        [HarmonyPatch(typeof(GS_InLevel), "Enter")]
        static class InLevelPatch
        {
            public static void Postfix()
            {
                OnLevelEnter();
            }
        }

        /// <summary>
        /// Loads the configuration and creates the listener. An empty DifficultyData is set first,
        /// so GameInfo.DifficultyData is non-null even without custom content or the file.
        /// </summary>
        [HarmonyPatch(typeof(GS_Startup), "Enter")]
        static class StartupPatch
        {
            public static void Postfix()
            {
                GameInfo.DifficultyData = new DifficultyData();

                if (MTFO.Managers.ConfigManager.HasCustomContent)
                {
                    string path = System.IO.Path.Combine(MTFO.Managers.ConfigManager.CustomPath, "GameData_CustomDifficultyData_bin.json");
                    if (System.IO.File.Exists(path))
                    {
                        // IncludeFields is needed because PlayerOverrideData declares public
                        // fields, which System.Text.Json skips by default.
                        GameInfo.DifficultyData = System.Text.Json.JsonSerializer.Deserialize<DifficultyData>(System.IO.File.ReadAllText(path), new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
                    }
                }

                // Create game difficulty listener
                ExpeditionChangeListener.Create();
            }
        }

        [HarmonyPatch(typeof(GS_Generating), "Exit")]
        static class GeneratingLevelPatch
        {
            /// <summary>
            /// Runs before the generating state exits and acts only when the next state is InLevel,
            /// applying overrides as generation hands off to the level.
            /// </summary>
            public static void Prefix()
            {
                if (GameStateManager.Current.m_nextState == eGameStateName.InLevel)
                {
                    OnLevelEnter();
                }
            }
        }
    }
}
