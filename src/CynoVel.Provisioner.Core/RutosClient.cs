/*
 * Public entry point of the RutOS client: login, identity and status reads, password changes,
 * monitoring, VPN, hotspot package and factory reset. LoginAsync must run first, because every
 * later call sends _token; it also saves the credentials that the transport uses to renew a
 * session. _baseUrl can change: FactoryResetAsync points it at whichever address answers after the
 * reset. The first certificate seen is pinned for the life of the client, and the pin is cleared
 * only by the reset. Probes swallow errors and return neutral values, while configuration steps
 * throw ProvisionException.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CynoVel.Provisioner.Core;

/// <summary>
/// Cliente do REST API do RutOS (padrão do firmware atual). Login em POST /api/login com
/// {username,password} → token, enviado depois como Bearer em todas as chamadas.
/// O certificado do roteador é autoassinado: o primeiro que ele apresenta fica fixado e só
/// ele é aceito depois.
/// </summary>
public partial class RutosClient
{
    private readonly HttpClient _http;
    private string _baseUrl;
    private string? _token;
    // Credenciais guardadas depois do login para, se o token expirar entre uma etapa e outra,
    // o cliente renovar a sessão sozinho e repetir a chamada — em vez de a etapa inteira
    // cair com "Authentication required" no meio do caminho.
    private string? _user;
    private string? _password;
    // Impressão SHA-256 do certificado fixado.
    private string? _certificateHash;

    private const string ResetEndpoint = "/api/firmware/actions/factory_reset";

    /// <summary>Endereço de fábrica do roteador, procurado de volta depois do reset.</summary>
    private static readonly string FactoryIp = Environment.GetEnvironmentVariable("PROVISIONER_FACTORY_IP") ?? "192.168.1.1";

    /// <summary>
    /// Keeps its previous value when ApplyMonitoringAsync throws before it reaches the Lua step.
    /// </summary>
    public bool SystemPluginInstalled { get; private set; }

    public RutosClient(string routerIp)
    {
        // A certificate passes only if its SHA-256 hash equals _certificateHash. The ??= stores
        // the first hash seen, so the first handshake always passes and fixes the pin. A null
        // certificate fails, and the chain and name errors passed to the callback are ignored.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert?.GetCertHashString(HashAlgorithmName.SHA256) is { } hash && hash == (_certificateHash ??= hash)
        };
        // The 20-second timeout covers each request, the package install included. A timed-out
        // request throws TaskCanceledException, which the reset call tolerates.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        // No trailing slash, since every path passed to the helpers begins with "/".
        _baseUrl = $"https://{routerIp}";
    }

    /// <summary>Verdadeiro se o endereço responde como um firmware RutOS atual (probe anônimo).</summary>
    public async Task<bool> ProbeAsync()
    {
        try
        {
            // Dummy credentials are posted on purpose, so a refused login is still a positive
            // answer. Connection errors, timeouts and a certificate that does not match the pin
            // all return false.
            var response = await _http.PostAsJsonAsync(_baseUrl + "/api/login",
                new { username = "__probe__", password = "__probe__" });
            var body = await response.Content.ReadAsStringAsync();
            // Any body containing a "success" key counts, whatever its value.
            return body.Contains("\"success\"");
        }
        catch { return false; }
    }

    public async Task LoginAsync(string user, string password)
    {
        var response = await _http.PostAsJsonAsync(_baseUrl + "/api/login",
            new { username = user, password });
        var doc = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Both success true and data.token are required; anything else throws ProvisionException.
        // A body that is not JSON throws from ReadFromJsonAsync instead.
        if (doc.TryGetProperty("success", out var ok) && ok.GetBoolean()
            && doc.TryGetProperty("data", out var data) && data.TryGetProperty("token", out var token))
        {
            // Credentials are saved only after a successful login, so renewal always uses the last
            // pair that worked.
            _token = token.GetString();
            _user = user;
            _password = password;
            return;
        }
        throw new ProvisionException("Login no roteador falhou — verifique IP e senha de admin.");
    }

    /// <summary>
    /// Lê o campo <c>firstlogin</c> de <c>/api/system/config</c>, que indica se a senha do
    /// equipamento ainda é a original.
    ///
    /// null = não deu para ler.</summary>
    public async Task<string?> GetFirstLoginAsync()
    {
        try
        {
            // Errors here never leave the method. When data is an object, the result is "" if
            // firstlogin is absent, while the array form returns null when no section has it.
            var doc = await RestGetAsync("/api/system/config");
            if (!doc.TryGetProperty("data", out var data))
                return null;

            // objeto com campos planos, ou lista de secções
            if (data.ValueKind == JsonValueKind.Object)
                return ReadFirstLogin(data);

            // The first section with a non-empty value wins. For example,
            // [{"x":1},{"firstlogin":true}] gives "1".
            if (data.ValueKind == JsonValueKind.Array)
                foreach (var section in data.EnumerateArray())
                {
                    var value = ReadFirstLogin(section);
                    if (value.Length > 0)
                        return value;
                }
        }
        catch
        {
            // sonda: qualquer falha de leitura é não-informação, não aborta a instalação
        }
        return null;
    }

    private static string ReadFirstLogin(JsonElement section)
    {
        if (section.ValueKind != JsonValueKind.Object)
            return "";
        if (!section.TryGetProperty("firstlogin", out var flag))
            return "";
        // Values are normalized to text: true gives "1", false gives "0", and numbers go through
        // GetInt32. A fractional number makes GetInt32 throw, which the caller's catch turns into
        // null.
        return flag.ValueKind switch
        {
            JsonValueKind.String => flag.GetString() ?? "",
            JsonValueKind.Number => flag.GetInt32().ToString(),
            JsonValueKind.True => "1",
            JsonValueKind.False => "0",
            _ => ""
        };
    }

    /// <summary>Troca a senha pela rota de primeiro login do firmware.</summary>
    public async Task ChangePasswordFirstLoginAsync(string password)
        => await RestPostAsync("/api/system/actions/change_password_firstlogin",
            new { data = new { password, confirm_password = password } });

    /// <summary>Troca a senha do usuário admin.</summary>
    public async Task SetAdminPasswordAsync(string currentPassword, string newPassword)
    {
        // The first user named admin, in any letter case, supplies the id; a row without an id
        // leaves adminId null and the method throws.
        var users = await RestGetAsync("/api/users/config");
        string? adminId = null;
        if (users.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var u in list.EnumerateArray())
            {
                if (string.Equals(u.TryGetProperty("username", out var n) ? n.GetString() : null,
                                   "admin", StringComparison.OrdinalIgnoreCase))
                {
                    adminId = u.TryGetProperty("id", out var i) ? i.GetString() : null;
                    break;
                }
            }
        }
        if (string.IsNullOrEmpty(adminId))
            throw new ProvisionException("Usuário admin não encontrado no roteador.");

        await RestPutAsync($"/api/users/config/{adminId}",
            new { data = new { old_password = currentPassword, new_password = newPassword, confirm_password = newPassword } });
    }

    /// <summary>Lê serial e MAC do status do dispositivo. No firmware atual ficam em mnfinfo.</summary>
    public async Task<DeviceIdentity> ReadIdentityAsync()
    {
        var doc = await RestGetAsync("/api/system/device/status");
        if (!doc.TryGetProperty("data", out var data))
            throw new ProvisionException("Não foi possível ler a identidade do roteador.");

        string? serial = null, mac = null, name = null;
        // Serial and MAC come only from mnfinfo; the name falls back to static.model when mnfinfo
        // has none.
        if (data.TryGetProperty("mnfinfo", out var mnf))
        {
            if (mnf.TryGetProperty("serial", out var s)) serial = s.GetString();
            if (mnf.TryGetProperty("mac", out var m)) mac = m.GetString();
            if (mnf.TryGetProperty("name", out var modelName)) name = modelName.GetString();
        }
        if (string.IsNullOrWhiteSpace(name) && data.TryGetProperty("static", out var stat)
            && stat.TryGetProperty("model", out var model))
            name = model.GetString();

        // The name may stay null, but a missing serial or MAC is fatal.
        if (string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(mac))
            throw new ProvisionException("Não foi possível ler serial/MAC do roteador. Confirme que é um Teltonika compatível.");

        return new DeviceIdentity(serial!, mac!, name);
    }

    /// <summary>Lista os MACs das interfaces Wi-Fi do aparelho. Falha silenciosa: sem Wi-Fi ou
    /// rota indisponível, lista vazia.</summary>
    public async Task<List<string>> ReadRadioMacsAsync()
    {
        var macs = new List<string>();
        try
        {
            var doc = await RestGetAsync("/api/wireless/devices/status");
            if (doc.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var radio in list.EnumerateArray())
                    if (radio.TryGetProperty("macaddr", out var mac) && !string.IsNullOrWhiteSpace(mac.GetString()))
                    {
                        // Values are trimmed and deduplicated by exact, case-sensitive comparison,
                        // keeping first-seen order. If something fails mid-loop, the MACs
                        // collected so far are still returned.
                        var value = mac.GetString()!.Trim();
                        if (!macs.Contains(value))
                            macs.Add(value);
                    }
        }
        catch { }
        return macs;
    }

    /// <summary>Monitoramento aplica em bloco: zera os coletores existentes e recria a coleção
    /// com os plugins de dados e o servidor MQTT.</summary>
    public async Task ApplyMonitoringAsync(MqttConfig mqtt)
    {
        // The wipe comes first so a rerun does not add a second collection. Wipe failures are
        // ignored.
        await WipeDataToServerAsync();

        // All config values are sent as strings. The configured interval in seconds goes into
        // message_count_limit, and interval is fixed at "0".
        var coll = await RestPostAsync("/api/data_to_server/collections/config", new
        {
            data = new
            {
                name = "Alveno_MQTT",
                append_format = "json",
                message_count_limit = mqtt.IntervalSeconds.ToString(),
                interval = "0"
            }
        });
        // The router creates the collection's output server along with it; that id is used for the
        // MQTT settings below.
        var cid = coll.GetProperty("data").GetProperty("id").GetString()!;
        var serverId = coll.GetProperty("data").GetProperty("output").GetString()!;

        // The new collection already has a default input, read as input[0]; it is renamed instead
        // of a new one being created.
        var cfg = await RestGetAsync($"/api/data_to_server/collections/config/{cid}");
        var baseInput = cfg.GetProperty("data").GetProperty("input")[0].GetString()!;
        await RestPutAsync($"/api/data_to_server/data/config/{baseInput}", new { data = new { name = "Vero_Base" } });

        // Each of these three throws on refusal and stops the method before the server is
        // configured; the Lua step only records its result.
        await CreateDataPluginAsync(cid, "gsm", "Vero_GSM");
        await CreateDataPluginAsync(cid, "mdcollect", "Vero_Mobile", new Dictionary<string, object>
        {
            ["mdc_sim"] = "1",
            ["mdc_period"] = "day",
            ["mdc_current"] = "0"
        });
        await CreateDataPluginAsync(cid, "mnfinfo", "Vero_MNF");
        SystemPluginInstalled = await TryCreateLuaPluginAsync(cid, "Vero_System", VeroSystemLuaScript);

        // use_credentials is "1" only when a username is set; the username and password fields are
        // sent either way.
        var useCreds = string.IsNullOrEmpty(mqtt.Username) ? "0" : "1";
        await RestPutAsync($"/api/data_to_server/servers/config/{serverId}", new
        {
            data = new Dictionary<string, object>
            {
                ["plugin"] = "mqtt",
                ["mqtt_host"] = mqtt.Host,
                ["mqtt_port"] = mqtt.Port.ToString(),
                ["mqtt_topic"] = mqtt.Topic,
                ["mqtt_qos"] = "0",
                ["mqtt_tls"] = "0",
                ["mqtt_keepalive"] = "60",
                ["mqtt_use_credentials"] = useCreds,
                ["mqtt_username"] = mqtt.Username,
                ["mqtt_password"] = mqtt.Password
            }
        });

        // Enabling is the last write, so a run that throws earlier leaves the collection as it was
        // created.
        await RestPutAsync($"/api/data_to_server/collections/config/{cid}", new { data = new { enabled = "1" } });
    }

    /// <summary>Gera o par de chaves WireGuard no próprio roteador.</summary>
    public async Task<WireGuardKeyPair> GenerateWgKeysAsync()
    {
        // The private key is generated on the router and returned in the response. A null key
        // value becomes "", while missing fields throw.
        var doc = await RestPostAsync("/api/wireguard/actions/generate_keys", new { });
        if (doc.TryGetProperty("data", out var data)
            && data.TryGetProperty("private", out var priv)
            && data.TryGetProperty("public", out var pub))
            return new WireGuardKeyPair(priv.GetString() ?? "", pub.GetString() ?? "");

        throw new ProvisionException("Falha ao gerar as chaves de VPN no roteador.");
    }

    /// <summary>Conectividade pela WAN atual do aparelho: há rota default numa interface com
    /// link, e — se não houver — o motivo provável pelo modem (SIM ausente, modem
    /// desconectado).</summary>
    public async Task<RouterConnectivity> ReadConnectivityAsync()
    {
        try
        {
            var links = await RestGetAsync("/api/interfaces/status");
            if (links.TryGetProperty("data", out var iflist) && iflist.ValueKind == JsonValueKind.Array)
                foreach (var iface in iflist.EnumerateArray())
                    if (iface.TryGetProperty("up", out var up) && up.ValueKind == JsonValueKind.True
                        && iface.TryGetProperty("route", out var routes) && routes.ValueKind == JsonValueKind.Array)
                        foreach (var route in routes.EnumerateArray())
                            if (route.TryGetProperty("target", out var t) && t.GetString() == "0.0.0.0")
                                return new RouterConnectivity(true, null);
        }
        catch
        {
            return new RouterConnectivity(true, null); // API em outro formato: não afirmar que falta internet
        }

        // link morreu (ou nunca subiu) — a causa está quase sempre no modem
        var reason = await NoInternetReasonAsync();
        // Any exception above, a failed request included, reports online with no reason. Only a
        // readable body without a matching route reaches this point, and the reason may still be
        // null.
        return new RouterConnectivity(false, reason);
    }

    private async Task<string?> NoInternetReasonAsync()
    {
        try
        {
            var status = await RestGetAsync("/api/modems/status");
            if (!status.TryGetProperty("data", out var modems) || modems.ValueKind != JsonValueKind.Array)
                return null;

            // Modems are checked in order, and the first match decides. Within one modem the SIM
            // check comes first, but a non-Connected state on an earlier modem beats a missing SIM
            // on a later one.
            foreach (var modem in modems.EnumerateArray())
            {
                var pin = modem.TryGetProperty("pinstate", out var p) ? p.GetString() : null;
                if (!string.IsNullOrWhiteSpace(pin) && pin.Contains("not inserted", StringComparison.OrdinalIgnoreCase))
                    return "o chip (SIM) não está no aparelho";
                // The reported state is lowercased into the text. For example, "Disconnected"
                // yields "o modem está disconnected (confira o chip e o APN)".
                var state = modem.TryGetProperty("state", out var s) ? s.GetString() : null;
                if (!string.IsNullOrWhiteSpace(state) && !state.Equals("Connected", StringComparison.OrdinalIgnoreCase))
                    return $"o modem está {state.ToLowerInvariant()} (confira o chip e o APN)";
            }
        }
        catch { }
        return null;
    }

    public async Task<string> GetFirmwareVersionAsync()
    {
        // Not wrapped in try, so a failed request propagates; a missing version gives "".
        var doc = await RestGetAsync("/api/firmware/device/status");
        if (doc.TryGetProperty("data", out var data) && data.TryGetProperty("version", out var v))
            return v.GetString() ?? "";
        return "";
    }

    /// <summary>Dispara o reset de fábrica e espera o equipamento religar e aceitar a
    /// senha de fábrica, procurando-o no endereço de fábrica e no endereço informado.</summary>
    public async Task FactoryResetAsync(string user, string factoryPassword, Action<string> report, CancellationToken ct)
    {
        // Endereço de onde o técnico iniciou — procurado de volta junto com o de fábrica.
        var originalAddress = _baseUrl;

        // o comando pode derrubar o link antes de responder — falha aqui é esperada
        try { await RestPostAsync(ResetEndpoint, new { data = new { reset = "0" } }); }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
        // On the reset POST, only transport errors and timeouts not caused by ct were ignored; a
        // refusal throws ProvisionException before this line. The pin is cleared so the first
        // handshake after reboot fixes the new certificate; otherwise every login would fail the
        // callback.
        _certificateHash = null; // o reset apaga o certificado; o roteador gera outro ao religar
        report("O roteador voltou de fábrica e está reiniciando (alguns minutos)...");

        // A fixed 45-second pause before the first attempt; cancelling here throws out of the
        // method.
        await Task.Delay(TimeSpan.FromSeconds(45), ct);

        // The factory address is tried first in each round. If the client was created for that
        // same IP, the list has a single entry.
        var addresses = new List<string> { $"https://{FactoryIp}" };
        if (!addresses.Contains(originalAddress))
            addresses.Add(originalAddress);

        // The six minutes start after the initial pause. Each round tries every address, reports,
        // then waits 15 seconds.
        var deadline = DateTime.UtcNow.AddMinutes(6);

        // Distingue os dois erros: aparelho respondendo como roteador mas recusando a senha
        // versus silêncio total.
        var answeredButRefused = false;
        string? refusedAt = null;

        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var address in addresses)
            {
                // LoginAsync reads _baseUrl, so the address is switched first. On success it stays
                // there, and every later call goes to the address that answered.
                _baseUrl = address;
                try
                {
                    // Because the pin was cleared, whichever address completes the first handshake
                    // has its certificate pinned.
                    await LoginAsync(user, factoryPassword);
                    if (address != originalAddress)
                        report($"O roteador voltou no endereço de fábrica ({FactoryIp}).");
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch
                {
                    // After a failed login, the probe separates a router that refuses the password
                    // from no answer at all. The flag then stays set for the remaining rounds.
                    if (await ProbeAsync()) // respondeu como roteador, mas recusou a senha
                    {
                        answeredButRefused = true;
                        // Holds the last refusing address without the scheme, for the final
                        // message.
                        refusedAt = address.Replace("https://", "");
                    }
                }
            }
            report(answeredButRefused
                ? "O roteador respondeu, mas ainda não aceitou a senha — o serviço de login costuma demorar um pouco mais que o resto..."
                : "Aguardando o roteador voltar...");
            await Task.Delay(TimeSpan.FromSeconds(15), ct);
        }

        // On timeout the original address is restored before the error is thrown.
        _baseUrl = originalAddress;
        if (answeredButRefused)
            throw new ProvisionException(
                $"O roteador voltou no ar em {refusedAt}, mas recusou a senha de fábrica durante 6 minutos. "
                + "Confira a senha na etiqueta do aparelho — ela é diferente em cada equipamento.");
        throw new ProvisionException($"O roteador não voltou depois do reset (procurei em {FactoryIp} e no endereço informado). Confira se ele terminou de reiniciar e se o cabo está na porta LAN.");
    }

    /// <summary>Garante o pacote de Hotspot (coova-chilli): confere se a API do hotspot já
    /// responde; se não, atualiza a lista de pacotes (com algumas tentativas espaçadas) e
    /// instala. Devolve (ok, motivo-se-não-ok).</summary>
    public async Task<(bool hotspotOk, string? reason)> EnsureHotspotAsync(Action<string> report, CancellationToken ct)
    {
        // If the hotspot route already answers with success, nothing is installed.
        if (await HotspotApiAnswersAsync(ct))
            return (true, null);

        report("Atualizando a lista de pacotes do roteador...");
        string? lastReason = null;
        // Up to five reads of the package list, with 15 seconds between them and none after the
        // fifth. A list that stays empty returns lastReason after four waits, about 60 seconds.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                var packages = await RestGetAsync("/api/package_manager/available_packages/status");
                if (packages.TryGetProperty("data", out var list)
                    && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0)
                {
                    // Clearing the reason lets the check after the loop go on to install.
                    lastReason = null;
                    break;
                }
                lastReason = "O roteador não conseguiu buscar a lista de pacotes da Teltonika. Confira se ele tem internet e DNS funcionando.";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { lastReason = $"Não consegui atualizar a lista de pacotes do roteador: {ex.Message}"; }

            if (attempt == 5)
                break;
            report($"A lista ainda não veio; o roteador pode estar subindo a internet (tentativa {attempt} de 5)...");
            // Cancellation during this wait returns a result instead of throwing. The request
            // above does not take ct, so a request timeout lands in the generic catch as a reason.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); }
            catch (OperationCanceledException) { return (false, "Cancelado."); }
        }
        if (lastReason != null)
            return (false, lastReason);

        report("Instalando o pacote de Hotspot (pode levar cerca de um minuto)...");
        // success false from the router raises ProvisionException, which returns its text. Any
        // other error, such as a timeout or a dropped connection while installing, is ignored, and
        // the polling below decides.
        try { await RestPostAsync("/api/package_manager/actions/install_package", new { data = new { name = "coova-chilli" } }); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (ProvisionException ex)
        {
            report("O roteador recusou instalar o pacote: " + ex.Message);
            return (false, ex.Message);
        }
        catch { /* instalação em andamento aborta a espera da resposta — o polling abaixo julga */ }

        // Each check comes after an 8-second wait, so four minutes allow about 30 checks.
        var deadline = DateTime.UtcNow.AddMinutes(4);
        while (DateTime.UtcNow < deadline)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(8), ct); }
            catch (OperationCanceledException) { return (false, "Cancelado durante a instalação."); }

            if (await HotspotApiAnswersAsync(ct))
            {
                report("Pacote de Hotspot instalado.");
                return (true, null);
            }
            report("Aguardando o Hotspot ficar disponível...");
        }
        return (false, "O roteador não terminou a instalação no tempo esperado.");
    }

    private async Task<bool> HotspotApiAnswersAsync(CancellationToken ct)
    {
        try
        {
            // success true means the hotspot is available. Any exception, a body that is not JSON
            // included, counts as not answering.
            var probe = await RestGetAsync("/api/hotspot/config");
            return probe.TryGetProperty("success", out var ok) && ok.GetBoolean();
        }
        catch { return false; }
    }

    /// <summary>Configura a interface WireGuard, o peer do servidor e a zona de firewall que
    /// libera o tráfego da interface. Zona e interface antigas são removidas antes.</summary>
    public async Task ApplyVpnAsync(WireguardConfig wg, WireGuardKeyPair keys)
    {
        // Old zone and interface are removed first. Both calls swallow failures, so a router
        // without them carries on.
        await DeleteFirewallZoneByNameAsync("vero_vpn");
        await RestDeleteAsync("/api/wireguard/config/vero_wg");

        // Interface id and listen port are fixed; the single address from wg.Address is sent as a
        // one-item array.
        await RestPostAsync("/api/wireguard/config", new
        {
            data = new Dictionary<string, object>
            {
                ["id"] = "vero_wg",
                ["enabled"] = "1",
                ["private_key"] = keys.PrivateKey,
                ["public_key"] = keys.PublicKey,
                ["listen_port"] = "51820",
                ["addresses"] = new[] { wg.Address }
            }
        });

        var endpoint = wg.Endpoint.Split(':');
        await RestPostAsync("/api/wireguard/vero_wg/peers/config", new
        {
            data = new Dictionary<string, object>
            {
                ["id"] = "vero_pr",
                ["description"] = "Servidor Alveno",
                ["public_key"] = wg.ServerPublicKey,
                ["allowed_ips"] = new[] { wg.AllowedIps },
                ["route_allowed_ips"] = "1",
                ["endpoint_host"] = endpoint[0],
                ["endpoint_port"] = endpoint.Length > 1 ? endpoint[1] : "51820",
                ["persistent_keepalive"] = wg.PersistentKeepalive.ToString()
            }
        });

        // The interface is taken out of other zones before the new zone lists it, so it ends up
        // only in vero_vpn.
        await DetachInterfaceFromZonesAsync("vero_wg");
        // The zone allows input and output and rejects forwarding, and its network list holds only
        // the WireGuard interface.
        await RestPostAsync("/api/firewall/zones/config", new
        {
            data = new Dictionary<string, object>
            {
                ["id"] = "vero_vpn",
                ["name"] = "vero_vpn",
                ["input"] = "ACCEPT",
                ["output"] = "ACCEPT",
                ["forward"] = "REJECT",
                ["network"] = new[] { "vero_wg" }
            }
        });
    }
}
