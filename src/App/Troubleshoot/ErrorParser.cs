/*
 * Looks up user-facing error details for a numeric code from JSON files named "<code>.json" in an
 * ErrorMessages folder. When a code's file is missing or unreadable, the file "-1.json" is used
 * instead. When that also fails, the built-in message set in the constructor is returned. A
 * successful read of "-1.json" replaces the built-in value for later calls. File and parse errors
 * are logged and swallowed, so lookups return a value rather than throw.
 */
using Newtonsoft.Json;
using TalveTro.Common.Logging;
using TalveTro.Entity.Models.DTO;
using TalveTro.Service.Helper;
using System;
using System.IO;
using System.Reflection;

namespace TalveTro.App.Troubleshoot
{
    public class ErrorParser
    {
        GeneralErrors _defaultErrorMessage;

        /// <summary>
        /// Checks the app base directory, the executing assembly's folder and
        /// Common.ApplicationRootPath in that order, and returns the first that exists. If none
        /// exists, the first candidate is still returned, so later file checks simply find nothing.
        /// The search runs again on every access.
        /// </summary>
        private string ErrorMessagesDirectory
        {
            get
            {
                string[] searchPaths =
                {
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "ErrorMessages"),
                    Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "ErrorMessages"),
                    Path.Combine(Common.ApplicationRootPath ?? string.Empty, "ErrorMessages")
                };

                foreach (var searchPath in searchPaths)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(searchPath) && Directory.Exists(searchPath))
                            return searchPath;
                    }
                    catch (Exception ex)
                    { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
                }

                return searchPaths[0];
            }
        }

        private string FileExtension
        {
            get
            {
                return ".json";
            }
        }

        internal GeneralErrors DefaultErrorMessage
        {
            get
            {
                return _defaultErrorMessage;
            }
            set
            {
                _defaultErrorMessage = value;
            }
        }

        /// <summary>
        /// Seeds DefaultErrorMessage with the built-in message, so the fallbacks below have a value
        /// before any file is read.
        /// </summary>
        public ErrorParser()
        {
            DefaultErrorMessage = GetDefaultErrorMessage();
        }

        /// <summary>
        /// For code 12 this reads "12.json"; a code of -1 reads the same file the fallback uses.
        /// </summary>
        internal GeneralErrors? GetErrorMessageFromFile(int code)
        {
            try
            {
                var file = Path.Combine(ErrorMessagesDirectory, code + FileExtension);
                if (File.Exists(file))
                {
                    var error = ExtractErrorMessageFromFile(file);
                    if (error != null)
                        return error;
                    else
                        return ParseDefaultErrorMessage();
                }
            }
            catch (Exception ex)
            { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

            return ParseDefaultErrorMessage();
        }

        /// <summary>
        /// Only a successful read updates the cached default; otherwise the previous value is
        /// returned, which at first is the built-in one.
        /// </summary>
        private GeneralErrors ParseDefaultErrorMessage()
        {
            try
            {
                var file = Path.Combine(ErrorMessagesDirectory, "-1" + FileExtension);
                var error = ExtractErrorMessageFromFile(file);
                if (error != null)
                {
                    DefaultErrorMessage = error;
                    return DefaultErrorMessage;
                }
                else
                {
                    return DefaultErrorMessage;
                }
            }
            catch (Exception ex)
            { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }

            return DefaultErrorMessage;
        }

        /// <summary>
        /// A missing file makes File.ReadAllText throw, which is logged here and gives null. A file
        /// whose JSON is the literal null also gives null.
        /// </summary>
        private GeneralErrors? ExtractErrorMessageFromFile(string filePath)
        {
            try
            {
                if (filePath.IsStringNotNullorEmptyorWhitespace())
                {
                    var error = JsonConvert.DeserializeObject<GeneralErrors>(File.ReadAllText(filePath));
                    if (error != null) return error;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            { DiagnosticLog.Warning(ex, "Non-fatal exception suppressed"); }
            return null;
        }

        /// <summary>
        /// Code -1 matches the name of the fallback file.
        /// </summary>
        private GeneralErrors GetDefaultErrorMessage()
        {
            var generalError = new GeneralErrors
            {
                Action = "",
                Code = -1,
                Cta = "",
                SecondaryCta = "",
                Domain = "atom",
                Message = "Unable to connect to the desired server location. Please try again later.",
                Url = $"https://www.vpnservice.example/applinks/error-support?source=atom&error_code=n1",
                Title = "",
            };
            return generalError;
        }
    }
}
