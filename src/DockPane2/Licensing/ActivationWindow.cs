/*
 * Shared base for the activation windows. Each derived window only loads its XAML. The OK and
 * Cancel handlers inherited from here write the button's word into the window's Results text block
 * and then close the window, so the outcome can still be read from that block after the window has
 * gone.
 */
using System.Windows;
using System.Windows.Controls;

namespace DockPane2.Licensing
{
    /// <summary>
    /// Base of the activation windows: OK and Cancel close the window and leave "OK" or "Cancel"
    /// in its Results block, as frmSettings does.
    /// </summary>
    public class ActivationWindow : Window
    {
        protected void btnOK_Click(object sender, RoutedEventArgs e)
        {
            CloseWith("OK");
        }

        protected void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseWith("Cancel");
        }

        /// <summary>
        /// Every derived window's XAML must define a TextBlock named Results. If it does not,
        /// FindName gives null and setting Text throws a NullReferenceException before Close is
        /// reached.
        /// </summary>
        private void CloseWith(string result)
        {
            ((TextBlock)FindName("Results")).Text = result;
            this.Close();
        }
    }

    public partial class frmActivationPrompt : ActivationWindow
    {
        public frmActivationPrompt() { InitializeComponent(); }
    }

    public partial class frmActivationInfo : ActivationWindow
    {
        public frmActivationInfo() { InitializeComponent(); }
    }

    public partial class frmEnterpriseActivationInfo : ActivationWindow
    {
        public frmEnterpriseActivationInfo() { InitializeComponent(); }
    }

    public partial class frmPurchaseSingle : ActivationWindow
    {
        public frmPurchaseSingle() { InitializeComponent(); }
    }

    public partial class frmNewTrialLicense : ActivationWindow
    {
        public frmNewTrialLicense() { InitializeComponent(); }
    }
}
