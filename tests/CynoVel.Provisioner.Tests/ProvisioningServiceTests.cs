using CynoVel.Provisioner.Core;
using Xunit;

namespace CynoVel.Provisioner.Tests;

public class ProvisioningServiceTests
{
    private static readonly ProvisioningService Service = new();

    [Fact]
    public async Task RouterNotFound_EndsWithItsMessageAndTheLinesDone()
    {
        var lines = new Lines();
        var outcome = await Service.RunAsync(StandIns.Input() with { RouterIp = "127.0.0.1:1" }, lines);

        Assert.False(outcome.Success);
        Assert.StartsWith("Não encontrei um roteador Teltonika em 127.0.0.1:1.", outcome.Error);
        // The run ends on exactly two lines: the Info of the search, then the Error.
        Assert.Equal([ProgressLevel.Info, ProgressLevel.Error], lines.Select(l => l.Level));
    }

    [Fact]
    public async Task RouterAnsweringWithAnotherCertificateMidSession_IsRefused()
    {
        var rutos = new RutosClient(StandIns.RouterIp);
        await using (await StandIns.StartAsync())
            Assert.True(await rutos.ProbeAsync());
        await using var sameAddressOtherCertificate = await StandIns.StartAsync();

        // Login to the same address now fails with HttpRequestException, because the client
        // refuses the changed certificate.
        await Assert.ThrowsAsync<HttpRequestException>(() => rutos.LoginAsync("admin", "Admin01"));
    }

    [Fact]
    public async Task FactoryReset_ComesBackAtTheFactoryAddressAndCompletesTheFirstLogin()
    {
        // The router starts on Antiga1; the reset puts it back on the label password Etiqueta9
        // with first login pending.
        await using var standIns = await StandIns.StartAsync("--Router:Password=Antiga1", "--Router:LabelPassword=Etiqueta9");
        var lines = new Lines();
        // Final01 is the password the service must set in the first login after the reset.
        var input = StandIns.Input(password: "Antiga1", newPassword: "Final01") with { FactoryReset = true, FactoryPassword = "Etiqueta9" };

        var outcome = await Service.RunAsync(input, lines);

        Assert.True(outcome.Success, outcome.Error);
        Assert.Contains(lines, l => l.Message == "O roteador voltou no endereço de fábrica (127.0.0.2:18443).");
        Assert.Contains(lines, l => l.Message.StartsWith("Senha definida — primeiro acesso concluído"));
        var router = await standIns.RouterStateAsync();
        // The router ends on the new password with first login done, and the panel stores that
        // same password.
        Assert.Equal("Final01", router.GetProperty("Password").GetString());
        Assert.False(router.GetProperty("FirstLogin").GetBoolean());
        Assert.Equal("Final01", (await standIns.PanelDeviceAsync()).GetProperty("apiPassword").GetString());
    }

    [Fact]
    public async Task NewPassword_GoesThroughTheUsersConfigAndToThePanel()
    {
        await using var standIns = await StandIns.StartAsync("--Router:HotspotInstalled=true");

        // With no reset, the new password has to go through the users config, which demands the
        // current password.
        var outcome = await Service.RunAsync(StandIns.Input(newPassword: "Nova2024"), new Lines());

        Assert.True(outcome.Success, outcome.Error);
        Assert.Equal("Nova2024", (await standIns.RouterStateAsync()).GetProperty("Password").GetString());
        Assert.Equal("Nova2024", (await standIns.PanelDeviceAsync()).GetProperty("apiPassword").GetString());
    }

    [Fact]
    public async Task WithoutVpn_RegistersTheLanIpAndSetsNoTunnel()
    {
        // The panel sends no tunnel (Vpn=false) and the input asks for none, so the two agree.
        await using var standIns = await StandIns.StartAsync("--Router:HotspotInstalled=true", "--Panel:Vpn=false");

        var outcome = await Service.RunAsync(StandIns.Input(usesVpn: false), new Lines());

        Assert.True(outcome.Success, outcome.Error);
        Assert.Null(outcome.TunnelIp);
        var device = await standIns.PanelDeviceAsync();
        // Without a tunnel the panel is given the router's LAN IP instead of a WireGuard public
        // key.
        Assert.Equal(StandIns.RouterIp, device.GetProperty("lanIpAddress").GetString());
        Assert.Null(device.GetProperty("wgPublicKey").GetString());
        // No wireguard/config list means no tunnel interface was created on the router.
        Assert.False((await standIns.RouterStateAsync()).GetProperty("Config").TryGetProperty("wireguard/config", out _));
    }

    /// <summary>
    /// Each case has the panel disagree with the input: one is missing the tunnel, the other sends
    /// one that was not asked for.
    /// </summary>
    [Theory]
    [InlineData(true, "false", "O servidor não retornou a configuração de VPN.")]
    [InlineData(false, "true", "O servidor devolveu configuração de VPN numa instalação sem túnel.")]
    public async Task PanelAnswerThatDisagreesWithTheVpnChoice_IsAnError(bool usesVpn, string panelVpn, string error)
    {
        await using var standIns = await StandIns.StartAsync("--Router:HotspotInstalled=true", "--Panel:Vpn=" + panelVpn);

        var outcome = await Service.RunAsync(StandIns.Input(usesVpn: usesVpn), new Lines());

        Assert.False(outcome.Success);
        Assert.StartsWith(error, outcome.Error);
    }

    [Fact]
    public async Task CancelledToken_EndsInCancelado()
    {
        await using var standIns = await StandIns.StartAsync();

        // The token is already cancelled when the run starts.
        var outcome = await Service.RunAsync(StandIns.Input(), new Lines(), new CancellationToken(true));

        // Comparing whole records checks that the outcome has failed, has nothing in its second
        // member and reads "Cancelado.".
        Assert.Equal(new ProvisionOutcome(false, null, "Cancelado."), outcome);
    }

    [Fact]
    public async Task TokenThatExpiresMidRun_IsRenewedAndTheRunSucceeds()
    {
        // The Hotspot install waits 8 s before its check, so a 3 s token expires in the middle.
        await using var standIns = await StandIns.StartAsync("--Router:TokenSeconds=3");

        var outcome = await Service.RunAsync(StandIns.Input(), new Lines());

        Assert.True(outcome.Success, outcome.Error);
        // No Hotspot warning shows that the install finished even though it ran across the expiry.
        Assert.Null(outcome.HotspotWarning);
    }

    [Fact]
    public async Task NoInternetWithTheSimIn_BlamesTheModemState()
    {
        await using var standIns = await StandIns.StartAsync("--Router:Internet=false", "--Router:HotspotInstalled=true");

        var outcome = await Service.RunAsync(StandIns.Input(), new Lines());

        Assert.True(outcome.Success, outcome.Error);
        // The warning blames the modem and gives its state in lower case.
        Assert.Equal("O roteador não tem internet: o modem está disconnected (confira o chip e o APN).", outcome.NoInternetWarning);
    }
}
