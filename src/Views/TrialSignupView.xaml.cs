using System.Windows;
using System.Windows.Controls;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Setup;

namespace TalroVia.Onboard.App.Views;

public partial class TrialSignupView : UserControl
{
    public TrialSignupView() => InitializeComponent();
}
