/*
 * Forwards each navigation call to the WizardViewModel given to Attach; until Attach is called,
 * every call does nothing.
 */
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App.Navigation
{
    public sealed class WizardNavigator : IWizardNavigator
    {
        private WizardViewModel? _wizard;

        public void Attach(WizardViewModel wizard) => _wizard = wizard;
        public void Advance() => _wizard?.Advance();
        public void Back() => _wizard?.Back();
        public void GoToKey(string stepKey) => _wizard?.GoToKey(stepKey);
        public void Finish() => _wizard?.Finish();
    }
}
