/*
 * Item fields plus quantity and total price, the shape each scanned entry takes.
 */
namespace ESOTradeDesktop.LuaModels {

    public class TradeAssetLuaModel : ItemLuaModel {

        public int Amount { get; set; }

        public int TotalPrice { get; set; }
    }
}
