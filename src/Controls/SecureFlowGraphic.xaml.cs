/*
 * Runs looping WPF animations for a graphic, picked by the Mode dependency property. A Mode
 * change, Loaded, and becoming visible all lead to Apply. Apply does nothing unless the control is
 * loaded and visible, calls StopAll to clear whatever is running, then starts the animations for
 * the current mode. Unloading or hiding calls StopAll, so nothing keeps animating off-screen.
 * StopAll also resets opacities and collapses ShieldCheck, so each mode starts from a blank state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TalroVia.Onboard.App.Controls;

// SecureFlow animation, per mode.
public partial class SecureFlowGraphic : UserControl
{
    /// <summary>
    /// Distance each dot's TranslateTransform X moves per cycle, from 0 to this value.
    /// </summary>
    const double Travel = 206.0;

    /// <summary>
    /// Changes call Apply, which is skipped until the control is loaded and visible; the Loaded
    /// handler then applies the current value.
    /// </summary>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(SecureFlowMode), typeof(SecureFlowGraphic),
            new PropertyMetadata(SecureFlowMode.Idle, (d, _) => ((SecureFlowGraphic)d).Apply()));

    public SecureFlowMode Mode
    {
        get => (SecureFlowMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public SecureFlowGraphic()
    {
        InitializeComponent();
        Loaded += (_, _) => Apply();
        Unloaded += (_, _) => StopAll();
        // Hiding stops every animation; showing again restarts the current mode's animations from
        // the start.
        IsVisibleChanged += (_, _) => { if (IsVisible) Apply(); else StopAll(); };
    }

    void Apply()
    {
        // A Mode set before load or while hidden is not lost; Loaded or IsVisibleChanged calls
        // Apply again later.
        if (!IsLoaded || !IsVisible) return;
        // Clears the previous mode first; without it, switching from Scan to Idle would leave dots
        // moving.
        StopAll();

        switch (Mode)
        {
            case SecureFlowMode.Idle:
                StartPulse(TimeSpan.FromSeconds(2.4));
                break;

            case SecureFlowMode.Connect:
                StartPulse(TimeSpan.FromSeconds(2.4));
                StartDot(Dot1, Dot1T, TimeSpan.FromSeconds(3.4), TimeSpan.Zero);
                break;

            case SecureFlowMode.Scan:
                var full = TimeSpan.FromSeconds(2.2);
                StartDot(Dot1, Dot1T, full, TimeSpan.Zero);
                // Offsets of 0.73 s and 1.46 s are about a third and two thirds of 2.2 s,
                // spreading the three dots evenly.
                StartDot(Dot2, Dot2T, full, TimeSpan.FromSeconds(0.73));
                StartDot(Dot3, Dot3T, full, TimeSpan.FromSeconds(1.46));
                break;

            case SecureFlowMode.Search:
                StartSearch(TimeSpan.FromSeconds(2.4));
                break;

            case SecureFlowMode.Success:
                // Only Success shows this; StopAll collapses it again on the next mode change.
                ShieldCheck.Visibility = Visibility.Visible;
                StartPulse(TimeSpan.FromSeconds(2.0));
                break;
        }
    }

    // A dot fades in, travels along the cable and fades out, repeating.
    void StartDot(UIElement dot, TranslateTransform t, TimeSpan dur, TimeSpan begin)
    {
        // BeginTime delays only the first cycle; repeats then run back to back.
        var tIn = new DoubleAnimation(0, Travel, dur)
        {
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = begin,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        // For 2.2 s: fades to 0.9 by 0.33 s (15%), holds until 1.76 s (80%), then reaches 0 at 2.2
        // s. It shares duration and BeginTime with tIn, so the fade stays in step with travel.
        var op = new DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = begin,
            Duration = dur,
            KeyFrames =
            {
                new LinearDoubleKeyFrame(0,    KeyTime.FromPercent(0)),
                new LinearDoubleKeyFrame(0.9,  KeyTime.FromPercent(0.15)),
                new LinearDoubleKeyFrame(0.9,  KeyTime.FromPercent(0.80)),
                new LinearDoubleKeyFrame(0,    KeyTime.FromPercent(1))
            }
        };
        t.BeginAnimation(TranslateTransform.XProperty, tIn);
        dot.BeginAnimation(OpacityProperty, op);
    }

    void StartPulse(TimeSpan dur)
    {
        // One instance drives both ScaleX and ScaleY, so the ring scales evenly while fading from
        // 0.5 to 0, then snaps back.
        var grow = new DoubleAnimation(0.8, 1.5, dur) { RepeatBehavior = RepeatBehavior.Forever };
        var fade = new DoubleAnimation(0.5, 0.0, dur) { RepeatBehavior = RepeatBehavior.Forever };
        PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        PulseRing.BeginAnimation(OpacityProperty, fade);
    }

    void StartSearch(TimeSpan dur)
    {
        var grow = new DoubleAnimation(0.7, 1.45, dur) { RepeatBehavior = RepeatBehavior.Forever };
        var fade = new DoubleAnimation(0.5, 0.0, dur) { RepeatBehavior = RepeatBehavior.Forever };
        SearchScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        SearchScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        SearchRing.BeginAnimation(OpacityProperty, fade);
    }

    void StopAll()
    {
        // A null animation removes the running clock; setting Opacity to 0 afterwards keeps the
        // dots hidden until restarted.
        foreach (var (el, tr) in new (UIElement, TranslateTransform)[]
                 { (Dot1, Dot1T), (Dot2, Dot2T), (Dot3, Dot3T) })
        {
            tr.BeginAnimation(TranslateTransform.XProperty, null);
            el.BeginAnimation(OpacityProperty, null);
            el.Opacity = 0;
        }

        PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        PulseRing.BeginAnimation(OpacityProperty, null);
        PulseRing.Opacity = 0;

        SearchScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        SearchScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        SearchRing.BeginAnimation(OpacityProperty, null);
        SearchRing.Opacity = 0;

        ShieldCheck.Visibility = Visibility.Collapsed;
    }
}

public enum SecureFlowMode
{
    Idle,
    Connect,
    Scan,
    Search,
    Success
}
