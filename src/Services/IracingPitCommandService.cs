using System;
using System.Runtime.InteropServices;

namespace SelreFen.Services;

/// <summary>
/// Sends pit service requests to iRacing through the simulator's broadcast window message
/// (IRSDK_BROADCASTMSG, pit command). Every method returns whether the message was posted; what the
/// sim actually queued comes back later in the PitSvFlags telemetry value.
/// </summary>
public sealed class IracingPitCommandService
{
    private const int BroadcastPitCommand = 9;
    private const int PitClearAll = 0, PitTearOff = 1, PitFuel = 2, PitLeftFront = 3, PitRightFront = 4, PitLeftRear = 5, PitRightRear = 6;
    private const int PitClearTires = 7, PitFastRepair = 8, PitClearTearOff = 9, PitClearFastRepair = 10, PitClearFuel = 11;
    private const double LitersPerGallon = 3.785411784;
    private static readonly IntPtr HwndBroadcast = new(0xFFFF);

    /// <summary>
    /// PitSvFlags bits of the four tyres, in the order of their change commands.
    /// </summary>
    private static readonly (int Bit, int Command)[] Tires = [(1, PitLeftFront), (2, PitRightFront), (4, PitLeftRear), (8, PitRightRear)];

    public bool ToggleLeftFront(int currentFlags) => ToggleTire(currentFlags, 1);
    public bool ToggleRightFront(int currentFlags) => ToggleTire(currentFlags, 2);
    public bool ToggleLeftRear(int currentFlags) => ToggleTire(currentFlags, 4);
    public bool ToggleRightRear(int currentFlags) => ToggleTire(currentFlags, 8);
    public bool ToggleFastRepair(int currentFlags) => Send((currentFlags & 64) != 0 ? PitClearFastRepair : PitFastRepair);
    public bool ToggleTearOff(int currentFlags) => Send((currentFlags & 32) != 0 ? PitClearTearOff : PitTearOff);

    /// <summary>
    /// The sim takes the fuel to add in whole litres; 0.001 gal or less clears the fuel request.
    /// </summary>
    public bool SetFuelGallons(double gallons) => gallons <= .001
        ? Send(PitClearFuel)
        : Send(PitFuel, (int)Math.Round(gallons * LitersPerGallon));

    public bool ClearTires() => Send(PitClearTires);
    public bool ClearAll() => Send(PitClearAll);

    /// <summary>
    /// The sim clears tyres only all together, so un-queuing one tyre clears them all and queues the
    /// others that were selected again. Pressure 0 keeps the current pressure.
    /// </summary>
    private bool ToggleTire(int currentFlags, int bit)
    {
        if ((currentFlags & bit) == 0) return Send(Array.Find(Tires, t => t.Bit == bit).Command);
        bool posted = Send(PitClearTires);
        foreach (var tire in Tires)
        {
            if (tire.Bit != bit && (currentFlags & tire.Bit) != 0) posted &= Send(tire.Command);
        }
        return posted;
    }

    private bool Send(int pitCommand, int value = 0)
    {
        try
        {
            var message = RegisterWindowMessage("IRSDK_BROADCASTMSG");
            if (message == 0) return false;
            var wParam = new IntPtr((pitCommand << 16) | BroadcastPitCommand);
            return SendNotifyMessage(HwndBroadcast, message, wParam, new IntPtr(value));
        }
        catch (Exception ex)
        {
            App.WriteDiagnostic($"Pit command {pitCommand} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    private static extern bool SendNotifyMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
