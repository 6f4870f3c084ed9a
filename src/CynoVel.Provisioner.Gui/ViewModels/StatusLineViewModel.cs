/*
 * Turns one provisioning progress record into display values: its message, plus a symbol and brush
 * chosen from its level.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CynoVel.Provisioner.Core;

namespace CynoVel.Provisioner.Gui.ViewModels;

/// <summary>
/// Uma linha da progressão da ativação: símbolo e cor pelo nível, e o texto.
/// </summary>
public class StatusLineViewModel(ProvisionProgress progress)
{
    /// <summary>
    /// Static immutable brushes, so every line of a given level shares one instance.
    /// </summary>
    private static readonly IBrush InfoBrush = new ImmutableSolidColorBrush(Color.Parse("#0EA5E9"));
    private static readonly IBrush SuccessBrush = new ImmutableSolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(Color.Parse("#DC2626"));

    /// <summary>
    /// All values are copied once at construction and never refreshed.
    /// </summary>
    public string Message { get; } = progress.Message;

    /// <summary>
    /// Levels other than Success and Error fall back to the bullet, just as the brush falls back to
    /// the info colour.
    /// </summary>
    public string Symbol { get; } = progress.Level switch
    {
        ProgressLevel.Success => "✓",
        ProgressLevel.Error => "✗",
        _ => "•"
    };

    public IBrush Brush { get; } = progress.Level switch
    {
        ProgressLevel.Success => SuccessBrush,
        ProgressLevel.Error => ErrorBrush,
        _ => InfoBrush
    };
}
