/*
 * End-to-end tests of the onboarding wizard, each on a fresh backend server and app harness. They
 * cover the first-screen choice, the PMS router, trial signup and its failures, login, activation
 * codes, consent, the database scan and upload, the done step, and demo mode. ToConfirm enters a
 * code on the start step and waits for confirm; Consent ticks both boxes and presses on.
 * OdbcTestDatabase is used in using scopes so the DSN exists only where a test needs it, and saved
 * state is read back through a new OnboardStateStore.
 */
using TalroVia.Onboard.App;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Backend;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Util;
using Xunit;
using static TalroVia.Onboard.Tests.AppHarness;

namespace TalroVia.Onboard.Tests.Jobs;

public class OnboardingJobTests
{
    [Fact]
    public async Task Job1_startup_reads_its_settings_and_picks_the_first_screen()
    {
        // The upper-case --DEMO still selects mock mode with environment "demo", so the flag is
        // matched regardless of case.
        var demo = AppConfig.FromEnvironment(new[] { "--DEMO" });
        Assert.True(demo.Mock);
        Assert.Equal("demo", demo.Environment);

        await using var server = await BackendServer.StartAsync();
        // Passing a trailing slash checks that BackendBaseUrl comes back without it.
        using var app = Start(server.BaseUrl + "/");
        Assert.Equal(server.BaseUrl, app.Config.BackendBaseUrl);
        Assert.Equal("trial", app.Step);
        // First run, as App.FastDetectFirstScreen decides: no PMS -> connect-router, Eaglesoft -> trial.
        Assert.Null(PmsRouter.PmsTypeFor(PmsRouter.DetectChoice()));
        using (new OdbcTestDatabase()) Assert.Equal("eaglesoft", PmsRouter.PmsTypeFor(PmsRouter.DetectChoice()));
        // A returning user is one whose saved state holds an agent token.
        new OnboardStateStore().Save(new OnboardState { AgentToken = "agt" });
        Assert.True(new OnboardStateStore().Load()?.IsActivated);
    }

    [Fact]
    public async Task Job2_router_preselects_the_detected_software_and_stores_the_choice()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var router = app.Vm<ConnectRouterViewModel>();
        app.Wizard.GoToKey("connect-router");
        await router.OnEnterAsync();
        // With nothing detected, nothing is preselected and the button stays disabled.
        Assert.False(router.PrimaryCommand.CanExecute(null));

