/*
 * Record types that carry a recognized radio command and an input device choice.
 */
namespace SelreFen.Services;

public sealed record RaceRadioCommand(RaceRadioIntent Intent, string Transcript, float Confidence);

public sealed record RaceRadioInputDevice(int DeviceNumber, string Name)
{
    public string DisplayName => DeviceNumber<0 ? Name : Name ?? "";
}
