namespace TalroVia.Onboard.App.Navigation;

/// <summary>
/// Screen-to-screen movement through the onboarding wizard.
/// </summary>
public interface IWizardNavigator
{
    void Advance();
    void Back();
    /// Jumps to the screen registered under <paramref name="stepKey"/>.
    void GoToKey(string stepKey);
    void Finish();
}
