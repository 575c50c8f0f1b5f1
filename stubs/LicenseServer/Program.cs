// Stand-in for the vendor's licence server (https://licenses.vendor.example), which cannot be had
// here. It listens on http://127.0.0.1:PORT/ (PORT its argument, 5080 when none) and refuses every
// request with 403 until it is stopped: it accepts no key and signs nothing.
using System.Net;

class Program
{
    static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Сервер лицензий (заглушка) слушает http://127.0.0.1:" + port + "/ и отклоняет все запросы.");
        while (true)
        {
            var response = listener.GetContext().Response;
            // Mono's listener answers some malformed requests itself (411 for a POST without a
            // length) and hands on a response that is already closed.
            try { response.StatusCode = 403; response.Close(); }
            catch (ObjectDisposedException) { }
        }
    }
}
