/*
 * Holds ten string settings as static properties, which EnsureLoaded fills once per process. It
 * first asks AppConfig for decrypted JSON. If that fails, it reads an embedded appsettings.json
 * from the entry assembly or any loaded assembly and applies it. When that JSON contains at least
 * one of four named values, it also writes the JSON to the AppConfig store, so later runs load
 * from there. All parsing goes through a DataContractJsonSerializer DTO, and its null members
 * become non-null properties. TryReadEmbeddedUtf8 and TryReadVendorSecrets are separate resource
 * lookups for other callers and do not touch the properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using TalveTro.Common.Logging;

namespace TalveTro.Common.Configuration;

public static class LocalAppSettings
{
    internal const string FileName = "appsettings.json";
    public const string VendorSecretsResourceName = "appconfig.json";

    private static readonly object Sync = new();
    /// <summary>
    /// Set to true only inside the lock, after the properties are assigned. It is read without the
    /// lock as the fast path.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// The setters are private, so these values change only through ApplyDto. They start non-null
    /// so that reads before loading do not return null.
    /// </summary>
    public static string AtomKey { get; private set; } = string.Empty;
    public static string Guid { get; private set; } = string.Empty;
    public static string HardMedication { get; private set; } = string.Empty;
    public static string StrongMedication1 { get; private set; } = string.Empty;
    public static string StrongMedication2 { get; private set; } = string.Empty;
    public static string CryptoFactor { get; private set; } = string.Empty;
    public static string DirectoryMainKey { get; private set; } = string.Empty;
    public static string DirectorySubKey { get; private set; } = string.Empty;
    public static string RsaLoginKey { get; private set; } = string.Empty;
    public static string RsaAuthorizationKey { get; private set; } = string.Empty;

    /// <summary>Base64-decoded value of <see cref="CryptoFactor"/>.</summary>
    public static string CryptoFactorKey
    {
        get
        {
            // Each read loads if needed and decodes again. Invalid Base64 throws FormatException
            // to the caller, and ASCII decoding turns bytes above 127 into '?'.
            EnsureLoaded();
            return string.IsNullOrEmpty(CryptoFactor)
                ? string.Empty
                : Encoding.ASCII.GetString(Convert.FromBase64String(CryptoFactor));
        }
    }

    /// <summary>
    /// Loads vendor JSON from the DPAPI store at %ProgramData%\TALVETRO\appconfig.dpapi.
    /// If the store is unavailable, falls back to an embedded appsettings.json and
    /// persists it to the store when it carries vendor secrets.
    /// </summary>
    public static void EnsureLoaded()
    {
        // Double-checked: the unlocked test skips the lock once loading is done. The second test
        // inside the lock stops a thread that was waiting on the lock from loading again.
        if (_loaded)
        {
            return;
        }

        lock (Sync)
        {
            if (_loaded)
            {
                return;
            }

            // If the stored JSON fails to parse, the exception leaves EnsureLoaded with _loaded
            // still false, so the next call tries again.
            if (AppConfig.TryLoadJson(out var json))
            {
                ApplyJson(json!);
                _loaded = true;
                return;
            }

            // Legacy: embedded seed resource, applied and migrated to the DPAPI store.
            string? embedded = null;
            // OpenLegacySeedStream throws FileNotFoundException when no assembly carries the
            // resource. With neither the store nor the seed available, EnsureLoaded throws and
            // nothing is marked as loaded.
            using (var stream = OpenLegacySeedStream())
            {
                var raw = ReadFully(stream);
                embedded = Encoding.UTF8.GetString(raw);
                // Parsing happens before ApplyDto, so the properties are replaced only after a
                // successful parse.
                var dto = Deserialize(raw);
                ApplyDto(dto);
                // Marked as loaded before the save attempt, so a failed store write still leaves
                // the embedded values in use and is not retried in this process.
                _loaded = true;
                // The text is saved only when AtomKey, RsaLoginKey, HardMedication or
                // StrongMedication1 is non-blank. It is the original UTF-8 text, not a
                // re-serialized DTO.
                if (HasVendorSecrets(dto))
                {
                    try
                    {
                        // A false return from SaveJson is logged at information level and an
                        // exception at warning level. Neither one stops the load.
                        if (!AppConfig.SaveJson(embedded))
                        {
                            DiagnosticLog.Information("Vendor secrets were loaded but DPAPI vault write failed");
                        }
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Warning(ex, "Vendor secrets vault write failed");
                    }
                }
            }
        }
    }

    private static void ApplyJson(string json)
    {
        // A null argument becomes the JSON "{}", which parses to a DTO whose members are all null.
        var raw = json ?? "{}";
        var dto = Deserialize(Encoding.UTF8.GetBytes(raw));
        ApplyDto(dto);
    }

    private static void ApplyDto(AppSettingsDto? dto)
    {
        if (dto is null)
        {
            throw new InvalidDataException("appsettings.json could not be parsed.");
        }

        // Every member is reassigned, so a key missing from the JSON replaces any earlier value
        // instead of keeping it.
        AtomKey = dto.AtomKey ?? string.Empty;
        Guid = dto.Guid ?? string.Empty;
        HardMedication = dto.HardMedication ?? string.Empty;
        StrongMedication1 = dto.StrongMedication1 ?? string.Empty;
        StrongMedication2 = dto.StrongMedication2 ?? string.Empty;
        CryptoFactor = dto.CryptoFactor ?? string.Empty;
        DirectoryMainKey = dto.DirectoryMainKey ?? string.Empty;
        DirectorySubKey = dto.DirectorySubKey ?? string.Empty;
        RsaLoginKey = dto.RsaLoginKey ?? string.Empty;
        RsaAuthorizationKey = dto.RsaAuthorizationKey ?? string.Empty;
    }

    private static bool HasVendorSecrets(AppSettingsDto? dto)
    {
        if (dto is null)
        {
            return false;
        }
        // Whitespace-only values count as absent. The other six members play no part in this test.
        return !string.IsNullOrWhiteSpace(dto.AtomKey)
               || !string.IsNullOrWhiteSpace(dto.RsaLoginKey)
               || !string.IsNullOrWhiteSpace(dto.HardMedication)
               || !string.IsNullOrWhiteSpace(dto.StrongMedication1);
    }

    private static AppSettingsDto Deserialize(byte[] utf8Json)
    {
        using var stream = new MemoryStream(utf8Json ?? Array.Empty<byte>());
        var ser = new DataContractJsonSerializer(typeof(AppSettingsDto));
        var dto = ser.ReadObject(stream) as AppSettingsDto;
        // A null result from ReadObject becomes InvalidDataException, so callers never receive
        // null.
        return dto ?? throw new InvalidDataException("appsettings.json could not be parsed.");
    }

    private static byte[] ReadFully(Stream? stream)
    {
        if (stream is null)
        {
            return Array.Empty<byte>();
        }
        using var ms = new MemoryStream();
        // Copies the whole resource into memory. A null stream gives an empty array.
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static Stream? OpenLegacySeedStream()
    {
        // GetEntryAssembly can return null. In that case TryOpenEmbedded returns null and the loop
        // below searches every loaded assembly.
        var entry = Assembly.GetEntryAssembly();
        var stream = TryOpenEmbedded(entry, FileName);
        if (stream is not null)
        {
            return stream;
        }

        // Only assemblies that are already loaded are searched, in GetAssemblies order, and the
        // first match wins.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (ReferenceEquals(assembly, entry))
            {
                continue;
            }
            stream = TryOpenEmbedded(assembly, FileName);
            if (stream is not null)
            {
                return stream;
            }
        }

        throw new FileNotFoundException(
            "Missing DPAPI secret store '" + AppConfig.StorePath
            + "'. Reinstall TALVETRO so the installer can write per-install secrets. " +
            "Release builds no longer embed with keys in the App EXE .");
    }

    /// <summary>
    /// UTF-8 JSON from an embedded resource whose name ends with <paramref name="fileName"/>.
    /// </summary>
    public static bool TryReadEmbeddedUtf8(Assembly? assembly, string fileName, out string? text)
    {
        text = null;
        if (assembly is null || string.IsNullOrEmpty(fileName))
        {
            return false;
        }
        // The resource stream is disposed together with the reader. Whitespace-only content
        // returns false but leaves text set.
        using var stream = TryOpenEmbedded(assembly, fileName);
        if (stream is null)
        {
            return false;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        text = reader.ReadToEnd();
        return !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// Scans embedded resources for <c>appconfig.json</c> tolerant of stray
    /// names. Not used by <see cref="EnsureLoaded"/>.
    /// </summary>
    public static bool TryReadVendorSecrets(Assembly? assembly, out string? json)
    {
        json = null;
        if (assembly is null)
        {
            return false;
        }

        // 1) Known resource names.
        foreach (var name in new[]
                 {
                     VendorSecretsResourceName,
                     VendorSecretsResourceName,
                     "evvatro.json",
                     "vendor-secrets.json"
                 })
        {
            // Step 1 matches names exactly or by suffix through TryOpenEmbedded. The first
            // non-blank text wins without being parsed or checked for the four values, unlike step
            // 2.
            if (TryReadEmbeddedUtf8(assembly, name, out json))
            {
                return true;
            }
        }

        // 2) Case-insensitive match on partial resource names.
        try
        {
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                if (resourceName is null)
                {
                    continue;
                }
                // Lower-casing and then using an ordinal IndexOf gives a case-insensitive
                // substring test. For example, "App.AppConfig.Json" contains "appconfig".
                var lowerName = resourceName.ToLowerInvariant();
                if (lowerName.IndexOf("appconfig", StringComparison.Ordinal) < 0
                    && lowerName.IndexOf("evvatro", StringComparison.Ordinal) < 0
                    && lowerName.IndexOf("vendor-secrets", StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is null)
                {
                    continue;
                }
                using var reader = new StreamReader(stream, Encoding.UTF8);
                json = reader.ReadToEnd();
                if (string.IsNullOrWhiteSpace(json))
                {
                    continue;
                }
                // A resource that parses but lacks all four values is skipped and the scan goes
                // on. Parse errors are logged for each resource.
                try
                {
                    var dto = Deserialize(Encoding.UTF8.GetBytes(json));
                    if (HasVendorSecrets(dto))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning(ex, "Vendor secrets resource was not valid JSON");
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning(ex, "Vendor secrets resource scan failed");
        }

        // Cleared here because the loop may have left text from a resource it skipped.
        json = null;
        return false;
    }

    private static Stream? TryOpenEmbedded(Assembly? assembly, string fileName)
    {
        if (assembly is null || string.IsNullOrEmpty(fileName))
        {
            return null;
        }

        string? resourceName;
        try
        {
            // The match is case-insensitive and takes the exact name or a name ending in the file
            // name after '.', '\' or '/'. For example, "TalveTro.App.appsettings.json" matches
            // "appsettings.json", but "myappsettings.json" does not.
            resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(n =>
                    string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase) ||
                    n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase) ||
                    n.EndsWith("\\" + fileName, StringComparison.OrdinalIgnoreCase) ||
                    n.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase));
        }
        catch (NotSupportedException)
        {
            // GetManifestResourceNames throws NotSupportedException for dynamic assemblies, so
            // such an assembly is treated as having no match.
            return null;
        }

        // The caller owns the returned stream and must dispose it.
        return resourceName is not null ? assembly.GetManifestResourceStream(resourceName) : null;
    }

    /// <summary>
    /// The DataMember names fix the JSON keys. A key missing from the input deserializes as null.
    /// </summary>
    [DataContract]
    private sealed class AppSettingsDto
    {
        [DataMember(Name = "AtomKey")] public string? AtomKey { get; set; }
        [DataMember(Name = "Guid")] public string? Guid { get; set; }
        [DataMember(Name = "HardMedication")] public string? HardMedication { get; set; }
        [DataMember(Name = "StrongMedication1")] public string? StrongMedication1 { get; set; }
        [DataMember(Name = "StrongMedication2")] public string? StrongMedication2 { get; set; }
        [DataMember(Name = "CryptoFactor")] public string? CryptoFactor { get; set; }
        [DataMember(Name = "DirectoryMainKey")] public string? DirectoryMainKey { get; set; }
        [DataMember(Name = "DirectorySubKey")] public string? DirectorySubKey { get; set; }
        [DataMember(Name = "RsaLoginKey")] public string? RsaLoginKey { get; set; }
        [DataMember(Name = "RsaAuthorizationKey")] public string? RsaAuthorizationKey { get; set; }
    }
}
