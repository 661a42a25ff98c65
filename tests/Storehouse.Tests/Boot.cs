using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calsato.Storehouse.Tests;

// Every test boots the stand-in game afresh, the way the example does, into its own game folder.
internal static class Boot
{
    public static string Start(bool server = false, bool world = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "storehouse-tests", Guid.NewGuid().ToString("N"));
        Game.Boot(dir, Path.Combine(AppContext.BaseDirectory, "Storehouse.dll"), server);
        if (world) Game.EnterWorld();
        return dir;
    }
}
