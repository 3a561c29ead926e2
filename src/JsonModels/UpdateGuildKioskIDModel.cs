/*
 * Pairs a guild name with a kiosk location ID that may be null.
 */
namespace ESOTradeDesktop.JsonModels {

    public class UpdateGuildKioskIDModel {
        public string GuildName { get; set; }

        public int? GuildKioskLocationID { get; set; }
    }
}
