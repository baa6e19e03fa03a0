/*
 * Stores one JSON string in a file under the common application data folder, inside a product
 * subfolder, encrypted with machine-scope DPAPI through DpapiProtector, and reads it back. Load,
 * save and delete all take the same lock, so their calls do not interleave within this process.
 * Each one catches its own exceptions, logs a warning through DiagnosticLog, and reports failure
 * through its return value. Save and load both get their entropy from GetEntropy, so a blob
 * written with one entropy value will not decrypt with the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalveTro.Common.Logging;
using TalveTro.Common.Security;

namespace TalveTro.Common.Configuration;

/// <summary>
/// Path layout for the DPAPI-encrypted vendor payload under %ProgramData%.
/// Never log or expose the DPAPI file contents.
/// </summary>
public static class AppConfig
{
    public const string FileName = "appconfig.dpapi";
    public const string InstallationIdFileName = "installation.bin";
    public const string ProductFolderName = "TALVETRO";

    /// <summary>
    /// This lock only orders callers inside this process. Another process writing the same file is
    /// not blocked by it.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// The path is computed again on each access rather than cached, and StorePath builds on it.
    /// </summary>
    public static string ProgramDataDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ProductFolderName);

    public static string StorePath => Path.Combine(ProgramDataDirectory, FileName);

    /// <summary>
    /// Decrypts the UTF-8 JSON payload from the store. Returns <c>false</c>
    /// if store missing, corrupt, or not a local-machine DPAPI blob.
    /// </summary>
    public static bool TryLoadJson(out string? json)
    {
        // Assigned before the lock so that every false return leaves json null, except the
        // whitespace case below.
        json = null;
        lock (Sync)
        {
            try
            {
                var path = StorePath;
                if (!File.Exists(path))
                {
                    return false;
                }

                var cipher = File.ReadAllBytes(path);
                // An empty file counts as a missing store and is never passed to DPAPI.
                if (cipher is null || cipher.Length == 0)
                {
                    return false;
                }

                // Uses the same entropy that SaveJson used. A false result or null plaintext gives
                // false without any log entry, unlike an exception.
                if (!DpapiProtector.TryUnprotectLocalMachine(
                        cipher, GetEntropy(), out var plain) || plain is null)
                {
                    return false;
                }

                json = Encoding.UTF8.GetString(plain);
                // Plaintext that is only whitespace is reported as failure, but json still holds
                // that text.
                return !string.IsNullOrWhiteSpace(json);
            }
            catch (Exception ex)
            {
                // Any IO or DPAPI exception becomes false, so callers can fall back to another
                // source.
                DiagnosticLog.Warning(ex, "AppConfig store load failed");
                json = null;
                return false;
            }
        }
    }

    /// <summary>
    /// Persists JSON (e.g. after legacy embedded single-file load) to the DPAPI store
    /// if the directory exists / can be created. Best-effort and never throws.
    /// </summary>
    public static bool SaveJson(string json)
    {
        // Blank input is rejected before the disk is touched, which matches TryLoadJson treating
        // blank content as absent.
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        lock (Sync)
        {
            try
            {
                var dir = ProgramDataDirectory;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var bytes = Encoding.UTF8.GetBytes(json);
                var cipher = DpapiProtector.ProtectLocalMachine(bytes, GetEntropy());
                var path = StorePath;
                // Writes to a sibling .tmp file first and then copies it over the store, so a
                // failed write of the bytes leaves the earlier store file unchanged.
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, cipher);
                File.Copy(tmp, path, overwrite: true);
                try
                {
                    // If the .tmp file cannot be deleted, the failure is only logged and the
                    // method still returns true, because the store itself was written.
                    File.Delete(tmp);
                }
                catch (Exception delex)
                {
                    DiagnosticLog.Warning(delex, "AppConfig temp delete failed");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures in directory creation, encryption, writing or copying all end here and
                // return false.
                DiagnosticLog.Warning(ex, "AppConfig store save failed");
                return false;
            }
        }
    }

    /// <summary>
    /// The delete is best-effort: failures are only logged, so callers cannot tell whether the file
    /// is gone.
    /// </summary>
    public static void DeleteStore()
    {
        lock (Sync)
        {
            try
            {
                var path = StorePath;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "AppConfig store delete failed");
            }
        }
    }

    /// <summary>
    /// DPAPI entropy: SHA-256 of the installation id file, if present;
    /// otherwise a fixed built-in value.
    /// </summary>
    private static byte[] GetEntropy()
    {
        // Hashing the installation id file gives 32 bytes of entropy tied to that file's content.
        // Any read error falls through to the fixed value.
        try
        {
            var installationIdPath = Path.Combine(ProgramDataDirectory, InstallationIdFileName);
            if (File.Exists(installationIdPath))
            {
                var installationId = File.ReadAllBytes(installationIdPath);
                if (installationId is { Length: > 0 })
                {
                    using var sha = SHA256.Create();
                    return sha.ComputeHash(installationId);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "AppConfig entropy fallback");
        }

        // The fixed value is used when the id file is absent, empty or unreadable. If that file
        // appears or changes after a save, TryLoadJson returns false for the old store.
        return Encoding.UTF8.GetBytes("TALVETRO-F06-LocalMachine-v1");
    }
}
