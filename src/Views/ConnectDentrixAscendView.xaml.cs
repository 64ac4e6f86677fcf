/*
 * Code-behind for the Dentrix Ascend connect step. It copies the masked key box into the view
 * model's ApiKey and clears the box when the view model asks. Handlers are moved from the old view
 * model to the new one whenever the DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App.Views;

public partial class ConnectDentrixAscendView : UserControl
{
    private ConnectDentrixAscendViewModel? _vm;

    public ConnectDentrixAscendView()
    {
        InitializeComponent();
        // PasswordBox.Password cannot be data-bound, so each change is copied into the view model.
        KeyField.PasswordChanged += (_, _) =>
        {
            if (_vm != null) _vm.ApiKey = KeyField.Password;
        };
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null) _vm.ClearKeyRequested -= ClearKey;
        _vm = DataContext as ConnectDentrixAscendViewModel;
        if (_vm != null)
        {
            _vm.ClearKeyRequested += ClearKey;
            // The box is emptied for each new view model, so a key typed for an earlier view model
            // is not carried over.
            KeyField.Clear();
        }
    }

    private void ClearKey()
    {
        // The request may arrive on a thread other than the UI thread, and the box can only be
        // touched on its dispatcher thread, so in that case the clear is queued there.
        if (KeyField.Dispatcher.CheckAccess()) KeyField.Clear();
        else KeyField.Dispatcher.BeginInvoke(new Action(() => KeyField.Clear()));
    }
}
