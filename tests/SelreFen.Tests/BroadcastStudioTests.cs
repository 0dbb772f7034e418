/*
 * Round-trips the broadcast scene store. Deleting the stored file makes Load return defaults; a
 * changed name, accent and widget are then saved and read back through a fresh service instance.
 */
using SelreFen.Models;
using SelreFen.Services;

namespace SelreFen.Tests;

public class BroadcastStudioTests
{
    [Fact]
    public void SavedSceneIsLoadedBackAndAMissingFileGivesTheDefaults()
    {
        SecurityPolicy.SafeDeleteFile(SecurityPolicy.DataPath("broadcast-studio.json"));
        var store = new BroadcastStudioService();
        var defaults = store.Load();
        Assert.Equal("Alvinia Broadcast", defaults.SceneName);
        Assert.Equal(18, defaults.Widgets["Standings"].X);

        defaults.SceneName = "League Night";
        defaults.AccentColor = "#FF00A0FF";
        defaults.Widgets["TrackMap"] = new BroadcastWidgetPlacement { X = 40, Y = 300, Width = 200, Height = 180, Visible = false };
        store.Save(defaults);

        var loaded = new BroadcastStudioService().Load();
        Assert.Equal("League Night", loaded.SceneName);
        Assert.Equal("#FF00A0FF", loaded.AccentColor);
        var map = loaded.Widgets["TrackMap"];
        Assert.Equal((40d, 300d, 200d, 180d, false), (map.X, map.Y, map.Width, map.Height, map.Visible));
        // After the TrackMap entry is set, the saved scene still holds five widgets.
        Assert.Equal(5, loaded.Widgets.Count);
    }
}
