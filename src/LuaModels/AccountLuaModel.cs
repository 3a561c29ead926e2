/*
 * Per-account Lua data, whose one table is read from the "$AccountWide" key through LuaMember.
 */
namespace ESOTradeDesktop.LuaModels {

    using Lua;

    public class AccountLuaModel {

        [LuaMember(Name = "$AccountWide")]
        public AccountWideLuaModel AccountWide { get; set; }
    }
}
