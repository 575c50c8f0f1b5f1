using System.IO.Pipes;

/// <summary>
/// Members that net48 lacks and Polyfill does not give.
/// </summary>
internal static class Shims
{
    extension(PipeOptions)
    {
        // The value of PipeOptions.CurrentUserOnly in newer .NET; Mono's pipes honour it.
        public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
    }
}
