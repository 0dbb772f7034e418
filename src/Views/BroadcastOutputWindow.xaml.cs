using System.Windows;
using SelreFen.ViewModels;

namespace SelreFen.Views;

/// <summary>
/// The window OBS captures: the live broadcast scene on the magenta key background, titled with
/// the OBS source name.
/// </summary>
public partial class BroadcastOutputWindow : Window
{
    public BroadcastOutputWindow(BroadcastViewModel owner)
    {
        InitializeComponent();
        DataContext = owner;
    }
}
