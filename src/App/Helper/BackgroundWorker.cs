using System;
using System.Threading;
using System.Threading.Tasks;
using TalveTro.Common.Logging;
using TalveTro.Service.Contracts;

namespace TalveTro.App.Helper
{
    /// <summary>
    /// Refreshes the cached remote content (remote config, device list, add-on pages) off the UI
    /// thread once an account with a subscription is known, so the screens that read the cache
    /// show current copies.
    /// </summary>
    public class BackgroundWorker
    {
        private readonly ICachingService _cachingService;
        private int _running;

        public BackgroundWorker(ICachingService cachingService)
        {
            _cachingService = cachingService;
        }

        /// <summary>
        /// Starts one refresh and returns at once; a call while a refresh still runs is ignored.
        /// </summary>
        public void Initialize()
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    _cachingService.Initialize();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Background content refresh failed");
                }
                finally
                {
                    Interlocked.Exchange(ref _running, 0);
                }
            });
        }
    }
}
