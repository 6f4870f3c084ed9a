/*
 * Runs a full router activation. RunAsync drives a RutosClient against the router on the local
 * network and an AlvenoClient against the backend, reporting each step through IProgress and
 * returning a ProvisionOutcome. The steps run in a fixed order: detect, log in, read identity and
 * connectivity, check firmware, optionally factory reset, settle the password, prepare the
 * hotspot, generate keys, enroll, then apply VPN and telemetry. The RutosClient session is shared
 * across all steps, so every password change is followed by a new login before the next call.
 * Failures are turned into an unsuccessful outcome instead of escaping the method.
 */
namespace CynoVel.Provisioner.Core;

/// <summary>
/// Success is true only on the final return; TunnelIp is filled only in VPN mode; Firmware is set
/// only on a firmware mismatch; the two warnings describe problems that did not stop the
/// activation.
/// </summary>
public record ProvisionOutcome(
    bool Success,
    string? TunnelIp,
    string? Error,
    FirmwareFallback? Firmware = null,
    string? NoInternetWarning = null,
    string? HotspotWarning = null);

/// <summary>
/// Orquestra a ativação: detecta, autentica no RUTOS com as credenciais locais,
/// obtém as chaves WG pelo próprio roteador, registra no servidor e aplica a configuração.
/// </summary>
public class ProvisioningService
{
    public async Task<ProvisionOutcome> RunAsync(
        ProvisionInput input, IProgress<ProvisionProgress> progress, CancellationToken ct = default)
    {
        // Local helpers that wrap each message in a ProvisionProgress with the matching level.
        void Info(string m) => progress.Report(new ProvisionProgress(ProgressLevel.Info, m));
        void Ok(string m) => progress.Report(new ProvisionProgress(ProgressLevel.Success, m));

        try
        {
            // Detectar
            Info("Detectando o roteador na rede...");
            var rutos = new RutosClient(input.RouterIp);
            // Nothing is logged in or changed when the probe fails; the run ends here with a
            // ProvisionException.
            if (!await rutos.ProbeAsync())
                throw new ProvisionException($"Não encontrei um roteador Teltonika em {input.RouterIp}. Confira o IP e se você está na mesma rede.");
            Ok("Roteador Teltonika encontrado.");
            ct.ThrowIfCancellationRequested();

            // Autenticar (local) + identidade
            Info("Autenticando no roteador (local)...");
            await rutos.LoginAsync(input.AdminUser, input.AdminPassword);
            Ok("Autenticado — a senha não sai da sua rede.");
            ct.ThrowIfCancellationRequested();

            Info("Lendo identidade do equipamento...");
            var identity = await rutos.ReadIdentityAsync();
            Ok($"Serial {identity.SerialNumber} · MAC {identity.MacAddress}");
            ct.ThrowIfCancellationRequested();

            // Conectividade básica do roteador — internet não é requisito para ativar.
            Info("Conferindo se o roteador tem internet...");
            // The result decides only a warning here, but HasInternet is read again later to pick
            // the hotspot failure message.
            var connectivity = await rutos.ReadConnectivityAsync();
            string? noInternetWarning = null;
            if (connectivity.HasInternet)
                Ok("O roteador está conectado à internet.");
            else
            {
                // Without a Reason the warning is the short sentence; with one, the reason is
                // appended after a colon.
                noInternetWarning = connectivity.Reason is null
                    ? "O roteador não tem internet."
                    : $"O roteador não tem internet: {connectivity.Reason}.";
                progress.Report(new ProvisionProgress(ProgressLevel.Error,
                    noInternetWarning + " A ativação continua, mas ele só vai aparecer online no painel depois que tiver conexão."));
            }

            var alveno = new AlvenoClient(input.BackendUrl);

            // Firmware do aparelho vs. versão homologada no painel. Exato obrigatório:
            // divergência bloqueia ANTES de qualquer alteração.
            ct.ThrowIfCancellationRequested();
            Info("Conferindo a versão do firmware...");
            var currentFw = await rutos.GetFirmwareVersionAsync(); // ex.: RUTAX08_R_00.07.22.4
            var model = currentFw.Contains("_R_") ? currentFw.Split("_R_")[0] : "";
            var pin = string.IsNullOrEmpty(model) ? null : await alveno.GetFirmwarePinAsync(model);
            if (pin is null)
                throw new ProvisionException($"O painel não tem firmware homologado para esta linha ({currentFw}). Avise o suporte.");
            // The router's version must equal the pinned version apart from letter case. On a
            // mismatch the fallback carries the file name after the URL's last '/', e.g.
            // "a/b/fw.bin" gives "fw.bin"; with no '/', LastIndexOf returns -1, the slice starts
            // at 0 and the whole URL is used.
            if (!string.Equals(pin.Version, currentFw, StringComparison.OrdinalIgnoreCase))
                throw new FirmwareProvisionException(
                    $"O roteador está no firmware {currentFw} e a versão homologada é {pin.Version}. " +
                    "Grave a versão certa antes de ativar.",
                    new FirmwareFallback(pin.Version, pin.Url[(pin.Url.LastIndexOf('/') + 1)..], pin.Url));
            Ok($"Firmware na versão homologada ({currentFw}).");

            // Reset de fábrica no início da ativação (antes de qualquer configuração).
            if (input.FactoryReset)
            {
                ct.ThrowIfCancellationRequested();
                Info("Restaurando o roteador para o padrão de fábrica (ele vai reiniciar)...");
                // Runs only after the firmware check has passed and before any password or
                // configuration step. The reset's own step messages are forwarded as Info
                // progress.
                await rutos.FactoryResetAsync(input.AdminUser, input.FactoryPassword, m => Info(m), ct);
                Ok("Roteador restaurado e no ar de novo.");
            }

            ct.ThrowIfCancellationRequested();

            // Senha do root: troca ANTES de gerar chaves ou registrar, para o painel
            // guardar a senha já definitiva. Com o primeiro acesso pendente, conclui-o
            // definindo a senha; se não for aceito, volta a entrar com a senha atual e
            // segue pela troca de senha comum.
            bool wantsNewPassword = !string.IsNullOrWhiteSpace(input.NewPassword) && input.NewPassword != input.AdminPassword;
            // Becomes the password that the first-login step will set. It falls back to the
            // current password when no distinct new one was given.
            string targetPassword = wantsNewPassword ? input.NewPassword! : input.AdminPassword;
            bool firstLoginDone = false;
            // A value of "1" means the router is still waiting for its first-access password.
            if (await rutos.GetFirstLoginAsync() == "1")
            {
                Info("Concluindo o primeiro acesso e definindo a senha...");
                try
                {
                    // Sets the password and logs in again with it. firstLoginDone is set only if
                    // both calls succeed, so a failure in either one leaves it false.
                    await rutos.ChangePasswordFirstLoginAsync(targetPassword);
                    // Entra de novo com a senha definida para seguir operando.
                    await rutos.LoginAsync(input.AdminUser, targetPassword);
                    firstLoginDone = true;
                    Ok("Senha definida — primeiro acesso concluído (a WebUI não vai mais pedir troca).");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch
                {
                    // After any non-cancellation failure, logs back in with the original password.
                    // The ordinary password-change branch below then runs if a new password is
                    // wanted.
                    await rutos.LoginAsync(input.AdminUser, input.AdminPassword);
                    Info("O primeiro acesso não foi aceito; seguindo pela troca de senha comum...");
                }
            }

            // Ends up as the password the router accepts at this point, and it is sent to the
            // backend as ApiPassword.
            string adminPassword;
            if (firstLoginDone)
            {
                adminPassword = targetPassword;
            }
            else if (wantsNewPassword)
            {
                Info("Definindo a nova senha do roteador...");
                await rutos.SetAdminPasswordAsync(input.AdminPassword, input.NewPassword!);
                await rutos.LoginAsync(input.AdminUser, input.NewPassword!);
                adminPassword = input.NewPassword!;
                Ok("Nova senha definida.");
            }
            else
            {
                adminPassword = input.AdminPassword;
            }

            // Hotspot preparado na ativação (sessão já na senha final). Falha na
            // instalação não falha a ativação — fica como aviso.
            ct.ThrowIfCancellationRequested();
            Info("Preparando o Hotspot no roteador...");
            // Runs after the password is settled so it uses the final session. A false result only
            // produces a warning and does not stop the activation.
            var (hotspotReady, hotspotDetail) = await rutos.EnsureHotspotAsync(m => Info(m), ct);
            string? hotspotWarning = null;
            if (hotspotReady)
            {
                Ok("Hotspot pronto para ser ligado pelo painel.");
            }
            else
            {
                // Uses the earlier connectivity result to choose between showing the installer's
                // detail and explaining that the package could not be downloaded.
                hotspotWarning = connectivity.HasInternet
                    ? $"O pacote de Hotspot não foi instalado: {hotspotDetail} O painel tenta de novo quando você ligar o portal."
                    : "O pacote de Hotspot não foi instalado porque o roteador está sem internet — ele baixa o pacote da Teltonika.";
                progress.Report(new ProvisionProgress(ProgressLevel.Error, hotspotWarning));
            }

            // Chaves WG geradas pelo próprio roteador
            WireGuardKeyPair? keys = null;
            // Keys exist only in VPN mode; their public key goes into enrollment and the pair is
            // reused when the tunnel is applied.
            if (input.UsesVpn)
            {
                Info("Gerando chaves de VPN no roteador...");
                keys = await rutos.GenerateWgKeysAsync();
                Ok("Chaves geradas nativamente pelo roteador.");
            }

            ct.ThrowIfCancellationRequested();

            // Registrar no painel
            Info("Registrando no cynoVel...");
            var macs = await rutos.ReadRadioMacsAsync();
            // In VPN mode the LAN IP is left null and the public key is sent. Without VPN,
            // WgPublicKey is null and the router IP is sent so the panel can reach the router
            // directly.
            var enroll = await alveno.EnrollAsync(new EnrollRequest
            {
                Code = input.Code,
                MacAddress = identity.MacAddress,
                SerialNumber = identity.SerialNumber,
                Model = identity.Model,
                Vendor = "Teltonika",
                WgPublicKey = keys?.PublicKey,
                LanIpAddress = input.UsesVpn ? null : input.RouterIp,
                ApiUsername = input.AdminUser,
                ApiPassword = adminPassword,
                RadioMacs = macs
            });
            Ok("Aprovado pelo servidor.");

            // The server's reply must match the chosen mode. Both mismatches stop the run before
            // any VPN or telemetry change is made on the router.
            if (input.UsesVpn && enroll.Wireguard is null)
                throw new ProvisionException("O servidor não retornou a configuração de VPN. Verifique a chave do servidor no backend.");
            if (!input.UsesVpn && enroll.Wireguard is not null)
                throw new ProvisionException("O servidor devolveu configuração de VPN numa instalação sem túnel. Confira a edição do servidor.");

            string? tunnelAddress = null;
            if (input.UsesVpn)
            {
                var wg = enroll.Wireguard!;
                ct.ThrowIfCancellationRequested();

                // Aplicar VPN
                Info("Configurando o túnel VPN no roteador...");
                // The generated keys are used together with the server-issued WireGuard settings.
                // tunnelAddress is set only after this call succeeds.
                await rutos.ApplyVpnAsync(wg, keys!);
                Ok($"Túnel VPN ativado ({wg.Address}).");
                tunnelAddress = wg.Address;
            }
            else
            {
                Ok($"Sem túnel — o painel alcança este equipamento direto em {input.RouterIp}.");
            }

            ct.ThrowIfCancellationRequested();

            // Telemetria MQTT
            Info(input.UsesVpn ? "Configurando telemetria (pelo túnel)..." : "Configurando telemetria...");
            // The MQTT settings come from the enrollment reply. SystemPluginInstalled is read
            // after this call to choose the success text.
            await rutos.ApplyMonitoringAsync(enroll.Mqtt);
            Ok(rutos.SystemPluginInstalled
                ? "Telemetria ativada (com CPU e memória)."
                : "Telemetria ativada. Este modelo não aceitou o complemento de CPU e memória.");

            // The warnings collected earlier go into the successful outcome; the error and
            // firmware fields stay null.
            return new ProvisionOutcome(true, tunnelAddress, default, default, noInternetWarning, hotspotWarning);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This catch comes first and applies only when the caller's token was cancelled, so
            // that case returns "Cancelado." without a progress report.
            return new ProvisionOutcome(false, default, "Cancelado.");
        }
        catch (OperationCanceledException)
        {
            // Timeout de rede (HTTP/SSH): basta rodar de novo com o mesmo código.
            progress.Report(new ProvisionProgress(ProgressLevel.Error,
                "O roteador demorou demais para responder. Confira se ele continua acessível na rede e rode de novo com o mesmo código."));
            // Any other cancellation exception is treated as a network timeout; the same text is
            // both reported and returned.
            return new ProvisionOutcome(false, default,
                "O roteador demorou demais para responder. Confira se ele continua acessível na rede e rode de novo com o mesmo código.");
        }
        catch (FirmwareProvisionException ex)
        {
            // Handled ahead of the generic ProvisionException catch so the firmware download
            // information reaches the outcome.
            progress.Report(new ProvisionProgress(ProgressLevel.Error, ex.Message));
            return new ProvisionOutcome(false, default, ex.Message, ex.Fallback);
        }
        catch (ProvisionException ex)
        {
            progress.Report(new ProvisionProgress(ProgressLevel.Error, ex.Message));
            return new ProvisionOutcome(false, default, ex.Message);
        }
        catch (Exception ex)
        {
            // The progress message gets the "unexpected error" prefix, while the outcome keeps
            // only the raw exception message.
            progress.Report(new ProvisionProgress(ProgressLevel.Error, $"Erro inesperado: {ex.Message}"));
            return new ProvisionOutcome(false, default, ex.Message);
        }
    }
}
