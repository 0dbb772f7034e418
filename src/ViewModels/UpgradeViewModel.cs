/*
 * Describes a locked or not-yet-active tool on an upgrade page. Configure sets the feature,
 * display name and coming-soon flag, then raises every derived property, because each one is
 * computed on read from those fields and the entitlement service. The required-plan string then
 * selects the headline, detail and price texts.
 */
using System.Windows.Input;
using SelreFen.Services;
using SelreFen.Models;

namespace SelreFen.ViewModels;

public sealed class UpgradeViewModel:ViewModelBase
{
    private readonly EntitlementService _entitlements;
    private AlviniaFeature _feature=AlviniaFeature.AnalyzePro;
    private string _toolName="Alvinia Pro";
    private bool _comingSoon;
    public string ToolName => _toolName;
    /// <summary>
    /// Only LeagueTeam maps to "LEAGUE / TEAM"; any other minimum plan shows as "PRO".
    /// </summary>
    public string RequiredPlan => _entitlements.MinimumPlan(_feature)==AlviniaPlan.LeagueTeam ?"LEAGUE / TEAM":"PRO";
    /// <summary>
    /// For example, LeagueTeam becomes "LEAGUE / TEAM" and Pro becomes "PRO".
    /// </summary>
    public string CurrentPlan => _entitlements.State.Plan.ToString().Replace("LeagueTeam","League / Team").ToUpperInvariant();
    public string Headline => _comingSoon ? $"{ToolName} is coming to {RequiredPlan}." : ToolName+(RequiredPlan=="LEAGUE / TEAM"?" is a League / Team feature.":" is a Alvinia Pro feature.");
    public string Detail => _comingSoon
        ? $"This tool is not active in Early Access yet. It is planned for the {RequiredPlan} tier, so this page shows where it will live instead of leaving a dead button."
        : RequiredPlan=="LEAGUE / TEAM"
            ? "League / Team includes every Pro feature plus tools built for organized racing groups."
            : "Upgrade to SelreFen Pro to unlock this tool on your Alvinia account.";
    public string Price=>RequiredPlan=="LEAGUE / TEAM"?"$24.99/month · $249.99/year":"$9.99/month · $99.99/year";
    public ICommand OpenUpgradeCommand{get;}
    public UpgradeViewModel(EntitlementService entitlements){_entitlements=entitlements;OpenUpgradeCommand=new RelayCommand(OpenUpgrade);}
    public void Configure(AlviniaFeature feature,string toolName, bool comingSoon = false){_feature=feature;_toolName=toolName;_comingSoon=comingSoon;Raise(nameof(ToolName));Raise(nameof(RequiredPlan));Raise(nameof(CurrentPlan));Raise(nameof(Headline));Raise(nameof(Detail));Raise(nameof(Price));}
    private static void OpenUpgrade()
    {
        // A failure here is only written to the diagnostic log; the user sees nothing.
        try { SafeLauncherService.OpenApprovedWebLink("https://app.racetools.example/#plans"); }
        catch (Exception ex) { App.WriteDiagnostic("Upgrade link blocked/failed: " + ex.Message); }
    }
}
