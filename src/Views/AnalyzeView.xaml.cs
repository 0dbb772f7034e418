using System.Windows;
using System.Windows.Controls;
using SelreFen.ViewModels;

namespace SelreFen.Views;

public partial class AnalyzeView : UserControl
{
    /// <summary>
    /// Hosts the Analyze page; everything but the sample-data preview button is bound to
    /// AnalyzeViewModel.
    /// </summary>
    public AnalyzeView()
    {
        InitializeComponent();
    }

    private void ToggleAutopsyDemo_Click(object sender, RoutedEventArgs e) => (DataContext as AnalyzeViewModel)?.ToggleAutopsyDemo();
}
