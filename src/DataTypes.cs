/*
 * Sorts backup data into kinds (unknown, basic, runtime, plugin) and holds string identifiers for
 * known data stores. The identifiers are grouped first by data kind and then by feature: auth,
 * curve, formula and log.
 */
namespace TALDAREN.Data.Stressing
{
    public enum DataTypes
    {
        /// <summary>
        /// Zero value, so an uninitialized DataTypes field reads as Unknow.
        /// </summary>
        Unknow = 0,
        /// <summary>
        /// 基础数据
        /// </summary>
        Basic = 1,
        /// <summary>
        /// 运行时
        /// </summary>
        Runtime = 2,
        Plugin = 3,
    }

    /// <summary>
    /// Compile-time constants that name known data stores. Code can refer to a store by member path
    /// instead of a string literal.
    /// </summary>
    public static class KnowsTableDataStore
    {
        public static class Basic
        {
            public const string HistoryId = "history";
            public const string DataId = "data";
            public const string AlarmId = "alarm";
        }

        public static class Runtime
        {            
            public const string Shift = "shift";
            public static class Auth
            {
                public const string Root = "user_root";
                public const string UserConfig = "user_config";
                public const string RoleConfig = "role_config";
            }
            public static class Curve
            {
                public const string Root = "curve_root";
                public const string CurveConfig = "curve_config";
                public const string CurveRecord = "curve_record";
            }

            public static class Formula
            {
                public const string Root = "formula";
            }

            public static class Log
            {
                public const string Root = "device_root";

                public const string DeviceLog = "device_log";

                public const string LoginLog = "login_log";

                public const string ModuleLog = "module_log";
            }
        }
    }
}
