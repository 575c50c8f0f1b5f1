/*
 * Waits up to thirty seconds for the process whose id is the first argument to exit, then starts
 * the PhantomLauncher.exe named by the second argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

class Program
{
    private static async Task Main(string[] args)
    {
        if (args.Length != 2 ||
            !int.TryParse(args[0], out var processId))
        {
            return;
        }

        var executable = Path.GetFullPath(args[1]);
        if (Path.GetFileName(executable) != "PhantomLauncher.exe" ||
            !File.Exists(executable))
        {
            return;
        }

        try
        {
            // An id with no running process throws ArgumentException, which is treated as already
            // exited.
            using var previous = Process.GetProcessById(processId);
            await previous.WaitForExitAsync()
                          .WaitAsync(TimeSpan.FromSeconds(30));
        }
        catch (ArgumentException)
        {
        }
        catch (TimeoutException)
        {
            // Still running after thirty seconds, so quit without starting the launcher.
            return;
        }

        Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable)
        });
    }
}
