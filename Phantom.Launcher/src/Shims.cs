using System.IO.Pipes;

/// <summary>
/// Members of newer Windows Forms and .NET that net48 lacks and Polyfill does not give.
/// </summary>
internal enum HighDpiMode { SystemAware }
internal static class Shims
{
    extension(PipeOptions)
    {
        // The value of PipeOptions.CurrentUserOnly in newer .NET; Mono's pipes honour it.
        public static PipeOptions CurrentUserOnly => (PipeOptions)0x20000000;
    }
    extension(Application)
    {
        // net48 has no such call: DPI awareness comes from the app manifest there, so this does nothing.
        public static void SetHighDpiMode(HighDpiMode mode) { }
    }
    extension(TextBox box)
    {
        // net48's TextBox draws no placeholder, so the text is not kept.
        public string PlaceholderText { get => ""; set { } }
    }
}
