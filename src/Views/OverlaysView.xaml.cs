using System.Windows.Controls;

namespace SelreFen.Views;

public partial class OverlaysView : UserControl
{
    /// <summary>
    /// This view has no code-behind logic beyond loading its XAML; it binds to OverlaysViewModel.
    /// </summary>
    public OverlaysView()
    {
        InitializeComponent();
    }
}
