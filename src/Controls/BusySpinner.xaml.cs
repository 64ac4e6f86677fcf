using System.Windows.Controls;

namespace TalroVia.Onboard.App.Controls
{
    /// <summary>
    /// A clean, open-arc spinner, so the app's in-progress indicator is an
    /// actual spinning motion rather than a pulsing dot.
    /// </summary>
    public partial class BusySpinner : UserControl
    {
        /// <summary>
        /// Spins automatically on Loaded and never stops; hide or remove it to stop the motion.
        /// </summary>
        public BusySpinner() => InitializeComponent();
    }
}
