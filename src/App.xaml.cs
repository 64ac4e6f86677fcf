using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalroVia.Onboard.App.Navigation;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Backend;
using TalroVia.Onboard.Core.Collectors;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Packaging;
using TalroVia.Onboard.Core.Receipts;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Startup;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Updates;
using TalroVia.Onboard.Core.Upload;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Wires up the services and picks the first wizard screen. Holds the agent supervisor, the
        /// update timer and the single-instance mutex for the life of the process.
        /// </summary>
        private AgentSupervisor? _supervisor;
        private UpdateService? _updates;
        private System.Windows.Threading.DispatcherTimer? _updateTimer;
        private bool _updateCheckRunning;
        private IOnboardLogger? _logger;
        private AppConfig? _cfg;

        // Agent config dir, resolved at startup.
        private string _agentConfigDir;

        // Mock mode — no real agent/network. Toggle: --mock/--demo arg or TALROVIA_ONBOARD_MOCK=1.
        private bool _mock;

        // Bounded self-recovery when the agent can't connect: re-discover, push a fresh config and
        // restart, up to MaxRecoveryAttempts times (reset whenever the last sync time changes).
        private int _recoveryAttempts;
        /// <summary>
        /// Last sync time seen when the recovery counter was last reset. A different value means
        /// the agent has synced since then, so recovery gets a fresh budget.
        /// </summary>
        private DateTimeOffset? _lastRecoverySyncSeen;
        private const int MaxRecoveryAttempts = 3;
        /// <summary>
        /// Held in a field for the whole process lifetime. If it were released or collected, a
        /// second launch could claim ownership.
        /// </summary>
        private Mutex? _singleInstance;
        /// <summary>
        /// The Local\ prefix scopes both the mutex and the show event to the current user session,
        /// so each session gets its own instance.
        /// </summary>
        private const string InstanceMutexName = @"Local\TalroVia.Sync.SingleInstance";
        private const string ShowEventName = @"Local\TalroVia.Sync.Show";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var cfg = AppConfig.FromEnvironment(e.Args);
            _cfg = cfg;
            _mock = cfg.Mock;

            // Mock/demo runs are independent — only the real app enforces one window. ClaimSingleInstance
            // also wakes the already-running window.
            if (!cfg.Mock && !ClaimSingleInstance())
            {
                // The duplicate process exits before any logger, HttpClient or timer exists, so it
                // leaves nothing behind.
                Shutdown();
                return;
            }

            // File logging is always on.
            var logger = new JsonlOnboardLogger(cfg.AppVersion, fileLoggingEnabled: true);
            _logger = logger;
            logger.Info("app_started", $"v{cfg.AppVersion} env={cfg.Environment} mock={cfg.Mock}");

            // One client serves the backend, upload and diagnostics; 90s bounds each request.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            var backend = cfg.Mock ? (IBackendClient)new MockBackendClient(logger, forceSyncApproved: true) : new HttpBackendClient(http, cfg.BackendBaseUrl, logger);
            var upload = cfg.Mock ? (IUploadService)new MockUploadService(logger) : new PresignedUploadService(http, logger);
            var factory = new CollectorFactory(logger, cfg.Mock);
            var diagnostics = new SystemDiagnosticsService(http, logger);
            var packageBuilder = new OnboardPackageBuilder(logger);
            var receipts = new ReceiptService();
            var paths = AgentPaths.Resolve();
            _agentConfigDir = paths.ConfigDir;
            var supervisor = new AgentSupervisor(paths, logger);
            _supervisor = supervisor;
            if (!cfg.Mock)
            {
                supervisor.ConnectionFailed += OnConnectionFailed;
            }
            // The update service gets its own client with a 15 minute timeout, because downloads
            // can outlast the shared 90s one.
            var updates = new UpdateService(new HttpClient { Timeout = TimeSpan.FromMinutes(15) }, paths, logger, cfg.UpdateManifestUrl, cfg.AppVersion);
            _updates = updates;
            var session = new OnboardSessionState
            {
                MachineFingerprintHash = MachineFingerprint.Compute()
            };

            var nav = new WizardNavigator();
            var ctx = new OnboardContext(session, nav, backend, factory, diagnostics, upload, receipts, packageBuilder, logger, cfg)
            {
                Supervisor = supervisor,
                Updates = updates,
                AgentConfigDir = paths.ConfigDir
            };

            // Wizard steps in order.
            var steps = new StepViewModelBase[]
            {
                new TrialSignupViewModel(ctx),
                new ConfirmViewModel(ctx),
                new OnboardViewModel(ctx),
                new DoneViewModel(ctx),
                new SyncViewModel(ctx),
                new LoginViewModel(ctx),
                new StartViewModel(ctx),
                new ConnectRouterViewModel(ctx),
                new ConnectDbViewModel(ctx),
                new ConnectOpenDentalViewModel(ctx),
                new ConnectDentrixDesktopViewModel(ctx),
                new ConnectDentrixAscendViewModel(ctx),
            };

            var wizard = new WizardViewModel(steps, cfg.AppVersion);
            nav.Attach(wizard);

            // Writes the agent's base config and the PMS connection config before a start.
            void EnsureAgentConfig()
            {
                // State is reloaded on every start so a token or API URL saved during onboarding
                // is picked up. When nothing is saved, nulls are passed through.
                var state = new OnboardStateStore().Load();
                new AgentConfigWriter(logger).EnsureBaseConfig(state?.ApiUrl, state?.AgentToken, paths.ConfigDir);
                EaglesoftAutoConnect.EnsureConnectionConfig(paths.ConfigDir, logger);
            }

            // Starts the agent on a background thread; optionally defaults launch-at-login afterwards.
            void StartAgentAsync(bool autoStart)
            {
                // Fire and forget. The config writes and the process start stay off the UI thread,
                // and failures are only logged.
                _ = Task.Run(() =>
                {
                    try
                    {
                        EnsureAgentConfig();
                        supervisor.Start();
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("app_started", "agent_start_failed:" + ex.GetType().Name);
                    }

                    // This runs even when the start failed, because the launch-at-login default
                    // does not depend on the agent being up.
                    if (autoStart)
                    {
                        try
                        {
                            EnsureAutoStartDefault();
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }

            // Leaving the wizard to sync starts the agent; "Shut down completely" quits the app.
            ctx.BeginSyncRequested = () =>
            {
                nav.GoToKey("sync");
                if (!cfg.Mock)
                {
                    StartAgentAsync(autoStart: false);
                }
            };
            var window = new MainWindow { DataContext = wizard };
            // BeginInvoke marshals the quit onto the window's dispatcher, so callers on any thread
            // may raise it.
            ctx.QuitRequested = () => window.Dispatcher.BeginInvoke(window.ForceQuit);

            var existingState = new OnboardStateStore().Load();
            var returningUser = existingState?.IsActivated == true;

            // Returning users go straight to sync. Mock first runs do no PMS detection.
            if (returningUser)
            {
                nav.GoToKey("sync");
            }
            else if (!cfg.Mock)
            {
                // First run: a quick off-thread PMS probe with a hard timeout picks the first
                // screen — trial when a PMS is detected, connect-router otherwise.
                FastDetectFirstScreen(ctx, nav);
            }

            // Wrap onboarding completion so that real runs also default launch-at-login on.
            var prev = ctx.BeginSyncRequested;
            // The wrap is applied after the first assignment, so the combined action navigates,
            // starts the agent, then defaults auto-start, in that order.
            ctx.BeginSyncRequested = prev is not null
                ? () =>
                {
                    prev();
                    if (!cfg.Mock)
                    {
                        EnsureAutoStartDefault();
                    }
                }
                : ctx.BeginSyncRequested;
            window.UpdateCheckRequested = () =>
            {
                if (!cfg.Mock) RunUpdateCheckAsync();
            };

            if (!cfg.Mock)
            {
                // One check runs right away, then one every 15 minutes on the UI dispatcher. A tick
                // that comes while a check is still running is skipped.
                _ = RunUpdateCheckAsync();
                _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
                _updateTimer.Tick += (_, _) => _ = RunUpdateCheckAsync();
                _updateTimer.Start();
            }

            // The diagnostics report is only scheduled for activated, non-mock runs.
            if (!cfg.Mock && existingState?.IsActivated == true)
            {
                ScheduleStartupDiagnostics();
            }

            window.Show();
            window.BringToForeground();

            // Returning users get the sync agent back online at launch; it starts on a background
            // thread while the sync screen is already shown.
            if (returningUser && !cfg.Mock)
            {
                // This runs after the window is shown, so the sync screen appears without waiting
                // for the agent process.
                StartAgentAsync(autoStart: true);
            }
        }

        // Best-effort first-run PMS detection. Runs PmsRouter.DetectChoice() off the UI thread with a
        // 1s timeout; a detected PMS type navigates to the trial signup, anything else (timeout,
        // exception, no PMS type) navigates to connect-router.
        private void FastDetectFirstScreen(OnboardContext ctx, WizardNavigator nav)
        {
            _ = Task.Run(async () =>
            {
                PmsChoice choice;
                try
                {
                    var detect = Task.Run(() => PmsRouter.DetectChoice());
                    // Whichever task finishes first wins. On timeout the detect task keeps running
                    // and its result is discarded; for example, a detection taking 1.4s yields
                    // Unknown.
                    var finished = await Task.WhenAny(detect, Task.Delay(1000)).ConfigureAwait(false);
                    // Result does not block here because the task has completed. A faulted
                    // detection rethrows into the catch and becomes Unknown.
                    choice = ReferenceEquals(finished, detect) ? detect.Result : PmsChoice.Unknown;
                }
                catch (Exception)
                {
                    choice = PmsChoice.Unknown;
                }

                var pmsType = PmsRouter.PmsTypeFor(choice);

                // Navigation and the context update must happen on the UI thread.
                _ = Dispatcher.BeginInvoke(() =>
                {
                    if (!string.IsNullOrWhiteSpace(pmsType))
                    {
                        ctx.SelectedPmsType = pmsType;
                        _logger?.Info("app_started", $"first-run: fast-detected {choice} (pmsType={pmsType}) -> trial");
                        nav.GoToKey("trial");
                        return;
                    }

                    _logger?.Info("app_started", "first-run: no fast PMS detection -> welcome");
                    nav.GoToKey("connect-router");
                });
            });
        }

        // Claims single-instance ownership via a named mutex. If another instance already owns it,
        // signals that instance's show-listener to bring its window to the front and returns false.
        private bool ClaimSingleInstance()
        {
            try
            {
                // initiallyOwned true means the first process creates and acquires the mutex in
                // one step. owned is false when another process already created it.
                _singleInstance = new Mutex(true, InstanceMutexName, out var owned);
                if (owned)
                {
                    StartShowListener();
                    return true;
                }

                try
                {
                    // If the running instance has not created its event yet, nothing is signalled,
                    // and this launch still exits.
                    if (EventWaitHandle.TryOpenExisting(ShowEventName, out var ewh))
                    {
                        ewh.Set();
                        ewh.Dispose();
                    }
                }
                catch (Exception)
                {
                }

                return false;
            }
            catch (Exception)
            {
                // Fail open — never block startup over the single-instance guard.
                return true;
            }
        }

        // Background listener: when a duplicate launch signals us, surface the existing window.
        private void StartShowListener()
        {
            try
            {
                // AutoReset means each Set wakes one WaitOne and then resets, so every duplicate
                // launch produces exactly one show.
                var ewh = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                var thread = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            ewh.WaitOne();
                        }
                        catch (Exception)
                        {
                            break;
                        }

                        try
                        {
                            // MainWindow may still be null early in startup; the null-conditional
                            // then skips the show.
                            Dispatcher.BeginInvoke(() => (MainWindow as MainWindow)?.ShowFromTray());
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                })
                {
                    // Background, so the endless wait loop does not keep the process alive on
                    // exit.
                    IsBackground = true,
                    Name = "talrovia-show-listener"
                };
                thread.Start();
            }
            catch (Exception)
            {
                // Best effort — single-instance still prevents duplicates even if this fails.
            }
        }

        private async Task RunUpdateCheckAsync()
        {
            // Mock runs and runs where the services are not yet set up never update, and a check
            // that is still running is not started again.
            if (_updates is null || _supervisor is null || _mock || _updateCheckRunning) return;

            _updateCheckRunning = true;
            try
            {
                var plan = await _updates.CheckAsync();
                if (!plan.Any) return;

                if (plan.Agent is not null)
                {
                    // The agent update is applied in the background while this window stays usable.
                    await _updates.ApplyAgentUpdateAsync(plan.Agent, _supervisor);
                }

                if (plan.Shell is not null)
                {
                    // An app update closes and relaunches the app; if no relaunch happens, syncing resumes.
                    _supervisor.BeginUpdate("Updating TalroVia Sync — syncing is paused. The app will close and reopen automatically.");
                    var shellProgress = new Progress<double>(p =>
                        _supervisor.ReportUpdateProgress(p, "Downloading TalroVia Sync…"));

                    // BeginRelaunchShutdown is handed over as the callback that stops this process
                    // for the relaunch.
                    var relaunched = await _updates.ApplyShellUpdateAsync(
                        plan.Shell,
                        BeginRelaunchShutdown,
                        shellProgress);

                    // false means this process keeps running, so the update pause is lifted and
                    // the agent is started again.
                    if (!relaunched)
                    {
                        _supervisor.EndUpdate();
                        _supervisor.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn("update_failed", ex.GetType().Name);
            }
            finally
            {
                _updateCheckRunning = false;
            }
        }

        // The agent cannot connect. Re-discover on a background thread; if the config was rewritten,
        // restart the agent. Bounded attempts so a persistent failure stops looping. Only the real
        // (non-mock) path arms this.
        private void OnConnectionFailed()
        {
            if (_mock || _supervisor is null || string.IsNullOrWhiteSpace(_agentConfigDir))
            {
                return;
            }

            // Budget reset: for example, three failures, then a sync, then one more failure brings
            // the counter back to 1.
            var lastSeen = _supervisor.LastSyncUtc;
            if (lastSeen != _lastRecoverySyncSeen)
            {
                _recoveryAttempts = 0;
                _lastRecoverySyncSeen = lastSeen;
            }

            // Increment-then-compare lets attempts 1 to 3 proceed. The 4th and later return until
            // the last sync time changes.
            if (Interlocked.Increment(ref _recoveryAttempts) > MaxRecoveryAttempts)
            {
                return;
            }

            var logger = _logger ?? new NullOnboardLogger();
            _ = Task.Run(() =>
            {
                try
                {
                    var outcome = EaglesoftAutoConnect.TryRecoverConnection(_agentConfigDir, logger);
                    logger.Info("agent_config_written", $"autorecover outcome={outcome.Outcome} {outcome.Detail}");
                    // Only a rewritten config warrants a restart. Other outcomes leave the agent
                    // as it is.
                    if (outcome.Outcome == EaglesoftAutoConnect.RecoveryOutcome.Rewritten)
                    {
                        _supervisor.Restart();
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("agent_config_written", "autorecover_failed:" + ex.GetType().Name);
                }
            });
        }

        // Enable launch-at-login once for an activated user, then mark it initialized so it is not
        // forced on again. Must never throw.
        private void EnsureAutoStartDefault()
        {
            try
            {
                var state = new OnboardStateStore().Load();
                // AutoStartInitialized makes this one-shot. If the user later turns
                // launch-at-login off, it is not turned back on.
                if (state?.IsActivated != true || state.AutoStartInitialized)
                {
                    return;
                }

                var currentFileName = Process.GetCurrentProcess().MainModule?.FileName;
                if (!AutoStartRegistration.IsEnabled())
                {
                    AutoStartRegistration.Set(true, currentFileName);
                }

                // Marked initialized even when launch-at-login was already enabled, so later calls
                // return early.
                new OnboardStateStore().Save(state with { AutoStartInitialized = true });
                _logger?.Info("app_started", "autostart_defaulted_on");
            }
            catch (Exception)
            {
                // Best effort — an auto-start failure must never block the sync start.
            }
        }

        // About 120s after an activated user's app start, send one diagnostics report. Every failure
        // is swallowed so it never reaches the user or interferes with the running agent.
        private void ScheduleStartupDiagnostics()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay lets the agent start and report a status before the snapshot is
                    // taken.
                    await Task.Delay(TimeSpan.FromSeconds(120));
                }
                catch (Exception)
                {
                }

                try
                {
                    await SendStartupDiagnosticsAsync();
                }
                catch (Exception ex)
                {
                    _logger?.Warn("app_started", "startup_diag_failed:" + ex.GetType().Name);
                }
            });
        }

        private async Task SendStartupDiagnosticsAsync()
        {
            var state = new OnboardStateStore().Load();
            var token = state?.AgentToken;
            var backendUrl = state?.ApiUrl;
            // Without both a token and an API URL there is nowhere to report, so nothing is sent.
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(backendUrl))
            {
                return;
            }

            var reporter = new DiagnosticsReporter(_logger ?? new NullOnboardLogger());
            var input = new DiagnosticsReporter.Input(
                backendUrl,
                token,
                _cfg?.AppVersion ?? "",
                _supervisor?.PayloadVersion,
                _agentConfigDir,
                _supervisor?.Status.ToString() ?? "Unknown",
                _supervisor?.DetailMessage,
                _supervisor?.TechnicalDetail,
                _supervisor?.LastSyncUtc?.ToString("o"),
                _supervisor?.Vyne.ToString() ?? "Unknown",
                0,
                _supervisor?.RecentLines ?? Array.Empty<string>());
            _ = await reporter.SubmitAsync(input).ConfigureAwait(false);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Each step is wrapped separately so that a failure in one does not skip the others or
            // base.OnExit.
            try { _updateTimer?.Stop(); } catch (Exception) { }
            try { _supervisor?.Shutdown(); } catch (Exception) { }
            base.OnExit(e);
        }

        /// <summary>Relaunch path: shut down now so the updated app can start; hard-exit after 3.5s as a fallback.</summary>
        public void BeginRelaunchShutdown()
        {
            // Queued onto the UI thread. The hard exit below runs whether or not this callback
            // completes.
            Dispatcher.BeginInvoke(() =>
            {
                try { _updateTimer?.Stop(); } catch (Exception) { }
                try { _supervisor?.Shutdown(); } catch (Exception) { }
                try { (MainWindow as MainWindow)?.AllowCloseForUpdate(); } catch (Exception) { }
                try { Shutdown(); } catch (Exception) { }
            });

            _ = Task.Run(async () =>
            {
                try
                {
                    // The 3.5s delay gives the dispatcher shutdown time to finish normally first.
                    await Task.Delay(3500);
                }
                catch (Exception)
                {
                }

                // Shutdown is repeated in case the dispatcher path never ran. Environment.Exit
                // ends the process even if foreground threads remain.
                try { _supervisor?.Shutdown(); } catch (Exception) { }
                Environment.Exit(0);
            });
        }
    }
}
