namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 解包来源
    /// </summary>
    public enum UnPackInput
    {
        /// <summary>
        /// 文件夹
        /// </summary>
        Folder,
        /// <summary>
        /// zip文件
        /// </summary>
        Zip,
    }
}
