/*
 * Runs a single-instance Windows Forms launcher that confirms a license, updates itself, prepares
 * the application and passes the session token to it over a named pipe. On Shown it creates the
 * license API and tries a saved session; the buttons then activate a key or run StartApp. Every
 * action goes through Busy, which locks the buttons, turns library and network errors into status
 * text and re-enables controls from the API state. StartApp may hand over to an update helper and
 * close. Otherwise it starts the app and writes the token once the app connects to the pipe.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using Phantom.Client;
namespace Phantom.Launcher;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The mutex name is in the Local namespace, so only one launcher runs per session; using
        // keeps the mutex held until Application.Run returns.
        using var mutex = new Mutex(true, "Local\\PhantomLauncher", out bool first);
        if (!first) { MessageBox.Show("Лаунчер уже запущен."); return; }
        Application.Run(new LauncherForm());
    }
}

internal sealed class LauncherForm : Form
{
    readonly TextBox key = new() { PlaceholderText = "PH-…", Width = 460 };
    readonly Label status = new() { AutoSize = false, Width = 460, Height = 75, Text = "Введите ключ или восстановите сохранённый сеанс." };
    readonly Label expiry = new() { AutoSize = false, Width = 460, Height = 35 };
    readonly Button activate = new() { Text = "Активировать", AutoSize = true };
    readonly Button launch = new() { Text = "Скачать и запустить", AutoSize = true, Enabled = false };
    readonly ProgressBar progress = new() { Width = 460, Style = ProgressBarStyle.Marquee, Visible = false };
    LicenseApi? api; Process? running;

    public LauncherForm()
    {
        Text = "Phantom Launcher";
        Width = 540; Height = 390; MinimumSize = new(540, 390);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new("Segoe UI", 11);
        BackColor = Color.FromArgb(24, 24, 29);
        ForeColor = Color.White;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new(25), WrapContents = false };
        Controls.Add(panel);
        panel.Controls.Add(new Label { Text = "PHANTOM", Font = new("Segoe UI", 22, FontStyle.Bold), Height = 55, Width = 460 });
        panel.Controls.Add(key); panel.Controls.Add(activate); panel.Controls.Add(expiry); panel.Controls.Add(status); panel.Controls.Add(progress); panel.Controls.Add(launch);
        // The key box is cleared only after Activate returns, so a rejected key stays in place for
        // editing.
        activate.Click += async (_, _) => await Busy(async () => { await api!.Activate(key.Text.Trim()); key.Clear(); Ready(); });
        launch.Click += async (_, _) => await Busy(StartApp);
        // The API is created inside Busy, so activate stays disabled until it exists. When Load
        // returns false, the user is asked for a key instead of being checked against the server.
        Shown += async (_, _) => await Busy(async () => { api = new(); if (api.Load()) { await api.Check(); Ready(); } else status.Text = "Введите выданный ключ. Срок начнётся после активации."; });
        FormClosed += (_, _) => api?.Dispose();
    }

    void Ready()
    {
        launch.Enabled = true;
        // Current is read without a null check, so Ready is only called right after Activate or
        // Check has returned without throwing.
        expiry.Text = "Действует до " + api!.Current!.LicenseExpiresAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        status.Text = "Ключ подтверждён. Можно обновить и запустить программу.";
    }

    async Task Busy(Func<Task> action)
    {
        // Both buttons are off while an action runs, so actions never overlap. Afterwards,
        // whatever the outcome, activate comes back once api exists and launch only while a
        // license is loaded.
        activate.Enabled = launch.Enabled = false; progress.Visible = true;
        try { await action(); }
        catch (LicenseRejectedException ex) { status.Text = ex.Message; expiry.Text = ""; }
        catch (Exception ex) { status.Text = ex is HttpRequestException or TaskCanceledException ? "Нет связи с сервером. Проверьте интернет и повторите." : ex.Message; }
        finally { activate.Enabled = api is not null; launch.Enabled = api?.Current is not null; progress.Visible = false; }
    }

    async Task StartApp()
    {
        // Only the process started last by this launcher is tracked; an exited or never-started
        // one lets a new launch proceed.
        if (running is { HasExited: false }) { status.Text = "Программа уже запущена."; return; }
        await api!.Check();
        var updater = new Updater(api);
        var report = new Progress<string>(s => status.Text = s);
        var launcherRelease = await api.Latest("launcher");
        if (launcherRelease is not null)
        {
            var install = await updater.Prepare(launcherRelease, report);
            var current = Environment.ProcessPath!;
            // The launcher hands over only when all three hold: the prepared launcher is at a
            // different path, its SHA-256 differs from the running executable, and an update
            // helper sits beside it. A copy with identical content is skipped.
            if (!string.Equals(Path.GetFullPath(install), Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase) &&
                !await SameFile(install, current) &&
                File.Exists(Path.Combine(Path.GetDirectoryName(install)!, "PhantomUpdateHelper.exe")))
            {
                // The helper receives this process id and the new launcher path; the form then
                // closes.
                Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(install)!, "PhantomUpdateHelper.exe")) { UseShellExecute=false, CreateNoWindow=true, ArgumentList = { Environment.ProcessId.ToString(), install } });
                Close();
                return;
            }
        }
        var manifest = await api.Latest("app") ?? throw new InvalidOperationException("На сервере пока нет опубликованной версии.");
        var exe = await updater.Prepare(manifest, report);
        // The license is checked again after preparation, just before the token is handed out.
        await api.Check();
        // A random pipe name, one allowed connection and CurrentUserOnly limit who can read the
        // token.
        var pipeName = "PhantomLicense-" + Guid.NewGuid().ToString("N");
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        info.ArgumentList.Add("--license-pipe"); info.ArgumentList.Add(pipeName);
        running = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить программу");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // If the app does not connect within 30 seconds, the wait is cancelled and Busy reports
        // the error.
        await pipe.WaitForConnectionAsync(timeout.Token);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(api.Token);
        status.Text = "Запущена версия " + manifest.Version;
    }

    /// <summary>
    /// Each file is read in full and hashed, so equal hashes mean the launcher already has the
    /// prepared content.
    /// </summary>
    static async Task<bool> SameFile(string firstPath, string secondPath)
    {
        using var first = File.OpenRead(firstPath); using var second = File.OpenRead(secondPath);
        return Enumerable.SequenceEqual(await SHA256.HashDataAsync(first), await SHA256.HashDataAsync(second));
    }
}
