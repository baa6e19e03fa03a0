using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalveTro.Common.Logging;

namespace TalveTro.App
{
    /// <summary>
    /// Keeps one running copy of the app per user session. The first copy owns a named mutex and
    /// listens on a named pipe; a later copy finds the mutex taken, sends its command line through
    /// the pipe and exits. The first copy raises ArgumentsReceived for each command line it gets, on
    /// the synchronization context that started listening (the UI thread in the app).
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 3000;

        private readonly string _pipeName;
        private readonly Mutex _mutex;
        private readonly CancellationTokenSource _listening = new CancellationTokenSource();
        private SynchronizationContext _context;
        private bool _disposed;

        public event EventHandler<ArgumentsReceivedEventArgs> ArgumentsReceived;

        public bool IsFirstInstance { get; }

        public SingleInstance(Guid identifier)
        {
            _pipeName = identifier.ToString("N");
            // "Local\" scopes the mutex to the user's session, so each signed-in user can run a copy.
            _mutex = new Mutex(true, "Local\\" + identifier.ToString("B"), out bool createdNew);
            IsFirstInstance = createdNew;
        }

        /// <summary>
        /// Starts accepting command lines from later copies. Only the first instance listens.
        /// </summary>
        public void ListenForArgumentsFromSuccessiveInstances()
        {
            if (!IsFirstInstance)
            {
                throw new InvalidOperationException("Only the first instance receives arguments.");
            }

            _context = SynchronizationContext.Current;
            Task.Run(() => ListenAsync(_listening.Token));
        }

        /// <summary>
        /// Sends this copy's command line to the first instance. Returns false when no first
        /// instance answered in time.
        /// </summary>
        public bool PassArgumentsToFirstInstance(string[] args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    client.Connect(ConnectTimeoutMilliseconds);
                    using (var writer = new BinaryWriter(client, Encoding.UTF8))
                    {
                        args = args ?? Array.Empty<string>();
                        writer.Write(args.Length);
                        foreach (var arg in args)
                        {
                            writer.Write(arg ?? string.Empty);
                        }
                        writer.Flush();
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
            {
                DiagnosticLog.Warning(ex, "Arguments could not be passed to the first instance");
                return false;
            }
        }

        private async Task ListenAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using (var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                        var args = Read(server);
                        Raise(args);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // A broken or malformed message is dropped; the pipe is opened again for the next.
                    DiagnosticLog.Warning(ex, "Reading arguments from another instance failed");
                }
            }
        }

        private static string[] Read(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                int count = reader.ReadInt32();
                if (count < 0 || count > 1024)
                {
                    throw new InvalidDataException("Unexpected argument count " + count + ".");
                }
                var args = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    args.Add(reader.ReadString());
                }
                return args.ToArray();
            }
        }

        private void Raise(string[] args)
        {
            var e = new ArgumentsReceivedEventArgs { Args = args };
            if (_context != null)
            {
                _context.Post(_ => ArgumentsReceived?.Invoke(this, e), null);
            }
            else
            {
                ArgumentsReceived?.Invoke(this, e);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _listening.Cancel();
            if (IsFirstInstance)
            {
                try
                {
                    _mutex.ReleaseMutex();
                }
                catch (ApplicationException ex)
                {
                    // Released from a thread that does not own it; closing still frees the name.
                    DiagnosticLog.Warning(ex, "Single-instance mutex release failed");
                }
            }
            _mutex.Dispose();
        }
    }
}
