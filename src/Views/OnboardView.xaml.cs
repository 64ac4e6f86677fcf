/*
 * Copies the database password box into the onboard view model on each change; other data contexts
 * are ignored.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.Views;

public partial class OnboardView : UserControl
{
    public OnboardView() => InitializeComponent();

    private void DbPw_Changed(object sender, RoutedEventArgs e)
    {
        if (DataContext is OnboardViewModel vm && sender is PasswordBox pb)
            vm.DbPassword = pb.Password;
    }
}
