/*
 * Runs PhantomUpdateHelper.exe under mono with the id of a process that has already ended and a
 * launcher path, and checks that it runs a launcher named PhantomLauncher.exe but not one named
 * Other.exe.
 */
using System.Diagnostics;

namespace Phantom.Tests;

public class UpdateHelperTests
{
    [Fact]
    public void StartsOnlyAPhantomLauncherOnceTheOldProcessHasEnded()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var marker = Path.Combine(folder, "started");
        // `true` exits at once, so its id names a process that has ended before the helper looks
        // for it.
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        bool Started(string name, int milliseconds)
        {
            // A launcher of the test's own: a script that leaves a file in its working folder.
            var launcher = Path.Combine(folder, name);
            // $PWD puts the marker in the folder only when the launcher is started with its own
            // folder as working directory.
            File.WriteAllText(launcher, "#!/bin/sh\ntouch \"$PWD/started\"\n");
            Process.Start("chmod", "+x \"" + launcher + "\"")!.WaitForExit();
            using var helper = StandIn.Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhantomUpdateHelper.exe"), ended.Id.ToString(), launcher);
            Assert.True(helper.WaitForExit(20000));
            for (var waited = 0; waited < milliseconds && !File.Exists(marker); waited += 100) Thread.Sleep(100);
            return File.Exists(marker);
        }
        try
        {
            Assert.False(Started("Other.exe", 1000));
            Assert.True(Started("PhantomLauncher.exe", 10000));
        }
        finally { Directory.Delete(folder, true); }
    }
}
