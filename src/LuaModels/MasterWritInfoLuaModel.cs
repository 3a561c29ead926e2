/*
 * Optional writ requirements read from Lua, all nullable; the MasterWritInfo constructor copies
 * each field and sorts the potion effect array.
 */
namespace ESOTradeDesktop.LuaModels
{
    public class MasterWritInfoLuaModel
    {
        public int? RequiredItemID { get; set; }

        public int? RequiredQualityID { get; set; }

        public int? RequiredTraitID { get; set; }

        public int? RequiredSetID { get; set; }

        public int? RequiredStyleID { get; set; }

        public int?[] RequiredPotionEffectIDs { get; set; }

        public int? NumVoucher { get; set; }
    }
}
