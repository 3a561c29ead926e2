/*
 * Two on/off settings, held as public fields rather than properties.
 */
namespace ESOTradeDesktop.LuaModels {

    public class SettingsLuaModel {

        public bool EnableAutoRecordStoreEntries;

        public bool EnableSelfEntriesUpload;
    }
}
