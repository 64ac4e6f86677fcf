/*
 * Code-behind for the database connect step. It copies the PasswordBox into the view model's
 * DbPassword and clears the box when the view model asks. Handlers follow the current DataContext:
 * they are removed from the old view model and added to the new one, so a replaced view model can
 * no longer clear this box.
 */
using System.Windows;
using System.Windows.Controls;
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App.Views;

public partial class ConnectDbView : UserControl
{
    private ConnectDbViewModel? _vm;

    public ConnectDbView()
    {
        InitializeComponent();
        // PasswordBox.Password cannot be data-bound, so each change is copied into the view model.
        PasswordField.PasswordChanged += (_, _) =>
        {
            if (_vm != null) _vm.DbPassword = PasswordField.Password;
        };
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null) _vm.ClearPasswordRequested -= ClearPassword;
        _vm = DataContext as ConnectDbViewModel;
        if (_vm != null)
        {
            _vm.ClearPasswordRequested += ClearPassword;
            // The box is emptied for each new view model, so a password typed for an earlier view
            // model is not carried over.
            PasswordField.Clear();
        }
    }

    private void ClearPassword()
    {
        // The request may arrive on a thread other than the UI thread, and the PasswordBox can
        // only be touched on its dispatcher thread, so in that case the clear is queued there.
        if (PasswordField.Dispatcher.CheckAccess()) PasswordField.Clear();
        else PasswordField.Dispatcher.BeginInvoke(new Action(() => PasswordField.Clear()));
    }
}
