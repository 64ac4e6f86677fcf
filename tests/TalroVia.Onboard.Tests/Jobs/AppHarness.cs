/*
 * Builds the app the way startup does, but without the window. It points the app at a given
 * backend through two environment variables, clears any saved state, and creates services: mock or
 * HTTP, as AppConfig.Mock selects. It also installs the agent into a fresh folder, builds the
 * onboarding context and a wizard with steps in the app's order, then attaches the navigator.
 * BeginSyncRequested moves to the sync step and, outside mock mode, writes the agent's base and
 * connection config from saved state before starting the supervisor. Press and Until let tests
 * drive step commands and poll for async results, and Dispose shuts the supervisor down.
 */
using TalroVia.Onboard.App;
using TalroVia.Onboard.App.Navigation;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Backend;
using TalroVia.Onboard.Core.Collectors;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Packaging;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Receipts;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Updates;
using TalroVia.Onboard.Core.Upload;
using TalroVia.Onboard.Core.Util;
using Xunit;

namespace TalroVia.Onboard.Tests;

/// <summary>
/// The app as App.OnStartup joins it (services, context, steps in the App's order, navigator and
/// the begin-sync hand-off), minus the window: the WPF runtime is not on these machines.
/// </summary>
internal sealed class AppHarness : IDisposable
{
    public required AppConfig Config { get; init; }
    public required OnboardContext Ctx { get; init; }
    public required WizardViewModel Wizard { get; init; }
    public required AgentSupervisor Supervisor { get; init; }
    public required AgentPaths Paths { get; init; }
    public string ConfigDir => Paths.ConfigDir;
    public string Step => Wizard.Current.StepKey;

    /// <summary>Starts the app against <paramref name="backendUrl"/> (the server stand-in), with the stand-in agent installed.</summary>
    public static AppHarness Start(string backendUrl, params string[] args)
    {
        // These are set before AppConfig.FromEnvironment runs; Job1 passes a URL with a trailing
        // slash and expects BackendBaseUrl without it.
        Environment.SetEnvironmentVariable("TALROVIA_ONBOARD_BACKEND", backendUrl);
        Environment.SetEnvironmentVariable("TALROVIA_SYNC_MANIFEST", backendUrl + "/downloads/version.json");
        // Deleting the saved state makes every harness start as a first run, with no activated
        // user.
        if (File.Exists(OnboardStateStore.DefaultPath())) File.Delete(OnboardStateStore.DefaultPath());
        var cfg = AppConfig.FromEnvironment(args);
        var logger = new JsonlOnboardLogger(cfg.AppVersion, fileLoggingEnabled: true);
        // One HttpClient serves the backend, upload, diagnostics and update services.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var backend = cfg.Mock ? (IBackendClient)new MockBackendClient(logger, forceSyncApproved: true) : new HttpBackendClient(http, cfg.BackendBaseUrl, logger);
        var upload = cfg.Mock ? (IUploadService)new MockUploadService(logger) : new PresignedUploadService(http, logger);
        // Each harness gets its own agent install folder, so config written by one test is not
        // seen by another.
        var paths = AgentInstall.Into(TestEnvironment.NewDir());
        var supervisor = new AgentSupervisor(paths, logger);
        var nav = new WizardNavigator();
        var ctx = new OnboardContext(new OnboardSessionState { MachineFingerprintHash = MachineFingerprint.Compute() }, nav, backend,
            new CollectorFactory(logger, cfg.Mock), new SystemDiagnosticsService(http, logger), upload, new ReceiptService(),
            new OnboardPackageBuilder(logger), logger, cfg)
        {
            Supervisor = supervisor,
            Updates = new UpdateService(http, paths, logger, cfg.UpdateManifestUrl, cfg.AppVersion),
            AgentConfigDir = paths.ConfigDir,
        };
        // TrialSignupViewModel comes first and is the step shown at start; Job1 expects "trial".
        // Tests reach the other steps by key.
        var wizard = new WizardViewModel(new StepViewModelBase[]
        {
            new TrialSignupViewModel(ctx), new ConfirmViewModel(ctx), new OnboardViewModel(ctx), new DoneViewModel(ctx),
            new SyncViewModel(ctx), new LoginViewModel(ctx), new StartViewModel(ctx), new ConnectRouterViewModel(ctx),
            new ConnectDbViewModel(ctx), new ConnectOpenDentalViewModel(ctx), new ConnectDentrixDesktopViewModel(ctx),
            new ConnectDentrixAscendViewModel(ctx),
        }, cfg.AppVersion);
        nav.Attach(wizard);
        // As the App: leaving the wizard goes to sync and starts the agent on its config.
        ctx.BeginSyncRequested = () =>
        {
            nav.GoToKey("sync");
            if (cfg.Mock) return;
            // Signup or login saves the API URL and agent token; both are null when nothing was
            // saved. The config is written before supervisor.Start so the agent starts on it.
            var state = new OnboardStateStore().Load();
            new AgentConfigWriter(logger).EnsureBaseConfig(state?.ApiUrl, state?.AgentToken, paths.ConfigDir);
            EaglesoftAutoConnect.EnsureConnectionConfig(paths.ConfigDir, logger);
            supervisor.Start();
        };
        return new AppHarness { Config = cfg, Ctx = ctx, Wizard = wizard, Supervisor = supervisor, Paths = paths };
    }

    /// <summary>
    /// Single throws if a step type is missing from the list or appears twice.
    /// </summary>
    public T Vm<T>() where T : StepViewModelBase => Wizard.Steps.OfType<T>().Single();

    /// <summary>Runs the step's primary button and waits until <paramref name="done"/> holds.</summary>
    public static Task Press(StepViewModelBase vm, Func<bool> done)
    {
        // Fails with a readable message instead of running a disabled command.
        Assert.True(vm.PrimaryCommand.CanExecute(null), "the primary button is disabled");
        vm.PrimaryCommand.Execute(null);
        return Until(done);
    }

    /// <summary>
    /// Polls every 25 ms and throws TimeoutException after the given seconds, 20 by default, so a
    /// stuck step fails the test instead of hanging.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(25);
        }
    }

    public void Dispose() => Supervisor.Shutdown();
}
