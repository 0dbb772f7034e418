namespace SelreFen.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Chatter cadence for CrewChief proactive lines.
/// </summary>
[JsonConverter(typeof(CrewChiefChatterLevelJsonConverter))]
public enum CrewChiefChatterLevel
{
    /// <summary>
    /// Serialized through a custom converter, which still reads the older stored name Quiet.
    /// </summary>
    Off,
    Normal,
    Chatty
}

/// <summary>
/// How actively CrewChief offers race coaching.
/// </summary>
[JsonConverter(typeof(CrewChiefCoachingLevelJsonConverter))]
public enum CrewChiefCoachingLevel
{
    /// <summary>
    /// Stored via its own converter; Off must stay a valid value for saved settings.
    /// </summary>
    Off,
    Light,
    Active
}

/// <summary>How much positive commentary CrewChief offers proactively.</summary>
[JsonConverter(typeof(CrewChiefEncouragementLevelJsonConverter))]
public enum CrewChiefEncouragementLevel
{
    /// <summary>
    /// Only Off and Normal exist; the converter decides how unknown stored values load.
    /// </summary>
    Off,
    Normal
}

/// <summary>Crew Chief voice profile.</summary>
[JsonConverter(typeof(CrewChiefVoiceProfileJsonConverter))]
public enum CrewChiefVoiceProfile
{
    /// <summary>
    /// The converter maps stored names to these members, so keep names stable for saved settings.
    /// </summary>
    Deep,
    Clear,
    SystemMale,
    SystemFemale,
    BritishMale,
    BritishFemale
}
