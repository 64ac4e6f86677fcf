/*
 * Runs the scan step of the onboarding wizard, which is four phases in a fixed order: system
 * diagnostics, schema collection, packaging, then a secure upload that starts a backend session
 * and completes it. OnEnterAsync drives the whole run and writes each result into the shared
 * session on the context, so later phases and later steps read what earlier ones stored. Progress
 * is one fraction from 0 to 1, with a fixed slice for each phase. Any failure lands in
 * HandleError. It sorts the exception type into one of three panels: guidance, a credentials
 * prompt, or a hard error. The primary button then reruns the whole scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using TalroVia.Onboard.App.Mvvm;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.ViewModels;

/// <summary>
/// Scan step: run diagnostics, collect the schema, build the package,
/// and upload it, one phase at a time.
/// </summary>
public sealed class OnboardViewModel : StepViewModelBase
{
    /// <summary>
    /// Backing fields for the bound progress display. _progress is a fraction from 0 to 1, and
    /// _claims stays "-" until a schema is found.
    /// </summary>
    private double _progress;
    private string _subphase = "Checking system";
    private string _substatus = "Getting started...";
    private int _tables;
    private int _columns;
    private string _claims = "-";
    private int _uploadPct;

    /// <summary>
    /// Failure state. SetFailed resets _noPms and _needsCreds to false whenever _failed is false,
    /// so a sub-flag never outlives the failure that set it.
    /// </summary>
    private bool _showTech;
    private bool _failed;
    private bool _noPms;
    private bool _needsCreds;
    private string? _errWhat;
    private string? _errTry;

    /// <summary>
    /// The order of these items matters. BeginPhase and EndPhase address them by index 0 to 3, one
    /// index per phase of the run.
    /// </summary>
    public ObservableCollection<PhaseItem> Phases { get; } = new()
    {
        new PhaseItem("Checking system"),
        new PhaseItem("Reading schema"),
        new PhaseItem("Packaging diagnostics"),
        new PhaseItem("Secure upload"),
    };

    /// <summary>
    /// The password is read only when the next scan builds its collector options. Nothing is raised
    /// when it changes, so it has no effect on CanPrimary.
    /// </summary>
    public string DbPassword { get; set; } = "";
    public IReadOnlyList<string> RecoverySteps { get; } = new[]
    {
        "Locate the office server that hosts Eaglesoft.",
        "Copy this onboarding tool to that computer.",
        "Run TalroVia Sync again using the same code.",
    };


    /// <summary>
    /// Human-readable lines shown in the technical panel. They come from collector progress,
    /// diagnostic checks, package size and the final error. The lines are appended and never
    /// cleared between reruns.
    /// </summary>
    public ObservableCollection<string> TechnicalLog { get; } = new();

    // Database credentials, used only if we can't connect read-only ourselves.
    private string _dbUser = "";

    /// <summary>
    /// The three technical-panel commands let the view toggle the panel, open it, or close it, all
    /// through the one ShowTechnical property.
    /// </summary>
    public OnboardViewModel(OnboardContext ctx) : base(ctx)
    {
        CopyDiagnosticsCommand = new RelayCommand(_ => CopyDiagnostics());
        ContactSupportCommand = new RelayCommand(_ => ContactSupport());
        ToggleTechnicalCommand = new RelayCommand(_ => ShowTechnical = !ShowTechnical);
        ShowTechnicalCommand = new RelayCommand(_ => ShowTechnical = true);
        HideTechnicalCommand = new RelayCommand(_ => ShowTechnical = false);
    }

    public override string StepKey => "onboard";
    public override string StepLabel => "Scan";

    /// <summary>
    /// Back is offered only after a failure. While a scan is running, the user can't leave the
    /// step.
    /// </summary>
    public override bool ShowBack => _failed;

    /// <summary>
    /// A failure picks the title in priority order: no practice system first, then missing
    /// credentials, then the generic failure.
    /// </summary>
    public override string Title => !_failed ? "Running your Setup Scan"
        : _noPms ? "Practice system not detected"
        : _needsCreds ? "Connect to your database"
        : "We couldn't complete the scan";

    public override bool ShowPrimary => _failed;
    /// <summary>
    /// The same button either submits credentials or reruns the scan. In both cases OnPrimaryAsync
    /// restarts the full run.
    /// </summary>
    public override string PrimaryButtonText => _needsCreds ? "Connect securely" : "Scan again";
    /// <summary>
    /// In credentials mode, the button stays disabled until a non-blank username is entered. A
    /// password is not required.
    /// </summary>
    public override bool CanPrimary => _failed && (!_needsCreds || !string.IsNullOrWhiteSpace(DbUsername));

    public string CredentialsMessage => "We found your Eaglesoft database but couldn't open a read-only connection. Enter the read-only credentials below, or contact support.";
    public string CredsUserLabel => "Read-only username";
    public string CredsPwdLabel => "Password";

    public string GuidanceMessage => "No Eaglesoft database was found on this computer. TalroVia Sync needs to run on the computer that hosts the practice management database.";
    public string GuidanceSecondary => "This usually means the onboarding tool is running on a workstation instead of the practice server.";
    public string NoChangesFooter => "No changes were made. This tool did not write to the database or modify Eaglesoft.";

    /// <summary>
    /// Set in fixed steps: 0.25 after diagnostics, 0.55 after the schema, 0.70 after packaging, and
    /// 1.0 once the upload is done. Upload progress fills the range from 0.70 to 1.0.
    /// </summary>
    public double OverallProgress
    {
        get => _progress;
        private set => SetField(ref _progress, value);
    }

    public string SubphaseLabel
    {
        get => _subphase;
        private set => SetField(ref _subphase, value);
    }

    public string Substatus
    {
        get => _substatus;
        private set => SetField(ref _substatus, value);
    }

    public int TablesDetected
    {
        get => _tables;
        private set => SetField(ref _tables, value);
    }

    public int ColumnsDetected
    {
        get => _columns;
        private set => SetField(ref _columns, value);
    }

    public string ClaimsTablesFound
    {
        get => _claims;
        private set => SetField(ref _claims, value);
    }

    public int UploadPercent
    {
        get => _uploadPct;
        private set => SetField(ref _uploadPct, value);
    }

    public string WritesPerformed => "0";
    public bool ShowTechnical
    {
        get => _showTech;
        set => SetField(ref _showTech, value);
    }

    public RelayCommand ToggleTechnicalCommand { get; }
    public RelayCommand ShowTechnicalCommand { get; }
    public RelayCommand HideTechnicalCommand { get; }

    /// <summary>Data-bound flags consumed by the view's DataTriggers.</summary>
    public bool HasError => _failed;
    /// <summary>
    /// With the calls HandleError makes, exactly one of the three failure flags below is true after
    /// a failure, and none is true while the scan is running.
    /// </summary>
    public bool InProgress => !_failed;
    public bool IsGuidance => _failed && _noPms;
    public bool IsCredentialsNeeded => _failed && _needsCreds;
    public bool IsHardError => _failed && !_noPms && !_needsCreds;
    /// <summary>
    /// The setter refreshes commands so the primary button enables as soon as a username is typed
    /// into the credentials panel.
    /// </summary>
    public string DbUsername
    {
        get => _dbUser;
        set { if (SetField(ref _dbUser, value)) { RefreshCommands(); } }
    }
    public string? ErrorWhat
    {
        get => _errWhat;
        private set => SetField(ref _errWhat, value);
    }
    public string? ErrorTry
    {
        get => _errTry;
        private set => SetField(ref _errTry, value);
    }

    public RelayCommand CopyDiagnosticsCommand { get; }
    public RelayCommand ContactSupportCommand { get; }

    /// <summary>The whole run. Executed on first entry and again on "Try again".</summary>
    public override async Task OnEnterAsync()
    {
        // Clears every error flag and message left by an earlier attempt. A rerun then starts from
        // the in-progress view.
        SetFailed(false);
        IsBusy = true;
        OverallProgress = 0;
        // All phases go back to Pending, including any that the previous failure marked Error.
        foreach (var p in Phases)
        {
            p.State = PhaseState.Pending;
        }

        SetStatus(CheckStatus.Pending);

        try
        {
            // ---- Phase 1: diagnostics -----------------------------------------------------
            BeginPhase(0, "Checking system", "Running safe system checks...");
            Ctx.Logger.Info("diagnostics_started");

            // Each diagnostic check is written to the technical log as it is reported, before the
            // full result is stored on the session.
            var diagProgress = new Progress<DiagnosticCheck>(c => Log($"check: {c.Name} = {c.Status}"));
            Ctx.Session.Diagnostics = await Ctx.Diagnostics.RunAsync(
                new DiagnosticsOptions { AppVersion = Ctx.Config.AppVersion, BackendBaseUrl = Ctx.Config.BackendBaseUrl },
                diagProgress);

            Ctx.Logger.Info("diagnostics_completed");
            EndPhase(0, 0.25);

            // ---- Phase 2: schema collection ----------------------------------------------
            var sysName = SystemName();
            // SystemName falls back to "the practice" when no system name is known, giving
            // "Reading the practice schema...".
            BeginPhase(1, "Reading schema", $"Reading {sysName} schema...");
            Ctx.Logger.Collector = Ctx.Session.CollectorType;
            Ctx.Logger.Info("schema_collection_started");

            // The collector comes from the collector type chosen earlier in the session. Its
            // result is stored on the session even when collection fails, so later steps can read
            // it.
            var collector = Ctx.Collectors!.Create(Ctx.Session.CollectorType!);
            var coll = new Progress<string>(s => { Substatus = s; Log(s); });
            // IncludeRowCounts is true only for the exact data mode "schema-plus-counts". A blank
            // username or an empty password is passed as null, and the username is trimmed first.
            var coResult = await collector.CollectAsync(
                new CollectorOptions
                {
                    DataMode = Ctx.Session.DataMode,
                    IncludeRowCounts = Ctx.Session.DataMode == "schema-plus-counts",
                    // Pass the read-only credentials along if the operator supplied
                    // them, so the scan connects to the database.
                    Uid = string.IsNullOrWhiteSpace(DbUsername) ? null : DbUsername.Trim(),
                    Pwd = string.IsNullOrEmpty(DbPassword) ? null : DbPassword,
                },
                coll);
            Ctx.Session.Collector = coResult;

            var sc = coResult.Schema;
            // The schema counts are shown whenever a schema came back, even from a collection that
            // reports failure.
            if (sc is not null)
            {
                TablesDetected = sc.TableCount;
                ColumnsDetected = sc.ColumnCount;
                ClaimsTablesFound = sc.ClaimsRelatedTablesFound ? "Yes" : "No";
                Substatus = $"Detected {sc.TableCount} tables";
            }

            Ctx.Logger.Info("schema_collection_completed", $"tables={coResult.Schema?.TableCount ?? 0}");

            // A run fails here only when there is no success and no schema. A result that reports
            // failure but still carries a schema goes on to packaging. The connection status is
            // matched without regard to case.
            if (!coResult.Success && coResult.Schema is null)
            {
                // No PMS installed at all is handled gracefully (guidance panel).
                if (string.Equals(coResult.ConnectionStatus, "no_dsn", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NoPmsFoundException(coResult.Message ?? "No practice management software was found on this computer.");
                }

                // A denied connection is a permission problem - let the operator
                // supply read-only credentials and retry.
                if (string.Equals(coResult.ConnectionStatus, "denied", StringComparison.OrdinalIgnoreCase))
                {
                    throw new DbCredentialsException(coResult.Message ?? "Could not open a read-only connection to the practice database.");
                }

                throw new OnboardStepException(coResult.Message ?? "The practice database could not be read.");
            }

            EndPhase(1, 0.55);

            // ---- Phase 3: package ------------------------------------------------------
            BeginPhase(2, "Packaging diagnostics", "Packaging schema snapshot...");
            // The package is built from the whole session, which holds the diagnostics and
            // collector results stored above. It is kept on the session so the catch block can
            // clean it up.
            var pkg = await Ctx.Packager.BuildAsync(
                Ctx.Session,
                new PackageOptions { AppVersion = Ctx.Config.AppVersion, GitCommit = Ctx.Config.GitCommit });
            Ctx.Session.Package = pkg;
            Ctx.Logger.Info("package_built");
            Log($"package: {pkg.PayloadSize} bytes");
            EndPhase(2, 0.70);

            // ---- Phase 4: secure upload ---------------------------------------------
            BeginPhase(3, "Secure upload", "Starting a secure session...");
            // The session request carries the package's manifest hash and size, plus the consent
            // time recorded earlier in the wizard. The response supplies the session and upload
            // IDs that the upload and the completion call both need.
            var start = await Ctx.Backend.StartSessionAsync(new StartSessionRequest
            {
                OnboardCode = Ctx.Session.OnboardCodeRaw,
                // Customer-access-code path: also pass the validation token so the server
                // can attach the uploaded snapshot to the code's account. Null on the
                // legacy signed-code path.
                Token = Ctx.Session.Validation?.Token,
                CustomerName = Ctx.Session.CustomerName ?? "",
                CollectorType = Ctx.Session.CollectorType!,
                AppVersion = Ctx.Config.AppVersion,
                ConsentAccepted = true,
                ConsentTimestamp = Ctx.Session.Consent.AcceptedAtUtc,
                ResultManifestHash = pkg.ManifestHash,
                MachineFingerprintHash = Ctx.Session.MachineFingerprintHash,
                PayloadSize = pkg.PayloadSize,
            });
            Ctx.Session.StartResponse = start;
            Ctx.Logger.SessionId = start.SessionId;
            Ctx.Logger.Info("session_start_requested");

            Substatus = "Uploading securely...";
            // For example, a reported progress of 0.5 shows 50 percent uploaded and sets overall
            // progress to 0.70 + 0.15 = 0.85.
            var up = new Progress<double>(p =>
            {
                UploadPercent = (int)(p * 100);
                OverallProgress = 0.70 + (p * 0.30);
            });
            await Ctx.Upload!.UploadAsync(pkg, start, up);
            Ctx.Logger.Info("upload_completed");

            // Completion echoes the session and upload IDs from the start response along with the
            // package hash and size. The response is stored on the session, where the done step
            // reads its time and confirmation ID.
            var complete = await Ctx.Backend.CompleteSessionAsync(new CompleteSessionRequest
            {
                SessionId = start.SessionId,
                UploadId = start.UploadId,
                PayloadHash = pkg.PayloadHash,
                PayloadSize = pkg.PayloadSize,
                Status = "uploaded",
            });
            Ctx.Session.Complete = complete;
            Ctx.Logger.Info("session_complete_requested");
            Ctx.Logger.Info("onboard_completed");

            // The package is removed here on success and in the catch below on a failure.
            Ctx.Packager.Cleanup(pkg);
            // The last phase is marked Done and progress reaches 1.0 before the wizard moves on.
            EndPhase(3, 1.0);

            // Busy is cleared before advancing, so the next step does not start with this step
            // still busy.
            IsBusy = false;

            Ctx.Navigator.Advance();
        }
        catch (Exception ex)
        {
            // Removes whatever package the session holds, so a failure after packaging still
            // cleans up the payload.
            if (Ctx.Session.Package is { } built) Ctx.Packager.Cleanup(built);
            IsBusy = false;
            HandleError(ex);
        }
    }

    /// <summary>
    /// Retry and "Connect securely" both rerun the entire scan from phase one, with any credentials
    /// now filled in.
    /// </summary>
    protected override Task OnPrimaryAsync() => OnEnterAsync();


    // ===== phases ========================================================================

    private void BeginPhase(int i, string label, string substatus)
    {
        SubphaseLabel = label;
        Substatus = substatus;
        // Every phase before the index is marked Done, the index itself Active, and every later
        // one Pending. For example, i = 2 gives Done, Done, Active, Pending.
        for (int k = 0; k < Phases.Count; k++)
        {
            Phases[k].State = k < i ? PhaseState.Done : k == i ? PhaseState.Active : PhaseState.Pending;
        }
    }

    /// <summary>
    /// Marks only this phase Done and sets the progress. The next phase stays Pending until
    /// BeginPhase runs.
    /// </summary>
    private void EndPhase(int i, double progress)
    {
        Phases[i].State = PhaseState.Done;
        OverallProgress = progress;
    }

    private void HandleError(Exception ex)
    {
        // No PMS installed on this computer - this is expected (the tool runs on the
        // practice server), so show guidance rather than a hard error.
        if (ex is NoPmsFoundException)
        {
            // A missing practice system is treated as expected guidance rather than an error. The
            // status below stays Pending instead of Fail.
            SetFailed(true,
                "No practice management software found on this computer.",
                "TalroVia Sync reads your schema directly from the practice database, so it has to run on the computer or server that hosts it - the machine running Eaglesoft (or your practice management system). Please copy this tool to that server and run it there.",
                noPms: true);
            SetStatus(CheckStatus.Pending, "Nothing was changed. Run this on your practice server.");
        }
        else if (ex is DbCredentialsException)
        {
            // PMS IS installed, we couldn't connect read-only. Let the operator supply
            // read-only database credentials and retry.
            SetFailed(true, null, null, needsCreds: true);
            // No what/try text is set here, because the credentials panel uses its own fixed copy.
            SetStatus(CheckStatus.Fail, "Enter the read-only database credentials to continue.");
        }
        else
        {
            // A database read failure gets a specific headline. Any other exception, including
            // backend or upload errors, gets the generic interruption headline.
            var isStep = ex is OnboardStepException;
            SetFailed(true,
                isStep ? "We couldn't read the practice database." : "Something interrupted the Setup Scan.",
                "Make sure this computer can reach the practice database, then try again. If it keeps happening, copy the diagnostics and contact TalroVia - we'll help.");
            SetStatus(CheckStatus.Fail, "No changes were made. You can safely try again.");
        }

        // The phase that was running when the exception was thrown is shown as Error. Completed
        // phases stay Done.
        foreach (var p in Phases)
        {
            if (p.State == PhaseState.Active)
            {
                p.State = PhaseState.Error;
            }
        }

        // The technical log gets the exception message. The structured logger records only the
        // exception type name.
        Log("error: " + ex.GetType().Name + ": " + ex.Message);
        Ctx.Logger.Error("onboard_failed", ex.GetType().Name);
        RaiseCopyChanged();
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Sets the message text and raises every panel flag. Title is not raised here, so HandleError
    /// raises it separately.
    /// </summary>
    private void SetFailed(bool failed, string? what = null, string? tryThis = null, bool noPms = false, bool needsCreds = false)
    {
        _failed = failed;
        _noPms = failed && noPms;
        _needsCreds = failed && needsCreds;
        ErrorWhat = what;
        ErrorTry = tryThis;
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(InProgress));
        OnPropertyChanged(nameof(IsGuidance));
        OnPropertyChanged(nameof(IsCredentialsNeeded));
        OnPropertyChanged(nameof(IsHardError));
    }

    /// <summary>
    /// Builds a plain-text report from a few session fields followed by every logger entry, one
    /// line each.
    /// </summary>
    private void CopyDiagnostics()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("TalroVia Sync - diagnostics");
            sb.AppendLine($"app: {Ctx.Config.AppVersion}");
            sb.AppendLine($"practice: {Ctx.Session.CustomerName}");
            sb.AppendLine($"collector: {Ctx.Session.CollectorType}");
            foreach (var e in Ctx.Logger.Entries)
            {
                sb.AppendLine(e.ToLine());
            }

            // Writing to the clipboard can throw, for example when another process holds it open.
            // That case ends in the Fail status below rather than crashing the step.
            Clipboard.SetText(sb.ToString());
            SetStatus(CheckStatus.Pass, "Diagnostics copied to the clipboard.");
        }
        catch
        {
            SetStatus(CheckStatus.Fail, "Could not copy diagnostics.");
        }
    }

    /// <summary>
    /// Opens the operator's mail client to the support address so they can write to us
    /// directly rather than hunting for an address. This is a plain mailto: hand-off.
    /// </summary>
    private void ContactSupport()
    {
        try
        {
            // UseShellExecute is needed so the mailto URI goes to the system's registered handler
            // instead of being run as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "mailto:support@helpdesk.example?subject=TalroVia%20Sync%20help",
                UseShellExecute = true,
            });
        }
        catch
        {
            // No registered mail client on this machine - nothing useful to surface.
        }
    }

    /// <summary>
    /// Used only in the phase-two substatus text.
    /// </summary>
    private string SystemName() => Ctx.Session.PracticeManagementSystem ?? "the practice";

    private void Log(string s) => TechnicalLog.Add(s);
}

/// <summary>Raised when the practice database could not be read; carries a human message.</summary>
public sealed class OnboardStepException : Exception
{
    /// <summary>
    /// Thrown when collection fails without a more specific status. HandleError shows it as the
    /// database-read hard error.
    /// </summary>
    public OnboardStepException(string message) : base(message) { }
}

/// <summary>No practice management software was found on this computer.</summary>
public sealed class NoPmsFoundException : Exception
{
    /// <summary>
    /// Thrown for the "no_dsn" connection status. HandleError maps it to the guidance panel.
    /// </summary>
    public NoPmsFoundException(string message) : base(message) { }
}

/// <summary>
/// Eaglesoft is installed but we couldn't open a read-only connection, so prompt for
/// read-only database credentials instead of giving up.
/// </summary>
public sealed class DbCredentialsException : Exception
{
    /// <summary>
    /// Thrown for the "denied" connection status. HandleError maps it to the credentials prompt.
    /// </summary>
    public DbCredentialsException(string message) : base(message) { }
}

/// <summary>
/// One row in the phase list. Changing State raises the three derived flags, so the view can bind
/// to a simple boolean for each visual state.
/// </summary>
public sealed class PhaseItem : ObservableObject
{
    private PhaseState _state;

    public PhaseItem(string label) => Label = label;

    public string Label { get; }
    public PhaseState State
    {
        get => _state;
        set
        {
            if (SetField(ref _state, value))
            {
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(IsDone));
                OnPropertyChanged(nameof(IsError));
            }
        }
    }

    public bool IsActive => _state == PhaseState.Active;
    public bool IsDone => _state == PhaseState.Done;
    public bool IsError => _state == PhaseState.Error;
}

/// <summary>A single slot rendered in the code input.</summary>
public sealed class CodeSlot
{
    public bool Filled { get; init; }
    public bool Active { get; init; }
    public bool Working { get; init; }
    public bool Success { get; init; }
    public bool GroupEnd { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a slot with no character still binds to a non-null value.
    /// </summary>
    public string Glyph { get; init; } = "";
}
