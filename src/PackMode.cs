namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 打包方式
    /// </summary>
    public enum PackMode
    {
        /// <summary>
        /// 只复制
        /// </summary>
        Copy,
        /// <summary>
        /// 压缩打包
        /// </summary>
        Zip,
    }
}
