using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Forms;
using Phantom.Client;
using Phantom.Launcher;

namespace Phantom.Tests;

public class LauncherTests
{
    static readonly string Session = Path.Combine(LicenseApi.Root, "session.bin");

    [Fact]
    public void ActivationIsRefusedByTheServerOrReportsNoConnection()
    {
        File.Delete(Session);
        using var server = new StandIn();
        var shown = new BlockingCollection<LauncherForm>();
        // Mono's Windows Forms serves the windows of a process from the thread that made the
        // first one, so both launchers run on one thread: the first with the stand-in, the
        // second with a port where nothing listens.
        var thread = new Thread(() =>
        {
            foreach (var address in new[] { server.Address, "http://127.0.0.1:" + StandIn.FreePort() + "/" })
            {
                Environment.SetEnvironmentVariable("PHANTOM_SERVER", address);
                var form = new LauncherForm();
                form.Shown += (_, _) => shown.Add(form);
                Application.Run(form);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        LauncherForm Next() { Assert.True(shown.TryTake(out var form, 20000)); return form!; }
        Assert.Equal("Ключ истёк, отозван или привязан к другому компьютеру.", Activate(Next(), "PH-TEST-KEY"));
        Assert.False(File.Exists(Session));
        Assert.Equal("Нет связи с сервером. Проверьте интернет и повторите.", Activate(Next(), "PH-TEST-KEY"));
        Assert.True(thread.Join(20000));
    }

    /// <summary>
    /// Waits for the launcher's start-up to end, types the key, clicks Активировать and returns
    /// the status once the click has been handled, then closes the launcher.
    /// </summary>
    static string Activate(LauncherForm launcher, string text)
    {
        T Field<T>(string name) => (T)typeof(LauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(launcher)!;
        bool Idle() => (bool)launcher.Invoke(() => Field<Button>("activate").Enabled);
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !Idle(); Thread.Sleep(100)) Assert.True(DateTime.UtcNow < deadline);
        launcher.Invoke(() => { Field<TextBox>("key").Text = text; Field<Button>("activate").PerformClick(); });
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !Idle(); Thread.Sleep(100)) Assert.True(DateTime.UtcNow < deadline);
        var status = (string)launcher.Invoke(() => Field<Label>("status").Text);
        launcher.Invoke(launcher.Close);
        return status;
    }

    [Fact]
    public void ASavedSessionIsRestoredAndForeignDataIsRefused()
    {
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        try
        {
            using (var api = new LicenseApi()) { api.SetToken(token); api.Save(); }
            using (var api = new LicenseApi())
            {
                Assert.True(api.Load());
                Assert.Equal(token, api.Token);
            }
            File.WriteAllText(Session, "not protected data");
            using (var api = new LicenseApi()) Assert.False(api.Load());
        }
        finally { File.Delete(Session); }
    }
}
