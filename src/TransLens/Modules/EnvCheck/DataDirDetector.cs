/*
 * Checks that the user data root can be created, written to and deleted from by writing a uniquely
 * named probe file and removing it at once. Any exception along the way becomes a fatal Fail
 * result with category InsufficientPermission, which the wizard counts toward HasFatal and so
 * disables Continue; success yields Pass.
 */
using System.IO;
using System.Threading.Tasks;
using TransLens.EnvCheck;

namespace TransLens.Modules.EnvCheck;

/// <summary>
/// 数据目录检测器。
///
/// 只在用户数据根目录 <see cref="PathUtility.UserDir"/> 上
/// 做“创建/写入/删除”探针 —— 任一步失败即致命（目录不可写 → Fail + Fatal）。
/// </summary>
public sealed class DataDirDetector : IEnvironmentDetector
{
    public string Id => "datadir";

    public ValueTask<EnvCheckResult> DetectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            Directory.CreateDirectory(PathUtility.UserDir);
            // 写入探针：写入后立即删除。
            var probe = Path.Combine(PathUtility.UserDir, ".probe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            return ValueTask.FromResult(
                EnvCheckResult.Pass(Id, "本地数据目录", "数据目录可创建、可写入、可删除。"));
        }
        catch (Exception)
        {
            // 数据目录不可写 → 致命。
            return ValueTask.FromResult(
                new EnvCheckResult(
                    Id,
                    "本地数据目录",
                    EnvCheckStatus.Fail,
                    EnvCheckCategory.InsufficientPermission,
                    "无法在本地数据目录创建/写入/删除文件，程序无法正常运行。" +
                    "请检查该目录权限或磁盘空间后重试。",
                    IsFatal: true));
        }
    }
}
