namespace SelreFen.Views;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

/// <summary>
/// Overlay panels the window can show; values are internal to the views project.
/// </summary>
internal enum AlviniaOverlayModule
{
    Delta,
    Inputs,
    Rpm,
    Speedometer,
    Steering,
    Fuel,
    Session,
    Relative,
    Standings,
    Flags,
    Conditions,
    Proximity,
    AdvancedPanel,
    RaceInfoPanel,
    AroundMe,
    BlackBox,
    InCarAdjustments,
    CarDamage
}

public interface IOverlayTextScalable
{
    /// <summary>
    /// Multiplier applied to overlay text; 1 is the normal size.
    /// </summary>
    double TextScale { get; set; }
}

/// <summary>
/// A borderless, transparent, topmost HUD window. In edit mode it can be dragged, resized with its
/// grip and scaled with the mouse wheel; locked, it is click-through so input reaches the sim.
/// </summary>
public class OverlayWindowBase : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10;
    private static readonly IntPtr HwndTopmost = new(-1);

    /// <summary>
    /// Names the panel in the saved placements and in the headset overlay keys.
    /// </summary>
    public string OverlayKey { get; set; } = "";
    public bool EditMode { get; private set; }

    public OverlayWindowBase()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        SourceInitialized += (_, _) => ApplyClickThrough();
        MouseLeftButtonDown += (_, _) => { if (EditMode) DragMove(); };
        MouseWheel += (_, e) => { if (EditMode) ScaleAboutCentre(e.Delta > 0 ? 1.05 : 1 / 1.05); };
        // The HUD draws its resize grip only in edit mode with the mouse over the window.
        MouseEnter += (_, _) => RepaintContent();
        MouseLeave += (_, _) => RepaintContent();
    }

    public virtual void SetEditMode(bool edit)
    {
        EditMode = edit;
        ResizeMode = edit ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        ApplyClickThrough();
        RepaintContent();
    }

    /// <summary>
    /// Passes the scale to every IOverlayTextScalable element in the window's content.
    /// </summary>
    public void SetTextScale(double scale) => ApplyTextScale(Content, scale);

    /// <summary>
    /// Puts the window back on top of the topmost band without activating it, for when the sim
    /// raises its own window over the HUD.
    /// </summary>
    public void EnsureTopmost()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    private static void ApplyTextScale(object? element, double scale)
    {
        if (element is IOverlayTextScalable scalable) scalable.TextScale = scale;
        if (element is DependencyObject node)
            foreach (var child in LogicalTreeHelper.GetChildren(node)) ApplyTextScale(child, scale);
    }

    private void ApplyClickThrough()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var style = GetWindowLong(hwnd, GwlExStyle);
        SetWindowLong(hwnd, GwlExStyle, EditMode ? style & ~WsExTransparent : style | WsExTransparent);
    }

    private void ScaleAboutCentre(double ratio)
    {
        double oldWidth = ActualWidth, oldHeight = ActualHeight;
        double newWidth = Math.Max(MinWidth, oldWidth * ratio), newHeight = Math.Max(MinHeight, oldHeight * ratio);
        Left -= (newWidth - oldWidth) / 2;
        Top -= (newHeight - oldHeight) / 2;
        Width = newWidth;
        Height = newHeight;
    }

    private void RepaintContent() => (Content as UIElement)?.InvalidateVisual();

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
}
