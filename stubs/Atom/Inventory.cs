// Stands in for the vendor's VPN SDK: the location inventory (protocols, countries, cities and
// their servers), read from the inventory.json embedded in this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Atom.SDK.Core
{
    public sealed class Inventory
    {
        public const string ResourceName = "Atom.inventory.json";

        [JsonProperty("protocols")]
        public List<ProtocolInfo> Protocols { get; set; } = new List<ProtocolInfo>();

        [JsonProperty("countries")]
        public List<CountryInfo> Countries { get; set; } = new List<CountryInfo>();

        public IEnumerable<CityInfo> Cities => Countries.SelectMany(c => c.Cities);

        /// <summary>
        /// Reads the embedded inventory and links each city back to its country.
        /// </summary>
        public static Inventory Load()
        {
            using (var stream = typeof(Inventory).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                    throw new InvalidOperationException("The VPN inventory resource " + ResourceName + " is missing.");

                using (var reader = new StreamReader(stream))
                {
                    var inventory = JsonConvert.DeserializeObject<Inventory>(reader.ReadToEnd()) ?? new Inventory();
                    foreach (var country in inventory.Countries)
                        foreach (var city in country.Cities)
                            city.Country = country;
                    return inventory;
                }
            }
        }

        /// <summary>
        /// Finds a protocol by slug or name, or the first of a family (OpenVPN: UDP, then TCP);
        /// null for a blank or "automatic" request.
        /// </summary>
        public ProtocolInfo? FindProtocol(string? protocol)
        {
            if (string.IsNullOrWhiteSpace(protocol) || protocol!.Equals("automatic", StringComparison.OrdinalIgnoreCase))
                return null;

            return Protocols.FirstOrDefault(p => Same(p.Slug, protocol) || Same(p.Name, protocol))
                   ?? Protocols.FirstOrDefault(p => Same(p.Family, protocol));
        }

        /// <summary>
        /// Finds a country by slug, ISO code or name.
        /// </summary>
        public CountryInfo? FindCountry(string? country)
        {
            return Countries.FirstOrDefault(c => Same(c.Slug, country) || Same(c.IsoCode, country) || Same(c.Name, country));
        }

        /// <summary>
        /// Finds a city by slug or name.
        /// </summary>
        public CityInfo? FindCity(string? city)
        {
            return Cities.FirstOrDefault(c => Same(c.Slug, city) || Same(c.Name, city));
        }

        static bool Same(string? a, string? b) =>
            !string.IsNullOrWhiteSpace(b) && string.Equals(a, b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public sealed class ProtocolInfo
    {
        [JsonProperty("slug")]
        public string Slug { get; set; } = string.Empty;

        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>The protocol family a transport belongs to (OpenVPN over UDP or TCP).</summary>
        [JsonProperty("family")]
        public string? Family { get; set; }
    }

    public sealed class CountryInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("slug")]
        public string Slug { get; set; } = string.Empty;

        [JsonProperty("iso")]
        public string IsoCode { get; set; } = string.Empty;

        [JsonProperty("rank")]
        public int Rank { get; set; }

        [JsonProperty("cities")]
        public List<CityInfo> Cities { get; set; } = new List<CityInfo>();

        // A country offers a protocol when any of its cities does.
        public IEnumerable<string> Protocols => Cities.SelectMany(c => c.Protocols).Distinct(StringComparer.OrdinalIgnoreCase);

        public bool Supports(ProtocolInfo? protocol) => Cities.Any(c => c.Supports(protocol));

        /// <summary>
        /// The lowest latency among the servers that carry the protocol; 0 when none does.
        /// </summary>
        public int LatencyFor(ProtocolInfo? protocol) =>
            Cities.Where(c => c.Supports(protocol)).Select(c => c.Latency).DefaultIfEmpty(0).Min();
    }

    public sealed class CityInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        [JsonProperty("slug")]
        public string Slug { get; set; } = string.Empty;

        [JsonProperty("obfuscated")]
        public bool IsObfuscated { get; set; }

        [JsonProperty("p2p")]
        public bool IsP2P { get; set; }

        [JsonProperty("qr")]
        public bool IsQuantumResistant { get; set; }

        [JsonProperty("tor")]
        public bool IsTor { get; set; }

        [JsonProperty("virtual")]
        public bool IsVirtual { get; set; }

        [JsonProperty("protocols")]
        public List<string> Protocols { get; set; } = new List<string>();

        [JsonProperty("servers")]
        public List<ServerInfo> Servers { get; set; } = new List<ServerInfo>();

        [JsonIgnore]
        public CountryInfo Country { get; set; } = null!;

        /// <summary>
        /// A null protocol (automatic) is carried by any city with a server.
        /// </summary>
        public bool Supports(ProtocolInfo? protocol) =>
            Servers.Count > 0 && (protocol == null || Protocols.Contains(protocol.Slug, StringComparer.OrdinalIgnoreCase));

        public int Latency => Servers.Select(s => s.Latency).DefaultIfEmpty(0).Min();
    }

    public sealed class ServerInfo
    {
        [JsonProperty("ip")]
        public string Ip { get; set; } = string.Empty;

        [JsonProperty("latency")]
        public int Latency { get; set; }
    }
}
