/*
 * Result for one posted trade, carrying its TradeID; BulkPostTradeResult holds an array of these.
 */
namespace ESOTradeDesktop.JsonModels {

    public class PostTradeResult : RequestResult {
        public int TradeID { get; set; }
    }
}
