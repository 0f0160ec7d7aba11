using TALDAREN.Project;

namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 当恢复完成
    /// </summary>
    public delegate void OnRestored(TALDAREN.Project.Project project, string sourceFilePath, UnpackResult result);
}
