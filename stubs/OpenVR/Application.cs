// Replaces the OVRSharp application (the SteamVR/OpenVR runtime connection) for machines without a
// headset runtime: starting always succeeds and shutting down forgets the application type.
namespace OVRSharp;

/// <summary>
/// A connection to the headset runtime of the given application type.
/// </summary>
public class Application
{
    public enum ApplicationType
    {
        Overlay
    }

    public ApplicationType? Type { get; private set; }

    public Application(ApplicationType type)
    {
        Type = type;
    }

    public void Shutdown()
    {
        Type = null;
    }
}
