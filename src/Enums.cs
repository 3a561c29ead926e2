/*
 * Enumerations shared across the models; ServerRegion.Unknown is the region AccountWideLuaModel
 * starts with, and ErrorCodes carry fixed numbers from 1001 to 1004.
 */
namespace ESOTradeDesktop {
    public enum ServerRegion {
        NA,
        EU,
        Unknown
    }

    public enum AutoStartMethod {
        None,

        StartWithWindows,

        StartESO,
    }

    public enum ErrorCodes {
        GameUIDNotSet = 1001,

        UnregisteredItem = 1002,

        TradeLimitReached = 1003,

        PostTradeDenied = 1004
    }

    public enum MessageType {
        Normal,

        Warning,

        Error,

        Success
    }
}
