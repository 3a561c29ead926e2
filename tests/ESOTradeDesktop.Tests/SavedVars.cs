/*
 * Builds the saved-variables Lua text that the tests parse. Every time stamp is written relative
 * to the given now, so age and expiry checks hold whenever the tests run. The rows are chosen so
 * that the trade parsers keep some of them and drop others.
 */
namespace ESOTradeDesktop.Tests
{
    /// <summary>
    /// A saved-variables file as the add-on writes it, with times around the given now.
    /// </summary>
    internal static class SavedVars
    {
        /// <summary>
        /// region fills the ServerRegion string; UtilTests passes "EU" to see the region change.
        /// </summary>
        public static string Text(long now, string region = "NA")
        {
            // In this verbatim interpolated string, doubled braces and doubled quotes stand for
            // single ones, and each {now ...} is filled in. Of the four guild entries,
            // ParseFromLua keeps only the first and the fourth: the second has UID 0 and the third
            // has no ID. Of the six listings, only the first comes out of ParseListFromLua, and
            // the second, which has no ID, goes to the caller's set. The other four were found
            // 21601 seconds before now, have already expired, are found in the future, or have UID
            // 0.
            return $@"TamrielTradeCentreVars =
{{
    [""Default""] =
    {{
        [""@seller""] =
        {{
            [""$AccountWide""] =
            {{
                [""ActualVersion""] = 12,
                [""ServerRegion""] = ""{region}"",
                [""ClientCulture""] = ""en"",
                [""Unused""] = {{ 1, 2, 3 }}, -- keys without a member are skipped
                [""Settings""] =
                {{
                    [""EnableAutoRecordStoreEntries""] = true,
                    [""EnableSelfEntriesUpload""] = false,
                }},
                [""NAData""] =
                {{
                    [""Guilds""] =
                    {{
                        [""Traders of \""Vivec\""""] =
                        {{
                            [""KioskLocationID""] = 42,
                            [""LastUpdate""] = {now - 50},
                            [""LastFullScan""] = {now - 100},
                            [""Entries""] =
                            {{
                                [1] = {{ [""ID""] = 100, [""UID""] = 9001, [""Amount""] = 200, [""TotalPrice""] = 2000, [""Level""] = 50, [""QualityID""] = 1,
                                    [""Name""] = ""Rubedite Ingot"", [""ItemLink""] = ""|H0:item:64489|h|h"", [""PotionEffects""] = {{ [1] = 9, [2] = 3 }} }},
                                [2] = {{ [""ID""] = 101, [""UID""] = 0, [""Amount""] = 1, [""TotalPrice""] = 10 }},
                                [3] = {{ [""UID""] = 9003, [""Amount""] = 1, [""TotalPrice""] = 10, [""TraitID""] = nil }},
                                [4] = {{ [""ID""] = 104, [""UID""] = 9004, [""Amount""] = 1, [""TotalPrice""] = 1.5e3,
                                    [""MasterWritInfo""] = {{ [""RequiredItemID""] = 5, [""RequiredPotionEffectIDs""] = {{ 12, 4 }}, [""NumVoucher""] = 0x10 }} }},
                            }},
                        }},
                    }},
                    [""AutoRecordEntries""] =
                    {{
                        [""Guilds""] =
                        {{
                            [""Market""] =
                            {{
                                [""KioskLocationID""] = 7,
                                [""LastUpdate""] = {now},
                                [""PlayerListings""] =
                                {{
                                    [""@other""] =
                                    {{
                                        {{ ID = 200, UID = 9100, Amount = 1, TotalPrice = 500, Name = 'Essence of Health', DiscoverTime = {now - 60}, ExpireTime = {now + 86407} }},
                                        {{ UID = 9101, Amount = 1, TotalPrice = 50, ItemLink = ""|H0:item:1|h|h"", DiscoverTime = {now - 60}, ExpireTime = {now + 1000} }},
                                        {{ ID = 202, UID = 9102, Amount = 1, TotalPrice = 50, DiscoverTime = {now - 21601}, ExpireTime = {now + 1000} }},
                                        {{ ID = 203, UID = 9103, Amount = 1, TotalPrice = 50, DiscoverTime = {now - 60}, ExpireTime = {now - 20} }},
                                        {{ ID = 204, UID = 9104, Amount = 1, TotalPrice = 50, DiscoverTime = {now + 1000}, ExpireTime = {now + 5000} }},
                                        {{ ID = 205, UID = 0, Amount = 1, TotalPrice = 50, DiscoverTime = {now - 60}, ExpireTime = {now + 1000} }},
                                    }},
                                }},
                            }},
                        }},
                    }},
                }},
            }},
        }},
    }},
}}
";
        }
    }
}
