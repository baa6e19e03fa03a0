/*
 * Checks that DiagnosticLog writes through Serilog's global logger, adding caller type, member and
 * exception-type properties. It does this by swapping in a logger that collects events in a list.
 */
using System;
using System.Collections.Generic;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using TalveTro.Common.Logging;
using Xunit;

namespace TalveTro.Tests.Common;

public class DiagnosticLogTests
{
    /// <summary>
    /// Keeps every emitted event in memory for inspection.
    /// </summary>
    private sealed class ListSink : ILogEventSink
    {
        public readonly List<LogEvent> Events = new();
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    [Fact]
    public void Warning_WritesThroughSerilogWithCallerAndExceptionType()
    {
        var sink = new ListSink();
        // Log.Logger is process-wide, so it is restored in finally to leave other tests' logging
        // unchanged.
        var previous = Log.Logger;
        Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger();
        try
        {
            var ex = new InvalidOperationException("boom");
            DiagnosticLog.Warning(ex);
            DiagnosticLog.Error(null, "failed");
        }
        finally
        {
            Log.Logger = previous;
        }

        Assert.Equal(2, sink.Events.Count);
        var warning = sink.Events[0];
        Assert.Equal(LogEventLevel.Warning, warning.Level);
        Assert.IsType<InvalidOperationException>(warning.Exception);
        Assert.Equal("\"Non-fatal exception\"", warning.Properties["Message"].ToString());
        // Type and Member come from the calling test, so renaming this class or method changes the
        // expected values.
        Assert.Equal("\"DiagnosticLogTests\"", warning.Properties["Type"].ToString());
        Assert.Equal("\"Warning_WritesThroughSerilogWithCallerAndExceptionType\"", warning.Properties["Member"].ToString());
        Assert.Equal("\"System.InvalidOperationException\"", warning.Properties["ExceptionType"].ToString());
        Assert.Equal(LogEventLevel.Error, sink.Events[1].Level);
        // A null exception is still logged, with ExceptionType shown as (null).
        Assert.Equal("\"(null)\"", sink.Events[1].Properties["ExceptionType"].ToString());
    }
}
