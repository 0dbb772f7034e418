/*
 * User control whose code-behind only loads its XAML-defined content.
 */
using System.Windows.Controls;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Views;

public partial class SupportView : UserControl
{
    public SupportView()
    {
        InitializeComponent();
    }
}
