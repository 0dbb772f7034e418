/*
 * Code-behind for a profile screen that links this computer to a remote race history service,
 * uploads session history there and opens session details. On load it restores the saved auto-sync
 * choice, then queries link status if a local pairing exists. The connect handler runs a
 * device-code pairing that polls for approval. The sync, disconnect and auto-sync handlers share
 * the _canUpload flag and the button states. It also watches the bound ProfileViewModel, so each
 * History change triggers an upload when auto-sync is on, and every upload goes through
 * RunSyncAsync, one at a time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Views;

public partial class ProfileView : UserControl
{
    private readonly RaceCenterLinkService _raceCenter = new();
    /// <summary>
    /// A single permit shared by all sync triggers. RunSyncAsync tries it without waiting, so a
    /// trigger that arrives during an upload is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);
    /// <summary>
    /// Cancelled by a new Connect click or by Unloaded, which ends the pairing poll loop.
    /// </summary>
    private CancellationTokenSource? _linkCancellation;
    /// <summary>
    /// Set while code writes the checkbox, so AutoSyncRaceCenter_Changed does not save or sync as
    /// if the user had toggled it.
    /// </summary>
    private bool _updatingCheck;
    /// <summary>
    /// Holds the upload permission reported by the link and gates every sync path and the sync
    /// controls.
    /// </summary>
    private bool _canUpload;
    /// <summary>
    /// Remembers the subscribed model so its handler can be removed when a different model arrives.
    /// </summary>
    private ProfileViewModel? _observed;

    public ProfileView()
    {
        InitializeComponent();
        Loaded += ProfileView_Loaded;
        Unloaded += (_, _) => _linkCancellation?.Cancel();
        DataContextChanged += (_, _) => AttachModel();
    }

    private void AttachModel()
    {
        // Ignores non-view-model contexts and repeat calls with the same model, so Loaded and
        // DataContextChanged together never subscribe twice.
        if (DataContext is not ProfileViewModel model || ReferenceEquals(_observed, model)) return;
        if (_observed is not null) _observed.PropertyChanged -= Model_PropertyChanged;
        _observed = model;
        model.PropertyChanged += Model_PropertyChanged;
    }

    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ProfileViewModel.History)) return;
        // The upload is queued on the dispatcher rather than run inline, so it starts after the
        // change notification returns and runs on the UI thread, where the controls it updates
        // live.
        if (AutoSyncRaceCenterCheckbox.IsChecked == true && _canUpload && RaceCenterLinkService.HasLocalPairing)
            Dispatcher.InvokeAsync(async () => await RunSyncAsync());
    }

    private async void ProfileView_Loaded(object sender, RoutedEventArgs e)
    {
        AttachModel();
        // Setting IsChecked raises the Changed handler, so the guard keeps this restore from being
        // saved back or starting a sync.
        _updatingCheck = true;
        AutoSyncRaceCenterCheckbox.IsChecked = (DataContext as ProfileViewModel)?.IsRaceCenterAutoSyncEnabled ?? false;
        _updatingCheck = false;
        // Without a stored pairing, the controls keep their XAML state and no status call is made.
        if (!RaceCenterLinkService.HasLocalPairing) return;
        try
        {
            var status = await _raceCenter.GetStatusAsync();
            _canUpload = status.CanUploadPrivateHistory;
            SyncRaceCenterButton.IsEnabled = _canUpload;
            DisconnectRaceCenterButton.IsEnabled = true;
            AutoSyncRaceCenterCheckbox.IsEnabled = _canUpload;
            ConnectRaceCenterButton.Content = "RECONNECT ACCOUNT";
            RaceCenterConnectionStatus.Text =
                $"Connected to @{status.Handle} · {status.SessionCount} privately stored races.";
            // The load-time auto-sync runs only after the status call has set _canUpload, because
            // RunSyncAsync returns early without it.
            if (AutoSyncRaceCenterCheckbox.IsChecked == true) await RunSyncAsync();
        }
        catch
        {
            // Any failure of the status call, including an expired link, leaves uploads disabled
            // until a reconnect succeeds.
            _canUpload = false;
            RaceCenterConnectionStatus.Text =
                "Your Race Center connection expired or is unavailable. Reconnect to continue.";
        }
    }

    private async void ConnectRaceCenter_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the previous source stops a poll loop from an earlier click before a new one
        // starts.
        _linkCancellation?.Cancel();
        _linkCancellation = new CancellationTokenSource();
        var ct = _linkCancellation.Token;
        ConnectRaceCenterButton.IsEnabled = false;
        RaceCenterConnectionStatus.Text = "Preparing secure Race Center pairing…";
        try
        {
            var start = await _raceCenter.BeginLinkAsync(ct);
            // The address is opened in the default browser, so it must first be an absolute HTTPS
            // address on the single expected host; anything else fails pairing through the general
            // catch.
            if (!Uri.TryCreate(start.VerificationUrl, UriKind.Absolute, out var destination)
                || destination.Scheme != Uri.UriSchemeHttps
                || destination.Host != "racecenter.example")
                throw new InvalidOperationException("Race Center supplied an invalid pairing address.");
            Process.Start(new ProcessStartInfo(start.VerificationUrl) { UseShellExecute = true });
            RaceCenterConnectionStatus.Text =
                "Enter or approve code " + start.UserCode + " in Race Center. Waiting for browser confirmation (10 minutes)…";
            // 150 polls four seconds apart give the ten minutes named in the status text, and the
            // token lets Task.Delay end the wait early.
            for (int i = 0; i < 150; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(4), ct);
                var poll = await _raceCenter.PollAsync(start.DeviceCode, ct);
                if (poll.Status == "linked")
                {
                    // Only the status "linked" saves the token and ends the loop; any other status
                    // keeps polling until the count runs out.
                    RaceCenterLinkService.SaveToken(poll.AccessToken);
                    _canUpload = poll.PrivateHistoryAllowed;
                    SyncRaceCenterButton.IsEnabled = _canUpload;
                    DisconnectRaceCenterButton.IsEnabled = true;
                    AutoSyncRaceCenterCheckbox.IsEnabled = _canUpload;
                    ConnectRaceCenterButton.Content = "RECONNECT ACCOUNT";
                    RaceCenterConnectionStatus.Text = _canUpload
                        ? "Account linked. Completed races can now be synced privately; no races uploaded yet."
                        : "Account linked. Upload permission was not granted. Reconnect and opt in to private history sharing to enable sync.";
                    return;
                }
            }
            RaceCenterConnectionStatus.Text = "Pairing timed out. Click Connect to try again.";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { RaceCenterConnectionStatus.Text = "Couldn't pair this computer: " + ex.Message; }
        finally { ConnectRaceCenterButton.IsEnabled = true; }
    }

    private async Task RunSyncAsync()
    {
        // The conditions are rechecked because the callers (load, history change, auto-sync
        // toggle, button) can run after a disconnect or before the status is known.
        if (!RaceCenterLinkService.HasLocalPairing || !_canUpload || DataContext is not ProfileViewModel model) return;
        // WaitAsync(0) returns false at once while another upload holds the permit, and the method
        // then leaves the buttons alone and does not release.
        if (!await _syncGate.WaitAsync(0)) return;
        SyncRaceCenterButton.IsEnabled = false;
        try
        {
            RaceCenterConnectionStatus.Text = "Uploading your completed races privately…";
            var sent = await _raceCenter.UploadSessionsAsync(model.History, model.DisplayName);
            // Status is fetched again after the upload, so the stored count shown includes it;
            // sent is the count the upload call returns.
            var status = await _raceCenter.GetStatusAsync();
            RaceCenterConnectionStatus.Text =
                $"Race Center @{status.Handle}: {status.SessionCount} privately stored races; {sent} local records checked. No public results shared.";
        }
        catch (Exception ex) { RaceCenterConnectionStatus.Text = "Race Center sync did not complete: " + ex.Message; }
        finally { SyncRaceCenterButton.IsEnabled = _canUpload; _syncGate.Release(); }
    }

    private async void SyncRaceCenter_Click(object sender, RoutedEventArgs e) => await RunSyncAsync();

    private async void DisconnectRaceCenter_Click(object sender, RoutedEventArgs e)
    {
        DisconnectRaceCenterButton.IsEnabled = false;
        // If the remote call fails, ForgetToken clears the local token directly; either way, the
        // controls below are reset to the unlinked state.
        try { await _raceCenter.DisconnectAsync(); } catch { RaceCenterLinkService.ForgetToken(); }
        _canUpload = false;
        SyncRaceCenterButton.IsEnabled = false;
        AutoSyncRaceCenterCheckbox.IsEnabled = false;
        ConnectRaceCenterButton.Content = "CONNECT TO RACE CENTER";
        RaceCenterConnectionStatus.Text = "Disconnected. Your previously uploaded private history remains in Race Center until deleted there.";
    }

    private void AutoSyncRaceCenter_Changed(object sender, RoutedEventArgs e)
    {
        // The guard filters out changes made from code during load, so only user toggles reach the
        // model.
        if (_updatingCheck || DataContext is not ProfileViewModel model) return;
        model.SetRaceCenterAutoSyncEnabled(AutoSyncRaceCenterCheckbox.IsChecked == true);
        // The task is discarded; RunSyncAsync reports its own failures in the status text.
        if (AutoSyncRaceCenterCheckbox.IsChecked == true) _ = RunSyncAsync();
    }

    private void RecentSessionList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement walks up from the clicked element to its ListViewItem, so clicks
        // outside any item are ignored.
        if (ItemsControl.ContainerFromElement(RecentSessionList, e.OriginalSource as DependencyObject) is not ListViewItem item) return;
        if (item.DataContext is SessionRecord session) OpenSession(session);
    }

    private void RecentSessionList_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the selected session; marking the key handled stops it from reaching other
        // handlers.
        if (e.Key != Key.Enter || RecentSessionList.SelectedItem is not SessionRecord session) return;
        e.Handled = true;
        OpenSession(session);
    }

    private void OpenSession(SessionRecord session)
    {
        // The detail window is owned by the hosting window and shown modally, so the profile waits
        // until it closes.
        var detail = new SessionDetailWindow(session) { Owner = Window.GetWindow(this) };
        detail.ShowDialog();
    }
}
