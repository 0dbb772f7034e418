/*
 * Code-behind for the broadcast view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SelreFen.Views;

public partial class BroadcastView : UserControl
{
    public BroadcastView()
    {
        InitializeComponent();
    }
}