        // Re-entering while the DSN exists preselects that choice. The user can still pick
        // another, and the picked one, not the detected one, is what gets stored.
        using (new OdbcTestDatabase()) await router.OnEnterAsync();
        Assert.Equal(PmsChoice.Eaglesoft, router.Selected);
        Assert.True(router.HasDetected);
        router.SelectCommand.Execute(router.Options.Single(o => o.Choice == PmsChoice.DentrixAscend));
        await Press(router, () => app.Step == "trial");
        Assert.Equal("dentrix-ascend", app.Ctx.SelectedPmsType);
        Assert.Equal("Connecting Dentrix Ascend", app.Vm<TrialSignupViewModel>().DetectedSoftwareNote);
    }

    [Fact]
    public async Task Job3_trial_signup_activates_saves_state_and_goes_to_the_chosen_connect_step()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        app.Ctx.SelectedPmsType = "opendental";
        var trial = app.Vm<TrialSignupViewModel>();
        trial.PracticeName = "Bright Smile Dental";
        // An address with a space fails validation: the error shows and the button stays disabled.
        trial.Email = "front desk@bright";
        Assert.True(trial.ShowEmailError);
        Assert.False(trial.PrimaryCommand.CanExecute(null));

        trial.Email = "desk@brightsmile.test";
        // Signup goes straight to the connect step for the selected type, not to sync.
        await Press(trial, () => app.Step == "connect-opendental");

        var state = new OnboardStateStore().Load()!;
        Assert.True(state.IsActivated);
        Assert.Equal("Bright Smile Dental", state.PracticeName);
        Assert.Equal(server.BaseUrl, TestEnvironment.JsonAt(app.ConfigDir, "config.json", "apiUrl"));
        // Only waits for the supervisor to leave NotRunning, which shows the hand-off started the
        // agent.
        await Until(() => app.Supervisor.Status != SyncStatus.NotRunning);
    }

    [Fact]
    public async Task Trial_rejection_and_an_unreachable_server_leave_the_form_open_with_a_warning()
    {
        await using var server = await BackendServer.StartAsync();
        // Runs twice. First, the server rejects the seeded owner email as an existing account;
        // second, loopback port 1 is not served, which gives the unreachable path. In both cases
        // the form must stay usable on the trial step with nothing saved.
        foreach (var (url, message) in new[] { (server.BaseUrl, "already has a TalroVia account"), ("http://127.0.0.1:1", "We could not reach TalroVia") })
        {
            // Each case gets a new harness, and Start deletes saved state, so the final null check
            // applies to that case alone.
            using var app = Start(url);
            var trial = app.Vm<TrialSignupViewModel>();
            trial.PracticeName = "Maple Dental";
            trial.Email = server.OwnerEmail;
            await Press(trial, () => trial.StatusKind == CheckStatus.Warning && !trial.IsBusy);
            Assert.Contains(message, trial.StatusMessage);
            Assert.True(trial.InputEnabled);
            Assert.Equal("trial", app.Step);
            Assert.Null(new OnboardStateStore().Load());
        }
    }

    [Fact]
    public async Task Job4_login_clears_a_wrong_password_then_connects_the_practice()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        app.Wizard.GoToKey("login");
        var login = app.Vm<LoginViewModel>();
        // Counts ClearPasswordRequested so the test can check the view is asked to clear its
        // password box exactly once.
        var cleared = 0;
        login.ClearPasswordRequested += () => cleared++;
        login.Email = server.OwnerEmail;
        Assert.False(login.PrimaryCommand.CanExecute(null));

        login.Password = "not-the-password";
        // A wrong password gives Failed and empties Password.
        await Press(login, () => login.StatusKind == CheckStatus.Failed && !login.IsBusy);
        Assert.Equal("", login.Password);
        Assert.Equal(1, cleared);

        login.Password = server.OwnerPassword;
        await Press(login, () => app.Step == "sync");
        var state = new OnboardStateStore().Load()!;
        Assert.Equal(server.OwnerEmail, state.OwnerEmail);
        // Login saves the owner email and a dashboard URL under the server's base URL.
        Assert.StartsWith(server.BaseUrl + "/dashboard/", state.DashboardUrl);
    }

    [Fact]
    public async Task Job5_activation_code_goes_where_the_server_says()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        app.Wizard.GoToKey("start");
        var start = app.Vm<StartViewModel>();
        var shakes = 0;
        start.ShakeRequested += () => shakes++;
        // The first 11 characters of a 12-character code do not count as complete.
        start.OnboardCode = server.BlockedCode[..11];
        Assert.False(start.IsCodeComplete);

        // A complete code is checked as soon as it is set, with no button press; a blocked code
        // warns, shakes once and stays on start.
        start.OnboardCode = server.BlockedCode;
        await Until(() => start.StatusKind == CheckStatus.Warning && !start.IsBusy);
        Assert.Equal(1, shakes);
        Assert.Equal("start", app.Step);

        // A consumed code skips ahead to done.
        start.OnboardCode = server.ConsumedCode;
        await Until(() => app.Step == "done");

        // A lower-case valid code still reaches confirm with the server's practice name, so letter
        // case does not matter.
        await ToConfirm(app, server.ValidCode.ToLowerInvariant());
        Assert.Equal(server.PracticeName, app.Vm<ConfirmViewModel>().PracticeName);

        // A preview code walks on the product's own mock services.
        await ToConfirm(app, "DEMO-2024-TOUR");
        Assert.IsType<MockBackendClient>(app.Ctx.Backend);
    }

    [Fact]
    public async Task Job6_consent_needs_both_boxes_and_is_recorded()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        var confirm = await ToConfirm(app, server.ValidCode);
        // One box alone keeps the button disabled.
        confirm.AuthorizeUpload = true;
        Assert.False(confirm.PrimaryCommand.CanExecute(null));

        confirm.AcknowledgeNoWrites = true;
        await Press(confirm, () => app.Step == "onboard");
        // The consent record stores the masked form of the code.
        Assert.Equal(Hashing.MaskCode(server.ValidCode), app.Ctx.Session.Consent!.OnboardCodeMasked);
        // No DSN exists in this test, so the scan after consent ends in an error; the test only
        // checks that the scan step was reached.
        await Until(() => app.Vm<OnboardViewModel>().HasError);
    }

    [Fact]
    public async Task Job7_setup_scan_reads_the_database_uploads_the_package_and_completes()
    {
        await using var server = await BackendServer.StartAsync();
        // The DSN exists for the whole test, so the scan after consent reads the seeded tables.
        using var db = new OdbcTestDatabase();
        using var app = Start(server.BaseUrl);
        await Consent(await ToConfirm(app, server.ValidCode), app);
        await Until(() => app.Step == "done");

        var scan = app.Vm<OnboardViewModel>();
        Assert.Equal(OdbcTestDatabase.SeedTables, scan.TablesDetected);
        Assert.Equal(OdbcTestDatabase.SeedColumns, scan.ColumnsDetected);
        Assert.Equal("Yes", scan.ClaimsTablesFound);
        Assert.All(scan.Phases, p => Assert.True(p.IsDone));
        lock (server.Store)
        {
            Assert.Single(server.Store.Uploads);
            // A completed scan leaves exactly one upload and marks the valid code consumed on the
            // server.
            Assert.True(CodeStatuses.IsConsumed(server.Store.FindCode(server.ValidCode)!.Status));
        }
        Assert.Equal(app.Ctx.Session.Complete!.ConfirmationId, app.Vm<DoneViewModel>().ConfirmationId);
    }

    [Fact]
    public async Task Scan_without_a_DSN_guides_and_an_unreadable_database_is_a_hard_error_until_retried()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        await Consent(await ToConfirm(app, server.ValidCode), app);
        var scan = app.Vm<OnboardViewModel>();
        // Without a DSN the error is guidance, not a hard error.
        await Until(() => scan.HasError);
        Assert.True(scan.IsGuidance);
        Assert.Equal("Practice system not detected", scan.Title);

        using (var broken = new OdbcTestDatabase(seed: false))
        {
            // A directory at the database file path keeps the DSN present but makes the database
            // unreadable, which must be a hard error.
            Directory.CreateDirectory(broken.FilePath);
            await Press(scan, () => scan.HasError && !scan.IsBusy);
            Assert.True(scan.IsHardError);
            Assert.Equal("We couldn't read the practice database.", scan.ErrorWhat);
        }

        // With a working database, pressing the retry button completes the scan.
        using var db = new OdbcTestDatabase();
        await Press(scan, () => app.Step == "done");
    }

    [Fact]
    public async Task Job8_done_tells_the_path_taken_saves_the_receipt_and_closes()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        app.Wizard.GoToKey("start");
        app.Vm<StartViewModel>().OnboardCode = server.ConsumedCode;
        await Until(() => app.Step == "done");

        var done = app.Vm<DoneViewModel>();
        Assert.Equal("Scan complete", done.Title);
        Assert.StartsWith("This activation code has already been completed", done.Copy);
        // SaveReceiptAsync asks for the path in a dialog; the save itself is this call.
        var path = Path.Combine(TestEnvironment.NewDir(), "receipt.html");
        // The saved receipt carries the masked code.
        await app.Ctx.Receipts.SaveAsync(app.Ctx.Session.Receipt!, path, ReceiptFormat.Html);
        Assert.Contains(Hashing.MaskCode(server.ConsumedCode), File.ReadAllText(path));

        var closed = false;
        app.Wizard.CloseRequested += () => closed = true;
        await Press(done, () => closed);
    }

    [Fact]
    public async Task Job21_demo_mode_runs_the_whole_flow_on_the_mock_services()
    {
        // In mock mode the unserved loopback port 1 is never contacted; success shows the mock
        // services carry the whole flow.
        using var app = Start("http://127.0.0.1:1", "--mock");
        var trial = app.Vm<TrialSignupViewModel>();
        trial.PracticeName = "Demo Dental";
        trial.Email = "demo@practice.test";
        await Press(trial, () => app.Step == "sync");
        Assert.True(new OnboardStateStore().Load()!.IsActivated);
        // In mock mode the hand-off returns before starting the agent, so the supervisor stays
        // NotRunning.
        Assert.Equal(SyncStatus.NotRunning, app.Supervisor.Status);

        await Consent(await ToConfirm(app, "DEMO-2024-SCAN"), app);
        await Until(() => app.Step == "done");
        Assert.True(app.Vm<OnboardViewModel>().TablesDetected > 0);
        Assert.NotEqual("-", app.Vm<DoneViewModel>().ConfirmationId);
    }

    /// <summary>
    /// Moving to start by key and setting the code is enough, because the code is checked when it
    /// is assigned.
    /// </summary>
    private static async Task<ConfirmViewModel> ToConfirm(AppHarness app, string code)
    {
        app.Wizard.GoToKey("start");
        app.Vm<StartViewModel>().OnboardCode = code;
        await Until(() => app.Step == "confirm");
        return app.Vm<ConfirmViewModel>();
    }

    /// <summary>
    /// Waits only until the step leaves confirm, because the scan that follows may end in done or
    /// in an error, depending on the DSN.
    /// </summary>
    private static Task Consent(ConfirmViewModel confirm, AppHarness app)
    {
        confirm.AuthorizeUpload = true;
        confirm.AcknowledgeNoWrites = true;
        return Press(confirm, () => app.Step != "confirm");
    }
}
