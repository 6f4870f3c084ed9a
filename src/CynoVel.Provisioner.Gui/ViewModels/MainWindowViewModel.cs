using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CynoVel.Provisioner.Core;

namespace CynoVel.Provisioner.Gui.ViewModels
{
    /// <summary>
    /// ViewModel da janela principal — um assistente em etapas: digita o código,
    /// acompanha o progresso e vê o resultado.
    /// </summary>
    public partial class MainWindowViewModel : ObservableObject
    {
        // O Backend já vem preenchido com o valor padrão — é o cliente que entrega
        // para o técnico, e ele só mudaria numa versão nova do produto. Ficou
        // visível para depuração local e para a raríssima exceção.
        [ObservableProperty] private string _backendUrl = "https://app.painel.example";
        [ObservableProperty] private string _code = "";
        [ObservableProperty] private string _routerIp = "";
        [ObservableProperty] private string _adminUser = "admin";
        [ObservableProperty] private string _adminPassword = "";
        [ObservableProperty] private string _newPassword = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(KeepSettings))]
        private bool _factoryReset;
        [ObservableProperty] private string _factoryPassword = "";

        /// <summary>
        /// This is always the inverse of FactoryReset. The attribute on _factoryReset raises its
        /// change notification.
        /// </summary>
        public bool KeepSettings => !FactoryReset;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsInput))]
        [NotifyPropertyChangedFor(nameof(IsRunning))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsError))]
        [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
        private WizardStep _step = WizardStep.Input;
        [ObservableProperty] private string _errorMessage = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFirmwareFallback))]
        [NotifyPropertyChangedFor(nameof(FirmwareVersion))]
        [NotifyPropertyChangedFor(nameof(FirmwareUrl))]
        private FirmwareFallback? _firmwareFallback;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNoInternetWarning))]
        [NotifyPropertyChangedFor(nameof(AllGood))]
        private string _noInternetWarning = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasHotspotWarning))]
        [NotifyPropertyChangedFor(nameof(AllGood))]
        private string _hotspotWarning = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTunnel))]
        private string _tunnelIp = "";

        // O técnico não precisa pensar em versão do provisionador: no arranque, o
        // programa pergunta ao backend qual é a versão publicada e avisa se a dele
        // ficou para trás.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUpToDate))]
        private bool _isOutdated;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsUpToDate))]
        private bool _versionChecked;
        [ObservableProperty] private string _updateMessage = "";

        public bool IsUpToDate => VersionChecked && !IsOutdated;

        public ObservableCollection<StatusLineViewModel> StatusLines { get; } = new();

        public MainWindowViewModel()
        {
            // No designer não há janela de verdade — a conferência de versão só roda fora dele.
            if (!Avalonia.Controls.Design.IsDesignMode)
                _ = CheckVersionAsync();
        }

        private async Task CheckVersionAsync()
        {
            try
            {
                // This runs from the constructor, so it always uses the initial BackendUrl, never
                // a value typed into the form later.
                var latest = await new AlvenoClient(BackendUrl.Trim()).GetPublishedVersionAsync();
                if (string.IsNullOrEmpty(latest))     // sem rede / sem release publicada — segue sem avisar
                    return;
                // VersionChecked turns true only once the backend returns a non-empty version, so
                // IsUpToDate stays false when the check fails or has not finished yet.
                VersionChecked = true;
                // Version compares part by part, so 1.10.0 counts as newer than 1.9.0. A value
                // that does not parse, such as a bare "2", shows no warning even though
                // VersionChecked is already true.
                if (Version.TryParse(ProvisionLogger.Version, out var mine)
                    && Version.TryParse(latest, out var remote)
                    && mine < remote)
                {
                    UpdateMessage = $"Há uma versão mais nova do provisionador (v{latest}) — a sua é a v{ProvisionLogger.Version}. Baixe a atualizada antes de continuar.";
                    IsOutdated = true;
                }
            }
            catch { }   // nunca trava nem atrapalha o uso
        }

        public bool IsInput => Step == WizardStep.Input;
        public bool IsRunning => Step == WizardStep.Running;
        public bool IsSuccess => Step == WizardStep.Success;
        public bool IsError => Step == WizardStep.Error;

        // True quando há um firmware definido para abrir no navegador (ver
        // FirmwareFallback) — fica fora de IsError porque, além da tela de erro,
        // ele só faz sentido quando há um firmware específico que o cliente pode
        // carregar por conta própria.
        public bool HasFirmwareFallback => FirmwareFallback is not null;

        // Separado de IsSuccess porque os dois avisos são independentes — um
        // aviso (ou os dois ao mesmo tempo) pode aparecer sem que o outro exista,
        // e nenhum deles bloqueia o resultado de sucesso.
        public bool HasNoInternetWarning => !string.IsNullOrEmpty(NoInternetWarning);
        public bool HasHotspotWarning => !string.IsNullOrEmpty(HotspotWarning);

        // True quando não há aviso nenhum — a tela de sucesso de sempre, com
        // "tudo certo"; qualquer aviso troca esse bloco pela lista de avisos.
        public bool AllGood => !HasNoInternetWarning && !HasHotspotWarning;

        public string FirmwareVersion => FirmwareFallback?.Version ?? "";
        public string FirmwareUrl => FirmwareFallback?.Url ?? "";

        public bool HasTunnel => !string.IsNullOrEmpty(TunnelIp);

        // Versão exibida na janela, como "vX.Y.Z".
        public string VersionLabel => $"v{ProvisionLogger.Version}";

        [RelayCommand]
        private void DownloadFirmware()
        {
            // The command can run with no firmware set. In that case it does nothing.
            if (FirmwareFallback is not { } fw)
                return;
            try
            {
                // UseShellExecute + URL faz o navegador padrão do sistema abrir a página.
                Process.Start(new ProcessStartInfo(fw.Url) { UseShellExecute = true });
            }
            catch
            {
                // É um passo opcional — em vez de fechar a tela de erro, só explica
                // como abrir o endereço à mão.
                ErrorMessage = "Não consegui abrir o navegador. Copie o endereço abaixo e cole nele.";
            }
        }

        private bool CanActivate() => Step == WizardStep.Input;

        [RelayCommand(CanExecute = nameof(CanActivate))]
        private async Task ActivateAsync()
        {
            // The factory-reset password is checked before the activation code, so a missing label
            // password is reported first even when the code is also empty. Each early exit clears
            // FirmwareFallback, so the error screen never offers a download left over from an
            // earlier run.
            if (FactoryReset && string.IsNullOrWhiteSpace(FactoryPassword))
            {
                ErrorMessage = "Para restaurar de fábrica, informe a senha que está na etiqueta do aparelho.";
                FirmwareFallback = null;
                Step = WizardStep.Error;
                return;
            }
            if (string.IsNullOrWhiteSpace(Code))
            {
                ErrorMessage = "Informe o código de ativação do painel.";
                FirmwareFallback = null;
                Step = WizardStep.Error;
                return;
            }

            StatusLines.Clear();
            FirmwareFallback = null;      // evita reaproveitar aviso de firmware de uma
            NoInternetWarning = "";       // tentativa anterior — cada ativação começa limpa
            HotspotWarning = "";
            // Leaving Input makes CanActivate false and, through NotifyCanExecuteChangedFor,
            // disables ActivateCommand, so a second click cannot start a parallel run while this
            // one is awaited.
            Step = WizardStep.Running;

            var input = new ProvisionInput(
                BackendUrl: BackendUrl.Trim(),
                Code: Code.Trim().ToUpperInvariant(),
                RouterIp: RouterIp.Trim(),
                AdminUser: AdminUser.Trim(),
                AdminPassword: AdminPassword,
                NewPassword: NewPassword,
                FactoryReset: FactoryReset,
                FactoryPassword: FactoryPassword,
                KeepSettings: true);

            // Progress<T> captura o SynchronizationContext atual aqui — como estamos
            // na thread de UI, as atualizações de Report caem de volta na UI.
            var progress = new Progress<ProvisionProgress>(p => StatusLines.Add(new StatusLineViewModel(p)));

            var outcome = await new ProvisioningService().RunAsync(input, progress);
            if (outcome.Success)
            {
                // A null tunnel address becomes "", so HasTunnel is false and the tunnel line
                // stays hidden.
                TunnelIp = outcome.TunnelIp ?? "";
                NoInternetWarning = outcome.NoInternetWarning ?? "";
                HotspotWarning = outcome.HotspotWarning ?? "";
                Step = WizardStep.Success;
            }
            else
            {
                // This text is used when the service reports failure without a message.
                ErrorMessage = outcome.Error ?? "Falha na ativação.";
                // A firmware download is offered only after a failed run. A null value here hides
                // the download option.
                FirmwareFallback = outcome.Firmware;
                Step = WizardStep.Error;
            }
        }

        [RelayCommand]
        private void Reset()
        {
            // Fields not listed here, such as the backend URL, router IP and admin user, keep
            // their values for the next activation.
            Code = "";
            AdminPassword = "";
            TunnelIp = "";
            ErrorMessage = "";
            FirmwareFallback = null;
            NoInternetWarning = "";
            HotspotWarning = "";
            StatusLines.Clear();
            Step = WizardStep.Input;
        }

        [RelayCommand]
        private void BackToInput() => Step = WizardStep.Input;
    }
}
