/*
 * Shows one recorded session through a detail view model built with the current app settings, and
 * lets the user export that session as a ZIP file chosen in a save dialog. The export handler
 * builds a file name from the session's track and date, then calls the export service. It reports
 * the result in a message box and also writes failures to the diagnostic log.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Views;

public partial class SessionDetailWindow : Window
{
    public SessionDetailWindow(SessionRecord session)
    {
        InitializeComponent();
        DataContext = new SessionDetailViewModel(session, new AppSettingsService().Current);
    }

    private void ExportData_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SessionDetailViewModel detail)
            return;

        // Invalid file-name characters split the track name and the pieces are joined with
        // hyphens, so "A/B" becomes "A-B".
        var safeName = string.Join("-", detail.Session.Track.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim().Replace("  ", " ");
        // Falls back when the track name has only invalid characters or whitespace.
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = "iRacing-Session";

        var dialog = new SaveFileDialog
        {
            Title = "Export Alvinia session data",
            Filter = "Alvinia Session Export (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = $"Alvinia-{safeName}-{detail.Session.Date:yyyyMMdd-HHmm}.zip",
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            SessionExportService.ExportZip(detail.Session, dialog.FileName);
            MessageBox.Show(
                "Session exported successfully.\n\nThe ZIP contains the complete session JSON, lap data CSV, and every raw telemetry sample PRT recorded.",
                "SelreFen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic("Session export failed: " + ex.Message);
            MessageBox.Show(
                "Could not export this session.\n\n" + ex.Message,
                "SelreFen",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
