using Avalonia.Headless.XUnit;
using CynoVel.Provisioner.Gui.ViewModels;
using Xunit;

namespace CynoVel.Provisioner.Tests;

public class MainWindowViewModelTests
{
    private static MainWindowViewModel Form(string code = "5S677Q", string password = "Admin01") => new()
    {
        BackendUrl = StandIns.BackendUrl,
        RouterIp = StandIns.RouterIp,
        Code = code,
        AdminPassword = password
    };

    [AvaloniaFact]
    public async Task InputChecks_LabelPasswordForTheResetFirst_ThenTheCode()
    {
        // A single space counts as a blank code and Form sets no label password, so both input
        // checks fail; the first error shows that the factory-reset check runs before the code
        // check.
        var vm = Form(code: " ");
        vm.FactoryReset = true;

        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.True(vm.IsError);
        Assert.Equal("Para restaurar de fábrica, informe a senha que está na etiqueta do aparelho.", vm.ErrorMessage);

        // BackToInput returns to the form so Activate can run again; with the reset turned off,
        // only the blank code is left to report.
        vm.BackToInputCommand.Execute(null);
        vm.FactoryReset = false;
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.True(vm.IsError);
        Assert.Equal("Informe o código de ativação do painel.", vm.ErrorMessage);
        // No status lines means the input checks stop the run before any step reports progress.
        Assert.Empty(vm.StatusLines);
    }

    [AvaloniaFact]
    public async Task ActivationWithVpn_EndsOnTheSuccessScreenWithTheTunnelIp()
    {
        // Only one radio MAC is set, so the panel's radioMacs[0] can be checked against exactly
        // this value.
        await using var standIns = await StandIns.StartAsync("--Router:RadioMacs=00:1E:42:3A:5B:02");
        var vm = Form();

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.IsSuccess, vm.ErrorMessage);
        Assert.True(vm.AllGood);
        Assert.Equal("10.66.0.2", vm.TunnelIp);
        Assert.Equal("Telemetria ativada (com CPU e memória).", vm.StatusLines[^1].Message);
        var device = await standIns.PanelDeviceAsync();
        // The panel stores the admin password the router was logged in with, because Form sets no
        // new password.
        Assert.Equal("Admin01", device.GetProperty("apiPassword").GetString());
        Assert.Equal("00:1E:42:3A:5B:02", device.GetProperty("radioMacs")[0].GetString());
        var router = await standIns.RouterStateAsync();
        var config = router.GetProperty("Config");
        // Config is keyed by the RutOS path of each list, and each list holds sections with their
        // options.
        Assert.Equal("10.66.0.2", config.GetProperty("wireguard/config")[0].GetProperty("addresses")[0].GetString());
        Assert.Equal("127.0.0.1", config.GetProperty("wireguard/vero_wg/peers/config")[0].GetProperty("endpoint_host").GetString());
        Assert.Equal("vero_wg", config.GetProperty("firewall/zones/config")[0].GetProperty("network")[0].GetString());
        Assert.True(router.GetProperty("HotspotInstalled").GetBoolean());
        Assert.Equal("1", config.GetProperty("data_to_server/collections/config")[0].GetProperty("enabled").GetString());
        Assert.Contains(config.GetProperty("data_to_server/data/config").EnumerateArray(), i => i.TryGetProperty("lua_script", out _));
    }

    [AvaloniaFact]
    public async Task NoInternetWithoutSim_HotspotPendingAndLuaRefused_StillEndOnTheSuccessScreen()
    {
        // Without internet the Hotspot step retries the package list five times, 15 s apart.
        await using var standIns = await StandIns.StartAsync("--Router:Internet=false", "--Router:Sim=false", "--Router:AcceptLua=false");
        var vm = Form();

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.IsSuccess, vm.ErrorMessage);
        // The run still reaches the success screen, but AllGood is false because it ends with
        // warnings.
        Assert.False(vm.AllGood);
        Assert.Equal("O roteador não tem internet: o chip (SIM) não está no aparelho.", vm.NoInternetWarning);
        Assert.StartsWith("O pacote de Hotspot não foi instalado porque o roteador está sem internet", vm.HotspotWarning);
        // AcceptLua=false makes the script upload answer 422, and the run carries on with plain
        // telemetry.
        Assert.Equal("Telemetria ativada. Este modelo não aceitou o complemento de CPU e memória.", vm.StatusLines[^1].Message);
        var inputs = (await standIns.RouterStateAsync()).GetProperty("Config").GetProperty("data_to_server/data/config");
        // After the refused upload, no input with plugin "lua" remains in the router's config.
        Assert.DoesNotContain(inputs.EnumerateArray(), i => i.TryGetProperty("plugin", out var p) && p.GetString() == "lua");
    }

    [AvaloniaTheory]
    [InlineData("RUTX11_R_00.07.20.1", "O roteador está no firmware RUTX11_R_00.07.20.1 e a versão homologada é RUTX11_R_00.07.22.4.", true)]
    [InlineData("RUT241_R_00.07.22.4", "O painel não tem firmware homologado para esta linha (RUT241_R_00.07.22.4).", false)]
    public async Task FirmwareGate_StopsBeforeAnyChange(string firmware, string error, bool offersDownload)
    {
        await using var standIns = await StandIns.StartAsync("--Router:Firmware=" + firmware);
        var vm = Form();

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.True(vm.IsError);
        Assert.StartsWith(error, vm.ErrorMessage);
        Assert.Equal(offersDownload, vm.HasFirmwareFallback);
        if (offersDownload)
            Assert.Equal(StandIns.BackendUrl + "/firmware/RUTX11_R_00.07.22.4_WEBUI.bin", vm.FirmwareUrl);
        // An empty Config shows that the firmware check stops the run before anything is written
        // to the router.
        Assert.Empty((await standIns.RouterStateAsync()).GetProperty("Config").EnumerateObject());
    }

    [AvaloniaFact]
    public async Task Failures_EndOnTheErrorScreenWithTheLinesDone_AndResetKeepsTheRouterIp()
    {
        await using var standIns = await StandIns.StartAsync("--Router:HotspotInstalled=true");
        var vm = Form(password: "errada");

        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.True(vm.IsError);
        Assert.Equal("Login no roteador falhou — verifique IP e senha de admin.", vm.ErrorMessage);
        // The second status line shows that the router was found before the login failed.
        Assert.Equal("Roteador Teltonika encontrado.", vm.StatusLines[1].Message);

        vm.BackToInputCommand.Execute(null);
        (vm.AdminPassword, vm.Code) = ("Admin01", "ZZZZZZ");
        // ZZZZZZ is not among the panel's codes, so enrolment gets a 404 whose error text goes to
        // the screen as is.
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.True(vm.IsError);
        Assert.Equal("Código de ativação inválido.", vm.ErrorMessage);
        // The enrolment line sits just before the last line, so the router steps ran and the
        // failure came from the panel.
        Assert.Equal("Registrando no cynoVel...", vm.StatusLines[^2].Message);

        // Reset clears the code and the password but keeps RouterIp, as the next assertion checks.
        vm.ResetCommand.Execute(null);
        Assert.True(vm.IsInput);
        Assert.Equal(("", "", StandIns.RouterIp), (vm.Code, vm.AdminPassword, vm.RouterIp));
        Assert.Empty(vm.StatusLines);
    }
}
