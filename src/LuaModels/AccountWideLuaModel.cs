/*
 * Account-wide Lua data: settings, server region, version, culture, and a separate data set for
 * each of the NA and EU regions.
 */
namespace ESOTradeDesktop.LuaModels
{
    public class AccountWideLuaModel
    {
        public SettingsLuaModel Settings { get; set; }

        public ServerRegion ServerRegion { get; set; }

        public int ActualVersion { get; set; }

        public string ClientCulture { get; set; }

        public DataLuaModel NAData { get; set; }

        public DataLuaModel EUData { get; set; }

        /// <summary>
        /// The region starts as Unknown and stays so unless the Lua data sets it.
        /// </summary>
        public AccountWideLuaModel()
        {
            ServerRegion = ServerRegion.Unknown;
        }
    }
}
