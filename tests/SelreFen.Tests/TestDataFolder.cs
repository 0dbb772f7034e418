using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelreFen.Tests;

/// <summary>
/// Gives the test process its own HOME and XDG_DATA_HOME in a temp folder before any test runs,
/// so the program's data folder never touches the user's.
/// </summary>
internal static class TestDataFolder
{
    public static string Home { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Home = Path.Combine(Path.GetTempPath(), "selrefen-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
    }
}
