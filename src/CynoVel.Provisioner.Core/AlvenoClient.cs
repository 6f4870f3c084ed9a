using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace CynoVel.Provisioner.Core;

/// <summary>Pedido de registro do equipamento no painel.</summary>
public record EnrollRequest
{
    public string Code { get; init; } = "";
    public string MacAddress { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string? Model { get; init; }
    public string Vendor { get; init; } = "";
    public string? WgPublicKey { get; init; }
    public string? LanIpAddress { get; init; }
    public string ApiUsername { get; init; } = "";
    public string ApiPassword { get; init; } = "";
    public List<string> RadioMacs { get; init; } = [];
}

/// <summary>Resposta do registro: o túnel (null sem VPN) e a telemetria.</summary>
public record EnrollResponse(WireguardConfig? Wireguard, MqttConfig Mqtt);

/// <summary>Firmware homologado no painel para uma linha de modelos.</summary>
public record FirmwarePin(string Version, string Url);

/// <summary>
/// Cliente do painel: versão publicada do provisionador, firmware homologado e registro.
/// JSON em camelCase nos dois sentidos.
/// </summary>
public class AlvenoClient(string backendUrl)
{
    private record PublishedVersion(string? Version);

    private record PanelError(string? Error);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _baseUrl = backendUrl.TrimEnd('/');

    /// <summary>Versão publicada do provisionador; null quando o painel não tem nenhuma.</summary>
    public async Task<string?> GetPublishedVersionAsync()
        => (await GetOrNullAsync<PublishedVersion>("/api/provisioner/version"))?.Version;

    /// <summary>Firmware homologado para o modelo; null quando o painel não tem nenhum.</summary>
    public Task<FirmwarePin?> GetFirmwarePinAsync(string model)
        => GetOrNullAsync<FirmwarePin>($"/api/provisioner/firmware/{Uri.EscapeDataString(model)}");

    public async Task<EnrollResponse> EnrollAsync(EnrollRequest request)
    {
        using var response = await _http.PostAsJsonAsync(_baseUrl + "/api/provisioner/enroll", request);
        await ThrowIfRefusedAsync(response);
        return await response.Content.ReadFromJsonAsync<EnrollResponse>()
            ?? throw new ProvisionException("O painel respondeu o registro sem conteúdo.");
    }

    private async Task<T?> GetOrNullAsync<T>(string path) where T : class
    {
        using var response = await _http.GetAsync(_baseUrl + path);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        await ThrowIfRefusedAsync(response);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>Recusa do painel: 4xx/5xx com {"error": "..."} — o texto dele vai para a tela.</summary>
    private static async Task ThrowIfRefusedAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;
        string? text = null;
        try { text = (await response.Content.ReadFromJsonAsync<PanelError>())?.Error; }
        catch (JsonException) { }
        throw new ProvisionException(string.IsNullOrWhiteSpace(text)
            ? $"O painel recusou o pedido (HTTP {(int)response.StatusCode})."
            : text);
    }
}
