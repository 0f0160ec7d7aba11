namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 恢复结果
    /// </summary>
    public interface IRestoreResult
    {
        /// <summary>
        /// 操作单元名称
        /// </summary>
        string OperatorName { get; }

        /// <summary>
        /// 总操作数
        /// </summary>
        int TotalOperatorCount { get; }

        /// <summary>
        /// 失败数
        /// </summary>
        int FailOperatorCount { get; }
    }
}
