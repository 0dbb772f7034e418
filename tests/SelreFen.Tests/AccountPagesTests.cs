/*
 * Tests the account pages' services and view model: the support diagnostic report, the input
 * checks on activation and tester feedback, and the upgrade page's plan text. Real services are
 * constructed with no licence server reachable. Results therefore come either from checks made
 * before any network call or from the message for an unreachable server.
 */
using SelreFen.Models;
using SelreFen.Services;
using SelreFen.ViewModels;

namespace SelreFen.Tests;

public class AccountPagesTests
{
    [Fact]
    public void DiagnosticReportHoldsVersionStatusAndTheRecentLogWithSecretsMasked()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(App.CrashLogPath)!);
        // A line holding a password value and an email address; the report must keep the key, mask
        // the value and drop the address.
        File.AppendAllText(App.CrashLogPath, "Cloud call failed: password=hunter2 for racer@mail.example" + Environment.NewLine);
        // Written through the app's diagnostic writer, so the report has to include the app's own
        // recent log lines too.
        App.WriteDiagnostic("Support page opened.");
        using var entitlements = new EntitlementService();
        using var discord = new DiscordIntegrationService();
        // No simulator is running, so the report is expected to show the waiting state.
        using var telemetry = new IracingTelemetryProvider(new AppSettingsService());

        var path = new SupportDiagnosticService().CreateReport(telemetry, entitlements, discord);
        var report = File.ReadAllText(path);

        Assert.StartsWith(SecurityPolicy.DataPath("Support"), path);
        // The version is shown to three parts, such as 1.4.2.
        Assert.Contains("App Version: " + typeof(SupportDiagnosticService).Assembly.GetName().Version!.ToString(3), report);
        Assert.Contains("iRacing: WAITING FOR iRACING", report);
        Assert.Contains("Discord: NOT CONNECTED", report);
        Assert.Contains("RECENT SANITIZED LOG", report);
        Assert.Contains("Support page opened.", report);
        Assert.Contains("password=***", report);
        Assert.DoesNotContain("hunter2", report);
        Assert.DoesNotContain("racer@mail.example", report);
    }

    [Fact]
    public async Task ActivationWithEmptyFieldsIsRefusedBeforeAnyNetworkCall()
    {
        using var entitlements = new EntitlementService();

        var shopify = await entitlements.ClaimShopifyAsync("  ", "racer@mail.example", "Racer");
        var earlyAccess = await entitlements.ClaimEarlyAccessAsync(" ", "Racer");

        Assert.Equal((false, "Enter the Shopify order number and purchase email."), shopify);
        Assert.Equal((false, "Enter your PRT Early Access code."), earlyAccess);
    }

    [Fact]
    public async Task TesterFeedbackIsCheckedBeforeItIsRefusedByTheUnreachableLicenceServer()
    {
        using var entitlements = new EntitlementService();

        // The first two calls fail the local checks; the third passes them and gets the connection
        // error from the licence server.
        var wrongKind = await entitlements.SubmitEarlyAccessFeedbackAsync("question", "Normal", "Title", "Detail");
        var noTitle = await entitlements.SubmitEarlyAccessFeedbackAsync("Bug", "Normal", " ", "Detail");
        var valid = await entitlements.SubmitEarlyAccessFeedbackAsync("Bug", "Blocker", "Title", "Detail");

        Assert.Equal((false, "Choose Bug, Feedback, or Feature Request."), wrongKind);
        Assert.Equal((false, "Add a title and details before sending feedback."), noTitle);
        Assert.Equal((false, "Could not reach Alvinia Cloud. Check your connection and try again."), valid);
    }

    [Fact]
    public void UpgradePageShowsThePlanOfTheFeatureItWasConfiguredFor()
    {
        using var entitlements = new EntitlementService();
        var upgrade = new UpgradeViewModel(entitlements);
        var raised = new List<string?>();
        // Records every property name raised, so the test can check that the headline change is
        // announced.
        upgrade.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        upgrade.Configure(AlviniaFeature.CrewChief, "Crew Chief");

        Assert.Equal("LEAGUE / TEAM", upgrade.RequiredPlan);
        Assert.Equal("FREE", upgrade.CurrentPlan);
        Assert.Equal("Crew Chief is a League / Team feature.", upgrade.Headline);
        Assert.Equal("$24.99/month · $249.99/year", upgrade.Price);
        Assert.Contains(nameof(UpgradeViewModel.Headline), raised);

        // Configuring again retargets the same page; comingSoon changes the headline wording, and
        // this feature's plan gives the lower price.
        upgrade.Configure(AlviniaFeature.Planner, "Planner", comingSoon: true);

        Assert.Equal("Planner is coming to PRO.", upgrade.Headline);
        Assert.Equal("$9.99/month · $99.99/year", upgrade.Price);
    }
}
