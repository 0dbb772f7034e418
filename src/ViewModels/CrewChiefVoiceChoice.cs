/*
 * Positional record pairing a voice profile with label and description, compared by value.
 */
namespace SelreFen.ViewModels;

public sealed record CrewChiefVoiceChoice(
    Models.CrewChiefVoiceProfile Profile,
    string Label,
    string Description);
