// Replaces the Valve.VR OpenVR bindings (the overlay interface of the SteamVR runtime) for machines
// without a headset runtime: overlay frames handed to it are copied and kept per overlay handle, and
// every call reports success.
using System.Runtime.InteropServices;

namespace Valve.VR;

/// <summary>
/// A 3x4 row-major transform: rotation in m0-m2, m4-m6, m8-m10 and translation in m3, m7, m11.
/// </summary>
public struct HmdMatrix34_t
{
    public float m0, m1, m2, m3;
    public float m4, m5, m6, m7;
    public float m8, m9, m10, m11;
}

public enum EVROverlayError
{
    None = 0
}

/// <summary>
/// The runtime's overlay interface; it keeps the last frame of each overlay.
/// </summary>
public class CVROverlay
{
    private readonly Dictionary<ulong, byte[]> _frames = new();

    public EVROverlayError SetOverlayRaw(ulong ulOverlayHandle, IntPtr pvBuffer, uint unWidth, uint unHeight, uint unBytesPerPixel)
    {
        var pixels = new byte[checked((int)(unWidth * unHeight * unBytesPerPixel))];
        Marshal.Copy(pvBuffer, pixels, 0, pixels.Length);
        lock (_frames) _frames[ulOverlayHandle] = pixels;
        return EVROverlayError.None;
    }

    internal void Forget(ulong overlayHandle)
    {
        lock (_frames) _frames.Remove(overlayHandle);
    }
}

public static class OpenVR
{
    public static CVROverlay Overlay { get; } = new();
}
