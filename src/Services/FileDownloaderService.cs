/*
 * Downloads a URL to a local file while reporting progress, and launches an installer and waits
 * for it. Both methods report failure as false rather than throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MultiTables.Services
{
    public class FileDownloaderService : IFileDownloaderService
    {
        public async Task<bool> DownloadFileAsync(string url, string localPath, Action<double>? onProgress = null)
        {
            try
            {
                using var client = new HttpClient();
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk in 8 KB chunks instead of being buffered in memory.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var downloadedBytes = 0L;

                await using var contentStream = await response.Content.ReadAsStreamAsync();
                // FileMode.Create truncates any existing file at localPath.
                await using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);

                var buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    downloadedBytes += bytesRead;
                    // Progress is a percentage: after 8192 of 16384 bytes it reports 50. Without a
                    // Content-Length, every chunk reports 50.
                    if (totalBytes > 0)
                        onProgress?.Invoke((double)downloadedBytes / totalBytes * 100);
                    else
                        onProgress?.Invoke(50); // no content-length, indeterminate
                }

                return true;
            }
            catch
            {
                // Any failure, including a non-success status caught by EnsureSuccessStatusCode,
                // ends as false.
                return false;
            }
        }

        public Task<bool> RunInstallerAsync(string installerPath, string? arguments = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(installerPath))
                        return false;

                    // Without explicit arguments the installer gets /S. The work runs on the
                    // thread pool because WaitForExit blocks.
                    var psi = new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = arguments ?? "/S",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                    using var process = Process.Start(psi);
                    process?.WaitForExit();
                    // Success means exit code 0; a null process compares unequal and yields false.
                    return process?.ExitCode == 0;
                }
                catch
                {
                    return false;
                }
            });
        }
    }
}
