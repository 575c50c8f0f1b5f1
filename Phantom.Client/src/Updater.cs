/*
 * Installs a release described by a validated manifest. It fills a ".staging" folder with verified
 * files, reusing copies from the current version folder or the previous version and downloading
 * the rest. It then swaps staging in as the version folder, records the version in current.json
 * and returns the entry point's full path.
 */
using System.Text.Json;
using Phantom.Licensing;

namespace Phantom.Client;
public sealed class Updater(LicenseApi api)
{
    public async Task<string> Prepare(ReleaseManifest manifest, IProgress<string>? progress, CancellationToken cancellation = default)
    {
        if ((manifest.Kind != "app" && manifest.Kind != "launcher")
            || !Protocol.SafePath(manifest.Version)
            || manifest.Version.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')
            || manifest.Version.Length is < 1 or > 60
            || !Protocol.SafePath(manifest.EntryPoint)
            || !manifest.Files.Any(f => f.Path == manifest.EntryPoint)
            || manifest.Files.Length > 10000
            || manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length)
            throw new InvalidDataException("Некорректный манифест");
        foreach (var file in manifest.Files)
            if (!Protocol.SafePath(file.Path) || file.Size < 0 || file.Sha256.Length != 64)
                throw new InvalidDataException("Недопустимый путь или размер файла");
        var basePath = Path.Combine(LicenseApi.Root, "versions", manifest.Kind);
        Directory.CreateDirectory(basePath);
        var folder = Path.Combine(basePath, manifest.Version);
        var staging = folder + ".staging";
        if (Directory.Exists(folder))
        {
            bool valid = true;
            foreach (var file in manifest.Files)
                if (!await LicenseApi.VerifyFile(Path.Combine(folder, file.Path), file)) { valid = false; break; }
            // If every file in an existing version folder verifies, the method returns without
            // touching staging or current.json.
            if (valid) return Path.Combine(folder, manifest.EntryPoint);
        }
        Directory.CreateDirectory(staging);
        string? previous = null;
        var pointerPath = Path.Combine(basePath, "current.json");
        if (File.Exists(pointerPath))
        {
            try { previous = JsonSerializer.Deserialize<string>(await File.ReadAllTextAsync(pointerPath)); } catch { }
        }
        foreach (var file in manifest.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            var target = Path.Combine(staging, file.Path);
            if (await LicenseApi.VerifyFile(Path.Combine(folder, file.Path), file)) continue;
            if (await LicenseApi.VerifyFile(target, file)) continue;
            // Reuse needs a bare folder name with no separators, so the combined path stays under
            // basePath. An unreadable pointer leaves previous null and skips reuse.
            if (previous != null && Path.GetFileName(previous) == previous)
            {
                var old = Path.Combine(basePath, previous, file.Path);
                if (await LicenseApi.VerifyFile(old, file)) { Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.Copy(old, target, true); continue; }
            }
            await api.Download(manifest, file, target, progress, cancellation);
        }
        // The first loop skipped files that were already valid in the version folder. This pass
        // copies them into staging, so staging holds the full release before the swap.
        foreach (var file in manifest.Files)
        {
            var target = Path.Combine(staging, file.Path);
            if (await LicenseApi.VerifyFile(target, file)) continue;
            var old = Path.Combine(folder, file.Path);
            if (!await LicenseApi.VerifyFile(old, file)) throw new InvalidDataException("Неполное обновление");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(old, target, true);
        }
        // The replaced folder is renamed with a random suffix rather than deleted.
        if (Directory.Exists(folder)) Directory.Move(folder, folder + ".old-" + Guid.NewGuid().ToString("N"));
        Directory.Move(staging, folder);
        await File.WriteAllTextAsync(pointerPath + ".tmp", JsonSerializer.Serialize(manifest.Version));
        File.Move(pointerPath + ".tmp", pointerPath, true);
        return Path.Combine(folder, manifest.EntryPoint);
    }
}
