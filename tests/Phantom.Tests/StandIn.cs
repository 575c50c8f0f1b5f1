using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// The tests share LicenseApi.Root, PHANTOM_SERVER and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Phantom.Tests;

/// <summary>
/// Runs the built licence-server stand-in (stubs/LicenseServer) under mono on a free port.
/// </summary>
sealed class StandIn : IDisposable
{
    readonly Process process;
    public string Address { get; }

    public StandIn()
    {
        var port = FreePort();
        Address = "http://127.0.0.1:" + port + "/";
        process = Mono(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServer.exe"), port.ToString());
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            try { using var client = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < deadline) { }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process Mono(params string[] arguments) =>
        Process.Start(new ProcessStartInfo("mono", string.Join(" ", arguments.Select(a => "\"" + a + "\""))) { UseShellExecute = false })!;

    public void Dispose() { process.Kill(); process.Dispose(); }
}
