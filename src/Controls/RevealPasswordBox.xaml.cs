/*
 * Keeps a masked PasswordBox (Pw) and a plain TextBox (Plain) holding the same secret, with only
 * one visible at a time. The Eye toggle copies the text from the visible input into the hidden one
 * and then swaps which is shown. The _syncing flag marks these code-driven copies so they raise no
 * PasswordChanged. The placeholder shows only when the visible input is empty and placeholder text
 * is set.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalroVia.Onboard.App.Controls
{
    /// <summary>
    /// A password input with a show/hide reveal control. A plain mirror
    /// <see cref="System.Windows.Controls.TextBox"/> carries the characters while revealed.
    /// </summary>
    public partial class RevealPasswordBox : UserControl
    {
        /// <summary>
        /// True while code writes into an input; the change handlers then skip raising
        /// PasswordChanged, and the Eye handlers return early.
        /// </summary>
        private bool _syncing;

        public RevealPasswordBox()
        {
            InitializeComponent();
            UpdatePlaceholder();
        }

        public event EventHandler? PasswordChanged;

        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(RevealPasswordBox),
                new PropertyMetadata("", OnPlaceholderChanged));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RevealPasswordBox box) return;
            // A null value becomes an empty string, and an empty placeholder text keeps the hint
            // hidden.
            box.Placeholder.Text = e.NewValue as string ?? "";
            box.UpdatePlaceholder();
        }

        /// <summary>The current secret, from whichever of the two inputs is showing.</summary>
        public string Password => Eye.IsChecked == true ? Plain.Text : Pw.Password;

        public void Clear()
        {
            _syncing = true;
            Pw.Clear();
            Plain.Clear();
            // Because _syncing is set, Eye_Unchecked returns early here, so Clear swaps the
            // visibility itself and raises no PasswordChanged.
            Eye.IsChecked = false;
            Plain.Visibility = Visibility.Collapsed;
            Pw.Visibility = Visibility.Visible;
            _syncing = false;
            UpdatePlaceholder();
        }

        private void Pw_Changed(object? sender, RoutedEventArgs e)
        {
            UpdatePlaceholder();
            if (!_syncing) PasswordChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Plain_Changed(object? sender, TextChangedEventArgs e)
        {
            UpdatePlaceholder();
            if (!_syncing) PasswordChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Eye_Checked(object? sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            _syncing = true;
            // This copy fires Plain_Changed; _syncing stops it from raising PasswordChanged,
            // because the secret has not changed.
            Plain.Text = Pw.Password;
            _syncing = false;
            Pw.Visibility = Visibility.Collapsed;
            Plain.Visibility = Visibility.Visible;
            Plain.Focus();
            // The caret goes after the last character, for example index 3 for "abc", so typing
            // continues at the end.
            Plain.CaretIndex = Plain.Text.Length;
        }

        private void Eye_Unchecked(object? sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            _syncing = true;
            // The reverse copy fires Pw_Changed, which is likewise kept from raising
            // PasswordChanged by _syncing.
            Pw.Password = Plain.Text;
            _syncing = false;
            Plain.Visibility = Visibility.Collapsed;
            Pw.Visibility = Visibility.Visible;
            Pw.Focus();
        }

        private void UpdatePlaceholder()
        {
            // Reads whichever input is showing, by the same rule as Password.
            var empty = string.IsNullOrEmpty(Eye.IsChecked == true ? Plain.Text : Pw.Password);
            Placeholder.Visibility = empty && !string.IsNullOrEmpty(Placeholder.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
