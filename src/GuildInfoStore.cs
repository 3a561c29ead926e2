/*
 * Keeps the latest kiosk location and timestamp for each guild. It also keeps a set of guilds
 * whose location is new or has changed since the last GetAndResetUpdatedGuilds call, which returns
 * those entries and clears the set.
 */
using System;
using System.Collections.Generic;

namespace ESOTradeDesktop
{
    public class GuildInfoStore
    {
        private Dictionary<int, Tuple<int?, long>> _guildIDKioskLocationIDDict;
        private HashSet<int> _updatedGuilds;

        public GuildInfoStore()
        {
            _guildIDKioskLocationIDDict = new Dictionary<int, Tuple<int?, long>>();
            _updatedGuilds = new HashSet<int>();
        }

        public void RecordKioskLocationID(int guildID, int? kioskLocationID, long timestamp)
        {
            if (!_guildIDKioskLocationIDDict.ContainsKey(guildID)) {
                _guildIDKioskLocationIDDict.Add(guildID, new Tuple<int?, long>(kioskLocationID, timestamp));
                _updatedGuilds.Add(guildID);
                return;
            }

            var recordedTuple = _guildIDKioskLocationIDDict[guildID];
            // Records that are not newer than the stored one are dropped. Example: with (12,
            // t=200) stored, (14, t=150) is ignored, (12, t=300) only refreshes the timestamp, and
            // (14, t=300) also marks the guild as updated.
            if (timestamp <= recordedTuple.Item2)
                return;
            if (recordedTuple.Item1 != kioskLocationID)
                _updatedGuilds.Add(guildID);

            _guildIDKioskLocationIDDict[guildID] = new Tuple<int?, long>(kioskLocationID, timestamp);
        }

        public Dictionary<int, Tuple<int?, long>> GetAndResetUpdatedGuilds()
        {
            var result = new Dictionary<int, Tuple<int?, long>>();

            foreach (var guildID in _updatedGuilds) {
                result.Add(guildID, _guildIDKioskLocationIDDict[guildID]);
            }
            _updatedGuilds.Clear();
            return result;
        }
    }
}
