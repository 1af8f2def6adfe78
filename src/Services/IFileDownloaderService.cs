/*
 * Downloads a file with optional progress reports and runs an installer; both calls return a
 * success flag.
 */
namespace MultiTables.Services
{
    public interface IFileDownloaderService
    {
        Task<bool> DownloadFileAsync(string url, string localPath, Action<double>? onProgress = null);
        Task<bool> RunInstallerAsync(string installerPath, string? arguments = null);
    }
}
