/*
 * Code-behind for the completion view; it only loads its XAML-defined content.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Sync;

namespace TalroVia.Onboard.App.Views;

public partial class DoneView : UserControl
{
    public DoneView() => InitializeComponent();
}
