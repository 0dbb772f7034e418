/*
 * Mirrors a set of WPF overlay windows into SteamVR as headset-locked OpenVR overlays, one overlay
 * per window. UpdateState is the entry point: it stores the windows and settings, then does one of
 * three things. It tears the runtime down, hides everything, or connects and starts the refresh
 * timer. On each tick, RefreshFrame re-syncs the overlay dictionary with the window list, renders
 * each visible window to a bitmap, uploads its pixels and positions it relative to the head.
 * Status text is published through StatusChanged only when it actually changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OVRSharp;
using SelreFen.Models;
using SelreFen.Views;
using Valve.VR;

namespace SelreFen.Services;

/// <summary>
/// Projects the overlay windows into a SteamVR headset.
/// The headset layer is refreshed at 10Hz.
/// </summary>
public sealed class SteamVrOverlayService : IDisposable
{
    /// <summary>
    /// Background priority keeps frame capture behind input and layout work on the dispatcher. The
    /// timer runs only between UpdateState starting it and HideAll or ShutdownRuntime stopping it.
    /// </summary>
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };

    /// <summary>
    /// Maps each mirrored window to its OpenVR overlay. Entries are added in ReconcileOverlays and
    /// removed only through DestroyOverlay.
    /// </summary>
    private readonly Dictionary<OverlayWindowBase, Overlay> _overlays = [];
    /// <summary>
    /// Non-null means the OpenVR runtime is initialized; EnsureRuntime sets it and ShutdownRuntime
    /// clears it.
    /// </summary>
    private OVRSharp.Application? _application;
    private IReadOnlyList<OverlayWindowBase> _windows = [];
    private OverlayLayoutSettings? _settings;
    private string _status = "VR OFF";
    private bool _desktopHudVisible;
    private bool _disposed;

    public string Status => _status;
    public event EventHandler? StatusChanged;

    public SteamVrOverlayService()
    {
        // RefreshFrame re-checks disposal, runtime and settings itself, so a tick that arrives
        // after shutdown does nothing.
        _timer.Tick += (_, _) => RefreshFrame();
    }

    /// <summary>
    /// The order of checks matters. Disabling VR tears down the runtime even when the HUD is
    /// hidden. Hiding the HUD keeps the runtime alive, so showing it again resumes without
    /// reconnecting.
    /// </summary>
    public void UpdateState(
        IReadOnlyList<OverlayWindowBase> windows,
        bool desktopHudVisible,
        OverlayLayoutSettings settings)
    {
        if (_disposed)
        {
            return;
        }

        _windows = windows;
        _desktopHudVisible = desktopHudVisible;
        _settings = settings;

        if (!settings.VrOverlayEnabled)
        {
            ShutdownRuntime("VR OFF");
            return;
        }

        if (!desktopHudVisible)
        {
            HideAll();
            // The text tells apart a runtime that was never connected from one that is connected
            // but hidden.
            SetStatus(_application is null ? "VR READY — SHOW HUD TO START" : "VR READY — HUD HIDDEN");
            return;
        }

        // On failure the timer is not started, so connecting is retried only on the next
        // UpdateState call.
        if (!EnsureRuntime())
        {
            return;
        }

        ReconcileOverlays();
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
        // Renders one frame right away instead of waiting up to a full timer interval.
        RefreshFrame();
    }

    private bool EnsureRuntime()
    {
        if (_application is not null)
        {
            return true;
        }

        try
        {
            // Any exception from constructing the application leaves _application null and is
            // reported as both status and diagnostic.
            _application = new OVRSharp.Application(OVRSharp.Application.ApplicationType.Overlay);
            SetStatus("STEAMVR CONNECTED — HEADSET HUD ACTIVE");
            App.WriteDiagnostic("VR: SteamVR/OpenVR overlay runtime initialized.");
            return true;
        }
        catch (Exception ex)
        {
            SetStatus("STEAMVR UNAVAILABLE — START STEAMVR");
            App.WriteDiagnostic($"VR init failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private void ReconcileOverlays()
    {
        if (_application is null)
        {
            return;
        }

        var current = _windows.ToHashSet();
        // Overlays of windows that left the list are destroyed first. ToArray snapshots the keys
        // because DestroyOverlay removes from the dictionary being enumerated.
        foreach (var removed in _overlays.Keys.Where(window => !current.Contains(window)).ToArray())
        {
            DestroyOverlay(removed);
        }

        foreach (var window in _windows)
        {
            if (_overlays.ContainsKey(window))
            {
                continue;
            }

            try
            {
                // Lowercases the key and turns every non-letter, non-digit character into a
                // hyphen, so a key "Fuel Calc" becomes "fuel-calc".
                var safeKey = new string(window.OverlayKey
                    .ToLowerInvariant()
                    .Select(c => char.IsLetterOrDigit(c) ? c : '-')
                    .ToArray());
                // The overlay is tied to the headset, so the transform set in
                // ApplyHeadsetPlacement is relative to the head.
                var overlay = new Overlay($"alvinia.racing.tools.{safeKey}", $"PRT {window.OverlayKey}")
                {
                    TrackedDevice = Overlay.TrackedDeviceRole.Hmd,
                    Alpha = 1f,
                };
                _overlays[window] = overlay;
                App.WriteDiagnostic($"VR: created headset overlay for {window.OverlayKey}.");
            }
            catch (Exception ex)
            {
                // A failed creation is only logged. The window gets no entry, so the next
                // reconcile tries again.
                App.WriteDiagnostic($"VR overlay create failed ({window.OverlayKey}): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private void RefreshFrame()
    {
        if (_disposed || _application is null || _settings is null || !_settings.VrOverlayEnabled)
        {
            return;
        }

        if (!_desktopHudVisible)
        {
            HideAll();
            return;
        }

        // Reconciling on every tick retries overlays whose creation failed earlier.
        ReconcileOverlays();
        foreach (var window in _windows)
        {
            if (!_overlays.TryGetValue(window, out var overlay))
            {
                continue;
            }

            try
            {
                // Hidden or minimized windows hide their overlay without rendering anything.
                if (!window.IsVisible || window.WindowState == WindowState.Minimized)
                {
                    overlay.Hide();
                    continue;
                }

                // A window without a usable size is skipped and its overlay is left as it was.
                if (!TryRenderWindow(window, out var pixels, out var width, out var height))
                {
                    continue;
                }

                // WPF is BGRA; OpenVR expects RGBA32.
                for (var i = 0; i + 3 < pixels.Length; i += 4)
                {
                    (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                }

                // Pinning keeps the garbage collector from moving the array while OpenVR reads
                // from its address. The finally block releases the pin even when the upload fails.
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    // The last argument is 4 bytes per pixel, matching the packed width-by-height
                    // buffer built in TryRenderWindow.
                    var overlayError = OpenVR.Overlay.SetOverlayRaw(
                        overlay.Handle,
                        handle.AddrOfPinnedObject(),
                        (uint)width,
                        (uint)height,
                        4);
                    if (overlayError != EVROverlayError.None)
                    {
                        App.WriteDiagnostic($"VR raw frame failed ({window.OverlayKey}): {overlayError}");
                        // A failed upload skips placement and Show, so the overlay keeps its
                        // previous state.
                        continue;
                    }
                }
                finally
                {
                    handle.Free();
                }

                ApplyHeadsetPlacement(window, overlay);
                overlay.Show();
            }
            catch (Exception ex)
            {
                App.WriteDiagnostic($"VR frame failed ({window.OverlayKey}): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Renders the window into a bitmap at physical-pixel size and copies it out as tightly packed
    /// rows of 4 bytes per pixel.
    /// </summary>
    private static bool TryRenderWindow(
        OverlayWindowBase window,
        out byte[] pixels,
        out int width,
        out int height)
    {
        pixels = [];
        width = 0;
        height = 0;
        // ActualWidth is zero before layout, so the requested Width is used instead. An auto-sized
        // Width is NaN, which the IsFinite check below rejects.
        var logicalWidth = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var logicalHeight = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (!double.IsFinite(logicalWidth) || !double.IsFinite(logicalHeight) || logicalWidth < 2 || logicalHeight < 2)
        {
            return false;
        }

        var dpi = VisualTreeHelper.GetDpi(window);
        // Logical size times the DPI scale gives physical pixels, rounded up and held to 2–2048.
        // For example, 300 units at scale 1.5 become 450 pixels.
        width = Math.Clamp((int)Math.Ceiling(logicalWidth * dpi.DpiScaleX), 2, 2048);
        height = Math.Clamp((int)Math.Ceiling(logicalHeight * dpi.DpiScaleY), 2, 2048);
        // A DPI of 96 times the scale makes the logical layout fill exactly the physical pixel
        // count chosen above.
        var bitmap = new RenderTargetBitmap(
            width,
            height,
            96 * dpi.DpiScaleX,
            96 * dpi.DpiScaleY,
            PixelFormats.Pbgra32);
        bitmap.Render(window);
        var stride = width * 4;
        pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);
        return true;
    }

    /// <summary>
    /// Maps the window's position on the virtual desktop onto a flat plane floating in front of the
    /// head.
    /// </summary>
    private void ApplyHeadsetPlacement(OverlayWindowBase window, Overlay overlay)
    {
        if (_settings is null)
        {
            return;
        }

        var virtualLeft = SystemParameters.VirtualScreenLeft;
        var virtualTop = SystemParameters.VirtualScreenTop;
        var virtualWidth = Math.Max(1, SystemParameters.VirtualScreenWidth);
        var virtualHeight = Math.Max(1, SystemParameters.VirtualScreenHeight);
        var windowWidth = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var windowHeight = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        var centerX = window.Left + windowWidth / 2;
        var centerY = window.Top + windowHeight / 2;
        var planeWidth = Math.Clamp(_settings.VrPlaneWidthMeters, 0.8, 4.5);
        var verticalOffset = Math.Clamp(_settings.VrVerticalOffsetMeters, -1.0, 1.0);
        // The plane keeps the desktop's aspect ratio. A 3840×1080 desktop on a 2 m plane gives a
        // height of 0.5625 m.
        var planeHeight = planeWidth * (virtualHeight / virtualWidth);
        // The window center is normalized to −0.5..0.5, with Y flipped so that up is positive. A
        // center at x=2880 on a 3840-wide desktop starting at 0 gives 0.25, which is 0.5 m right
        // on a 2 m plane.
        var normalizedX = (centerX - virtualLeft) / virtualWidth - 0.5;
        var normalizedY = 0.5 - (centerY - virtualTop) / virtualHeight;
        var x = normalizedX * planeWidth;
        var y = normalizedY * planeHeight + verticalOffset;
        var distance = Math.Clamp(_settings.VrDistanceMeters, 0.45, 3.0);

        // The overlay width is the window's share of the desktop width, scaled to the plane and
        // held to 0.045–2.5 m.
        overlay.WidthInMeters = (float)Math.Clamp(windowWidth / virtualWidth * planeWidth, 0.045, 2.5);
        // An identity rotation with translation (x, y, −distance) puts the overlay in front of the
        // head, since OpenVR looks down negative Z.
        overlay.Transform = new HmdMatrix34_t
        {
            m0 = 1, m1 = 0, m2 = 0, m3 = (float)x,
            m4 = 0, m5 = 1, m6 = 0, m7 = (float)y,
            m8 = 0, m9 = 0, m10 = 1, m11 = (float)-distance,
        };
    }

    private void HideAll()
    {
        // Stopping the timer here means overlays stay hidden until UpdateState starts it again.
        // Each Hide is guarded on its own so one failure does not leave other overlays visible.
        _timer.Stop();
        foreach (var overlay in _overlays.Values)
        {
            try { overlay.Hide(); }
            catch { }
        }
    }

    private void DestroyOverlay(OverlayWindowBase window)
    {
        // The entry is removed before Destroy is called, so even a failed Destroy drops the window
        // from tracking.
        if (!_overlays.Remove(window, out var overlay))
        {
            return;
        }

        try { overlay.Destroy(); }
        catch { }
    }

    private void ShutdownRuntime(string status)
    {
        // All overlays are destroyed before the application shuts down. The status is set last.
        _timer.Stop();
        foreach (var window in _overlays.Keys.ToArray())
        {
            DestroyOverlay(window);
        }

        if (_application is not null)
        {
            try { _application.Shutdown(); }
            catch { }
            _application = null;
            App.WriteDiagnostic("VR: SteamVR/OpenVR overlay runtime shut down.");
        }

        SetStatus(status);
    }

    private void SetStatus(string status)
    {
        // The ordinal comparison suppresses StatusChanged when the text is unchanged, so repeated
        // UpdateState calls do not raise it each time.
        if (string.Equals(_status, status, StringComparison.Ordinal))
        {
            return;
        }

        _status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before shutdown so that later UpdateState calls and timer ticks return immediately.
        _disposed = true;
        ShutdownRuntime("VR OFF");
    }
}
