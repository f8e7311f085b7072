/*
 * Restriction for one offline gear item. PlayfabInstanceID builds the key compared with gear
 * instance IDs, for example ID 12 gives OfflineGear_ID_12. It applies only when internalEnabled is
 * true.
 */
using System.Collections.Generic;

namespace Fendavex.CustomLevelDifficulty.Data
{
    public class WeaponRestrictionData
    {
        public uint OfflineDataPersistentID { get; set; }
        public bool UseBlacklist { get; set; }
        public List<SpecificLevelData> BlacklistedLevels { get; set; }
        public List<SpecificWeaponLevelData> WhitelistedLevels { get; set; }
        public bool internalEnabled { get; set; }
        public string name { get; set; }

        public string PlayfabInstanceID
        {
            get
            {
                return "OfflineGear_ID_" + OfflineDataPersistentID;
            }
        }
    }
}
