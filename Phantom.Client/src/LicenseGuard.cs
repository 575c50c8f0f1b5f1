/*
 * Guards a licensed process that the launcher starts. Connect reads a session token from a named
 * pipe and confirms it with one server check. Start then runs two background loops. A watchdog
 * calls shutdown once the time since the last confirmed check reaches the lease length. A
 * re-checker asks the server every 60 seconds and restarts that clock on success. Both loops check
 * Expired before calling shutdown, and Dispose cancels them.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using Phantom.Licensing;

namespace Phantom.Client;
public sealed class LicenseGuard : IDisposable
{
    private readonly LicenseApi api;
    /// <summary>
    /// Stopwatch timestamp of the last successful check. It is monotonic, so changing the wall
    /// clock does not stretch the allowed time.
    /// </summary>
    private long confirmed;
    private double allowedSeconds;
    public volatile bool Expired;
    private readonly CancellationTokenSource stop = new();
    private LicenseGuard(LicenseApi api) { this.api = api; Confirm(); }
    /// <summary>
    /// Current must already be set; Connect guarantees this by running Check before construction.
    /// Example: a 5-minute lease gives 300 s, and a negative span gives 0, which expires at once.
    /// </summary>
    private void Confirm() { confirmed = Stopwatch.GetTimestamp(); allowedSeconds = Math.Clamp((api.Current!.ExpiresAt - api.Current.IssuedAt).TotalSeconds, 0, 300); }
    public static async Task<LicenseGuard> Connect(string[] args)
    {
        int index = Array.IndexOf(args, "--license-pipe");
        if (index < 0 || index + 1 >= args.Length || !args[index + 1].StartsWith("PhantomLicense-")) throw new InvalidOperationException("Запустите программу через Phantom Launcher.");
        // The 20-second limit covers both connecting to the pipe and reading the token line.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var pipe = new NamedPipeClientStream(".", args[index + 1], PipeDirection.In, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(timeout.Token);
        using var reader = new StreamReader(pipe);
        var token = await reader.ReadLineAsync(timeout.Token) ?? throw new InvalidDataException("Не передан сеанс лицензии");
        if (token.Length != 64) throw new InvalidDataException("Не передан сеанс лицензии");
        var api = new LicenseApi();
        api.SetToken(token);
        // If the first check fails, the client is disposed and the error passes to the caller.
        try { await api.Check(); return new LicenseGuard(api); }
        catch { api.Dispose(); throw; }
    }
    public void Start(Action shutdown)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    if (Stopwatch.GetElapsedTime(Interlocked.Read(ref confirmed)).TotalSeconds >= Volatile.Read(ref allowedSeconds))
                    {
                        if (!Expired) { Expired = true; shutdown(); }
                        return;
                    }
                    // Polling every 250 ms means shutdown can fire up to a quarter second after
                    // the allowed time.
                    await Task.Delay(250, stop.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch { if (!Expired) { Expired = true; shutdown(); } }
        });
        _ = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(60), stop.Token);
                    try { await api.Check(); Confirm(); }
                    catch (LicenseRejectedException) { if (!Expired) { Expired = true; shutdown(); } return; }
                    catch (CryptographicException) { if (!Expired) { Expired = true; shutdown(); } return; }
                    catch (HttpRequestException) { }
                    catch (TaskCanceledException) when (!stop.IsCancellationRequested) { }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch { if (!Expired) { Expired = true; shutdown(); } }
        });
    }
    public void Dispose() { stop.Cancel(); api.Dispose(); stop.Dispose(); }
}
