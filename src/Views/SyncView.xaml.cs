/*
 * Mirrors three password boxes into the sync view model, since PasswordBox has no bindable
 * password, and clears each box when the view model raises its clear request. The sync interval
 * box accepts only digits, whether they are typed or pasted.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TalroVia.Onboard.App.ViewModels;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.Views;

public partial class SyncView : UserControl
{
    private SyncViewModel? _vm;

    public SyncView()
    {
        InitializeComponent();
        RebindPasswordField.PasswordChanged += (_, _) =>
        {
            if (_vm != null) _vm.RebindPassword = RebindPasswordField.Password;
        };
        DbPwBox.PasswordChanged += (_, _) =>
        {
            if (_vm != null)
            {
                _vm.DbPassword = DbPwBox.Password;
                // Unlike the other two boxes, this one also sets DbPasswordTouched on each change.
                _vm.DbPasswordTouched = true;
            }
        };
        VynePwBox.PasswordChanged += (_, _) =>
        {
            if (_vm != null) _vm.VynePassword = VynePwBox.Password;
        };
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous view model so that it can no longer clear these boxes.
        if (_vm != null)
        {
            _vm.ClearRebindPasswordRequested -= ClearRebind;
            _vm.ClearVynePasswordRequested -= ClearVyne;
            _vm.ClearDbPasswordRequested -= ClearDb;
        }
        _vm = DataContext as SyncViewModel;
        if (_vm != null)
        {
            _vm.ClearRebindPasswordRequested += ClearRebind;
            _vm.ClearVynePasswordRequested += ClearVyne;
            _vm.ClearDbPasswordRequested += ClearDb;
        }
    }

    private void SyncInterval_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsDigit);

    private void SyncInterval_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // A paste goes through only if it carries string data made wholly of digits; anything
        // else, including non-text data, cancels it.
        if (e.DataObject.GetDataPresent(typeof(string))
            && e.DataObject.GetData(typeof(string)) is string s
            && s.All(char.IsDigit)) return;
        e.CancelCommand();
    }

    private void ClearRebind()
    {
        // Clearing is marshalled to the dispatcher when called off the UI thread, as the other two
        // clear methods also do.
        if (RebindPasswordField.Dispatcher.CheckAccess()) RebindPasswordField.Clear();
        else RebindPasswordField.Dispatcher.BeginInvoke(new Action(() => RebindPasswordField.Clear()));
    }

    private void ClearVyne()
    {
        if (VynePwBox.Dispatcher.CheckAccess()) VynePwBox.Clear();
        else VynePwBox.Dispatcher.BeginInvoke(new Action(() => VynePwBox.Clear()));
    }

    private void ClearDb()
    {
        if (DbPwBox.Dispatcher.CheckAccess()) DbPwBox.Clear();
        else DbPwBox.Dispatcher.BeginInvoke(new Action(() => DbPwBox.Clear()));
    }
}
