/*
 * Result holding client and addon version strings and an integer price table version, plus the
 * shared success and code fields.
 */
namespace ESOTradeDesktop.JsonModels {
    public class GetClientVersionResult : RequestResult {

        public string ClientVersion { get; set; }

        public string AddonVersion { get; set; }

        public int PriceTableVersion { get; set; }
    }
}
