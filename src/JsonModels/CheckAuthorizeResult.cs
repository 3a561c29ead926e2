/*
 * Authorization check result, adding login and game UID flags to the shared success and code
 * fields.
 */
namespace ESOTradeDesktop.JsonModels {
    public class CheckAuthorizeResult : RequestResult {

        public bool IsLoggedIn { get; set; }

        public bool IsGameUIDSet { get; set; }
    }
}
