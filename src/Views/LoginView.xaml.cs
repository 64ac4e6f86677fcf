/*
 * Copies the password box into the bound login view model, since PasswordBox has no bindable
 * password, and clears the box on request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App.Views;

public partial class LoginView : UserControl
{
    private LoginViewModel? _vm;

    public LoginView()
    {
        InitializeComponent();
        PasswordField.PasswordChanged += (_, _) =>
        {
            if (_vm != null) _vm.Password = PasswordField.Password;
        };
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhook the previous view model so that it no longer clears this box.
        if (_vm != null) _vm.ClearPasswordRequested -= ClearPassword;
        _vm = DataContext as LoginViewModel;
        if (_vm != null)
        {
            _vm.ClearPasswordRequested += ClearPassword;
            PasswordField.Clear();
        }
    }

    private void ClearPassword()
    {
        // Requests may come off the UI thread, so clearing is marshalled to the dispatcher.
        if (PasswordField.Dispatcher.CheckAccess()) PasswordField.Clear();
        else PasswordField.Dispatcher.BeginInvoke(new Action(() => PasswordField.Clear()));
    }
}
