namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 数据包工厂类型
    /// </summary>
    public interface IBackupPackageFactory
    {
        /// <summary>
        /// 数据包类型
        /// </summary>
        string Id { get; }

        /// <summary>
        /// 数据包名称
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 数据包类型名称
        /// </summary>
        DataTypes Types { get; }

        /// <summary>
        /// 默认存储
        /// </summary>
        DataStore DataStore { get; }

        /// <summary>
        /// 创建数据包
        /// </summary>
        /// <param name="pathInfo">执行备份的目录（运行时数据等在同一个目录下）</param>
        DataPackage CreateDataPackage(ProjectIdentity identity, PathInfo pathInfo);

    }
}
