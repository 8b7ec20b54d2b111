using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Concurrent;
using App.Service.Watcher;
using System.Runtime.CompilerServices;

namespace App.Service.Watcher
{
    /// <summary>
    /// Once a second, polls the URLs that some connection watches and that end with a registered
    /// local path. It hashes each body and tells connections which URLs changed.
    /// </summary>
    public class FileContentChangeWatcher
    {
        private static List<WebSocketService> Connections => WebSocketService.GetConnections();

        private static List<string> LocalUrls { get; set; } = new();

        private static Dictionary<string, string> UrlContentHash = new();
        private static ConcurrentDictionary<string, List<double>> UrlLoadingTimes = new();

        public static void RegisterUrl(string url, bool isLocal = true)
        {
            // The query string is dropped, so one path registers once whatever its parameters.
            var parametersIndex = url.IndexOf("?");
            if (parametersIndex > -1)
            {
                url = url.Substring(0, parametersIndex);
            }

            // Request threads register while the update loop copies the list
            lock (LocalUrls)
            {
                var urlIndex = LocalUrls.FindIndex(localUrl => localUrl == url);

                if (urlIndex > -1)
                {
                    // isLocal false only removes an entry that is already listed. An unknown URL
                    // with false is ignored, and a repeat local registration adds nothing.
                    if (!isLocal)
                    {
                        LocalUrls.RemoveAt(urlIndex);
                    }
                }
                else
                {
                    if (isLocal)
                    {
                        LocalUrls.Add(url);
                    }
                }
            }
        }

        public static async Task StartUpdating()
        {
            while (true)
            {
                // The delay comes before each pass, so passes never overlap and start about 1.1 s
                // plus fetch time apart.
                await Task.Delay(1000);
                await UpdateWatchedUrls();
            }
        }

        public static async Task UpdateWatchedUrls()
        {
            var requestedUrls = Connections
                .SelectMany(c => c.WatchedUrls)
                .Distinct()
                .ToList();

            var taskList = new List<Task<(string Url, string? ContentHash, double LoadTime)>>();

            List<string> localUrlsCopy;
            lock (LocalUrls)
            {
                localUrlsCopy = LocalUrls.ToList();
            }

            foreach (var url in requestedUrls)
            {
                // Suffix match: an absolute watched URL is fetched when it ends with a registered
                // path.
                if (localUrlsCopy.Any(u => url.EndsWith(u)))
                {
                    // Fetches run in parallel; results are merged only after all of them finish.
                    taskList.Add(Task.Run(async () =>
                    {
                        var (content, loadTime) = await GetContent(url);
                        string? contentHash = content == null ? null : GetContentHash(content);
                        return (url, contentHash, loadTime);
                    }));
                }
            }

            var changed = new List<string>();

            // UrlContentHash is touched only here, after WhenAll, by one pass at a time.
            foreach (var result in await Task.WhenAll(taskList.ToArray()))
            {
                // A failed fetch tells nothing of the content: its last hash stays
                if (result.ContentHash == null)
                {
                    continue;
                }

                // The first hash of a URL is only recorded. A change is reported only when a later
                // hash differs, so a newly watched URL never emits on its first pass.
                if (UrlContentHash.ContainsKey(result.Url))
                {
                    if (UrlContentHash[result.Url] != result.ContentHash)
                    {
                        UrlContentHash[result.Url] = result.ContentHash;
                        changed.Add(result.Url);
                    }
                }
                else
                {
                    UrlContentHash[result.Url] = result.ContentHash;
                }
            }

            if (changed.Count > 0)
            {
                WebSocketService.EmitUrlsContentChange(changed);
            }

            await Task.Delay(100);

        }

        private static async Task<(string? Content, double LoadTimeMs)> GetContent(string url)
        {
            // A fresh client with a default handler is used here, not ProxyClient, so redirects
            // are followed. The timing also includes connection setup.
            using (var client = new HttpClient(new HttpClientHandler()))
            {
                try
                {
                    var stopwatch = Stopwatch.StartNew();
                    var content = await client.GetStringAsync(url);
                    stopwatch.Stop();
                    double loadTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                    UrlLoadingTimes.AddOrUpdate(
                        url,
                        _ => new List<double> { loadTimeMs },
                        (key, existingList) =>
                        {
                            existingList.Add(loadTimeMs);
                            // Keeps the last 20 samples per URL, dropping the oldest first.
                            if (existingList.Count > 20)
                            {
                                existingList.RemoveAt(0);
                            }
                        
                            return existingList;
                        }
                    );
                    return (content, loadTimeMs);
                }
                catch (Exception)
                {
                    // A failure is recorded as 99999 ms, so failing URLs rank first among the slow
                    // ones.
                    UrlLoadingTimes.AddOrUpdate(
                        url,
                        _ => new List<double> { 99999 },
                        (key, existingList) =>
                        {
                            existingList.Add(99999);
                            if (existingList.Count > 20)
                            {
                                existingList.RemoveAt(0);
                            }
                        
                            return existingList;
                        }
                    );
                    return (null, 99999);
                }
            }
        }

        private static string GetContentHash(string content)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] contentBytes = global::System.Text.Encoding.UTF8.GetBytes(content);
                byte[] hashBytes = sha256.ComputeHash(contentBytes);
                // Uppercase hex of the 32-byte digest, 64 characters; it is only compared for
                // equality.
                return Convert.ToHexString(hashBytes);
            }
        }
        
        // Alert based on the content retrieval time of any static files
        private static void DisplaySlowLoadingUrls()
        {
            if (UrlLoadingTimes.Count == 0)
            {
                return;
            }

            // Example: times [120, 300, 80, 250] give the slowest three 300, 250 and 120,
            // averaging 223.33. An empty list gives 0. The ten highest averages are shown.
            var slowUrls = UrlLoadingTimes
                .Select(kvp => new
                {
                    Url = kvp.Key,
                    AvgOfSlowestThree = kvp.Value
                        .OrderByDescending(time => time) // Sort times descending
                        .Take(3) // Take the 3 slowest
                        .DefaultIfEmpty(0)
                        .Average() // Calculate average of those 3
                })
                .OrderByDescending(item => item.AvgOfSlowestThree) // Sort by average descending
                .Take(10) // Display only top 10 slowest URLs
                .ToList();

            if (slowUrls.Any())
            {
                Console.WriteLine("\nSlow loading URLs (average of 3 slowest loads):");
                foreach (var item in slowUrls)
                {
                    Console.WriteLine($"  - {item.Url}: {item.AvgOfSlowestThree:F2}ms");
                }
                Console.WriteLine();
            }
        }
    }
}
