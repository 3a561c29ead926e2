/*
 * Result of a bulk trade post: an array of PostTradeResult values plus a CaseID.
 */
namespace ESOTradeDesktop.JsonModels {

    public class BulkPostTradeResult : RequestResult {

        public PostTradeResult[] PostTradeResults { get; set; }

        public int CaseID { get; set; }
    }
}
