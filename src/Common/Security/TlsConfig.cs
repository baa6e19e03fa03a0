/*
 * Sets process-wide ServicePointManager defaults: TLS 1.2, plus the flag that its warning calls
 * TLS 1.3 where the runtime accepts it. It also turns off the Expect: 100-continue handshake and
 * sets at least 20 connections per host. If any step fails, it falls back to TLS 1.2 alone.
 */
using System;
using System.Net;
using TalveTro.Common.Logging;

namespace TalveTro.Common.Security
{
    public static class TlsConfig
    {
        public static void EnforceModernTls()
        {
            try
            {
                // Assignment replaces rather than adds, so any protocols enabled earlier are
                // switched off.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                try { ServicePointManager.SecurityProtocol |= (SecurityProtocolType)12288; }
                catch (Exception ex) { DiagnosticLog.Warning(ex, "TLS 1.3 flag not supported on this OS"); }

                ServicePointManager.Expect100Continue = false;
                ServicePointManager.DefaultConnectionLimit =
                    Math.Max(ServicePointManager.DefaultConnectionLimit, 20);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning(ex, "EnforceModernTls primary path failed; falling back to TLS 1.2 only");
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
                catch (Exception ex2) { DiagnosticLog.Warning(ex2, "TLS 1.2 fallback also failed"); }
            }
        }
    }
}
