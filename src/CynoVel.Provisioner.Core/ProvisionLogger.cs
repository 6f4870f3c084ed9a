using System.Reflection;

namespace CynoVel.Provisioner.Core;

public static class ProvisionLogger
{
    /// <summary>Versão do provisionador em três partes ("1.0.0"), a do assembly do Core.</summary>
    public static string Version { get; } = typeof(ProvisionLogger).Assembly.GetName().Version!.ToString(3);
}
