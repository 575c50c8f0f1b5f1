/*
 * Tests Updater.Prepare and LicenseApi.Download against a listener that each test instance starts
 * on a free port and names in PHANTOM_SERVER. Serve registers a body under its release path and
 * returns the matching manifest entry, and every request's path and Range header is logged so
 * tests can count downloads. Dispose closes the listener and clears PHANTOM_SERVER.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Phantom.Client;
using Phantom.Licensing;

namespace Phantom.Tests;

/// <summary>
/// What lies behind the licence check: releases come from a loopback server of the test's own,
/// which serves files at LicenseApi's paths and honours Range.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    readonly HttpListener listener = new();
    /// <summary>
    /// Keys are absolute URL paths, as the listener reports them in Request.Url.AbsolutePath.
    /// </summary>
    readonly Dictionary<string, byte[]> files = [];
    /// <summary>
    /// Written under lock from the listener task, which runs beside the test.
    /// </summary>
    readonly List<string> requests = [];
    /// <summary>
    /// A fresh version per test instance keeps its staging folder and served paths apart from those
    /// of other tests and earlier runs.
    /// </summary>
    readonly string version = "t-" + Guid.NewGuid().ToString("N");

    public UpdaterTests()
    {
        var address = "http://127.0.0.1:" + StandIn.FreePort() + "/";
        listener.Prefixes.Add(address);
        listener.Start();
        Environment.SetEnvironmentVariable("PHANTOM_SERVER", address);
        // The loop ends once Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                var range = context.Request.Headers["Range"];
                lock (requests) requests.Add(path + (range is null ? "" : " " + range));
                if (!files.TryGetValue(path, out var body)) { context.Response.StatusCode = 404; context.Response.Close(); continue; }
                // Only an open-ended range of the form bytes=N- is parsed: "bytes=4-" gives offset
                // 4.
                var offset = range is null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                // An offset at or past the end gets 416, except offset 0, so an empty body can
                // still be served whole.
                if (offset >= body.Length && offset > 0) { context.Response.StatusCode = 416; context.Response.Close(); continue; }
                // For a 10-byte body and offset 4 the header is "bytes 4-9/10" and the bytes sent
                // are 4 to 9.
                if (offset > 0) { context.Response.StatusCode = 206; context.Response.Headers["Content-Range"] = "bytes " + offset + "-" + (body.Length - 1) + "/" + body.Length; }
                context.Response.Close(body.Skip(offset).ToArray(), false);
            }
        });
    }

    ReleaseFile Serve(string path, string text)
    {
        var body = Encoding.UTF8.GetBytes(text);
        files["/api/releases/app/" + version + "/files/" + path] = body;
        // Size and hash come from the same UTF-8 bytes that are served, so non-ASCII text such as
        // the readme still matches.
        return new(path, body.Length, Protocol.Hash(text));
    }

    [Fact]
    public async Task PrepareStagesTheReleaseOnceAndReusesIt()
    {
        var manifest = new ReleaseManifest("app", version, "App.exe", [Serve("App.exe", "program"), Serve("data/readme.txt", "данные")]);
        using var api = new LicenseApi();
        var folder = Path.Combine(LicenseApi.Root, "versions", "app", version);
        try
        {
            // Prepare returns the full path of the entry point inside versions/app/<version> under
            // LicenseApi.Root.
            Assert.Equal(Path.Combine(folder, "App.exe"), await new Updater(api).Prepare(manifest, null));
            Assert.Equal("program", File.ReadAllText(Path.Combine(folder, "App.exe")));
            Assert.Equal("данные", File.ReadAllText(Path.Combine(folder, "data", "readme.txt")));
            // current.json holds the staged version as a JSON string.
            Assert.Equal(version, JsonSerializer.Deserialize<string>(File.ReadAllText(Path.Combine(LicenseApi.Root, "versions", "app", "current.json"))));
            // One request per file; the second Prepare of the same manifest adds none, so the
            // staged release is reused.
            Assert.Equal(2, requests.Count);
            await new Updater(api).Prepare(manifest, null);
            Assert.Equal(2, requests.Count);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task DownloadResumesAPartAndRefusesABodyWithAnotherHash()
    {
        var manifest = new ReleaseManifest("app", version, "App.exe", [Serve("App.exe", "0123456789")]);
        var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "App.exe");
        using var api = new LicenseApi();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A 4-byte .part file beside the target makes Download ask only for the rest, as
            // bytes=4-.
            File.WriteAllText(target + ".part", "0123");
            await api.Download(manifest, manifest.Files[0], target, null);
            Assert.Equal("0123456789", File.ReadAllText(target));
            Assert.EndsWith(" bytes=4-", requests.Single());
            File.Delete(target);
            // A manifest hash that does not match the body makes Download throw
            // InvalidDataException and leave no target file.
            await Assert.ThrowsAsync<InvalidDataException>(() => api.Download(manifest, manifest.Files[0] with { Sha256 = new string('0', 64) }, target, null));
            Assert.False(File.Exists(target));
            // A .part that already holds the whole file must still yield the target, although this
            // server answers 416 to a range starting at 10.
            File.WriteAllText(target + ".part", "0123456789");
            await api.Download(manifest, manifest.Files[0], target, null);
            Assert.Equal("0123456789", File.ReadAllText(target));
        }
        finally { Directory.Delete(Path.GetDirectoryName(target)!, true); }
    }

    [Theory]
    [InlineData("unsafe path")]
    [InlineData("paths differing in case")]
    [InlineData("entry point not listed")]
    [InlineData("version with '+'")]
    public async Task PrepareRefusesABadManifest(string fault)
    {
        var file = Serve("App.exe", "program");
        // Each case breaks one rule: a path with "..", two paths equal but for case, an entry
        // point not among the files, or a version holding '+'.
        var manifest = fault switch
        {
            "unsafe path" => new ReleaseManifest("app", version, "App.exe", [file, file with { Path = "../evil.exe" }]),
            "paths differing in case" => new ReleaseManifest("app", version, "App.exe", [file, file with { Path = "app.exe" }]),
            "entry point not listed" => new ReleaseManifest("app", version, "Other.exe", [file]),
            _ => new ReleaseManifest("app", version + "+1", "App.exe", [file]),
        };
        using var api = new LicenseApi();
        await Assert.ThrowsAsync<InvalidDataException>(() => new Updater(api).Prepare(manifest, null));
        // No request reaches the server, so the manifest is refused before any download starts.
        Assert.Empty(requests);
    }

    public void Dispose() { listener.Close(); Environment.SetEnvironmentVariable("PHANTOM_SERVER", null); }
}
