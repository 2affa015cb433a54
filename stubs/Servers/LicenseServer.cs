// Stand-in for the licence server: it issues no licences and refuses every request.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;

namespace StandIns
{
    /// <summary>
    /// Each path is queued in Paths before the reply. Replies are fixed JSON bodies chosen by path,
    /// and an unknown path gets 404.
    /// </summary>
    public class LicenseServer : StandInServer
    {
        public LicenseServer(int port = 0) : base(port) { }

        /// <summary>Paths requested, in order.</summary>
        public readonly ConcurrentQueue<string> Paths = new ConcurrentQueue<string>();

        protected override void Handle(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            Paths.Enqueue(path);
            switch (path)
            {
                case "/license/check":
                    Reply(response, 200, new JsonObject { ["status"] = "invalid", ["message"] = "Unknown license key." });
                    break;
                case "/license/activate":
                    Reply(response, 403, new JsonObject { ["status"] = "invalid", ["message"] = "Activation refused: this server issues no licenses." });
                    break;
                case "/license/cancel":
                    Reply(response, 404, new JsonObject { ["success"] = false, ["message"] = "No subscription was found for this key." });
                    break;
                case "/usage/report":
                    Reply(response, 403, new JsonObject { ["error"] = "Usage reports are refused." });
                    break;
                default:
                    Reply(response, 404, new JsonObject { ["error"] = "Not found: " + path });
                    break;
            }
        }
    }
}
