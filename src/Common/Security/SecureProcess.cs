/*
 * Checks and launches processes and URLs. URLs must use http or https, and downloads must use
 * HTTPS to an allowlisted host. Paths and arguments containing quotes or shell metacharacters are
 * refused, a signature can be required, and command-line arguments can be quoted. StartWithInfo
 * runs TryValidateStartInfo, which may rewrite FileName to a full path, then the optional
 * signature check, then BuildSafeStartInfo, which copies chosen fields into a new
 * ProcessStartInfo. StartExecutable and the URL openers do their own checks and end in the same
 * LaunchSafe call. All shared state is read-only arrays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalveTro.Common.Logging;

namespace TalveTro.Common.Security
{
    public static class SecureProcess
    {
        // ─── URI allowlist ──────────────────────────────────────────────────
        private static readonly string[] AllowedUriSchemes = { Uri.UriSchemeHttp, Uri.UriSchemeHttps };

        // Default download/redirect hosts; callers may append extra hosts.
        private static readonly string[] DefaultAllowedDownloadHosts =
        {
            "vpn.carrier.example",
            "www.carrier.example",
            "carrier.example",
            "api.carrier.example",
            "auth.carrier.example",
            "cdn1.carrier.example",
            "cdn2.carrier.example",
            "dotnet.microsoft.com",
            "download.microsoft.com",
            "go.microsoft.com",
            "aka.ms",
            "msedge.sf.dl.delivery.mp.microsoft.com",
            "c2rsetup.officeapps.live.com",
        };

        /// <summary>
        /// Bare tool names that TryValidateStartInfo admits without a path. BuildSafeStartInfo
        /// later resolves them to the system directory copy.
        /// </summary>
        private static readonly string[] AllowedWellKnownTools =
        {
            "netsh", "netsh.exe", "sc", "sc.exe", "reg", "reg.exe", "msiexec", "msiexec.exe"
        };

        public static bool TryGetSafeHttpUri(string url, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(url)) return false;
            // Requiring an absolute URI rejects relative paths and bare words, and Trim lets
            // padded input through.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var candidate)) return false;
            if (!AllowedUriSchemes.Contains(candidate.Scheme)) return false;
            if (string.IsNullOrWhiteSpace(candidate.Host)) return false;
            uri = candidate;
            return true;
        }

        /// <summary>HTTPS-only check against the download host allowlist.</summary>
        public static bool IsAllowedDownloadUrl(string url, params string[] additionalHosts)
        {
            if (!TryGetSafeHttpUri(url, out var uri)) return false;
            // Plain http passes TryGetSafeHttpUri but is refused here.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;

            // Extra hosts are trimmed and lowercased, and null or blank entries are dropped, so a
            // null params array behaves like none.
            var allowed = DefaultAllowedDownloadHosts
                .Concat(additionalHosts ?? Array.Empty<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h.Trim().ToLowerInvariant())
                .ToArray();

            var host = uri.Host.ToLowerInvariant();
            // A host matches an entry exactly or as a subdomain. With the entry "carrier.example",
            // "x.carrier.example" passes but "mycarrier.example" does not, because the suffix must
            // begin with a dot.
            return allowed.Any(a => host.Equals(a, StringComparison.OrdinalIgnoreCase)
                                    || host.EndsWith("." + a, StringComparison.OrdinalIgnoreCase));
        }

        // ─── URL / browser helpers ──────────────────────────────────────────

        public static bool OpenUrl(string url)
        {
            if (!TryGetSafeHttpUri(url, out var uri)) return false;
            try
            {
                // With UseShellExecute the shell opens the URL in the user's default browser
                // handler. A browser that is already running takes it without a new process, so
                // no Process comes back; only an exception is a failure.
                var psi = new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true };
                LaunchSafe(psi)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        public static bool OpenEdgeUrl(string url)
        {
            if (!TryGetSafeHttpUri(url, out var uri)) return false;
            try
            {
                // The microsoft-edge: prefix hands the URL to the handler registered for that
                // protocol instead of the default browser.
                var psi = new ProcessStartInfo { FileName = $"microsoft-edge:{uri.AbsoluteUri}", UseShellExecute = true };
                LaunchSafe(psi)?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        // ─── Safe executable start ──────────────────────────────────────────
        public static bool StartExecutable(
            string filePath,
            string arguments = null,
            string workingDirectory = null,
            bool elevated = false,
            bool requireAuthenticode = false,
            string expectedPublisher = null)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            try
            {
                string fullPath = Path.GetFullPath(filePath);
                // Only existing files whose names end in .exe are started, so any other extension
                // returns false.
                if (!File.Exists(fullPath) || !fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return false;

                if (!IsSafePath(fullPath))
                    return false;

                // A null expectedPublisher falls back to TrustedPublisherName inside the
                // validator.
                if (requireAuthenticode && !AuthenticodeValidator.IsSignedByTrustedPublisher(fullPath, expectedPublisher))
                    return false;

                // Defaults to the executable's own folder. A folder that is given must exist, or
                // the start is refused.
                string workDir = string.IsNullOrWhiteSpace(workingDirectory)
                    ? Path.GetDirectoryName(fullPath)
                    : Path.GetFullPath(workingDirectory);

                if (string.IsNullOrWhiteSpace(workDir) || !Directory.Exists(workDir))
                    return false;

                // Arguments are screened for metacharacters only in the elevated case, which is
                // the only one here that sets UseShellExecute.
                if (elevated && !string.IsNullOrEmpty(arguments))
                {
                    if (ContainsShellMetacharacters(arguments))
                        return false;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = fullPath,
                    Arguments = arguments ?? string.Empty,
                    WorkingDirectory = workDir,
                    UseShellExecute = elevated,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                // The runas verb raises the elevation prompt and needs UseShellExecute, which is
                // why elevated sets both.
                if (elevated) psi.Verb = "runas";
                // A null Process counts as failure here, unlike OpenUrl. The handle is disposed at
                // once, which does not end the started program.
                using (var process = LaunchSafe(psi))
                    return process != null;
            }
            catch (Exception ex)
            {
                // Exceptions, including a declined elevation prompt, are logged and reported as
                // false.
                DiagnosticLog.Warning(ex, "Non-fatal exception suppressed");
                return false;
            }
        }

        public static Process StartWithInfo(
            ProcessStartInfo startInfo,
            bool requireAuthenticode = false,
            string expectedPublisher = null)
        {
            if (startInfo == null) throw new ArgumentNullException(nameof(startInfo));

            // Validation may replace startInfo.FileName with its full path, so the caller's object
            // is changed even if the signature check later throws.
            if (!TryValidateStartInfo(startInfo, out var validationError))
                throw new InvalidOperationException(validationError ?? "Process start rejected by security policy.");

            if (requireAuthenticode)
            {
                // URL targets never exist as files, so requiring a signature rejects them.
                var path = startInfo.FileName;
                if (string.IsNullOrWhiteSpace(path)
                    || !File.Exists(path)
                    || !AuthenticodeValidator.IsSignedByTrustedPublisher(Path.GetFullPath(path), expectedPublisher))
                {
                    string publisher = string.IsNullOrWhiteSpace(expectedPublisher)
                        ? AuthenticodeValidator.TrustedPublisherName
                        : expectedPublisher;
                    throw new InvalidOperationException($"Authenticode verification failed (not signed by {publisher}).");
                }
            }

            // A copy is started, not the caller's object. Settings that BuildSafeStartInfo does
            // not carry over, such as environment variables and stream redirection, have no
            // effect.
            var safe = BuildSafeStartInfo(startInfo);
            return LaunchSafe(safe);
        }

        public static Process StartConfigured(Process process)
        {
            if (process == null) throw new ArgumentNullException(nameof(process));
            if (process.StartInfo == null) throw new InvalidOperationException("Process.StartInfo is required.");
            // The Process passed in is not itself started: a new Process comes back, and no
            // signature check is requested.
            return StartWithInfo(process.StartInfo);
        }

        public static bool TryValidateStartInfo(ProcessStartInfo startInfo, out string error)
        {
            error = null;
            if (startInfo == null) { error = "ProcessStartInfo is null."; return false; }

            var fileName = startInfo.FileName?.Trim();
            if (string.IsNullOrEmpty(fileName)) { error = "FileName is required."; return false; }

            // URL-like names skip this check and the metacharacter check because they are
            // validated as URLs further down.
            if (fileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0 && !IsHttpsUri(fileName) && !IsEdgeProtocol(fileName))
            {
                error = "FileName contains invalid path characters.";
                return false;
            }

            if (ContainsShellMetacharacters(fileName) && !IsHttpsUri(fileName) && !IsEdgeProtocol(fileName))
            {
                error = "FileName contains shell metacharacters.";
                return false;
            }

            // Elevation is read from the verb alone, the same way BuildSafeStartInfo decides it.
            bool elevated = string.Equals(startInfo.Verb, "runas", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(startInfo.Arguments))
            {
                // Arguments containing | & ; ` or a line break are refused only when shell execute
                // or runas is set, and otherwise pass unchecked.
                if ((startInfo.UseShellExecute || elevated) && ContainsShellMetacharacters(startInfo.Arguments))
                {
                    error = "Arguments contain shell metacharacters while shell execute/elevation is enabled.";
                    return false;
                }
            }

            if (IsHttpsUri(fileName))
            {
                if (!TryGetSafeHttpUri(fileName, out _)) { error = "URL FileName failed HTTP(S) validation."; return false; }
                return true;
            }

            if (IsEdgeProtocol(fileName))
            {
                if (!TryGetSafeHttpUri(fileName.Substring(fileName.IndexOf(':') + 1), out _)) { error = "microsoft-edge URL failed HTTP(S) validation."; return false; }
                return true;
            }

            // Only the file-name part is compared, so "C:\any\netsh.exe" also passes here.
            // BuildSafeStartInfo then swaps in the system directory copy when one exists.
            string toolName = Path.GetFileName(fileName);
            if (AllowedWellKnownTools.Any(t => t.Equals(toolName, StringComparison.OrdinalIgnoreCase)))
                return true;

            string fullPath;
            try { fullPath = Path.GetFullPath(fileName); }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); error = "FileName could not be resolved to a full path."; return false; }

            if (!IsSafePath(fullPath)) { error = "FileName path failed safety checks."; return false; }
            if (!File.Exists(fullPath)) { error = "Executable path does not exist."; return false; }

            // Writes the resolved path back into the caller's startInfo.
            startInfo.FileName = fullPath;
            return true;
        }

        // ─── Argument quoting ───────────────────────────────────────────────

        public static string QuoteArgument(string value)
        {
            // Follows the Windows command-line parsing rule that backslashes are literal unless
            // they come before a quote, so only those runs are escaped.
            if (value == null) return "\"\"";
            var sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            foreach (var ch in value)
            {
                // Backslashes are held back until the next character shows whether they come
                // before a quote.
                if (ch == '\\') { backslashes++; continue; }
                // Before a quote, n backslashes become 2n+1 so the quote stays literal. For
                // example, a\"b becomes "a\\\"b".
                if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); backslashes = 0; continue; }
                sb.Append('\\', backslashes);
                sb.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so they cannot escape the closing quote, so C:\dir\
            // becomes "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        public static string BuildQuotedArguments(params string[] flagAndValues)
        {
            // Reads the array as flag/value pairs: a flag with no following value gets "", and a
            // blank flag is skipped together with its value. For example, ("-a", "x y", "-b")
            // gives -a "x y" -b "".
            if (flagAndValues == null || flagAndValues.Length == 0) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < flagAndValues.Length; i += 2)
            {
                string flag = flagAndValues[i];
                string value = i + 1 < flagAndValues.Length ? flagAndValues[i + 1] : string.Empty;
                if (string.IsNullOrWhiteSpace(flag)) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(flag.Trim());
                sb.Append(' ');
                sb.Append(QuoteArgument(value ?? string.Empty));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps only letters, digits, space, underscore and hyphen, caps the result at 120
        /// characters, and falls back to "TALVETRO" when empty or on regex timeout.
        /// </summary>
        public static string SanitizeFirewallRuleName(string ruleName)
        {
            if (string.IsNullOrWhiteSpace(ruleName)) return "TALVETRO";
            try
            {
                // Removal happens before trimming, so "  rule#1 " becomes "rule1".
                var cleaned = Regex.Replace(ruleName, @"[^a-zA-Z0-9 _\-]", string.Empty, RegexOptions.None, TimeSpan.FromMilliseconds(250)).Trim();
                return string.IsNullOrEmpty(cleaned) ? "TALVETRO" : cleaned.Substring(0, Math.Min(cleaned.Length, 120));
            }
            catch (RegexMatchTimeoutException) { return "TALVETRO"; }
        }

        public static bool TryGetSafeExistingFilePath(string path, out string fullPath)
        {
            fullPath = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // Outer whitespace and surrounding double quotes are stripped first, so a pasted
                // path wrapped in quotes resolves normally.
                fullPath = Path.GetFullPath(path.Trim().Trim('"'));
                if (fullPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
                // A quote anywhere in the resolved path, not only at its ends, rejects it.
                if (fullPath.Contains("\"")) return false;
                if (!IsSafePath(fullPath)) return false;
                return File.Exists(fullPath);
            }
            catch (Exception ex) { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); fullPath = null; return false; }
        }

        // ─── Private helpers ────────────────────────────────────────────────

        private static ProcessStartInfo BuildSafeStartInfo(ProcessStartInfo source)
        {
            // Assumes FileName is non-null, because StartWithInfo validates startInfo before
            // calling this.
            string fileName = source.FileName.Trim();
            bool elevated = string.Equals(source.Verb, "runas", StringComparison.OrdinalIgnoreCase);
            bool isShellTarget = IsHttpsUri(fileName) || IsEdgeProtocol(fileName);

            if (AllowedWellKnownTools.Any(t =>
                    t.Equals(Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase)))
            {
                // A tool name resolves to System32, then the 32-bit system folder, and otherwise
                // stays as given.
                fileName = ResolveWellKnownToolPath(fileName);
            }
            else if (!isShellTarget)
            {
                // Ordinary paths are resolved again against the current directory, giving the same
                // absolute path that validation checked.
                fileName = Path.GetFullPath(fileName);
            }

            // Shell execute is on for URL targets, which need the shell to pick a handler, and for
            // runas. Otherwise it is off even if the caller set it.
            bool useShellExecute = isShellTarget || elevated;
            if (!useShellExecute && source.UseShellExecute && elevated) useShellExecute = true;

            // Only these fields are copied. ErrorDialog is forced off so a failed start throws
            // instead of showing a dialog.
            var safe = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = source.Arguments ?? string.Empty,
                WorkingDirectory = source.WorkingDirectory ?? string.Empty,
                UseShellExecute = useShellExecute,
                CreateNoWindow = source.CreateNoWindow,
                WindowStyle = source.WindowStyle,
                ErrorDialog = false
            };
            if (elevated) safe.Verb = "runas";
            return safe;
        }

        /// <summary>
        /// Every launch path in this class ends in this one call to Process.Start.
        /// </summary>
        private static Process LaunchSafe(ProcessStartInfo safeStartInfo) => Process.Start(safeStartInfo);

        private static string ResolveWellKnownToolPath(string fileName)
        {
            string toolName = Path.GetFileName(fileName);
            if (!toolName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) toolName += ".exe";
            string system32 = Path.Combine(Environment.SystemDirectory, toolName);
            if (File.Exists(system32)) return system32;
            string sysWow64 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), toolName);
            if (File.Exists(sysWow64)) return sysWow64;
            // If neither folder has the tool, the name is returned unchanged and Process.Start
            // resolves it.
            return fileName;
        }

        private static bool IsHttpsUri(string value) =>
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        private static bool IsEdgeProtocol(string value) =>
            value.StartsWith("microsoft-edge:", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Screened in file names, paths and, when the shell is involved, arguments. Double quotes
        /// are checked separately in IsSafePath.
        /// </summary>
        private static readonly char[] ShellMetaCharacters = { '|', '&', ';', '`', '\n', '\r' };

        /// <summary>Normalizes SHA-256 hex (accepts "sha256:" prefix, spaces, dashes).</summary>
        public static string NormalizeSha256Hex(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash)) return null;
            var hex = hash.Trim();
            if (hex.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring("sha256:".Length).Trim();
            // For example, "sha256: AB-CD..." loses its prefix, spaces and dashes, and must then
            // be exactly 64 hex digits.
            hex = hex.Replace(" ", string.Empty).Replace("-", string.Empty);
            if (hex.Length != 64) return null;
            foreach (var c in hex)
            {
                bool ok = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
                if (!ok) return null;
            }
            // Uppercase output lines up with the BitConverter form that VerifyFileSha256 compares
            // against.
            return hex.ToUpperInvariant();
        }

        /// <summary>Verifies file at path matches expected SHA-256 (hex).</summary>
        public static bool VerifyFileSha256(string filePath, string expectedSha256Hex)
        {
            var expected = NormalizeSha256Hex(expectedSha256Hex);
            if (expected == null || string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return false;
            try
            {
                // The file is streamed through the hash instead of being read whole, and any I/O
                // error is logged and returns false.
                using (var stream = File.OpenRead(filePath))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    var hash = sha.ComputeHash(stream);
                    // BitConverter gives dash-separated uppercase pairs, so removing the dashes
                    // yields the same 64-character form as the normalized expected value.
                    var actual = BitConverter.ToString(hash).Replace("-", string.Empty);
                    return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                TalveTro.Common.Logging.DiagnosticLog.Warning(ex, "SHA-256 verification failed");
                return false;
            }
        }

        private static bool ContainsShellMetacharacters(string value)
        {
            if (value == null) return false;
            return value.IndexOfAny(ShellMetaCharacters) >= 0;
        }

        private static bool IsSafePath(string fullPath)
        {
            // Checks characters only. Existence and the .exe rule are left to callers.
            if (string.IsNullOrWhiteSpace(fullPath)) return false;
            if (fullPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            if (fullPath.IndexOf('"') >= 0) return false;
            if (ContainsShellMetacharacters(fullPath)) return false;
            return true;
        }
    }
}
