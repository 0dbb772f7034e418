// Replaces the OVRSharp overlay (one SteamVR headset overlay) for machines without a headset
// runtime: it keeps what it is handed (placement, size, alpha, visibility) and reports success.
using Valve.VR;

namespace OVRSharp;

/// <summary>
/// One headset overlay, registered with the runtime under its key and given a fresh handle.
/// </summary>
public class Overlay
{
    public enum TrackedDeviceRole
    {
        Hmd
    }

    private static ulong _nextHandle;

    public string Key { get; }
    public string Name { get; }
    public ulong Handle { get; }
    public TrackedDeviceRole TrackedDevice { get; set; }
    public float Alpha { get; set; } = 1f;
    public float WidthInMeters { get; set; } = 1f;
    public HmdMatrix34_t Transform { get; set; }
    public bool IsVisible { get; private set; }
    public bool IsDestroyed { get; private set; }

    public Overlay(string key, string name)
    {
        Key = key;
        Name = name;
        Handle = Interlocked.Increment(ref _nextHandle);
    }

    public void Show() => IsVisible = true;

    public void Hide() => IsVisible = false;

    public void Destroy()
    {
        IsVisible = false;
        IsDestroyed = true;
        OpenVR.Overlay.Forget(Handle);
    }
}
