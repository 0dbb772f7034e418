/*
 * Captures a race-radio push-to-talk binding from the keyboard, mouse or a game controller and
 * writes it as a string to CrewChiefViewModel.RaceRadioPushToTalkKey. The assign button sets a
 * capture flag and starts a 25 ms timer. The preview key, mouse and timer handlers each check that
 * flag, and the first one that yields a binding stores it and calls EndPttCapture, which clears
 * the flag, stops the timer and restores the button. Bindings are uppercase tokens joined by "+",
 * with held modifiers first, such as "CTRL+SHIFT+F5".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Views;

public partial class CrewChiefView : UserControl
{
    /// <summary>
    /// True from the assign click until EndPttCapture; every input handler returns early while it
    /// is false.
    /// </summary>
    private bool _capturingPtt;
    /// <summary>
    /// Controller buttons are polled through LiveRaceRadioService on this timer rather than
    /// arriving as WPF input events.
    /// </summary>
    private readonly DispatcherTimer _controllerCaptureTimer;

    public CrewChiefView()
    {
        InitializeComponent();
        PreviewKeyDown += CrewChiefView_PreviewKeyDown;
        PreviewKeyUp += CrewChiefView_PreviewKeyUp;
        PreviewMouseDown += CrewChiefView_PreviewMouseDown;
        _controllerCaptureTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
        _controllerCaptureTimer.Tick += ControllerCaptureTimer_Tick;
        // Stops the timer and resets the UI if the view unloads mid-capture.
        Unloaded += (_, __) => EndPttCapture();
    }

    private void AssignPttButton_Click(object sender, RoutedEventArgs e)
    {
        _capturingPtt = true;
        AssignPttButton.Content = "PRESS A KEY…";
        PttCaptureHint.Text = "Listening… press a keyboard key, mouse button, wheel/button-box button, or combo. Esc cancels; Backspace/Delete clears.";
        PttCaptureHint.Visibility = Visibility.Visible;
        // Focus is taken so key presses reach this control's preview handlers.
        Focus();
        Keyboard.Focus(this);
        _controllerCaptureTimer.Start();
        e.Handled = true;
    }

    private void CrewChiefView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_capturingPtt)
        {
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F5 is
        // read as F5 plus the ALT prefix.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            // Cancels without touching the stored binding.
            EndPttCapture();
            e.Handled = true;
            return;
        }

        if (key is Key.Back or Key.Delete)
        {
            // Clearing resets the binding to "F9" rather than leaving it empty.
            SetPttBinding("F9");
            EndPttCapture();
            e.Handled = true;
            return;
        }

        // A lone modifier does not bind yet; if it is released before any other key, the key-up
        // handler binds it alone.
        if (IsModifierKey(key))
        {
            PttCaptureHint.Text = ModifierDisplay(key) + " held — press another key/button for a combo, or release it to bind the modifier alone.";
            e.Handled = true;
            return;
        }

        // Modifiers are read from the keyboard at this moment, so holding Ctrl and pressing F5
        // gives "CTRL+F5".
        var binding = BuildKeyboardBinding(key);
        if (!string.IsNullOrWhiteSpace(binding))
        {
            SetPttBinding(binding);
            EndPttCapture();
        }
        // Marked handled even without a binding, so keys pressed during capture do not reach other
        // controls.
        e.Handled = true;
    }

    private void CrewChiefView_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (!_capturingPtt)
        {
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only modifier releases matter here; any other key has already ended capture on key-down.
        if (!IsModifierKey(key))
        {
            return;
        }

        // The side-specific name is bound, so releasing left Shift alone gives "LEFTSHIFT".
        SetPttBinding(ModifierDisplay(key));
        EndPttCapture();
        e.Handled = true;
    }

    private void CrewChiefView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_capturingPtt)
        {
            return;
        }

        // Buttons outside these five return unhandled and leave capture running; held modifiers
        // are prefixed, so Ctrl with a right click gives "CTRL+MOUSE2".
        var button = e.ChangedButton switch
        {
            MouseButton.Left => "MOUSE1",
            MouseButton.Right => "MOUSE2",
            MouseButton.Middle => "MOUSE3",
            MouseButton.XButton1 => "MOUSE4",
            MouseButton.XButton2 => "MOUSE5",
            _ => string.Empty
        };
        if (button.Length == 0)
        {
            return;
        }

        SetPttBinding(ModifierPrefix() + button);
        EndPttCapture();
        e.Handled = true;
    }

    private void ControllerCaptureTimer_Tick(object? sender, EventArgs e)
    {
        if (!_capturingPtt)
        {
            return;
        }

        // Waits for the next tick until the service reports a pressed controller button, then
        // stores its string unchanged.
        if (!LiveRaceRadioService.TryGetPressedControllerBinding(out var controllerBinding))
        {
            return;
        }

        SetPttBinding(controllerBinding);
        EndPttCapture();
    }

    private static string BuildKeyboardBinding(Key key)
    {
        return ModifierPrefix() + KeyName(key);
    }

    private static bool IsModifierKey(Key key)
        => key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;

    private static string ModifierDisplay(Key key)
        => key switch
        {
            Key.LeftCtrl => "LEFTCTRL",
            Key.RightCtrl => "RIGHTCTRL",
            Key.LeftAlt => "LEFTALT",
            Key.RightAlt => "RIGHTALT",
            Key.LeftShift => "LEFTSHIFT",
            Key.RightShift => "RIGHTSHIFT",
            Key.LWin => "LEFTWIN",
            Key.RWin => "RIGHTWIN",
            _ => key.ToString().ToUpperInvariant()
        };

    /// <summary>
    /// The order is fixed at Control, Alt, Shift, Windows whatever order they were pressed in, so
    /// Shift+Ctrl gives "CTRL+SHIFT+"; with no modifiers the prefix is empty.
    /// </summary>
    private static string ModifierPrefix()
    {
        var parts = new List<string>();
        var modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("CTRL");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("ALT");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("SHIFT");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("WIN");
        return parts.Count == 0 ? string.Empty : string.Join("+", parts) + "+";
    }

    /// <summary>
    /// Punctuation keys get short names; any other key uses its enum name in upper case, so Key.F9
    /// gives "F9" and Key.D1 gives "D1".
    /// </summary>
    private static string KeyName(Key key)
        => key switch
        {
            Key.Space => "SPACE",
            Key.Enter => "ENTER",
            Key.Tab => "TAB",
            Key.CapsLock => "CAPSLOCK",
            Key.OemPlus => "PLUS",
            Key.OemMinus => "MINUS",
            Key.OemComma => "COMMA",
            Key.OemPeriod => "PERIOD",
            Key.OemQuestion => "SLASH",
            Key.OemSemicolon => "SEMICOLON",
            Key.OemQuotes => "QUOTE",
            Key.OemOpenBrackets => "LBRACKET",
            Key.OemCloseBrackets => "RBRACKET",
            Key.OemPipe => "BACKSLASH",
            Key.OemTilde => "TILDE",
            _ => key.ToString().ToUpperInvariant()
        };

    /// <summary>
    /// Does nothing if the DataContext is not a CrewChiefViewModel.
    /// </summary>
    private void SetPttBinding(string binding)
    {
        if (DataContext is CrewChiefViewModel vm)
        {
            vm.RaceRadioPushToTalkKey = binding;
        }
    }

    private void EndPttCapture()
    {
        // The guard makes a repeat call, such as Unloaded after a finished capture, do nothing.
        if (!_capturingPtt)
        {
            return;
        }

        _capturingPtt = false;
        _controllerCaptureTimer.Stop();
        AssignPttButton.Content = "ASSIGN HOTKEY";
        PttCaptureHint.Visibility = Visibility.Collapsed;
    }
}
