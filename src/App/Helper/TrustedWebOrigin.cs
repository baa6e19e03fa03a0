/*
 * Answers two questions about a URL for web content. IsTrusted accepts only absolute HTTPS
 * addresses whose host is on TrustedHosts, is a subdomain of a listed host, or equals the host of
 * Common.AddonUrl. IsAllowedNavigation accepts about:blank or any absolute HTTPS address and does
 * not consult the list.
 */
using System;

namespace TalveTro.App.Helper
{
    internal static class TrustedWebOrigin
    {
        private static readonly string[] TrustedHosts = new[]
        {
            "auth.vpnprovider.example",
            "api.vpnprovider.example",
            "pvpn.vpnprovider.example",
            "www.vpnprovider.example",
            "vpnprovider.example",
        };

        public static bool IsTrusted(string sourceUri)
        {
            if (!Uri.TryCreate(sourceUri ?? string.Empty, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            // A match needs the exact host or a dot before the listed name, so a host with extra
            // letters directly in front of a listed name fails. Ports play no part because
            // Uri.Host excludes them.
            foreach (var trusted in TrustedHosts)
            {
                if (host.Equals(trusted, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + trusted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // Allow the runtime-configured addon origin.
            if (!string.IsNullOrWhiteSpace(Common.AddonUrl) &&
                Uri.TryCreate(Common.AddonUrl, UriKind.Absolute, out var addon) &&
                string.Equals(addon.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                host.Equals(addon.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null input becomes empty text, which fails parsing and is rejected.
        /// </summary>
        public static bool IsAllowedNavigation(string sourceUri)
        {
            if (string.Equals(sourceUri, "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!Uri.TryCreate(sourceUri ?? string.Empty, UriKind.Absolute, out var uri))
            {
                return false;
            }

            return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }
    }
}
