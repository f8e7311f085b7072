/*
 * Identifies a level by tier plus expedition index. The weapon variant adds a cap on other players
 * carrying the gear, where 0 or less means no cap, and per-character enable flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fendavex.CustomLevelDifficulty.Data
{
    public class SpecificLevelData
    {
        public eRundownTier Tier { get; set; }
        public int ExpeditionIndex { get; set; }
    }

    public class SpecificWeaponLevelData : SpecificLevelData
    {
        public int MaxInstances { get; set; }
        public List<WeaponCharacterRestrictionsData> CharacterRestrictions { get; set; }
    }

    public class WeaponCharacterRestrictionsData
    {
        public int CharacterIndex { get; set; }
        public bool Enabled { get; set; }
    }
}
