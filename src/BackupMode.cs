namespace TALDAREN.Data.Stressing
{
    public enum BackupMode
    {
        /// <summary>
        /// 默认
        /// </summary>
        Default = 0,

        /// <summary>
        /// Full is the value the two-argument TableIdentity constructor uses.
        /// </summary>
        Full = 1,

        /// <summary>
        /// 只备份结构  
        /// </summary>
        OnlyStruct = 2,
    }
}
