/*
 * Base for the result types; Code defaults to 0, which matches none of the named ErrorCodes
 * members.
 */
namespace ESOTradeDesktop.JsonModels {

    public class RequestResult {

        public bool IsSuccess { get; set; }

        public ErrorCodes Code { get; set; }

    }
}
