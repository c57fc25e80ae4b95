/*
 * Tracks the last boot id and config id recorded for each string key, so a caller can test whether
 * an incoming pair differs from what it stored before recording the new values. The two
 * dictionaries are independent, and a key missing from either one counts as new for that id.
 */
using System;
using System.Collections.Generic;

namespace CALSARIX.Devices.Discovery.MicroUPnP
{
    class BootConfigIdMap
    {

        private Dictionary<String, int> bootIds = new Dictionary<string, int>();
        private Dictionary<String, int> configIds = new Dictionary<string, int>();

        internal void Clear()
        {
            bootIds.Clear();
            configIds.Clear();
        }

        internal Boolean IsNewBootId(String key, int bootId)
        {
            if (!bootIds.ContainsKey(key))
            {
                return true;
            }
            return !bootIds[key].Equals(bootId);
        }

        internal Boolean IsNewConfigId(String key, int configId)
        {
            if (!configIds.ContainsKey(key))
            {
                return true;
            }
            
            return !configIds[key].Equals(configId);
        }

        internal void UpdateBootId(String key, int bootId)
        {
            bootIds[key] = bootId;
        }

        internal void UpdateConfigId(String key, int configId)
        {
            configIds[key] = configId;
        }

        /// <summary>
        /// Overwrites both entries for the key, adding it to either dictionary if absent.
        /// </summary>
        internal void UpdateBootConfigId(String key, int bootId, int configId)
        {
            bootIds[key] = bootId;
            configIds[key] = configId;
        }

        /// <summary>
        /// Returns true if either id is unrecorded or differs. For example, with boot 3 and config
        /// 7 stored, an incoming 3/8 reports new because the config id changed.
        /// </summary>
        internal Boolean IsNewBootAndConfigId(String key, int bootId, int configId)
        {
            return IsNewBootId(key, bootId) || IsNewConfigId(key, configId);
        }
    }
}
