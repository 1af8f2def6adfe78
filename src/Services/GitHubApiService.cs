/*
 * Asks the GitHub REST API for the newest version of one repository and a link to download it. The
 * constructor keeps the caller's HttpClient and gives it a User-Agent header when it has none,
 * because every later request goes through that client. GetLatestReleaseInfoAsync first queries
 * the latest-release endpoint and passes a successful body to ParseReleaseResponse. When that
 * request fails, it lists the tag refs, takes the final array entry and pairs its name with that
 * tag's zipball link. A non-success status on the tags path, a missing field or any exception all
 * end in null, never in an error for the caller.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace MultiTables.Services
{
    public class GitHubApiService
    {
        /// <summary>
        /// The constructor changes this client's default headers, so the change reaches every other
        /// user of the same HttpClient instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly string _owner;
        private readonly string _repo;
        // The MULTITABLES_GITHUB_API setting points the service at another server, such as a local one.
        private static readonly string GitHubApiBaseUrl =
            Environment.GetEnvironmentVariable("MULTITABLES_GITHUB_API") ?? "https://api.github.com/repos/";

        public GitHubApiService(HttpClient httpClient, string owner, string repo)
        {
            _httpClient = httpClient;
            _owner = owner;
            _repo = repo;

            // GitHub API требует User-Agent
            if (_httpClient.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                // ParseAdd runs only when no User-Agent product is present, so a header the caller
                // already set is kept and building several services on one client adds no
                // duplicates.
                _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("MultiTables/1.0");
            }
        }

        /// <summary>
        /// Null means neither path produced a tag. On the release path, DownloadUrl can still be
        /// null when the release has no asset URL and no zipball_url.
        /// </summary>
        public async Task<(string TagName, string DownloadUrl)?> GetLatestReleaseInfoAsync()
        {
            try
            {
                // Сначала пробуем Releases API
                var releaseUrl = $"{GitHubApiBaseUrl}{_owner}/{_repo}/releases/latest";
                var response = await _httpClient.GetAsync(releaseUrl);

                // Any non-success status falls through to the tags endpoint instead of returning
                // here.
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return ParseReleaseResponse(content);
                }
                
                // Если Releases API не сработал (например, тегов нет в Releases), пробуем Tags API
                var tagsUrl = $"{GitHubApiBaseUrl}{_owner}/{_repo}/git/refs/tags";
                var tagsResponse = await _httpClient.GetAsync(tagsUrl);

                if (!tagsResponse.IsSuccessStatusCode)
                {
                    // Репозиторий мог быть переименован, репозиториев может не быть вовсе
                    // В этом случае мы просто молча возвращаем null, не выбрасывая красную ошибку в консоль
                    return null;
                }

                var tagsContent = await tagsResponse.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(tagsContent);
                var root = doc.RootElement;

                // Only a non-empty JSON array is used; an object or an empty array drops to the
                // final null.
                if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    // Берем последний тег
                    var lastTag = root[root.GetArrayLength() - 1];
                    if (lastTag.TryGetProperty("ref", out var refEl))
                    {
                        // The ref arrives with a "refs/tags/" prefix, and stripping it leaves the
                        // bare name used both in the next URL and in the result, so "refs/tags/v2"
                        // becomes "v2".
                        var tagName = refEl.GetString()?.Replace("refs/tags/", "");
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            // The zipball endpoint takes the tag name as its ref, so the tag's
                            // archive link is built from it.
                            return (tagName, $"{GitHubApiBaseUrl}{_owner}/{_repo}/zipball/{tagName}");
                        }
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and malformed JSON from either parse land here, so the
                // caller sees the same null as for a missing release.
                Console.WriteLine($"[GitHubApi] Исключение: {ex.Message}");
                // Не выбрасываем ошибку окна: просто возвращаем null
                return null;
            }
        }

        /// <summary>
        /// Returns null when tag_name is absent or JSON null. Otherwise it pairs the tag with the
        /// first asset whose browser_download_url is not null, and falls back to zipball_url.
        /// </summary>
        private (string, string)? ParseReleaseResponse(string content)
        {
            using var doc = JsonDocument.Parse(content);
            var root = doc.RootElement;

            if (!root.TryGetProperty("tag_name", out var tagNameEl) || tagNameEl.ValueKind == JsonValueKind.Null)
                return null;

            var tagName = tagNameEl.GetString();

            string? downloadUrl = null;

            if (root.TryGetProperty("assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                foreach (var asset in assets.EnumerateArray())
                {
                    if (asset.TryGetProperty("browser_download_url", out var urlEl) && urlEl.ValueKind != JsonValueKind.Null)
                    {
                        downloadUrl = urlEl.GetString();
                        break;
                    }
                }
            }

            // The fallback also covers an empty string taken from that first asset, because the
            // loop stops there and looks no further.
            if (string.IsNullOrEmpty(downloadUrl) && root.TryGetProperty("zipball_url", out var zipball))
            {
                downloadUrl = zipball.GetString();
            }

            return (tagName, downloadUrl);
        }
    }
}
