/*
 * Identifies the machine, talks to the licensing server and stores the session token between runs.
 * The constructor builds the device id, which goes in an X-Device header on every request, and
 * SetToken adds a bearer header. Activate or Check then fetch a signed lease, and Accept checks it
 * before storing it in Current. Ensure turns status codes into exceptions for every call. Latest,
 * Download and VerifyFile fetch release manifests and files, resuming partial downloads and
 * checking each file's size and SHA-256.
 */
using System.Management;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Phantom.Licensing;

namespace Phantom.Client;
public sealed class LicenseRejectedException : Exception
{
    public LicenseRejectedException() : base("Ключ истёк, отозван или привязан к другому компьютеру.") { }
}
public sealed class LicenseApi : IDisposable
{
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Phantom");
    /// <summary>
    /// The server comes from the PHANTOM_SERVER environment variable when it is set. Each request
    /// has a 15-second timeout.
    /// </summary>
    private readonly HttpClient http = new() { BaseAddress = new(Environment.GetEnvironmentVariable("PHANTOM_SERVER") ?? "https://licenses.vendor.example"), Timeout = TimeSpan.FromSeconds(15) };
    public string Device { get; }
    public string Token { get; private set; } = "";
    public Lease? Current { get; private set; }
    public LicenseApi()
    {
        using var cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machine = cryptography?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("Не удалось определить компьютер");
        using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
        using var rows = searcher.Get();
        var board = rows.Cast<ManagementBaseObject>().FirstOrDefault()?["UUID"]?.ToString() ?? throw new InvalidOperationException("Не удалось прочитать идентификатор оборудования");
        // Combines the registry MachineGuid with the board UUID, so the id is tied to both the OS
        // install and the hardware. The constructor throws if either value cannot be read.
        Device = Protocol.Hash(machine + "|" + board);
        http.DefaultRequestHeaders.Add("X-Device", Device);
    }
    /// <summary>
    /// Setting the default Authorization header makes every later request on this client carry the
    /// token. Check needs this first.
    /// </summary>
    public void SetToken(string token) { Token = token; http.DefaultRequestHeaders.Authorization = new("Bearer", token); }
    public async Task Activate(string key)
    {
        // Accept runs before SetToken and Save, so a response whose lease fails the checks leaves
        // the old token in place and writes nothing to disk.
        using var response = await http.PostAsJsonAsync("/api/activate", new ActivateRequest(key, Device), Protocol.Json);
        await Ensure(response);
        var result = await response.Content.ReadFromJsonAsync<AuthResult>(Protocol.Json) ?? throw new InvalidDataException();
        Accept(result.Lease);
        SetToken(result.Token);
        Save();
    }
    public async Task Check()
    {
        using var response = await http.PostAsync("/api/check", null);
        await Ensure(response);
        var envelope = await response.Content.ReadFromJsonAsync<Envelope>(Protocol.Json) ?? throw new InvalidDataException();
        Accept(envelope);
    }
    private void Accept(Envelope envelope)
    {
        var lease = Protocol.Verify<Lease>(envelope);
        // Example: IssuedAt 12:00:00 and ExpiresAt 12:05:00 is 300 s, within the 300.6 s cap, so
        // it passes; 12:06:00 is rejected. The lease must also name this device and end no later
        // than the license itself.
        if (lease.Device != Device || lease.ExpiresAt <= lease.IssuedAt || lease.ExpiresAt > lease.LicenseExpiresAt || lease.ExpiresAt - lease.IssuedAt > TimeSpan.FromMinutes(5.01))
            throw new CryptographicException("Некорректная лицензия");
        Current = lease;
    }
    /// <summary>
    /// Returns false on any failure, such as a missing file or data protected by another Windows
    /// user, and then sets no token. True only means a token was read, not that the server accepts
    /// it.
    /// </summary>
    public bool Load()
    {
        try
        {
            var protectedToken = File.ReadAllBytes(Path.Combine(Root, "session.bin"));
            var token = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedToken, null, DataProtectionScope.CurrentUser));
            SetToken(token);
            return true;
        }
        catch { return false; }
    }
    public void Save()
    {
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "session.bin");
        var temporaryPath = path + ".tmp";
        // CurrentUser scope means only the same Windows account can unprotect the file.
        var token = ProtectedData.Protect(Encoding.UTF8.GetBytes(Token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(temporaryPath, token);
        // Writing to a temporary file and then replacing the real one means an interrupted write
        // leaves the previous session.bin intact.
        File.Move(temporaryPath, path, true);
    }
    private static async Task Ensure(HttpResponseMessage response)
    {
        // 401 and 403 become LicenseRejectedException while other failures become
        // HttpRequestException. LicenseGuard treats the first as fatal and the second as a passing
        // network problem.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden) throw new LicenseRejectedException();
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Сервер вернул " + (int)response.StatusCode);
        await Task.CompletedTask;
    }
    public async Task<ReleaseManifest?> Latest(string kind)
    {
        using var response = await http.GetAsync("/api/releases/" + kind + "/latest");
        // 404 is checked before Ensure, which would otherwise throw. Here it means no release of
        // this kind exists.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await Ensure(response);
        var envelope = await response.Content.ReadFromJsonAsync<Envelope>(Protocol.Json);
        return Protocol.Verify<ReleaseManifest>(envelope);
    }
    public async Task Download(ReleaseManifest manifest, ReleaseFile file, string target, IProgress<string>? progress, CancellationToken cancellation = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var partial = target + ".part";
        // Resume from the length of the .part file. A part longer than the declared size cannot be
        // a prefix, and one that already holds it leaves no range to ask for, so either is discarded.
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (offset >= file.Size) { File.Delete(partial); offset = 0; }
        // Each path segment is escaped on its own, so the slashes stay real separators.
        var path = "/api/releases/" + manifest.Kind + "/" + Uri.EscapeDataString(manifest.Version) + "/files/" + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Open-ended range: e.g. a 400-byte part of a 1000-byte file asks for byte 400 onward.
        if (offset > 0) request.Headers.Range = new(offset, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        await Ensure(response);
        // A server that ignores the range and answers 200 sends the whole file, so the part file
        // is truncated and counting starts from zero.
        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) offset = 0;
        using (var destination = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write))
        using (var stream = await response.Content.ReadAsStreamAsync(cancellation))
        {
            var buffer = new byte[128 * 1024];
            long total = offset;
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellation)) > 0)
            {
                total += read;
                // Stops as soon as the data would exceed the declared size, rather than writing it
                // and failing the hash later.
                if (total > file.Size) throw new InvalidDataException("Размер файла не совпал");
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellation);
                progress?.Report(file.Path + " — " + total / 1024 + " / " + file.Size / 1024 + " КБ");
            }
        }
        if (!await VerifyFile(partial, file))
        {
            // A part that fails verification is deleted, so the next attempt starts from zero
            // instead of resuming corrupt data.
            File.Delete(partial);
            throw new InvalidDataException("Повреждён файл " + file.Path + ". Повторите загрузку.");
        }
        File.Move(partial, target, true);
    }
    public static async Task<bool> VerifyFile(string path, ReleaseFile file)
    {
        // The cheap length check comes first, so a file of the wrong size is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    public void Dispose() => http.Dispose();
}
