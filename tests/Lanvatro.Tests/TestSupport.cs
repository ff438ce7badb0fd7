/*
 * Test helpers. TempAppData redirects the app-data folder to a temp directory for one test and
 * restores it on dispose. LocalServer is a loopback HTTP listener that logs every request before
 * handing it to a handler supplied by the test. Tests point ApiClient at BaseUrl and then assert
 * on Requests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

// Tests swap the app-data folder through environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanvatro.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a fresh temp folder for one test.
/// </summary>
public sealed class TempAppData : IDisposable
{
    /// <summary>
    /// Saved at construction so Dispose can restore the earlier value; if the variable was unset,
    /// setting it back to null removes it.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    public string Root { get; } = Directory.CreateTempSubdirectory("lanvatro-test-").FullName;
    /// <summary>
    /// The app's own subfolder, where tests read files such as pending-stats.json.
    /// </summary>
    public string Dir => Path.Combine(Root, "Lanvatro");

    public TempAppData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        // Pooled SQLite connections can keep database files open and block the folder delete, so
        // the pools are cleared first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Delete failures are ignored so that cleanup never fails a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// A small HTTP responder on 127.0.0.1 that records each request and answers with the handler.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, string, Task> _handler;
    public List<(string Method, string Path, string Body, string? Auth)> Requests { get; } = new();
    public string BaseUrl { get; }

    public LocalServer(Func<HttpListenerContext, string, Task> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS pick a free port. The probe is stopped so that
        // HttpListener can take the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Close in Dispose makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // The loop runs on the thread pool while tests read Requests, so additions are locked.
            lock (Requests)
                Requests.Add((ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, body, ctx.Request.Headers["Authorization"]));
            // If the handler throws, the status is set to 500 so the client still gets an answer.
            try { await _handler(ctx, body); } catch { ctx.Response.StatusCode = 500; }
            // Closing the response sends it; errors from a listener that is already closed are
            // ignored.
            try { ctx.Response.Close(); } catch { }
        }
    }

    public static async Task Reply(HttpListenerContext ctx, int status, string json = "{}")
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(json);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
