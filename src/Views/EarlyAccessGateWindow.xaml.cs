/*
 * Gates the app behind an early-access invite. The entered code and display name go to
 * EntitlementService, and the window closes with DialogResult true only when the claim succeeds
 * and the service then reports application access; Exit closes it with false.
 */
using System.Windows;
using SelreFen.Services;

namespace SelreFen.Views;

public partial class EarlyAccessGateWindow : Window
{
    private readonly EntitlementService _entitlements;

    public EarlyAccessGateWindow(EntitlementService entitlements)
    {
        InitializeComponent();
        _entitlements = entitlements;
        CodeBox.Focus();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Inputs stay disabled during the await so a second claim cannot start while one is
        // pending.
        ActivateButton.IsEnabled = false;
        CodeBox.IsEnabled = false;
        DisplayNameBox.IsEnabled = false;
        StatusText.Text = "Checking your invite with Alvinia Cloud…";
        try
        {
            var (ok, message) = await _entitlements.ClaimEarlyAccessAsync(CodeBox.Text, DisplayNameBox.Text);
            StatusText.Text = message;
            // A successful claim alone is not enough; HasApplicationAccess must also be true.
            if (ok && _entitlements.HasApplicationAccess)
            {
                DialogResult = true;
                Close();
            }
        }
        finally
        {
            // Runs even if the claim throws, re-enabling input and selecting the code so it can be
            // retyped.
            ActivateButton.IsEnabled = true;
            CodeBox.IsEnabled = true;
            DisplayNameBox.IsEnabled = true;
            CodeBox.Focus();
            CodeBox.SelectAll();
        }
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
