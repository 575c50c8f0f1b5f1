using System.IO.Pipes;
using Phantom.Client;

namespace Phantom.Tests;

public class GuardTests
{
    [Fact]
    public async Task ConnectTakesTheTokenThroughThePipeAndChecksIt()
    {
        // Without --license-pipe, Connect refuses at once with this message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseGuard.Connect([]));
        Assert.Equal("Запустите программу через Phantom Launcher.", refused.Message);
        using var server = new StandIn();
        // LicenseApi reads PHANTOM_SERVER when it is made, so the address is set before Connect.
        Environment.SetEnvironmentVariable("PHANTOM_SERVER", server.Address);
        var name = "PhantomLicense-" + Guid.NewGuid().ToString("N");
        using var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Connect bounds its own waits: 20 s for the pipe, 15 s for the check.
        var connect = LicenseGuard.Connect(["--license-pipe", name]);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await pipe.WaitForConnectionAsync(timeout.Token);
        // The writer is disposed straight after the line, which closes the pipe.
        using (var writer = new StreamWriter(pipe) { AutoFlush = true }) await writer.WriteLineAsync(new string('a', 64));
        // The refused check surfaces from the connect task.
        await Assert.ThrowsAsync<LicenseRejectedException>(() => connect);
    }
}
