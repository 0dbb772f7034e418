using System.Windows.Controls;

namespace SelreFen.Views;

public partial class LogbookView : UserControl
{
    /// <summary>
    /// Hosts the logbook page; the session list and its type filter are bound to LogbookViewModel.
    /// </summary>
    public LogbookView()
    {
        InitializeComponent();
    }
}
