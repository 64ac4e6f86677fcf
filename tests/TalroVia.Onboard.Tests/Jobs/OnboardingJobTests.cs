using System.Text.Json.Nodes;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.State;
using Xunit;
using static TalroVia.Onboard.Tests.AppHarness;

namespace TalroVia.Onboard.Tests.Jobs;

public class OnboardingJobTests
{
    [Fact]
    public async Task Job3_trial_signup_activates_saves_state_and_goes_to_the_chosen_connect_step()
    {
        await using var server = await BackendServer.StartAsync();
        using var app = Start(server.BaseUrl);
        app.Ctx.SelectedPmsType = "opendental";
        var trial = app.Vm<TrialSignupViewModel>();
        trial.PracticeName = "Bright Smile Dental";
        trial.Email = "front desk@bright";
        Assert.True(trial.ShowEmailError);
        Assert.False(trial.PrimaryCommand.CanExecute(null));

        trial.Email = "desk@brightsmile.test";
        await Press(trial, () => app.Step == "connect-opendental");

        var state = new OnboardStateStore().Load()!;
        Assert.True(state.IsActivated);
        Assert.Equal("Bright Smile Dental", state.PracticeName);
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(app.ConfigDir, "config.json")))!;
        Assert.Equal(server.BaseUrl, (string?)config["apiUrl"]);
    }
}
