using System.Collections.Generic;

namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 当清理完成
    /// </summary>
    public delegate void OnCleaned(TALDAREN.Project.Project project, IEnumerable<string> ids);
}
