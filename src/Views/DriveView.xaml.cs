/*
 * Code-behind for the drive view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SelreFen.Views;

public partial class DriveView : UserControl
{
    public DriveView()
    {
        InitializeComponent();
    }
}
