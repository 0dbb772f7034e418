using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SelreFen.Views
{
    public partial class PlannerView : UserControl
    {
        public PlannerView()
        {
            InitializeComponent();
        }

        private void ViewIracingSchedule_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is needed on .NET 8 to open a URL in the default browser;
                // without it, Start tries to run the URL as an executable.
                Process.Start(new ProcessStartInfo("https://members.iracing.com/") { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Open the official iRacing website to browse the series schedule.");
            }
        }
    }
}
