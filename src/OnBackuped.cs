using TALDAREN.Project;
using System.Collections.Generic;

namespace TALDAREN.Data.Stressing
{
    /// <summary>
    /// 当备份完成
    /// </summary>
    public delegate void OnBackuped(Project.Project project, string outputPath, IEnumerable<string> ids);
}
