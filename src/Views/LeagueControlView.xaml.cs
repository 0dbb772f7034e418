/*
 * Code-behind for the league control view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SelreFen.Views;

public partial class LeagueControlView : UserControl
{
    public LeagueControlView()
    {
        InitializeComponent();
    }
}
