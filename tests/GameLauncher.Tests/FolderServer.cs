/*
 * The constructor takes a free loopback port, starts an HttpListener on it and leaves a background
 * loop that answers one request at a time. Tests write files under Root and then request them
 * below Url. Dispose closes the listener, which ends the loop, and then deletes the folder.
 */
using System.Net;
using System.Net.Sockets;

namespace GameLauncher.Tests;

// Serves the files of a temp folder over HTTP on 127.0.0.1, as the patch server would; a missing
// file answers 404.
public sealed class FolderServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("launcher-server").FullName;

    public string Url { get; }

    public FolderServer()
    {
        // Port 0 makes the OS pick a free port. The probe is stopped at once so the HttpListener
        // can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                // Closing the listener in Dispose makes GetContextAsync throw, and that is how the
                // loop exits.
                return;
            }

            // The leading slash is trimmed so Path.Combine does not treat the request path as
            // rooted. Unescaping maps "My%20File.pak" to the file "My File.pak".
            string path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path))
            {
                byte[] bytes = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(Root, true);
    }
}
