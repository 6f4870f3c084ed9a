using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using CynoVel.Provisioner.Core;
using CynoVel.Provisioner.Gui;
using Microsoft.AspNetCore.Builder;
using Stubs;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(CynoVel.Provisioner.Tests.StandIns))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CynoVel.Provisioner.Tests;

/// <summary>The router and panel stand-ins hosted in the test, on ports of their own.</summary>
public sealed class StandIns : IAsyncDisposable
{
    public const string RouterIp = "127.0.0.1:18443";
    public const string BackendUrl = "http://127.0.0.1:15080";

    private static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
    private readonly WebApplication _router, _panel;

    private StandIns(string[] args) => (_router, _panel) = (RouterStandIn.Build(args), PanelStandIn.Build(args));

    // The reset router is looked for at the stand-in's second address, never at the real one.
    [ModuleInitializer]
    internal static void PointFactoryAddressAtStandIn()
        => Environment.SetEnvironmentVariable("PROVISIONER_FACTORY_IP", "127.0.0.2:18443");

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static async Task<StandIns> StartAsync(params string[] settings)
    {
        var standIns = new StandIns(["--Router:Urls=https://127.0.0.1:18443;https://127.0.0.2:18443", "--Panel:Url=" + BackendUrl, .. settings]);
        await standIns._router.StartAsync();
        await standIns._panel.StartAsync();
        return standIns;
    }

    public static ProvisionInput Input(string code = "5S677Q", string password = "Admin01", string? newPassword = null, bool usesVpn = true)
        => new(BackendUrl, code, RouterIp, "admin", password, newPassword, false, "", true, usesVpn);

    public async Task<JsonElement> RouterStateAsync() => await Http.GetFromJsonAsync<JsonElement>($"https://{RouterIp}/stand-in/state");

    /// <summary>
    /// Takes the first device the panel lists and returns its "request" object; an empty list makes
    /// the index throw.
    /// </summary>
    public async Task<JsonElement> PanelDeviceAsync() => (await Http.GetFromJsonAsync<JsonElement>(BackendUrl + "/api/provisioner/devices"))[0].GetProperty("request");

    public async ValueTask DisposeAsync()
    {
        await _router.DisposeAsync();
        await _panel.DisposeAsync();
    }
}

/// <summary>Progress that keeps every line in order, as the window shows them.</summary>
public sealed class Lines : List<ProvisionProgress>, IProgress<ProvisionProgress>
{
    /// <summary>
    /// Adds each report synchronously, so the entries keep the order in which Report was called.
    /// </summary>
    public void Report(ProvisionProgress value) => Add(value);
}
