/*
 * Implements ILogger over Serilog's static Log. The first construction points Log.Logger at a
 * daily rolling file in the app data folder, and later instances share that setup. Info and Error
 * forward to Log.
 */
using System;
using System.IO;
using Serilog;
using ILogger = TalveTro.Core.Interfaces.ILogger;

namespace TalveTro.Infrastructure.Services
{
    /// <summary>
    /// Writes through Serilog to {AppDataFolder}\Logs\talvetro-yyyyMMdd.log. The first Logger sets
    /// up Serilog's static logger, so DiagnosticLog's lines land in the same file.
    /// </summary>
    public class Logger : ILogger
    {
        private static readonly object Sync = new object();
        private static bool _configured;

        public Logger()
        {
            lock (Sync)
            {
                // The static flag, checked under Sync, keeps a second Logger from replacing the
                // pipeline that is already configured.
                if (!_configured)
                {
                    // Serilog inserts the date before the extension, which gives
                    // talvetro-yyyyMMdd.log. Seven files are kept, and shared lets several
                    // processes write to the same file.
                    Log.Logger = new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.File(Path.Combine(Service.Helper.Common.AppDataFolder, "Logs", "talvetro-.log"),
                            rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7, shared: true)
                        .CreateLogger();
                    _configured = true;
                }
            }
        }

        public void Info(string message, params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                // Without arguments, the text goes in as a literal property value, so braces
                // inside it are not read as template holes.
                Log.Information("{Message:l}", message);
            }
            else
            {
                Log.Information(message, args);
            }
        }

        public void Error(Exception exception, string message)
        {
            Log.Error(exception, "{Message:l}", message);
        }
    }
}
