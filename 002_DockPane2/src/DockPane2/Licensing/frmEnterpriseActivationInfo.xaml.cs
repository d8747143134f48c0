using System.Windows;

namespace DockPane2.Licensing
{
    /// <summary>
    /// Interaction logic for frmEnterpriseActivationInfo.xaml; Results holds "OK" or "Cancel" after it closes.
    /// </summary>
    public partial class frmEnterpriseActivationInfo : Window
    {
        public frmEnterpriseActivationInfo()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Results.Text = "OK";
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Results.Text = "Cancel";
            this.Close();
        }
    }
}
