using System;
using System.Threading.Tasks;
using Phantom.Client;

/// <summary>
/// The protected app that a release's entry point would be: the launcher starts it with
/// --license-pipe, and it runs only while the licence guard holds a lease.
/// </summary>
class Program
{
    private static async Task<int> Main(string[] args)
    {
        LicenseGuard guard;
        try
        {
            guard = await LicenseGuard.Connect(args);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }

        using (guard)
        {
            guard.Start(() => Environment.Exit(2));
            Console.WriteLine("Лицензия подтверждена. Нажмите Enter, чтобы выйти.");
            Console.ReadLine();
        }
        return 0;
    }
}
