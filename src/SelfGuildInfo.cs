/*
 * Carries one guild's name, fixed at construction, with its kiosk location ID and last update
 * timestamp, both settable; the two-argument constructor starts the timestamp at 0.
 */
namespace ESOTradeDesktop
{
    public class SelfGuildInfo
    {
        public readonly string GuildName;
        public int? KioskLocationID { get; set; }
        public long LastUpdateTimeStamp { get; set; }

        public SelfGuildInfo(string guildName, int? kioskLocationID) : this(guildName, kioskLocationID, 0)
        {
        }

        public SelfGuildInfo(string guildName, int? kioskLocationID, long lastUpdateTimeStamp)
        {
            GuildName = guildName;
            KioskLocationID = kioskLocationID;
            LastUpdateTimeStamp = lastUpdateTimeStamp;
        }
    }
}
