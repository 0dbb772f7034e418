/*
 * Checks three startup guards. Settings saved by one AppSettingsService must come back through a
 * fresh instance. The entitlement service must deny access and features when both its cloud
 * refresh and its early-access claim fail. SecurityPolicy must keep file paths inside the data
 * folder and accept only HTTPS addresses on the expected host.
 */
using System.Security;
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

public class StartupTests
{
    [Fact]
    public void SavedSettingsAreReadBackByANewService()
    {
        var settings = new AppSettingsService();
        settings.Current.RacerDisplayName = "Test Racer";
        settings.Current.CrewChiefChatterLevel = CrewChiefChatterLevel.Chatty;
        settings.Current.IracingLocalTelemetryConsent = true;
        settings.Save();

        // A second instance is used so the values must come from what Save wrote, not from the
        // first instance's memory.
        var reloaded = new AppSettingsService().Current;

        Assert.Equal("Test Racer", reloaded.RacerDisplayName);
        Assert.Equal(CrewChiefChatterLevel.Chatty, reloaded.CrewChiefChatterLevel);
        Assert.True(reloaded.IracingLocalTelemetryConsent);
    }

    [Fact]
    public async Task LicenceGateRefusesWhenTheLicenceServerCannotBeReached()
    {
        using var entitlements = new EntitlementService();

        Assert.False(await entitlements.RefreshFromCloudAsync());
        // The refresh and the claim must both fail before access is checked, which shows that a
        // failed claim leaves no partial grant.
        var (success, message) = await entitlements.ClaimEarlyAccessAsync("TEST-CODE", "Tester");

        Assert.False(success);
        Assert.Equal("Could not reach Alvinia Cloud. Check your connection and try again.", message);
        Assert.False(entitlements.HasApplicationAccess);
        Assert.False(entitlements.Has(AlviniaFeature.TrackMap));
    }

    [Fact]
    public void SecurityPolicyRefusesPathsOutsideTheDataFolderAndForeignAddresses()
    {
        Assert.StartsWith(TestDataFolder.Home, SecurityPolicy.DataPath("settings.json"));
        Assert.Throws<SecurityException>(() => SecurityPolicy.DataPath("..", "escaped.json"));
        // The target sits directly in TestDataFolder.Home instead of coming from DataPath, and the
        // write is expected to be refused even though DataPath results begin with that folder.
        Assert.Throws<SecurityException>(() => SecurityPolicy.AtomicWriteText(Path.Combine(TestDataFolder.Home, "outside.txt"), "x"));
        Assert.Throws<SecurityException>(() => SecurityPolicy.ValidateHttpsUri("http://updates.example/downloads/latest.json", "updates.example"));
        Assert.Throws<SecurityException>(() => SecurityPolicy.ValidateHttpsUri("https://elsewhere.example/downloads/latest.json", "updates.example"));
        Assert.Equal("updates.example", SecurityPolicy.ValidateHttpsUri("https://updates.example/downloads/latest.json", "updates.example").Host);
    }
}
