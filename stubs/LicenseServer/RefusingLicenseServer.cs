// Stand-in licence server (not the real one): it answers every request with a refusal, so no licence is ever granted.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

public sealed class RefusingLicenseServer : IDisposable
{
    public const string Reason = "Licence refused: this server grants no licences.";

    private readonly HttpListener _listener = new HttpListener();

    /// <summary>Listens on 127.0.0.1 at the port; the URL to give the script is Url.</summary>
    public RefusingLicenseServer(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(Serve);
    }

    public string Url { get; }
    public int Requests { get; private set; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            Requests++;
            byte[] body = Encoding.UTF8.GetBytes(Reason);
            context.Response.StatusCode = 403;
            context.Response.ContentType = "text/plain";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using (var server = new RefusingLicenseServer(port))
        {
            Console.WriteLine($"Refusing licence server on {server.Url}; press Enter to stop.");
            Console.ReadLine();
        }
    }
}
