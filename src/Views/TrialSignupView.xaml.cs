using System.Windows;
using System.Windows.Controls;
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App.Views;

public partial class TrialSignupView : UserControl
{
    public TrialSignupView() => InitializeComponent();

    /// <summary>A practice that already holds an activation code goes to the code step.</summary>
    private void ActivationCode_Click(object sender, RoutedEventArgs e)
        => (Window.GetWindow(this)?.DataContext as WizardViewModel)?.GoToKey("start");
}
