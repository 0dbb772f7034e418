/*
 * Code-behind for the setups view; it only loads the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using SelreFen.Services;

namespace SelreFen.Views;

public partial class SetupsView : UserControl
{
    public SetupsView()
    {
        InitializeComponent();
    }
}
