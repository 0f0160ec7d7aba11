namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 恢复模式
    /// </summary>
    public enum RestoreMode
    {
        /// <summary>
        /// 先删除数据库中已有数据（仅清理基础结构相关数据）
        /// </summary>
        DeleteStruct,
        /// <summary>
        /// 尝试插入所有（不删除现有数据）
        /// </summary>
        TryInsert,
    }
}
