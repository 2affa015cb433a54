// Base of the stand-in servers: JSON over HTTP on 127.0.0.1 with HttpListener.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns
{
    public abstract class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Port 0 takes a free one.</summary>
        protected StandInServer(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public string Url { get; }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Handle(ctx.Request, body, ctx.Response);
            }
            catch (Exception ex)
            {
                try { Reply(ctx.Response, 500, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message } }); } catch { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        protected abstract void Handle(HttpListenerRequest request, string body, HttpListenerResponse response);

        protected static void Reply(HttpListenerResponse response, int status, JsonNode json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => _listener.Close();
    }
}
