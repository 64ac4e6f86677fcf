using TalroVia.Onboard.App.Navigation;
using TalroVia.Onboard.Core.Backend;
using TalroVia.Onboard.Core.Collectors;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Packaging;
using TalroVia.Onboard.Core.Receipts;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Updates;
using TalroVia.Onboard.Core.Upload;

namespace TalroVia.Onboard.App.ViewModels;

/// <summary>
/// What every wizard step shares: the session, the navigator and the services, plus the hand-offs
/// the App wires (begin syncing, quit).
/// </summary>
public sealed class OnboardContext
{
    public OnboardContext(OnboardSessionState session, IWizardNavigator navigator, IBackendClient backend,
        CollectorFactory collectors, SystemDiagnosticsService diagnostics, IUploadService upload,
        ReceiptService receipts, OnboardPackageBuilder packager, IOnboardLogger logger, AppConfig config)
    {
        Session = session;
        Navigator = navigator;
        Backend = backend;
        Collectors = collectors;
        Diagnostics = diagnostics;
        Upload = upload;
        Receipts = receipts;
        Packager = packager;
        Logger = logger;
        Config = config;
    }

    public OnboardSessionState Session { get; }
    public IWizardNavigator Navigator { get; }
    public IBackendClient Backend { get; private set; }
    public CollectorFactory Collectors { get; private set; }
    public SystemDiagnosticsService Diagnostics { get; }
    public IUploadService Upload { get; private set; }
    public ReceiptService Receipts { get; }
    public OnboardPackageBuilder Packager { get; }
    public IOnboardLogger Logger { get; }
    public AppConfig Config { get; }

    public AgentSupervisor? Supervisor { get; init; }
    public UpdateService? Updates { get; init; }
    public string? AgentConfigDir { get; init; }

    /// <summary>The PMS type picked on the router or detected at start ("eaglesoft", "opendental", ...).</summary>
    public string? SelectedPmsType { get; set; }

    public Action? BeginSyncRequested { get; set; }
    public Action? QuitRequested { get; set; }

    /// <summary>
    /// Leaves the wizard for Sync (the App starts the agent), then, when a PMS was chosen, goes on
    /// to its connect step: no config is written until that step.
    /// </summary>
    public void BeginSync()
    {
        BeginSyncRequested?.Invoke();
        var connectStep = (SelectedPmsType ?? "").Trim().ToLowerInvariant() switch
        {
            "eaglesoft" => "connect-db",
            "opendental" => "connect-opendental",
            "dentrix" => "connect-dentrix-desktop",
            "dentrix-ascend" => "connect-dentrix-ascend",
            _ => null,
        };
        if (connectStep is not null) Navigator.GoToKey(connectStep);
    }

    public void Quit() => QuitRequested?.Invoke();

    /// <summary>A preview code walks the flow on the product's own mock services, not the server.</summary>
    public void EnablePreviewMode()
    {
        Backend = new MockBackendClient(Logger);
        Upload = new MockUploadService(Logger);
        Collectors = new CollectorFactory(Logger, mock: true);
        Logger.Info("preview_mode_enabled");
    }
}
