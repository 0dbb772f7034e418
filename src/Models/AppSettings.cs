/*
 * Holds the user's application preferences as one mutable object: display units, overlay behavior
 * and look, voice and race-radio options, racer profile details, and first-run and consent flags.
 * Each default sits in its property initializer, so a newly created instance is a fresh
 * configuration. Nothing here validates or clamps a value, so ranges are up to the code that reads
 * or writes them.
 */
namespace SelreFen.Models;

public sealed class AppSettings
{
    /// <summary>
    /// The three unit properties and the voice profile have no initializer, so each starts at the
    /// enum member whose value is zero.
    /// </summary>
    public SpeedUnit SpeedUnit { get; set; }
    public FuelUnit FuelUnit { get; set; }
    public TemperatureUnit TemperatureUnit { get; set; }
    /// <summary>
    /// Integer version markers such as this one and the setup and consent versions start at zero;
    /// the gain range version alone starts at 5.
    /// </summary>
    public int OverlayCarStateBehaviorVersion { get; set; }
    public bool AutoShowOverlays { get; set; } = true;
    public bool AutoLockOverlays { get; set; } = true;
    public bool StartMinimized { get; set; }
    public bool StartWithWindows { get; set; }
    public bool DiagnosticsEnabled { get; set; } = true;
    public bool CrewChiefVoiceEnabled { get; set; } = true;
    public double CrewChiefVoicePriority { get; set; } = 35;
    public double CrewChiefVoiceGainPercent { get; set; } = 85;
    public int CrewChiefVoiceGainRangeVersion { get; set; } = 5;
    public bool CrewChiefRadioFxEnabled { get; set; } = true;
    public CrewChiefVoiceProfile CrewChiefVoiceProfile { get; set; }
    public CrewChiefChatterLevel CrewChiefChatterLevel { get; set; } = CrewChiefChatterLevel.Normal;
    public CrewChiefCoachingLevel CrewChiefCoachingLevel { get; set; } = CrewChiefCoachingLevel.Active;
    public CrewChiefEncouragementLevel CrewChiefEncouragementLevel { get; set; } = CrewChiefEncouragementLevel.Normal;
    public bool CrewChiefDriverDnaCoachingEnabled { get; set; } = true;
    public bool CrewChiefRaceRadioEnabled { get; set; } = true;
    public bool CrewChiefRaceRadioOpenMic { get; set; }
    public string CrewChiefRaceRadioPushToTalkKey { get; set; } = "F9";
    public int CrewChiefRaceRadioInputDeviceNumber { get; set; } = -1;
    public double CrewChiefRaceRadioSensitivity { get; set; } = 0.28;
    public bool TrackMapLearningEnabled { get; set; } = true;
    public double OverlayOpacity { get; set; } = 0.92;
    public double OverlayScale { get; set; } = 1.0;
    /// <summary>
    /// The default name is the same placeholder that EntitlementState uses for CustomerDisplayName.
    /// </summary>
    public string RacerDisplayName { get; set; } = "Alvinia Racer";
    public string RacerProfileImagePath { get; set; } = string.Empty;
    public bool FirstRunSetupComplete { get; set; }
    public int FirstRunSetupVersion { get; set; }
    public int IracingPrivacyConsentVersion { get; set; }
    /// <summary>
    /// The acceptance time is held as text rather than as a DateTime, so its format is whatever the
    /// writer stores.
    /// </summary>
    public string IracingPrivacyConsentAcceptedUtc { get; set; } = string.Empty;
    public bool IracingLocalTelemetryConsent { get; set; }
    public bool AlviniaCloudTelemetrySharingConsent { get; set; }
    public bool IracingOwnDisplayNameSharingConsent { get; set; }
    public bool RaceCenterAutoSyncEnabled { get; set; }
}
