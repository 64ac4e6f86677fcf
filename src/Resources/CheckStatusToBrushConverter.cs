/*
 * Three one-way converters turn an enum value into a resource key and look that key up among the
 * application's resources. If no brush is found, each returns a fixed fallback brush. ConvertBack
 * returns Binding.DoNothing, so a binding that tries to write back leaves its source unchanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TalroVia.Onboard.Core.Models;

namespace TalroVia.Onboard.App.Resources
{
    /// <summary>
    /// Maps a step's <see cref="CheckStatus"/> to its semantic text brush:
    /// green pass, amber warning, red failed. Unknown render muted — this is
    /// display-only styling on top of the existing status model.
    /// </summary>
    public sealed class CheckStatusToBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null, any value that is not a CheckStatus, and any status not listed all map to
            // SecondaryTextBrush. For example, Failed maps to "DangerBrush".
            var key = value is CheckStatus status
                ? status switch
                {
                    CheckStatus.Passed => "SuccessBrush",
                    CheckStatus.Warning => "WarningBrush",
                    CheckStatus.Failed => "DangerBrush",
                    CheckStatus.Unknown => "MutedTextBrush",
                    _ => "SecondaryTextBrush",
                }
                : "SecondaryTextBrush";

            // The result is Gray when there is no current Application, when the key is not found,
            // or when the resource found is not a Brush.
            return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>Soft badge background per <see cref="ViewModels.BadgeKind"/>.</summary>
    public sealed class BadgeKindToBackgroundConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Success, Warning and Danger use their soft variants and Info uses BrandSoftBrush.
            // Anything else, including null, gets SurfaceAltBrush.
            var key = value is ViewModels.BadgeKind kind
                ? kind switch
                {
                    ViewModels.BadgeKind.Success => "SuccessSoftBrush",
                    ViewModels.BadgeKind.Warning => "WarningSoftBrush",
                    ViewModels.BadgeKind.Danger => "DangerSoftBrush",
                    ViewModels.BadgeKind.Info => "BrandSoftBrush",
                    _ => "SurfaceAltBrush",
                }
                : "SurfaceAltBrush";

            // The fallback is Transparent, so a missing key paints no badge background.
            return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>Badge text foreground per <see cref="ViewModels.BadgeKind"/> — the semantic tone itself.</summary>
    public sealed class BadgeKindToForegroundConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // These are the full-strength tones that match the soft backgrounds. Info maps to
            // BrandInkBrush, and any other value falls back to MutedTextBrush.
            var key = value is ViewModels.BadgeKind kind
                ? kind switch
                {
                    ViewModels.BadgeKind.Success => "SuccessBrush",
                    ViewModels.BadgeKind.Warning => "WarningBrush",
                    ViewModels.BadgeKind.Danger => "DangerBrush",
                    ViewModels.BadgeKind.Info => "BrandInkBrush",
                    _ => "MutedTextBrush",
                }
                : "MutedTextBrush";

            // Gray is the fallback when the lookup yields no Brush.
            return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
