/*
 * Keeps web API content files on disk. Initialize downloads three known files up front, while
 * GetContent serves the cached copy and downloads only when there is none, so a cached file is
 * refreshed only by Initialize. Fetch writes through a temporary file under a shared lock, and a
 * failure is logged and leaves the previous copy in place.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using TalveTro.Common.Logging;
using TalveTro.Core.Interfaces;
using TalveTro.Service.Contracts;
using static TalveTro.Service.Helper.Common;

namespace TalveTro.Service.Services
{
    /// <summary>
    /// Content files served by the web API at GET {ApiBaseURL}content/{fileName}, kept under
    /// {AppDataFolder}\Cache so they are still shown while the server can't be reached.
    /// </summary>
    public class CachingService : ICachingService
    {
        /// <summary>
        /// Each download gives up after five seconds; the timeout surfaces as an exception that
        /// Fetch logs.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private readonly IOAuth2BaseURLProvider _urls;
        private readonly string _cacheFolder = Path.Combine(AppDataFolder, "Cache");
        private readonly object _sync = new object();

        public CachingService(IOAuth2BaseURLProvider urls)
        {
            _urls = urls;
        }

        public void Initialize()
        {
            // Fetched one after another; the dedicated IP details are localized, e.g.
            // dedicated-ip-addon-details-en-US.
            foreach (var file in new[]
                     {
                         CachedFiles.RemoteConfig,
                         CachedFiles.FileDevices,
                         CachedFiles.GetLocalizedFilename(CachedFiles.DedicatedIPAddonDetails, AppLanguageLocale)
                     })
            {
                Fetch(file);
            }
        }

        public string GetContent(string fileName)
        {
            string path = CachePath(fileName);
            // A missing copy triggers one synchronous download; if that fails, the caller gets an
            // empty string.
            if (!File.Exists(path))
            {
                Fetch(fileName);
            }
            // The lock keeps a read from landing between the Delete and the Move in Fetch.
            lock (_sync)
            {
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        /// <summary>Downloads one file into the cache; a failure keeps the cached copy.</summary>
        private void Fetch(string fileName)
        {
            try
            {
                string url = _urls.ApiBaseURL + "content/" + Uri.EscapeDataString(fileName);
                // Runs on the thread pool and blocks, so the await needs nothing from the caller's
                // synchronization context.
                string content = Task.Run(() => Http.GetStringAsync(url)).GetAwaiter().GetResult();
                lock (_sync)
                {
                    Directory.CreateDirectory(_cacheFolder);
                    string path = CachePath(fileName), tmp = path + ".tmp";
                    // The old copy is replaced only after the new text is fully written; a failed
                    // download throws before this lock and leaves it untouched.
                    File.WriteAllText(tmp, content);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.Move(tmp, path);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Content not fetched: " + fileName);
            }
        }

        private string CachePath(string fileName)
        {
            // The URL escapes the name, but the disk name swaps invalid characters for
            // underscores, e.g. a:b becomes a_b.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '_');
            }
            return Path.Combine(_cacheFolder, fileName);
        }
    }
}
