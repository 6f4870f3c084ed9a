namespace CynoVel.Provisioner.Core;

/// <summary>O que o técnico informa para uma ativação. Sem VPN, o painel alcança o roteador
/// direto pelo IP da LAN.</summary>
public record ProvisionInput(
    string BackendUrl,
    string Code,
    string RouterIp,
    string AdminUser,
    string AdminPassword,
    string? NewPassword,
    bool FactoryReset,
    string FactoryPassword,
    bool KeepSettings,
    bool UsesVpn = true);

public enum ProgressLevel { Info, Success, Error }

public record ProvisionProgress(ProgressLevel Level, string Message);

/// <summary>Firmware homologado que o técnico grava antes de ativar de novo.</summary>
public record FirmwareFallback(string Version, string FileName, string Url);

public record DeviceIdentity(string SerialNumber, string MacAddress, string? Model);

public record RouterConnectivity(bool HasInternet, string? Reason);

public record WireGuardKeyPair(string PrivateKey, string PublicKey);

public record WireguardConfig(string Address, string Endpoint, string ServerPublicKey, string AllowedIps, int PersistentKeepalive);

public record MqttConfig(string Host, int Port, string Topic, string Username, string Password, int IntervalSeconds);

/// <summary>Falha que encerra a ativação com uma mensagem para o técnico.</summary>
public class ProvisionException(string message) : Exception(message);

/// <summary>Firmware fora do homologado: leva junto o que o técnico precisa gravar.</summary>
public class FirmwareProvisionException(string message, FirmwareFallback fallback) : ProvisionException(message)
{
    public FirmwareFallback Fallback { get; } = fallback;
}
