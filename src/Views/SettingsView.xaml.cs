/*
 * Code-behind for the settings view; it only loads the XAML-defined content.
 */
using System.Windows.Controls;
using SelreFen.Models;

namespace SelreFen.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
