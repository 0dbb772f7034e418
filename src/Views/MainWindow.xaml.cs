using System.Windows;
using SelreFen.ViewModels;

namespace SelreFen.Views;

/// <summary>
/// The program's main window: navigation, page title, telemetry status and the current page,
/// all bound to MainViewModel.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
