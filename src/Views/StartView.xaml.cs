/*
 * Connects the start view model's shake and focus requests to the code box, and focuses that box
 * on load. Handlers attach per data context and are removed on unload or context change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TalroVia.Onboard.App.ViewModels;

namespace TalroVia.Onboard.App.Views;

public partial class StartView : UserControl
{
    private StartViewModel? _vm;

    public StartView()
    {
        InitializeComponent();
        Loaded += (_, _) => FocusCode();
        Unloaded += (_, _) => Detach();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach first so that the old view model stops driving this view.
        Detach();
        _vm = DataContext as StartViewModel;
        if (_vm != null)
        {
            _vm.ShakeRequested += PlayShake;
            _vm.FocusRequested += FocusCode;
        }
    }

    private void Detach()
    {
        if (_vm == null) return;
        _vm.ShakeRequested -= PlayShake;
        _vm.FocusRequested -= FocusCode;
    }

    private void FocusCode()
    {
        // Deferred at Input priority so that it runs after higher-priority work such as rendering;
        // the caret goes to the end of the text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            CaptureBox.Focus();
            CaptureBox.CaretIndex = CaptureBox.Text.Length;
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void PlayShake()
    {
        var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        // Seven keyframes 55 ms apart give a damped shake lasting 330 ms. FillBehavior.Stop
        // restores the base offset afterwards.
        double[] offsets = { 0, -9, 8, -6, 5, -3, 0 };
        double t = 0;
        foreach (var o in offsets)
        {
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(o, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(t))));
            t += 55;
        }
        ShakeX.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, anim);
    }
}
