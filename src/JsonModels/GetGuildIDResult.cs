/*
 * Result carrying a numeric GuildID plus the shared success flag and error code.
 */
namespace ESOTradeDesktop.JsonModels {

    public class GetGuildIDResult : RequestResult {
        public int GuildID { get; set; }
    }
}
