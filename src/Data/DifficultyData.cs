/*
 * Root of the JSON configuration. The constructor starts both lists empty, so omitted properties
 * mean no weapon restrictions and no player overrides.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fendavex.CustomLevelDifficulty.Data
{
    public class DifficultyData
    {
        public List<WeaponRestrictionData> WeaponRestrictions { get; set; }
        public List<PlayerBalancingData> PlayerOverrides { get; set; }

        public DifficultyData()
        {
            WeaponRestrictions = new List<WeaponRestrictionData>();
            PlayerOverrides = new List<PlayerBalancingData>();
        }
    }
}
