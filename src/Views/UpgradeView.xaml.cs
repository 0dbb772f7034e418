/*
 * WPF user control whose only code loads its XAML-declared layout.
 */
using System.Windows.Controls;

namespace SelreFen.Views;

public partial class UpgradeView : UserControl
{
    public UpgradeView()
    {
        // Builds the XAML-declared elements; without this call the control shows nothing.
        InitializeComponent();
    }
}
