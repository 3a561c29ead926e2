/*
 * Carries a guild ID, an optional kiosk location ID and a timestamp; the parameterless constructor
 * leaves them at 0, null and 0, while the other sets all three.
 */
namespace ESOTradeDesktop.JsonModels {

    public class VerifyKioskLocationModel {

        public VerifyKioskLocationModel() {
        }

        public VerifyKioskLocationModel(int guildID, int? guildKioskLocationID, long timestamp) {
            GuildID = guildID;
            GuildKioskLocationID = guildKioskLocationID;
            Timestamp = timestamp;
        }

        public int GuildID { get; set; }

        public int? GuildKioskLocationID { get; set; }

        public long Timestamp { get; set; }
    }
}
