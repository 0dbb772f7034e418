/*
 * Checks that overlay layouts round-trip through OverlaySettingsService and that named profiles
 * round-trip through OverlayLayoutLibraryService, both stored as JSON under
 * SecurityPolicy.DataPath. The layout tests share one file, so each test either saves or writes
 * that file before loading and does not depend on test order. Loading upgrades as well as reads: a
 * version-12 file comes back at version 14 and is written back, while a saved or default layout
 * reads as 18. Profile names are cleaned before they become file names, with a fallback name and a
 * 48-character cap.
 */
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

public class OverlaysTests
{
    /// <summary>
    /// The same path the service reads, so writing it directly controls what Load sees.
    /// </summary>
    private static readonly string LayoutFile = SecurityPolicy.DataPath("overlay-layout.json");

    [Fact]
    public void SavedLayoutIsLoadedBack()
    {
        var store = new OverlaySettingsService();
        var layout = new OverlayLayoutSettings();
        layout.PitBoxEnabled = true;
        layout.Opacity = 0.5;
        layout.BlackBoxPage = "Fuel";
        layout.Placements["Delta"] = new OverlayWindowPlacement { Left = 40, Top = 60, Width = 245, Height = 132 };
        // A second, new service instance does the loading, so the values must come from the file
        // and not from state held by the saving instance.
        store.Save(layout);

        var loaded = new OverlaySettingsService().Load();

        Assert.True(loaded.PitBoxEnabled);
        Assert.Equal(0.5, loaded.Opacity);
        Assert.Equal("Fuel", loaded.BlackBoxPage);
        Assert.Equal(60, loaded.Placements["Delta"].Top);
        // LayoutVersion was never set on the saved object, yet it reads back as 18.
        Assert.Equal(18, loaded.LayoutVersion);
    }

    [Fact]
    public void LayoutOlderThanVersion14LosesItsPlacementsAndIsRewritten()
    {
        // Version 12 with one placement; Name is included to show that only the placements are
        // dropped.
        File.WriteAllText(LayoutFile, """{ "LayoutVersion": 12, "Name": "Old", "Placements": { "Delta": { "Left": 1, "Top": 2, "Width": 3, "Height": 4 } } }""");

        var loaded = new OverlaySettingsService().Load();

        // A version-12 file stops at 14, not at the 18 a new layout gets.
        Assert.Equal(14, loaded.LayoutVersion);
        Assert.Empty(loaded.Placements);
        Assert.Equal("Old", loaded.Name);
        // Reads the file itself, so the upgrade must be persisted and not only applied in memory;
        // the spacing matches indented JSON output.
        Assert.Contains("\"LayoutVersion\": 14", File.ReadAllText(LayoutFile));
    }

    [Fact]
    public void UnreadableLayoutFileGivesTheNewInstallLayout()
    {
        // Malformed JSON must not make Load throw.
        File.WriteAllText(LayoutFile, "{ not json");

        var loaded = new OverlaySettingsService().Load();

        Assert.Equal(18, loaded.LayoutVersion);
        // 0.92 opacity and no placements are what a new install gets.
        Assert.Equal(0.92, loaded.Opacity);
        Assert.Empty(loaded.Placements);
    }

    [Fact]
    public void ProfileIsSavedListedLoadedAndDeletedUnderItsCleanedName()
    {
        var library = new OverlayLayoutLibraryService();
        var layout = new OverlayLayoutSettings { Name = "Mine", LayoutVersion = 15, Scale = 1.4, TextScale = 1.3, CarDamageEnabled = true };
        layout.Placements["Fuel"] = new OverlayWindowPlacement { Left = 5, Top = 6, Width = 220, Height = 155 };

        // The requested name has a '../' prefix and a '#'; both are stripped, leaving 'Night Race
        // 2'.
        library.Save("../Night Race #2", layout);

        Assert.Contains("Night Race 2", library.List());
        // Saving must not rename the caller's object; the cleaned name goes only on the stored
        // copy.
        Assert.Equal("Mine", layout.Name);
        var loaded = library.Load("Night Race 2")!;
        Assert.Equal("Night Race 2", loaded.Name);
        // Saved at version 15 and read back at 18, with Scale 1.4 reset to 1.0 while TextScale 1.3
        // and the placements survive.
        Assert.Equal(18, loaded.LayoutVersion);
        Assert.Equal(1.0, loaded.Scale);
        Assert.Equal(1.3, loaded.TextScale);
        Assert.True(loaded.CarDamageEnabled);
        Assert.Equal(220, loaded.Placements["Fuel"].Width);

        // Delete takes the uncleaned name and has to clean it the same way Save did for the lookup
        // to match.
        library.Delete("Night Race #2");

        Assert.DoesNotContain("Night Race 2", library.List());
        Assert.Null(library.Load("Night Race 2"));
    }

    [Fact]
    public void ProfileNamesFallBackToLayoutAndAreCutAt48Characters()
    {
        var library = new OverlayLayoutLibraryService();
        var longName = new string('A', 48);

        // '///' cleans to nothing, so this profile is stored under the fallback name 'Layout'.
        library.Save("///", new OverlayLayoutSettings());
        library.Save(longName + "first", new OverlayLayoutSettings { Opacity = 0.4 });
        // Both names share their first 48 characters, so once cut they collide and this save
        // overwrites the first; loading by the 'first' name then gives Opacity 0.6.
        library.Save(longName + "second", new OverlayLayoutSettings { Opacity = 0.6 });

        Assert.Contains("Layout", library.List());
        Assert.Equal(0.6, library.Load(longName + "first")!.Opacity);
        library.Delete("Layout");
        // Deleting by the cut name removes the shared file, so later List calls do not see it.
        library.Delete(longName);
    }

    [Fact]
    public void UnreadableProfileLoadsAsNull()
    {
        // Written straight into the profiles folder, under the name that Load("Broken") resolves
        // to.
        File.WriteAllText(SecurityPolicy.DataPath("overlay-layouts", "Broken.json"), "{ not json");

        // A malformed profile loads as null, whereas a malformed main layout falls back to
        // defaults.
        Assert.Null(new OverlayLayoutLibraryService().Load("Broken"));
        File.Delete(SecurityPolicy.DataPath("overlay-layouts", "Broken.json"));
    }
}
