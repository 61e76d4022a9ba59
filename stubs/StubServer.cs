// Stand-in plumbing for tries and tests, not part of the program: an HttpListener on 127.0.0.1
// that hands each request to the stand-in deriving from it.
using System.Net;
using System.Text;

namespace Egw3cxStubs;

public abstract class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    protected StubServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            _ = Task.Run(() =>
            {
                try { Handle(ctx.Request, ctx.Response); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    ctx.Response.StatusCode = 500;
                }
                finally { ctx.Response.Close(); }
            });
        }
    }

    protected abstract void Handle(HttpListenerRequest req, HttpListenerResponse resp);

    protected static string ReadBody(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    protected static void Reply(HttpListenerResponse resp, int status, string body = "", string contentType = "text/plain")
    {
        resp.StatusCode = status;
        if (body == "") return;
        var bytes = Encoding.UTF8.GetBytes(body);
        resp.ContentType = contentType + "; charset=utf-8";
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose() => _listener.Close();
}
