// STAND-IN for the company's panel: not the panel (a server that commands other machines), a
// plain HTTP server with its state in memory that answers the three routes of the panel API
// that AlvenoClient calls. Settings Panel:* (Url, PublishedVersion, Firmware:<MODEL>=<version>,
// Codes, Vpn). GET /api/provisioner/devices lists what each enrolment sent.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Stubs;

public static class PanelStandIn
{
    private sealed record Device(string Code, string Serial, string TunnelAddress, JsonObject Mqtt, JsonObject Request);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration.GetSection("Panel");
        var url = (cfg["Url"] ?? "http://127.0.0.1:5080").TrimEnd('/');
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);

        var host = new Uri(url).Host;
        var published = cfg["PublishedVersion"] ?? "1.0.0";
        var firmware = cfg.GetSection("Firmware").GetChildren().ToDictionary(c => c.Key, c => c.Value!, StringComparer.OrdinalIgnoreCase);
        if (firmware.Count == 0)
            firmware["RUTX11"] = "RUTX11_R_00.07.22.4";
        var codes = (cfg["Codes"] ?? "5S677Q").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var vpn = cfg.GetValue("Vpn", true);
        var serverPublicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var devices = new List<Device>();

        var app = builder.Build();

        app.MapGet("/api/provisioner/version", () => string.IsNullOrEmpty(published)
            ? Results.NotFound(new { error = "Nenhuma versão publicada." })
            : Results.Json(new { version = published }));

        app.MapGet("/api/provisioner/firmware/{model}", (string model) => firmware.TryGetValue(model, out var version)
            ? Results.Json(new { version, url = $"{url}/firmware/{version}_WEBUI.bin" })
            : Results.NotFound(new { error = $"Sem firmware homologado para {model}." }));

        app.MapPost("/api/provisioner/enroll", (JsonObject request) =>
        {
            var code = request["code"]?.GetValue<string>() ?? "";
            var serial = request["serialNumber"]?.GetValue<string>() ?? "";
            lock (devices)
            {
                if (!codes.Contains(code))
                    return Results.NotFound(new { error = "Código de ativação inválido." });
                var device = devices.FirstOrDefault(d => d.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
                if (device is not null && device.Serial != serial)
                    return Results.Conflict(new { error = "Este código já foi usado para ativar outro equipamento." });
                if (device is null)
                {
                    if (devices.Count >= 253)
                        return Results.Conflict(new { error = "Não há mais endereços livres na rede da VPN." });
                    device = new Device(code, serial, $"10.66.0.{devices.Count + 2}", new JsonObject
                    {
                        ["host"] = host,
                        ["port"] = 1883,
                        ["topic"] = $"vero/{serial}",
                        ["username"] = $"dev-{serial}",
                        ["password"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
                        ["intervalSeconds"] = 60
                    }, request);
                    devices.Add(device);
                }
                else
                    devices[devices.IndexOf(device)] = device with { Request = request };

                return Results.Json(new
                {
                    wireguard = vpn
                        ? new
                        {
                            address = device.TunnelAddress,
                            endpoint = $"{host}:51820",
                            serverPublicKey,
                            allowedIps = "10.66.0.0/24",
                            persistentKeepalive = 25
                        }
                        : null,
                    mqtt = device.Mqtt
                });
            }
        });

        app.MapGet("/api/provisioner/devices", () => { lock (devices) return Results.Json(devices); });
        return app;
    }
}
