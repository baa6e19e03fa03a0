using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TalveTro.Common.Configuration;
using TalveTro.Core.Factory;
using TalveTro.Core.Interfaces;
using TalveTro.Descifrar;
using TalveTro.Service.Services;
using Xunit;

// The tests share process-wide settings (Service.Helper.Common's data folder and version), so
// their classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveTro.Tests.Api;

/// <summary>
/// Runs the built stand-in server (stubs/TalveTro.Api.Stub) on a free loopback port, with the
/// codec keys of the test seed, and signs accounts in through the app's own client code.
/// </summary>
public sealed class ApiServerFixture : IDisposable, IOAuth2BaseURLProvider, IBrowserLauncher
{
    private readonly Process _server;
    private string _openedUrl;

    public ApiServerFixture()
    {
        LocalAppSettings.EnsureLoaded();
        var outDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));  // tests/TalveTro.Tests/bin/<Config>/net10.0
        var dll = Path.Combine(outDir.FullName, "../../../../../stubs/TalveTro.Api.Stub/bin", outDir.Parent!.Name, "net10.0/TalveTro.Api.Stub.dll");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseURL = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            $"\"{Path.GetFullPath(dll)}\" --urls {BaseURL.TrimEnd('/')} --HardMedication {LocalAppSettings.HardMedication}" +
            $" --StrongMedication1 {LocalAppSettings.StrongMedication1} --StrongMedication2 {LocalAppSettings.StrongMedication2}")
        { UseShellExecute = false })!;
        for (var i = 0; i < 150 && !Http.GetAsync(BaseURL + "content/remoteconfig").ContinueWith(t => t.IsCompletedSuccessfully).Result; i++)
        {
            Thread.Sleep(100);
        }
        Manager = new AunthenticationManagerFactory().GetAuthenticationManager(this, this);
        Dialer = new DialerToServerService(this, new AunthenticationManagerFactory(), this);
    }

    public HttpClient Http { get; } = new(new HttpClientHandler { AllowAutoRedirect = false });
    public IAuthenticationManager Manager { get; }
    public DialerToServerService Dialer { get; }

    public string BaseURL { get; }
    string IOAuth2BaseURLProvider.OAuth2BaseURL => BaseURL;
    string IOAuth2BaseURLProvider.ApiBaseURL => BaseURL;
    string IOAuth2BaseURLProvider.ClientId => "talvetro-windows";
    string IOAuth2BaseURLProvider.RedirectURL => "vpn://home/";
    void IBrowserLauncher.OpenURL(string url, bool isCloseable) => _openedUrl = url;

    /// <summary>
    /// The sign-in as the app runs it: the page opened by the manager, the form posted (as the
    /// user would), the code from the redirect traded for the grant code and the tokens.
    /// Returns the redirect's code, or null when the server refused the account.
    /// </summary>
    public async Task<string> SignIn(string email, string password)
    {
        Manager.InitiateAccessTokenRequest();
        var page = await Http.GetStringAsync(_openedUrl);
        var form = new System.Collections.Generic.Dictionary<string, string> { ["email"] = email, ["password"] = password };
        foreach (Match m in Regex.Matches(page, "name=\"(\\w+)\" value=\"([^\"]*)\""))
        {
            form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
        }
        var response = await Http.PostAsync(BaseURL + "oauth/authorize", new FormUrlEncodedContent(form));
        var location = response.Headers.Location?.OriginalString;
        if (location == null)
        {
            return null;
        }
        var signedIn = await Http.GetStringAsync(BaseURL + location.TrimStart('/'));
        var code = Regex.Match(signedIn, "href=\"vpn://home/\\?code=(\\w+)").Groups[1].Value;
        var dto = await Manager.GetAuthTokenFromCode(code);
        await Manager.GenerateAccessToken(DiseaseHelper.CureHardly(dto.AuthCode.Code));
        return code;
    }

    public void Dispose()
    {
        if (!_server.HasExited)
        {
            _server.Kill();
        }
        _server.Dispose();
    }
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiServerFixture>
{
}
