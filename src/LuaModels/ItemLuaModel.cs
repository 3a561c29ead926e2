/*
 * Item fields as read from Lua; ESOItem copies most of them, with Level becoming LevelTotal and
 * PotionEffects becoming PotionEffectIDs, while ItemType is not carried over.
 */
namespace ESOTradeDesktop.LuaModels
{
    public class ItemLuaModel
    {
        public int? ID { get; set; }

        public long UID { get; set; }

        public int? TraitID { get; set; }

        public int? Category2IDOverWrite { get; set; }

        public int?[] PotionEffects { get; set; }

        public int Level { get; set; }

        public string ItemLink { get; set; }

        public int QualityID { get; set; }

        public int ItemType { get; set; }

        public string Name { get; set; }

        public MasterWritInfoLuaModel MasterWritInfo { get; set; }
    }
}
