/*
 * Per-tier health overrides with expedition indices excluded from them. PlayerOverrideData uses
 * public fields, so deserializing it needs IncludeFields.
 */
using GameData;
using System.Collections.Generic;

namespace Fendavex.CustomLevelDifficulty.Data
{
    public class PlayerBalancingData
    {
        public eRundownTier Tier { get; set; }
        public List<int> BlacklistedExpeditions { get; set; }
        public PlayerOverrideData Data { get; set; }
    }

    public class PlayerOverrideData
    {
        public float health;
        public float healthRegenStartDelayAfterDamage;
        public float healthRegenRelMax;
        public float healthRegenDelay;
        public float healthRegenPerSecond;
    }
}
