/*
 * Thin wrappers over Serilog's static Log. Each message gets the caller's bare file name and
 * member name, which the compiler fills in through caller-info attributes. Warning and Error also
 * record the exception's full type name, or "(null)" when no exception is passed. Output goes to
 * whatever logger Log.Logger holds at the time of the call.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;

namespace TalveTro.Common.Logging;

/// <summary>
/// Non-fatal exception / continuation logging (source file + member on every line).
/// Prefer this over empty catch blocks so diagnostics remain after the fact.
/// </summary>
public static class DiagnosticLog
{
    public static void Warning(
        Exception? ex,
        string? message = null,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null)
    {
        // CallerFilePath supplies a full path. Only the name without directory or extension goes
        // into the Type slot, so ".../AppConfig.cs" becomes "AppConfig".
        var file = Path.GetFileNameWithoutExtension(filePath ?? string.Empty);
        Log.Warning(ex, "{Message} | {Type}.{Member} | ExceptionType={ExceptionType}",
            message ?? "Non-fatal exception", file, memberName, ex?.GetType().FullName ?? "(null)");
    }

    public static void Error(
        Exception? ex,
        string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null)
    {
        var file = Path.GetFileNameWithoutExtension(filePath ?? string.Empty);
        // The message parameter is declared non-nullable, but a null passed here is still replaced
        // with "Exception".
        Log.Error(ex, "{Message} | {Type}.{Member} | ExceptionType={ExceptionType}",
            message ?? "Exception", file, memberName, ex?.GetType().FullName ?? "(null)");
    }

    public static void Information(
        string message,
        [CallerMemberName] string? memberName = null,
        [CallerFilePath] string? filePath = null)
    {
        var file = Path.GetFileNameWithoutExtension(filePath ?? string.Empty);
        Log.Information("{Message} | {Type}.{Member}", message ?? string.Empty, file, memberName);
    }
}
