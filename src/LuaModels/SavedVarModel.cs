/*
 * Root of the saved data, mapping each string key to an account's data.
 */
namespace ESOTradeDesktop.LuaModels {

    using System.Collections.Generic;

    public class SavedVarModel {

        public Dictionary<string, AccountLuaModel> Default { get; set; }

    }
}
