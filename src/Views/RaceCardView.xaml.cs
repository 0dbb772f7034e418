/*
 * Switches the settings grid between a side-by-side layout and a stacked one, with the artwork
 * card placed below the generator card when the grid is narrower than 890 pixels.
 */
using System.Windows;
using System.Windows.Controls;

namespace SelreFen.Views;

public partial class RaceCardView : UserControl
{
    private bool _settingsStacked;

    public RaceCardView()
    {
        InitializeComponent();
    }

    private void SettingsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width is ignored and the current layout is kept.
        if (e.NewSize.Width <= 0)
            return;

        var stacked = e.NewSize.Width < 890;
        // Layout is changed only when the width crosses 890, so a resize from 1000 to 900 changes
        // nothing.
        if (_settingsStacked == stacked)
            return;

        _settingsStacked = stacked;

        Grid.SetColumnSpan(GeneratorOptionsCard, stacked ? 2 : 1);
        Grid.SetColumn(ArtworkOptionsCard, stacked ? 0 : 1);
        Grid.SetColumnSpan(ArtworkOptionsCard, stacked ? 2 : 1);
        Grid.SetRow(ArtworkOptionsCard, stacked ? 1 : 0);

        ArtworkOptionsCard.Margin = stacked
            ? new Thickness(0, 14, 0, 0)
            : new Thickness(9, 0, 0, 0);
        GeneratorOptionsCard.Margin = stacked
            ? new Thickness(0)
            : new Thickness(0, 0, 9, 0);
    }
}
