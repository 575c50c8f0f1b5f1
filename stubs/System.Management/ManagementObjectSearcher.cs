// Stand-in for the WMI query that LicenseApi makes through System.Management: Mono's
// ManagementObjectSearcher.Get() throws NotImplementedException. It answers only what LicenseApi
// asks, the product UUID of Win32_ComputerSystemProduct, with this machine's product UUID
// (/sys/class/dmi/id/product_uuid when readable, else /etc/machine-id written as a GUID).
// Phantom.Client compiles it in place of the framework's System.Management off Windows.
using System.Collections;

namespace System.Management;
public sealed class ManagementObjectSearcher : IDisposable
{
    // The one query that LicenseApi makes is the only one answered, so the text is not read.
    public ManagementObjectSearcher(string query) { }
    public ManagementObjectCollection Get()
    {
        string uuid;
        try { uuid = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { uuid = new Guid(File.ReadAllText("/etc/machine-id").Trim()).ToString(); }
        return new([new ManagementBaseObject(new() { ["UUID"] = uuid })]);
    }
    public void Dispose() { }
}
public sealed class ManagementObjectCollection(ManagementBaseObject[] rows) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => rows.GetEnumerator();
    public void Dispose() { }
}
public class ManagementBaseObject(Dictionary<string, object> properties)
{
    public object? this[string propertyName] => properties.TryGetValue(propertyName, out var value) ? value : null;
}
