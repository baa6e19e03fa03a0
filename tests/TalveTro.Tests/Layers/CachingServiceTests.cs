using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TalveTro.Core.Interfaces;
using TalveTro.Service.Services;
using Xunit;

namespace TalveTro.Tests.Layers;

public class CachingServiceTests
{
    private sealed class Urls : IOAuth2BaseURLProvider
    {
        public string OAuth2BaseURL { get; init; }
        public string ApiBaseURL { get; init; }
        public string ClientId => "test";
        public string RedirectURL => "vpn://home/";
    }

    [Fact]
    public async Task Content_IsServedFromTheCache_WhenTheServerIsGone()
    {
        TalveTro.Service.Helper.Common.AppDataFolder = Path.Combine(Path.GetTempPath(), "talvetro-cache-" + Guid.NewGuid().ToString("N"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}/";

        var server = new HttpListener();
        server.Prefixes.Add(baseUrl);
        server.Start();
        var serving = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = await server.GetContextAsync(); } catch { return; }
                bool known = context.Request.Url!.AbsolutePath == "/content/remoteconfig";
                context.Response.StatusCode = known ? 200 : 404;
                if (known) await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"flag\":true}"));
                context.Response.Close();
            }
        });

        var service = new CachingService(new Urls { ApiBaseURL = baseUrl, OAuth2BaseURL = baseUrl });
        service.Initialize();
        server.Stop();
        await serving;

        Assert.Equal("{\"flag\":true}", service.GetContent("remoteconfig"));
        Assert.Equal(string.Empty, service.GetContent("setup-other-devices"));
    }
}
