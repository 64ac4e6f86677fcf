/*
 * Backs the control screen shown once setup is done. It reads the saved onboarding state and the
 * sync supervisor's live status, and turns them into the text, badges and flags the view binds to.
 * The commands built in the constructor run the user's actions. OnEnterAsync loads state and the
 * sync interval, subscribes once to supervisor changes and a 30-second timer, then starts an
 * update check and an identity lookup in the background; each supervisor change ends in RaiseAll
 * on the UI thread. Entering Settings reloads the interval, clearinghouse login and database
 * connection from JSON files in the agent config directory, and most saves write back through
 * AgentConfigWriter and then ask the supervisor to sync at once. Busy fields (_checkingUpdates,
 * _rebinding, _reportingDiagnostics, _dbTest) gate the async commands through their can-execute
 * checks and are re-raised when work ends.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalroVia.Onboard.App.Controls;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Updates;

namespace TalroVia.Onboard.App.ViewModels;

/// <summary>
/// Post-onboarding control center. Shows live sync health and lets the practice sign out
/// (to pair with a different account), rebind after a detected DB mismatch, or check for updates.
/// </summary>
public sealed class SyncViewModel : StepViewModelBase
{
    /// <summary>
    /// Selected pane. It starts on Status, and setting it through Section reloads the settings
    /// fields whenever Settings is entered.
    /// </summary>
    private SyncSection _section = SyncSection.Status;
    /// <summary>
    /// Onboarding state loaded in OnEnterAsync and replaced after a successful whoami lookup. It is
    /// null before the first entry, so readers use null-conditional access.
    /// </summary>
    private OnboardState? _state;
    /// <summary>
    /// Guards the one-time subscription to supervisor changes and the timer creation, so
    /// re-entering this step adds no second handler or timer.
    /// </summary>
    private bool _wired;
    private DispatcherTimer? _tick;
    /// <summary>
    /// Backing field for the saved-login flag: true when a clearinghouse password was found on disk
    /// or was just saved this visit.
    /// </summary>
    private bool _hasSavedVyne;
    /// <summary>
    /// Set while a just-saved or tested clearinghouse login awaits a result. RaiseVyne clears it as
    /// soon as the supervisor reports any clearinghouse state other than NotConfigured.
    /// </summary>
    private bool _vyneVerifying;
    public const string VynePortalUrl = "https://app.vynetrellis.com";
    public const string VyneUserSetupUrl = "https://app.vynetrellis.com/Practice/UserManagementSso";

    public SyncViewModel(OnboardContext ctx) : base(ctx)
    {
        // Each command's can-execute check is read by the command. Those that read supervisor
        // status are refreshed in RaiseAll, and the busy-flag ones are refreshed by the methods
        // that flip their flags.
        OpenDashboardCommand = new RelayCommand(_ => OpenDashboard(), _ => !string.IsNullOrWhiteSpace(DashboardUrl));
        // A manual sync is offered only in a healthy state, and not while a sync is already
        // running.
        SyncNowCommand = new RelayCommand(_ => Ctx.Supervisor?.SyncNow(), _ => IsHealthy && !IsSyncing);
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync, () => !_checkingUpdates);
        SignOutCommand = new RelayCommand(_ => SignOut());
        // Rebind needs the paused mismatch status, a typed password with a known owner email, and
        // no rebind already in flight.
        RebindCommand = new AsyncRelayCommand(RebindAsync, () => IsMismatch && CanRebind && !_rebinding);
        SetupConnectionCommand = new RelayCommand(_ => Section = SyncSection.Settings);
        // The command parameter is parsed as a section name. Anything unknown or null falls back
        // to Status.
        SelectSectionCommand = new RelayCommand(s => Section = ParseSection(s));
        OpenSettingsCommand = new RelayCommand(_ => Section = SyncSection.Settings);
        CloseSettingsCommand = new RelayCommand(_ => Section = SyncSection.Status);
        SaveDbCommand = new RelayCommand(_ => SaveDb());
        TestDbConnectionCommand = new AsyncRelayCommand(TestDbAsync, () => _dbTest != DbTestState.Testing);
        SaveVyneCommand = new RelayCommand(_ => SaveVyne());
        TestVyneLoginCommand = new RelayCommand(_ => TestVyne());
        SaveIntervalCommand = new RelayCommand(_ => SaveInterval());
        CopyProductKeyCommand = new RelayCommand(_ => CopyProductKey(), _ => HasProductKey);
        RemoveVyneCommand = new RelayCommand(_ => RemoveVyneLogin());
        ReportDiagnosticsCommand = new AsyncRelayCommand(ReportDiagnosticsAsync, () => !_reportingDiagnostics);
        OpenVynePortalCommand = new RelayCommand(_ => OpenUrl(VynePortalUrl));
        OpenVyneUserSetupCommand = new RelayCommand(_ => OpenUrl(VyneUserSetupUrl));
        QuitCommand = new RelayCommand(_ => Ctx.Quit());
    }

    public RelayCommand OpenVynePortalCommand { get; }
    public RelayCommand OpenVyneUserSetupCommand { get; }
    public RelayCommand RemoveVyneCommand { get; }

    /// <summary>Masked product key for UI display.</summary>
    public string ProductKey =>
        Ctx.Session.OnboardCodeMasked is { Length: > 0 } masked
            ? masked
            : (_state?.OnboardCode is { Length: > 0 } code ? code : "—");

    // Full product key — server-assigned on trial; practice-facing, not a secret.
    private string? ProductKeyRaw => Ctx.Session.OnboardCodeRaw;
    /// <summary>
    /// This is the can-execute for copying: true when a raw key exists, or when the display key is
    /// something other than the dash placeholder.
    /// </summary>
    public bool HasProductKey =>
        !string.IsNullOrWhiteSpace(ProductKeyRaw)
        || (ProductKey is { Length: > 0 } pk && pk != "—");
    public string ProductKeyNote => "Assigned on your free trial — not editable.";

    private void CopyProductKey()
    {
        // Prefers the full key over the masked one. When only the dash placeholder is available,
        // the text is empty and nothing is copied.
        var toCopy = !string.IsNullOrWhiteSpace(ProductKeyRaw) ? ProductKeyRaw : (ProductKey == "—" ? "" : ProductKey);
        if (string.IsNullOrWhiteSpace(toCopy)) return;
        try
        {
            // Clipboard access can throw when the clipboard is busy, so a failure becomes a status
            // message instead of escaping the command.
            System.Windows.Clipboard.SetText(toCopy);
            SetStatus(CheckStatus.Neutral, "Product key copied.");
        }
        catch
        {
            SetStatus(CheckStatus.Error, "Couldn't copy to the clipboard.");
        }
    }

    /// <summary>
    /// These overrides keep this screen out of the stepper and hide the primary and back buttons,
    /// marking it as the dashboard step.
    /// </summary>
    public override string StepKey => "sync";
    public override string StepLabel => "Syncing";
    public override bool ShowPrimary => false;
    public override bool ShowBack => false;
    public override bool ShowInStepper => false;
    public override bool ShowStepper => false;
    public override bool IsDashboardStep => true;

    /// <summary>Currently selected section in the new stepped control-center layout.</summary>
    public SyncSection Section
    {
        get => _section;
        set
        {
            // When SetField reports no change, reselecting the current section neither reloads
            // settings nor re-raises the section properties.
            if (!SetField(ref _section, value)) return;
            // The settings fields are reloaded from disk on each entry into Settings, which
            // discards anything typed during an earlier visit.
            if (value == SyncSection.Settings) LoadSettings();
            // The section flags, title and subtitle are computed on read, so they are raised by
            // name after each change.
            foreach (var n in new[] { nameof(IsStatusSection), nameof(IsClearinghouseSection), nameof(IsSettingsSection), nameof(SectionTitle), nameof(SectionSubtitle) })
                OnPropertyChanged(n);
        }
    }

    /// <summary>
    /// Example: "Clearinghouse" maps to Clearinghouse, while null or an unrecognised string maps to
    /// Status.
    /// </summary>
    private static SyncSection ParseSection(object? s) =>
        Enum.TryParse<SyncSection>(s?.ToString(), out var v) ? v : SyncSection.Status;

    public bool IsStatusSection => _section == SyncSection.Status;
    public bool IsClearinghouseSection => _section == SyncSection.Clearinghouse;
    public bool IsSettingsSection => _section == SyncSection.Settings;

    public RelayCommand SelectSectionCommand { get; }

    /// <summary>Title shown in the Status screen middle pane.</summary>
    public string SectionTitle => _section switch
    {
        SyncSection.Clearinghouse => "Clearinghouse",
        SyncSection.Settings => "Settings",
        _ => "Connection",
    };

    /// <summary>Subtitle shown in the Status screen middle pane.</summary>
    public string SectionSubtitle => _section switch
    {
        SyncSection.Clearinghouse => "Claim statuses and eligibility from Vyne / Trellis.",
        SyncSection.Settings => "Manage practice connection, sync schedule, and support diagnostics.",
        _ => "Your practice is securely connected to TalroVia.",
    };

    // MARK: status

    public override string Title => Status switch
    {
        SyncStatus.Paused => "Syncing paused",
        SyncStatus.Synced => "You're connected",
        SyncStatus.Syncing => "You're connected",
        SyncStatus.Connecting => "Connecting…",
        SyncStatus.NeedsManual => "Setup needs attention",
        SyncStatus.Reconnecting => "Reconnecting…",
        SyncStatus.Updating => "Updating…",
        SyncStatus.Starting => "Getting ready…",
        SyncStatus.NotRunning => "Paused",
        _ => "Setting up…",
    };

    public string ConnectedToText => Status switch
    {
        SyncStatus.Paused => "Syncing is paused to protect your data.",
        SyncStatus.NeedsManual => "Almost there. We just need to connect your database.",
        _ => "Your practice is securely connected to TalroVia.",
    };

    // commands
    public RelayCommand OpenDashboardCommand { get; }
    public RelayCommand SyncNowCommand { get; }
    public AsyncRelayCommand CheckUpdatesCommand { get; }
    public RelayCommand SignOutCommand { get; }
    public AsyncRelayCommand RebindCommand { get; }
    public RelayCommand SetupConnectionCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }
    public RelayCommand SaveDbCommand { get; }
    public AsyncRelayCommand TestDbConnectionCommand { get; }
    public RelayCommand SaveVyneCommand { get; }
    public RelayCommand TestVyneLoginCommand { get; }
    public RelayCommand SaveIntervalCommand { get; }
    public RelayCommand CopyProductKeyCommand { get; }
    public AsyncRelayCommand ReportDiagnosticsCommand { get; }
    public RelayCommand QuitCommand { get; }

    // values
    public string PracticeName => _state?.PracticeName is { Length: > 0 } n ? n : "your practice";
    public string? DashboardUrl => _state?.DashboardUrl;
    public string? SignedInAs => _state?.OwnerEmail;
    public bool HasSignedIn => !string.IsNullOrWhiteSpace(SignedInAs);
    public string AppVersion => "v" + Ctx.Config.AppVersion;
    /// <summary>
    /// Without a supervisor the screen reports Starting, so the status-driven text reads as getting
    /// ready.
    /// </summary>
    public SyncStatus Status => Ctx.Supervisor?.Status ?? SyncStatus.Starting;
    /// <summary>
    /// A paused supervisor is treated as a database mismatch. The rebind text and the rebind
    /// command's can-execute depend on this.
    /// </summary>
    public bool IsMismatch => Status == SyncStatus.Paused;
    public bool IsUpdating => Status == SyncStatus.Updating;
    public bool IsSyncing => Status == SyncStatus.Syncing;
    public bool IsNeedsConnection => Status == SyncStatus.NeedsManual;
    /// <summary>
    /// Connecting counts as healthy. That enables sync-now and makes the database badge read
    /// Connected when no test result overrides it.
    /// </summary>
    public bool IsHealthy => Status is SyncStatus.Connecting or SyncStatus.Synced or SyncStatus.Syncing;

    // Dashboard-first presentation.
    public string StatusHeadline => Status switch
    {
        SyncStatus.Paused => "Wrong practice detected",
        SyncStatus.NeedsManual => "Finish connecting your software",
        SyncStatus.Updating => "Updating TalroVia Sync",
        SyncStatus.Syncing => "Syncing your latest data",
        SyncStatus.Connecting => "Connecting",
        SyncStatus.Synced => FirstSyncPending ? "Finishing first sync"
            : LastSyncStale ? "Catching up"
            : "Up to date",
        SyncStatus.Reconnecting => "Reconnecting",
        SyncStatus.Starting => "Preparing",
        SyncStatus.NotRunning => "Paused",
        _ => "Connected",
    };

    /// <summary>
    /// Only Synced, Syncing and Connecting have fixed text; any other state shows the supervisor's
    /// own message, or a generic line when it has none. Synced checks first-run before staleness,
    /// and a never-synced agent is never stale anyway, because LastSyncStale returns false without
    /// a last sync.
    /// </summary>
    public string StatusDetail => Status switch
    {
        SyncStatus.Synced when FirstSyncPending => "Finishing your first sync…",
        SyncStatus.Synced when LastSyncStale => "Catching up. Your last sync was a little while ago.",
        SyncStatus.Synced => "Your dashboard is current.",
        SyncStatus.Syncing => "Updating your dashboard now…",
        SyncStatus.Connecting => "Connecting to TalroVia…",
        _ => Ctx.Supervisor?.DetailMessage
            ?? "TalroVia Sync keeps your dashboard updated.",
    };

    /// <summary>True when it has been longer than 2× the interval + 2 minutes (at least 10) since last sync.</summary>
    public bool LastSyncStale
    {
        get
        {
            var last = Ctx.Supervisor?.LastSyncUtc;
            if (last is null) return false;
            // Example: a 5-minute interval gives max(10, 12) = 12 minutes, and a 3-minute interval
            // gives max(10, 8) = 10, so no interval counts as stale sooner than 10 minutes.
            var staleAfter = Math.Max(10, _intervalMin * 2 + 2);
            // _intervalMin is the last loaded or typed positive interval, so typing a new value
            // shifts this threshold before it is saved.
            return (DateTimeOffset.UtcNow - last.Value).TotalMinutes > staleAfter;
        }
    }

    /// <summary>
    /// Picks the animation mode of the secure-flow graphic from status. Any state not listed falls
    /// back to Idle.
    /// </summary>
    public SecureFlowMode FlowMode => Status switch
    {
        SyncStatus.Connecting or SyncStatus.Syncing => SecureFlowMode.Scan,
        SyncStatus.NeedsManual => SecureFlowMode.Search,
        SyncStatus.Synced => SecureFlowMode.Connect,
        _ => SecureFlowMode.Idle,
    };

    public string? TechnicalDetail => Ctx.Supervisor?.TechnicalDetail;
    public bool HasTechnicalDetail => !string.IsNullOrWhiteSpace(TechnicalDetail);

    /// <summary>True when the agent has never completed a sync (first-run only).</summary>
    public bool FirstSyncPending => Ctx.Supervisor?.LastSyncUtc is null;

    // Sync & update progress.
    public bool ShowSyncProgress => Status is SyncStatus.Connecting or SyncStatus.Syncing;
    /// <summary>
    /// Progress is a 0–1 fraction scaled to percent, with a 4% floor so the bar never looks empty.
    /// With no value it shows 8%, and a reported 0.02 is lifted to 4.
    /// </summary>
    public double SyncProgressPercent => Math.Max(4, (Ctx.Supervisor?.SyncProgress ?? 0.08) * 100);
    /// <summary>
    /// The supervisor's step text wins when present. Otherwise a connecting line or a generic
    /// syncing line is shown.
    /// </summary>
    public string SyncStepText =>
        !string.IsNullOrWhiteSpace(Ctx.Supervisor?.SyncStep)
            ? Ctx.Supervisor!.SyncStep!
            : Status == SyncStatus.Connecting ? "Connecting to your practice…" : "Syncing…";

    public bool ShowUpdateProgress => Status == SyncStatus.Updating;
    /// <summary>
    /// Uses the same scaling as sync progress, with a 2% floor and a 4% default. For example, 0.456
    /// gives 45.6, which UpdatePercentText rounds to 46%.
    /// </summary>
    public double UpdateProgressPercent => Math.Max(2, (Ctx.Supervisor?.UpdateProgress ?? 0.04) * 100);
    public string UpdatePercentText => $"{(int)Math.Round(UpdateProgressPercent)}%";
    public string UpdateStepText => Ctx.Supervisor?.UpdateStep is { Length: > 0 } step ? step : "Updating…";
    public string LastSyncText
    {
        get
        {
            var last = Ctx.Supervisor?.LastSyncUtc;
            // Shows the month abbreviation, the day and a 12-hour time, converted to local time.
            return last is null
                ? "Waiting for the first sync…"
                : $"Last synced {last.Value.ToLocalTime():MMM d 'at' h:mm tt}";
        }
    }

    public string NextSyncText
    {
        get
        {
            var last = Ctx.Supervisor?.LastSyncUtc;
            // Blank while not healthy, during a sync, or before the first sync, so the countdown
            // only appears between scheduled runs.
            if (last is null || !IsHealthy || IsSyncing) return "";
            var nextUtc = last.Value.AddMinutes(_intervalMin);
            // Ceiling rounds a partial minute up. With the last sync at 10:00, a 5-minute interval
            // and now 10:03:20, 1.67 minutes remain and the text reads "2 min". From 10:05 on the
            // value is zero or below.
            var mins = (int)Math.Ceiling((nextUtc - DateTimeOffset.UtcNow).TotalMinutes);
            if (mins <= 0) return "Auto sync any moment";
            return mins == 1 ? "Auto sync in 1 min" : $"Auto sync in {mins} min";
        }
    }
    public string SyncPercentText => $"{(int)Math.Round(SyncProgressPercent)}%";
    /// <summary>
    /// Parses as FirstSyncPending &amp;&amp; (Status is Connecting or Syncing or Synced), because
    /// the or-combinators belong to the pattern.
    /// </summary>
    public bool ShowFirstSyncHint => FirstSyncPending && Status is SyncStatus.Connecting or SyncStatus.Syncing or SyncStatus.Synced;
    public string FirstSyncHint =>
        "Your first sync reads your entire practice, so it can take several minutes. " +
        "You can close this window. It keeps working in the background and updates your dashboard when it finishes.";

    // Vyne / Trellis clearinghouse state
    public VyneStatus VyneState => Ctx.Supervisor?.Vyne ?? VyneStatus.NotConfigured;
    public bool ShowVyne => VyneState != VyneStatus.NotConfigured;
    public bool IsVyneConnected => VyneState == VyneStatus.Connected;
    public bool IsVyneFailed => VyneState == VyneStatus.Failed;
    public bool IsVyneWarn => VyneState is VyneStatus.Pending or VyneStatus.Failed;
    /// <summary>
    /// The card shows once a login is saved locally, even before the supervisor reports a
    /// clearinghouse state. Otherwise the invite shows instead.
    /// </summary>
    public bool ShowVyneCard => HasSavedVyneLogin || VyneState != VyneStatus.NotConfigured;
    public bool ShowVyneInvite => !ShowVyneCard;

    public bool HasSavedVyneLogin
    {
        get => _hasSavedVyne;
        // Most clearinghouse texts and badges read this flag, so a change repaints all of them.
        private set { if (SetField(ref _hasSavedVyne, value)) RaiseVyne(); }
    }

    /// <summary>
    /// Order matters here. Connected and failed come from the supervisor and override the local
    /// saved flag. Without a saved login, only Pending gets text and other states read blank.
    /// </summary>
    public string VyneStatusText => IsVyneConnected ? "Vyne connected"
        : IsVyneFailed ? "Vyne sign-in failed"
        : !HasSavedVyneLogin ? (VyneState == VyneStatus.Pending ? "Vyne awaiting setup" : "") : "Vyne login saved";

    public string VyneDetailText => IsVyneConnected ? "Claim statuses and eligibility are flowing from Vyne."
        : IsVyneFailed ? "We couldn't sign in to Vyne. Check the login below (use a Standard User without two-factor)."
        : !HasSavedVyneLogin ? (VyneState == VyneStatus.Pending ? "Add a Vyne Standard User below to pull claim statuses + eligibility alerts." : "")
        : "Saved. We'll confirm the connection on the next sync, which can take a minute.";

    public string VyneDescription => "Used to check claim status, rejections, and clearinghouse activity.";
    public string VyneHelpText => "Use a standard Vyne user without two-factor authentication.";

    /// <summary>
    /// A test in progress, or a saved but unconfirmed login, both show as Info until the supervisor
    /// reports Connected or Failed.
    /// </summary>
    public BadgeKind VyneBadgeKind => IsVyneConnected ? BadgeKind.Success
        : IsVyneFailed ? BadgeKind.Danger
        : _vyneVerifying || HasSavedVyneLogin ? BadgeKind.Info
        : BadgeKind.Neutral;

    public string VyneBadgeText => IsVyneConnected ? "Connected"
        : IsVyneFailed ? "Login failed"
        : _vyneVerifying ? "Testing"
        : !HasSavedVyneLogin ? "Not connected" : "Verifying";

    private void RaiseVyne()
    {
        // The verifying flag ends the moment the supervisor reports any state. While it stays
        // NotConfigured, the badge keeps reading Testing.
        if (VyneState != VyneStatus.NotConfigured) _vyneVerifying = false;
        foreach (var n in new[] { nameof(VyneState), nameof(ShowVyne), nameof(ShowVyneCard), nameof(ShowVyneInvite), nameof(IsVyneConnected), nameof(IsVyneFailed), nameof(IsVyneWarn), nameof(VyneStatusText), nameof(VyneDetailText), nameof(VyneBadgeKind), nameof(VyneBadgeText) })
            OnPropertyChanged(n);
    }

    private bool ReadVyneSaved()
    {
        try
        {
            // A null config directory combines to the bare file name, which then resolves against
            // the current directory.
            var path = Path.Combine(Ctx.AgentConfigDir ?? "", "auth.json");
            // A login counts as saved only when the clearinghouse object holds a non-blank
            // password. A missing file, malformed JSON or a read error all give false through the
            // empty catch.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root &&
                root["vynePortal"] is JsonObject v && v["password"] is { } p && !string.IsNullOrWhiteSpace(p.ToString()))
                return true;
        }
        catch { }
        return false;
    }

    private void RemoveVyneLogin()
    {
        // Writing empty credentials removes the login. On a write failure the login stays and an
        // error is shown; otherwise the UI is reset and a sync started so the state shown follows
        // the supervisor.
        try { new AgentConfigWriter(Ctx.Logger).WriteVyneCreds("", "", Ctx.AgentConfigDir); }
        catch { SetStatus(CheckStatus.Error, "Could not remove the Vyne login. Please try again."); return; }
        // VynePassword raises no change notification, so the view is told separately through
        // ClearVynePasswordRequested to empty its password box.
        VyneUsername = "";
        VynePassword = "";
        ClearVynePasswordRequested?.Invoke();
        _vyneVerifying = false;
        HasSavedVyneLogin = false;
        SetStatus(CheckStatus.Neutral, "Vyne login removed.");
        Ctx.Supervisor?.SyncNow();
    }

    // Update banner (agent + app combined check)
    private bool _updateAvailable;
    /// <summary>
    /// These busy flags back the can-execute checks of the update, rebind and diagnostics commands.
    /// </summary>
    private bool _checkingUpdates;
    private bool _rebinding;
    private bool _reportingDiagnostics;
    public bool UpdateAvailable { get => _updateAvailable; private set => SetField(ref _updateAvailable, value); }
    /// <summary>
    /// UpdateVersion and UpdateNotes are set without notification. CheckForUpdateBannerAsync raises
    /// their names itself after assigning both.
    /// </summary>
    public string? UpdateVersion { get; private set; }
    public string? UpdateNotes { get; private set; }
    public bool HasUpdateNotes => !string.IsNullOrWhiteSpace(UpdateNotes);
    public string UpdateBannerText =>
        (UpdateVersion is { Length: > 0 } v ? "A new version (" + v + ") is ready." : "A new version is ready.")
        + " It installs automatically, or update now.";

    // MARK: settings

    private const int DefaultIntervalMin = 5;

    public string SettingsEmail => SignedInAs ?? "—";
    public string SettingsPractice => _state?.PracticeName is { Length: > 0 } p ? p : "—";
    /// <summary>
    /// Shows the numeric practice id when known, otherwise the masked onboarding code, otherwise a
    /// dash.
    /// </summary>
    public string SettingsAccount => _state?.PracticeId is { } pid ? $"Account #{pid}" : (Ctx.Session.OnboardCodeMasked ?? "—");
    public string SettingsVersion => AppVersion;

    /// <summary>
    /// _intervalMin and _intervalText start in step at 5. The text can later hold input that isn't
    /// a positive number, while _intervalMin keeps the last valid value.
    /// </summary>
    private int _intervalMin = DefaultIntervalMin;
    private string _intervalText = "5";
    public string SyncIntervalText
    {
        get => _intervalText;
        set
        {
            // Only text that parses to a positive integer updates the interval. Typing "15" sets
            // 15, while "0", "-3" or "abc" keep the previous value, which SaveInterval would then
            // write.
            if (SetField(ref _intervalText, value) && int.TryParse(value, out var n) && n > 0)
                _intervalMin = n;
        }
    }

    private string _vyneUser = "";
    /// <summary>
    /// A plain property with no notification. It is cleared in code and mirrored to the view
    /// through ClearVynePasswordRequested.
    /// </summary>
    public string VynePassword { get; set; } = "";
    public string VyneUsername { get => _vyneUser; set => SetField(ref _vyneUser, value); }
    public event Action? ClearVynePasswordRequested;

    /// <summary>
    /// Defaults to the dba user. LoadDbConnection resets to this value before reading auth.json.
    /// </summary>
    private string _dbUser = "dba";
    /// <summary>
    /// _dbDsn and _dbisqlcPath come from connection.json or from background detection. SaveDb
    /// refuses to write while _dbDsn is blank.
    /// </summary>
    private string? _dbDsn;
    private string? _dbisqlcPath;
    public string DbPassword { get; set; } = "";
    public string DbUsername { get => _dbUser; set => SetField(ref _dbUser, value); }
    /// <summary>True once the user touched the password box this session (so an empty pw is ignored).</summary>
    public bool DbPasswordTouched { get; set; }
    public event Action? ClearDbPasswordRequested;

    public string DbDescription => "Used to securely read claims and workflow data from the practice server.";
    public string DbHelpText => "Use the read-only database credentials from your office or Patterson support.";

    /// <summary>
    /// Result of the last manual connection test. None lets both database badges follow the
    /// supervisor status instead.
    /// </summary>
    private DbTestState _dbTest = DbTestState.None;
    /// <summary>
    /// Set when background detection begins, so detection runs once per settings visit;
    /// LoadDbConnection clears it.
    /// </summary>
    private bool _dbDetectStarted;
    private enum DbTestState { None, Testing, Passed, Failed }

    /// <summary>
    /// An explicit test result takes priority. Otherwise a needed manual connection is Warning,
    /// healthy is Success, reconnecting is Warning and anything else is Neutral.
    /// </summary>
    public BadgeKind DbBadgeKind => _dbTest switch
    {
        DbTestState.Testing => BadgeKind.Info,
        DbTestState.Passed => BadgeKind.Success,
        DbTestState.Failed => BadgeKind.Danger,
        _ => IsNeedsConnection ? BadgeKind.Warning : IsHealthy ? BadgeKind.Success : Status == SyncStatus.Reconnecting ? BadgeKind.Warning : BadgeKind.Neutral,
    };

    /// <summary>
    /// The text pairs with DbBadgeKind case for case, so the two switches have to change together.
    /// </summary>
    public string DbBadgeText => _dbTest switch
    {
        DbTestState.Testing => "Testing",
        DbTestState.Passed => "Connected",
        DbTestState.Failed => "Failed",
        _ => IsNeedsConnection ? "Needs password" : IsHealthy ? "Connected" : Status == SyncStatus.Reconnecting ? "Reconnecting" : "Checking",
    };

    private void RaiseDbBadge() { OnPropertyChanged(nameof(DbBadgeKind)); OnPropertyChanged(nameof(DbBadgeText)); }

    private async Task TestDbAsync()
    {
        // Testing is set before the await and disables the test command, whose can-execute checks
        // _dbTest, so a second click during a test is refused.
        _dbTest = DbTestState.Testing;
        RaiseDbBadge();
        TestDbConnectionCommand.RaiseCanExecuteChanged();
        SetStatus(CheckStatus.Neutral, "Testing your Eaglesoft database connection…");
        var dsn = _dbDsn;
        // The typed password is used only if the box was touched this session and is non-empty.
        // Otherwise both user and password are passed as null.
        bool hasPw = DbPasswordTouched && !string.IsNullOrEmpty(DbPassword);
        // A blank username falls back to dba, the same fallback SaveDb uses.
        string? user = hasPw ? (string.IsNullOrWhiteSpace(DbUsername) ? "dba" : DbUsername.Trim()) : null;
        string? pw = hasPw ? DbPassword : null;
        EaglesoftConnectTester.Result r;
        try
        {
            // The test runs on a pool thread, and the await returns to the calling context for the
            // badge updates below.
            r = await Task.Run(() => EaglesoftConnectTester.Test(dsn, user, pw));
        }
        catch (Exception)
        {
            // Any exception from the tester becomes an ordinary failed result, so the badge still
            // leaves the Testing state.
            r = new EaglesoftConnectTester.Result(false, "We couldn't test the connection right now. Please try again.");
        }
        _dbTest = r.Ok ? DbTestState.Passed : DbTestState.Failed;
        RaiseDbBadge();
        SetStatus(r.Ok ? CheckStatus.Success : CheckStatus.Error, r.Message);
        // Re-enables the test command now that _dbTest is no longer Testing.
        TestDbConnectionCommand.RaiseCanExecuteChanged();
    }

    // MARK: mismatch re-bind

    public string MismatchTitle => "This computer's database doesn't match " + PracticeName;
    public string MismatchBody =>
        "To protect your data, we've paused syncing, and nothing was changed or overwritten. " +
        "If this really is " + PracticeName + " (for example you moved to a new server), confirm with your dashboard password to reconnect. " +
        "If not, sign out and log in to the correct practice.";

    private string _rebindPassword = "";
    public string RebindPassword
    {
        get => _rebindPassword;
        set
        {
            // CanRebind depends on this password, so both it and the command's can-execute are
            // refreshed on each change.
            if (SetField(ref _rebindPassword, value))
            {
                OnPropertyChanged(nameof(CanRebind));
                RebindCommand.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Needs both a typed password and the owner email from saved state, because the rebind request
    /// sends both.
    /// </summary>
    public bool CanRebind => !string.IsNullOrEmpty(_rebindPassword) && !string.IsNullOrWhiteSpace(_state?.OwnerEmail);
    public event Action? ClearRebindPasswordRequested;

    public override Task OnEnterAsync()
    {
        // State is reloaded from disk on every entry, so a newly completed onboarding or sign-in
        // is picked up.
        _state = new OnboardStateStore().Load();
        _intervalMin = LoadIntervalMin();
        if (!_wired && Ctx.Supervisor is not null)
        {
            _wired = true;
            // Supervisor events can arrive off the UI thread; OnSupervisorChanged marshals them
            // before raising anything.
            Ctx.Supervisor.Changed += OnSupervisorChanged;
            // Repaint periodically so "Next sync in …" counts down between syncs.
            _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Only the two time-based texts are raised here. Staleness and the rest wait for the
            // next supervisor change.
            _tick.Tick += (_, _) => { OnPropertyChanged(nameof(NextSyncText)); OnPropertyChanged(nameof(LastSyncText)); };
            _tick.Start();
        }
        // Both calls are fire-and-forget, and each handles its own failures so that neither one
        // blocks the screen.
        _ = CheckForUpdateBannerAsync();
        _ = RefreshIdentityAsync();   // real practice name from whoami
        RaiseAll();
        return Task.CompletedTask;
    }

    // The app state may still hold the trial placeholder name; ask the server who this agent
    // actually is (GET /agent/v1/whoami) and repaint so the dashboard shows the real one.
    private async Task RefreshIdentityAsync()
    {
        var token = _state?.AgentToken;
        var apiUrl = _state?.ApiUrl;
        // Without a saved token and API URL the request can't be authenticated, so the lookup is
        // skipped.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(apiUrl)) return;

        // "your practice" is the same fallback that PracticeName shows, so a state holding it
        // counts as having no real name.
        var hasRealName = _state?.PracticeName is { Length: > 0 } n
            && !string.Equals(n, "your practice", StringComparison.OrdinalIgnoreCase);
        var hadCode = _state?.OnboardCode is { Length: > 0 };
        // The lookup runs when the name is missing or is that placeholder, or when no onboarding
        // code is stored.
        if (hasRealName && hadCode) return; // already have a real identity from activation — no need to round-trip
        try
        {
            // A short-lived client with a 15-second timeout. A timeout or network error lands in
            // the catch below.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // TrimEnd prevents a doubled slash when the saved API URL ends with one.
            var resp = await http.GetAsync(apiUrl.TrimEnd('/') + "/agent/v1/whoami");
            if (!resp.IsSuccessStatusCode) return;

            var json = await resp.Content.ReadAsStringAsync();
            // A valid JSON body that isn't an object, such as an array, stops here. Malformed JSON
            // throws and is caught below.
            var obj = JsonNode.Parse(json) as JsonObject;
            if (obj is null) return;

            var name = obj["practiceName"]?.ToString();
            var code = obj["codePrefix"]?.ToString();
            // A field the response leaves blank is kept from saved state. If both are blank,
            // nothing is written.
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(code)) return;

            // _state is non-null here, because the token read from it above was non-empty.
            var updated = _state! with
            {
                PracticeName = string.IsNullOrWhiteSpace(name) ? _state!.PracticeName : name,
                OnboardCode = string.IsNullOrWhiteSpace(code) ? _state!.OnboardCode : code,
            };
            // Saved before swapping the in-memory copy, so a failed save leaves both the file and
            // _state as they were.
            new OnboardStateStore().Save(updated);
            _state = updated;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The await can resume off the UI thread, so the repaint is posted to the dispatcher
            // when needed. With no application, or already on its thread, it runs inline.
            if (dispatcher is null || dispatcher.CheckAccess()) RepaintIdentity();
            else dispatcher.BeginInvoke(RepaintIdentity);
        }
        catch (Exception)
        {
            // Non-critical — the screen still works off the saved state.
        }
    }

    private void OnSupervisorChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Same marshalling as the identity repaint: inline on the UI thread, otherwise posted to
        // the dispatcher.
        if (dispatcher is null || dispatcher.CheckAccess()) RaiseAll();
        else dispatcher.BeginInvoke(RaiseAll);
    }

    private void RaiseAll()
    {
        // Every property here is computed from the supervisor on read, so each one is raised by
        // name. A new status-driven property refreshes only if it is added to this list.
        foreach (var n in new[]
        {
            nameof(Status), nameof(IsMismatch), nameof(IsUpdating), nameof(IsSyncing), nameof(IsNeedsConnection), nameof(IsHealthy),
            nameof(StatusHeadline), nameof(StatusDetail),
            nameof(TechnicalDetail), nameof(HasTechnicalDetail), nameof(FirstSyncPending), nameof(LastSyncText), nameof(NextSyncText), nameof(ShowSyncProgress),
            nameof(SyncProgressPercent), nameof(SyncStepText), nameof(SyncPercentText),
            nameof(ShowUpdateProgress), nameof(UpdateProgressPercent), nameof(UpdatePercentText), nameof(UpdateStepText),
            nameof(ShowFirstSyncHint), nameof(FirstSyncHint), nameof(LastSyncStale),
            nameof(FlowMode), nameof(Title), nameof(ConnectedToText), nameof(PracticeName),
            nameof(MismatchTitle), nameof(MismatchBody), nameof(CanRebind), nameof(HasSignedIn), nameof(SignedInAs),
            nameof(DbBadgeKind), nameof(DbBadgeText), nameof(DbHelpText)
        }) OnPropertyChanged(n);
        // Clearinghouse properties are refreshed through RaiseVyne, which also drops the verifying
        // flag once a state arrives.
        RaiseVyne();
        RebindCommand.RaiseCanExecuteChanged();
        OpenDashboardCommand.RaiseCanExecuteChanged();
        SyncNowCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reads syncIntervalMin from config.json. A missing file, bad JSON, or a non-numeric or
    /// non-positive value all give the default of 5.
    /// </summary>
    private int LoadIntervalMin()
    {
        try
        {
            var path = Path.Combine(Ctx.AgentConfigDir ?? "", "config.json");
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject root &&
                root["syncIntervalMin"] is { } node && int.TryParse(node.ToString(), out var n) && n > 0)
                return n;
        }
        catch { }
        return DefaultIntervalMin;
    }

    private void LoadSettings()
    {
        // Passes no message, so no status line from the previous section carries into Settings.
        SetStatus(CheckStatus.Neutral, null);
        _intervalMin = LoadIntervalMin();
        // Setting the text from the loaded value also goes through the setter's parse, keeping
        // _intervalMin and the text box in step.
        SyncIntervalText = _intervalMin.ToString();
        // The username is cleared first, so a missing or unreadable auth.json leaves it blank
        // rather than showing a stale value.
        VyneUsername = "";
        try
        {
            var authPath = Path.Combine(Ctx.AgentConfigDir ?? "", "auth.json");
            if (File.Exists(authPath) && JsonNode.Parse(File.ReadAllText(authPath)) is JsonObject root && root["vynePortal"] is JsonObject v && v["username"] is { } u)
                VyneUsername = u.ToString();
        }
        catch { }
        VynePassword = "";
        ClearVynePasswordRequested?.Invoke();
        // The saved-login flag is re-read from disk each visit, and its setter repaints the
        // clearinghouse card.
        HasSavedVyneLogin = ReadVyneSaved();

        LoadDbConnection();
        // Earlier test results and pending verification are dropped, so both badges start from the
        // supervisor status.
        _dbTest = DbTestState.None;
        _vyneVerifying = false;

        foreach (var n in new[] { nameof(SettingsEmail), nameof(SettingsPractice), nameof(SettingsAccount), nameof(SettingsVersion), nameof(ProductKey), nameof(ProductKeyNote), nameof(HasProductKey), nameof(DbUsername), nameof(DbBadgeKind), nameof(DbBadgeText), nameof(DbHelpText), nameof(VyneBadgeKind), nameof(VyneBadgeText) })
            OnPropertyChanged(n);
        // Copy availability depends on the product key, which can change after a whoami lookup.
        CopyProductKeyCommand.RaiseCanExecuteChanged();

        // Off-UI-thread DSN and dbisqlc detection.
        _ = DetectDbIfNeededAsync();
    }

    /// <summary>
    /// Resolve the DSN and dbisqlc path off the UI thread and cache the result. Existing
    /// values are kept. Detection runs at most once per settings visit.
    /// </summary>
    private async Task DetectDbIfNeededAsync()
    {
        // Detection runs at most once per visit, even if it finds nothing. Fields already
        // loaded from connection.json are never overwritten.
        if (_dbDetectStarted) return;
        // Only blank fields are detected. If connection.json supplied both, detection is skipped
        // without being marked as started.
        var needDsn = string.IsNullOrWhiteSpace(_dbDsn);
        var needDbisqlc = string.IsNullOrWhiteSpace(_dbisqlcPath);
        if (!needDsn && !needDbisqlc) return;
        // Marked before the await, so a second call during detection returns early.
        _dbDetectStarted = true;
        // Both lookups run off the UI thread, and each one's exception is swallowed so that one
        // failing still lets the other finish.
        var (resolvedDsn, resolvedDbisqlc) = await Task.Run(() =>
        {
            string? dsn = null;
            string? dbisqlc = null;
            if (needDsn)
            {
                try { dsn = EaglesoftDsnResolver.Resolve(); }
                catch { }
            }
            if (needDbisqlc)
            {
                try { dbisqlc = DbisqlcLocator.Find(); }
                catch { }
            }
            return (dsn, dbisqlc);
        });
        // Results fill only fields that were blank when detection began. A blank result leaves the
        // DSN empty, so SaveDb keeps refusing.
        if (needDsn && !string.IsNullOrWhiteSpace(resolvedDsn)) _dbDsn = resolvedDsn;
        if (needDbisqlc && !string.IsNullOrWhiteSpace(resolvedDbisqlc)) _dbisqlcPath = resolvedDbisqlc;
    }

    private void LoadDbConnection()
    {
        // Reset to defaults before reading, so values from an earlier settings visit don't carry
        // over when the files lack them; detection then runs again for what they lack.
        _dbUser = "dba";
        // The DSN and dbisqlc path are cleared so that only the files or a new detection can set
        // them.
        _dbDsn = null;
        _dbisqlcPath = null;
        _dbDetectStarted = false;
        try
        {
            var dir = Ctx.AgentConfigDir ?? "";
            var connPath = Path.Combine(dir, "connection.json");
            if (File.Exists(connPath) && JsonNode.Parse(File.ReadAllText(connPath)) is JsonObject c)
            {
                if (c["dsn"] is { } dsn && !string.IsNullOrWhiteSpace(dsn.ToString())) _dbDsn = dsn.ToString();
                if (c["dbisqlcPath"] is { } dbc && !string.IsNullOrWhiteSpace(dbc.ToString())) _dbisqlcPath = dbc.ToString();
            }
            var authPath = Path.Combine(dir, "auth.json");
            // The database user is read from the top-level user key of auth.json, the same file
            // that holds the clearinghouse object.
            if (File.Exists(authPath) && JsonNode.Parse(File.ReadAllText(authPath)) is JsonObject r && r["user"] is { } u && !string.IsNullOrWhiteSpace(u.ToString()))
                _dbUser = u.ToString();
        }
        catch { }
        // The password box always starts empty and untouched, so opening Settings never resends a
        // stored password.
        DbPassword = "";
        DbPasswordTouched = false;
        ClearDbPasswordRequested?.Invoke();
    }

    private void SaveDb()
    {
        try
        {
            var writer = new AgentConfigWriter(Ctx.Logger);
            var passwordChanged = false;
            // Nothing can be written without a resolved DSN, so the typed password stays in the
            // box and an error is shown. An empty password keeps the saved credentials by passing
            // null user and password.
            if (!string.IsNullOrWhiteSpace(_dbDsn))
            {
                // If the user typed and then cleared the box, the box is touched but empty, which
                // counts as no password change.
                if (DbPasswordTouched && !string.IsNullOrEmpty(DbPassword))
                {
                    // A blank username falls back to dba, matching the connection test.
                    var user = string.IsNullOrWhiteSpace(DbUsername) ? "dba" : DbUsername.Trim();
                    writer.WriteConnection(_dbDsn, _dbisqlcPath, user, DbPassword, Ctx.AgentConfigDir);
                    passwordChanged = true;
                }
                else
                {
                    writer.WriteConnection(_dbDsn, _dbisqlcPath, null, null, Ctx.AgentConfigDir);
                }
            }
            else
            {
                SetStatus(CheckStatus.Error, "We couldn't find the Eaglesoft database connection on this computer, so nothing was saved.");
                return;
            }
            // After a successful write the box is cleared and the touched flag reset, so a later
            // save won't resend the password.
            DbPassword = "";
            DbPasswordTouched = false;
            ClearDbPasswordRequested?.Invoke();
            // An earlier test result no longer describes the saved values, so the badge goes back
            // to following status.
            _dbTest = DbTestState.None;
            RaiseDbBadge();
            SetStatus(CheckStatus.Success, passwordChanged ? "Saved. Connecting to your Eaglesoft database…" : "Database settings saved.");
            Ctx.Supervisor?.SyncNow(); // run immediately with the new credentials
        }
        catch (Exception) { SetStatus(CheckStatus.Error, "Could not save. Please try again."); }
    }

    private void SaveVyne()
    {
        try
        {
            var save = false;
            // Nothing is written without a password, so saving only a username does nothing except
            // show a hint.
            if (!string.IsNullOrEmpty(VynePassword))
            {
                new AgentConfigWriter(Ctx.Logger).WriteVyneCreds(VyneUsername, VynePassword, Ctx.AgentConfigDir);
                // The credentials are written even with a blank username, but only a non-blank one
                // counts as a saved login and starts verification.
                save = !string.IsNullOrWhiteSpace(VyneUsername);
            }
            VynePassword = "";
            ClearVynePasswordRequested?.Invoke();
            if (save)
            {
                HasSavedVyneLogin = true;
                _vyneVerifying = true;
                RaiseVyne();
                Ctx.Supervisor?.SyncNow(); // sync now so the connection is verified
            }
            SetStatus(save ? CheckStatus.Success : CheckStatus.Neutral, save ? "Saved. Verifying your Vyne login…" : "Enter a Vyne password to save a login.");
        }
        catch (Exception) { SetStatus(CheckStatus.Error, "Could not save. Please try again."); }
    }

    private void TestVyne()
    {
        // A typed password is saved before testing, through the same writer call SaveVyne uses.
        // With an empty box, the login already on disk is tested.
        if (!string.IsNullOrEmpty(VynePassword))
        {
            try { new AgentConfigWriter(Ctx.Logger).WriteVyneCreds(VyneUsername, VynePassword, Ctx.AgentConfigDir); }
            catch (Exception) { SetStatus(CheckStatus.Error, "Could not save. Please try again."); return; }
            VynePassword = "";
            ClearVynePasswordRequested?.Invoke();
            if (!string.IsNullOrWhiteSpace(VyneUsername)) HasSavedVyneLogin = true;
        }
        // The saved-login flag reflects the value loaded on entering Settings plus any save made
        // during this visit.
        if (!HasSavedVyneLogin) { SetStatus(CheckStatus.Error, "Add your Vyne login first, then test it."); return; }

        _vyneVerifying = true;
        RaiseVyne();
        SetStatus(CheckStatus.Neutral, "Testing your Vyne login — this can take a moment.");
        // There is no separate test call. The next sync exercises the login, and its state change
        // ends the Testing badge through RaiseVyne.
        Ctx.Supervisor?.SyncNow();
    }

    private void SaveInterval()
    {
        try
        {
            // Writes _intervalMin, the last positive number typed or loaded. The text box may show
            // something else if the latest input wasn't valid.
            new AgentConfigWriter(Ctx.Logger).WriteSyncInterval(_intervalMin, Ctx.AgentConfigDir);
            SetStatus(CheckStatus.Success, $"Sync frequency saved. Every {_intervalMin} min.");
            Ctx.Supervisor?.SyncNow();
            // The countdown is computed from _intervalMin, so it is re-raised to show the new
            // spacing.
            OnPropertyChanged(nameof(NextSyncText));
        }
        catch (Exception) { SetStatus(CheckStatus.Error, "Could not save the sync frequency. Please try again."); }
    }

    private async Task ReportDiagnosticsAsync()
    {
        // Guards against re-entry in addition to the command's can-execute check.
        if (_reportingDiagnostics) return;
        _reportingDiagnostics = true;
        ReportDiagnosticsCommand.RaiseCanExecuteChanged();
        SetStatus(CheckStatus.Neutral, "Sending diagnostics to TalroVia…");
        try
        {
            var reporter = new DiagnosticsReporter(Ctx.Logger);
            // Bundles a snapshot of the current status, the supervisor's RecentLines and the saved
            // API URL and token. Missing state gives empty strings.
            var input = new DiagnosticsReporter.Input(
                _state?.ApiUrl ?? "",
                _state?.AgentToken ?? "",
                Ctx.Config.AppVersion,
                Ctx.Supervisor?.PayloadVersion,
                Ctx.AgentConfigDir,
                Status.ToString(),
                Ctx.Supervisor?.DetailMessage,
                Ctx.Supervisor?.TechnicalDetail,
                Ctx.Supervisor?.LastSyncUtc?.ToString("o"),
                VyneState.ToString(),
                _intervalMin,
                Ctx.Supervisor?.RecentLines ?? Array.Empty<string>());
            var ok = await reporter.SubmitAsync(input);
            SetStatus(ok ? CheckStatus.Success : CheckStatus.Error,
                ok ? "Thanks! Diagnostics sent. TalroVia will take a look."
                   : "We couldn't send diagnostics right now. Please check your connection and try again.");
        }
        catch (Exception)
        {
            SetStatus(CheckStatus.Error, "We couldn't send diagnostics right now. Please try again.");
        }
        finally
        {
            // Runs on every path, so the command is re-enabled even after a failure.
            _reportingDiagnostics = false;
            ReportDiagnosticsCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task CheckForUpdateBannerAsync()
    {
        if (Ctx.Updates is null) return;
        try
        {
            var plan = await Ctx.Updates.CheckAsync();
            // When there is no update, the banner is left as it is.
            if (!plan.Any) return;
            // The shell update's version and notes take precedence over the agent's when both are
            // present.
            UpdateVersion = plan.Shell?.Version ?? plan.Agent?.Version;
            UpdateNotes = plan.Shell?.Notes ?? plan.Agent?.Notes;
            foreach (var n in new[] { nameof(UpdateVersion), nameof(UpdateNotes), nameof(HasUpdateNotes), nameof(UpdateBannerText) })
                OnPropertyChanged(n);
            // Set after the banner text properties are raised, so the banner appears with its text
            // already current.
            UpdateAvailable = true;
        }
        catch { /* non-critical */ }
    }

    private void OpenDashboard()
    {
        var url = DashboardUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        OpenUrl(url);
    }

    private void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default browser.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            SetStatus(CheckStatus.Error, "Could not open your browser.");
        }
    }

    private async Task CheckUpdatesAsync()
    {
        // Needs both the updater and the supervisor, because the agent update is applied through
        // the supervisor.
        if (Ctx.Updates is null || Ctx.Supervisor is null) return;
        _checkingUpdates = true;
        CheckUpdatesCommand.RaiseCanExecuteChanged();
        SetStatus(CheckStatus.Neutral, "Preparing the update… syncing will pause briefly.");
        try
        {
            var plan = await Ctx.Updates.CheckAsync();
            // A check that finds nothing also clears any banner shown earlier.
            if (!plan.Any) { UpdateAvailable = false; SetStatus(CheckStatus.Success, "You're on the latest version."); return; }

            // The agent update is applied and awaited first, so the shell update, which can
            // restart the app, always comes after it.
            if (plan.Agent is not null)
            {
                SetStatus(CheckStatus.Neutral, "Updating the sync engine…");
                await Ctx.Updates.ApplyAgentUpdateAsync(plan.Agent, Ctx.Supervisor);
            }
            if (plan.Shell is not null)
            {
                SetStatus(CheckStatus.Neutral, "Updating and restarting… syncing is paused.");
                // BeginUpdate puts the supervisor into its updating state, which drives the
                // progress bar through Status and UpdateProgress.
                Ctx.Supervisor?.BeginUpdate(
                    "Updating TalroVia Sync. Syncing is paused. The app will close and reopen automatically.");
                // Progress<T> posts each report to the context captured when it is constructed,
                // here the calling UI context.
                var progress = new Progress<double>(p =>
                    Ctx.Supervisor?.ReportUpdateProgress(p, "Downloading TalroVia Sync…"));
                // The callback asks the application to shut down for relaunch. A false result
                // means the relaunch did not happen.
                var ok = await Ctx.Updates.ApplyShellUpdateAsync(plan.Shell, () => (Application.Current as App)?.BeginRelaunchShutdown(), progress);
                if (!ok)
                {
                    // Ends the updating state before sync is restarted, so the status leaves
                    // Updating.
                    Ctx.Supervisor?.EndUpdate();
                    Ctx.Supervisor?.Start(); // restore sync if the relaunch didn't happen
                    SetStatus(CheckStatus.Error, "Could not update right now. It'll try again automatically.");
                }
                // Returns without clearing UpdateAvailable: either the app is relaunching, or the
                // failure message above stands and the banner stays.
                return;
            }
            // Reached only when the agent update alone was applied without throwing.
            UpdateAvailable = false;
            SetStatus(CheckStatus.Success, "Updated to the latest version.");
        }
        catch (Exception) { SetStatus(CheckStatus.Error, "Could not update right now. It'll try again automatically."); }
        finally { _checkingUpdates = false; CheckUpdatesCommand.RaiseCanExecuteChanged(); }
    }

    private async Task RebindAsync()
    {
        // Repeats the can-execute conditions, because the method can also be reached while they no
        // longer hold.
        if (!CanRebind || _rebinding) return;
        _rebinding = true;
        RebindCommand.RaiseCanExecuteChanged();
        SetStatus(CheckStatus.Neutral, "Re-confirming this practice…");
        try
        {
            Ctx.Logger.Info("rebind_requested");
            // _state is non-null here, because CanRebind required an owner email from it.
            var result = await Ctx.Backend.AgentRebindAsync(new AgentRebindRequest
            {
                Email = _state!.OwnerEmail,
                Password = _rebindPassword,
            });
            // The password is cleared whether or not the server accepted it. The backing field is
            // written directly, so the property and the view's box are refreshed by hand.
            _rebindPassword = "";
            OnPropertyChanged(nameof(RebindPassword));
            ClearRebindPasswordRequested?.Invoke();
            if (!result.Ok)
            {
                SetStatus(CheckStatus.Error, result.Error ?? "We couldn't confirm your sign-in. Try again.");
                return;
            }
            SetStatus(CheckStatus.Success, "Reconnected. Resuming sync…");
            // Restart resumes the supervisor only after the server has confirmed the rebind.
            Ctx.Supervisor?.Restart();
        }
        catch (Exception)
        {
            SetStatus(CheckStatus.Error, "We could not reach TalroVia. Try again.");
        }
        finally
        {
            _rebinding = false;
            RebindCommand.RaiseCanExecuteChanged();
        }
    }

    private void SignOut()
    {
        // Syncing stops first. Then the saved state file is deleted, ignoring any failure, and the
        // session's activation is cleared before returning to the trial step.
        Ctx.Supervisor?.Stop();
        try { File.Delete(OnboardStateStore.DefaultPath()); } catch { }
        Ctx.Session.Activation = null;
        Ctx.Navigator.GoToKey("trial");
    }

    /// <summary>Refresh name-bearing fields after the real identity arrives from whoami.</summary>
    private void RepaintIdentity()
    {
        // These are the only properties whose text depends on the name or code that the whoami
        // lookup can change.
        OnPropertyChanged(nameof(PracticeName));
        OnPropertyChanged(nameof(SettingsPractice));
        OnPropertyChanged(nameof(ProductKey));
    }
}
