using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SELTERO.Addin.Services;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELTERO.Addin.Tests;

/// <summary>
/// One test's world: its own HOME and config, the process-wide caches emptied, the stand-in servers
/// running and, on request, the sample model open in the Revit stand-in.
/// </summary>
public sealed class TestEnv
{
    public static readonly ModelServer Model = new ModelServer();
    public static readonly LicenseServer License = new LicenseServer();
    /// <summary>Nothing listens here: requests to it fail to connect.</summary>
    public const string Closed = "http://127.0.0.1:9";

    public readonly string Home = Directory.CreateTempSubdirectory("seltero-").FullName;
    public UIDocument UiDoc;
    public RevitApiHandler Api;

    public TestEnv(JsonObject config = null)
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        // GetFolderPath answers "" for a folder that does not exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        foreach (string v in new[] { "ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN", "DEEPSEEK_AUTH_TOKEN", "ANTHROPIC_BASE_URL",
                     "DEEPSEEK_MODEL", "ANTHROPIC_MODEL", "DEEPSEEK_TRANSCRIBE_MODEL", "ANTHROPIC_TRANSCRIBE_MODEL" })
            Environment.SetEnvironmentVariable(v, null);
        Environment.SetEnvironmentVariable("DEEPSEEK_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("DEEPSEEK_BASE_URL", Model.Url);
        EmptyCaches();

        config ??= new JsonObject();
        config["license_server_url"] ??= License.Url;
        config["proxy_url"] ??= Closed + "/v1/chat/completions";
        Directory.CreateDirectory(Config.AppDataDir);
        File.WriteAllText(Config.ConfigPath, config.ToJsonString());
    }

    /// <summary>As after a restart of Revit: the caches read their files again.</summary>
    public static void EmptyCaches()
    {
        Set(typeof(UsageTracker), "_loaded", false);
        Set(typeof(ScriptPatternCache), "_entries", null);
        Set(typeof(SkillCatalog), "_customLoaded", false);
        ((List<Skill>)typeof(SkillCatalog).GetField("_custom", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        typeof(SkillCatalog).GetMethod("RebuildIndex", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    private static void Set(Type type, string field, object value) =>
        type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    /// <summary>Opens the sample model as Revit would and creates the handler in its API context.</summary>
    public TestEnv WithModel()
    {
        UiDoc = new UIApplication(new Application())
            .OpenAndActivateDocument(Path.Combine(AppContext.BaseDirectory, "sample_model.json"));
        Api = new RevitApiHandler();
        return this;
    }

    public Document Doc => UiDoc.Document;

    public ChatAgent Agent(bool writeMode = false) => new ChatAgent(Config.Load(), Api) { WriteMode = writeMode };

    public static JsonArray Question(string text) => new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text });

    /// <summary>The last request the model stand-in received.</summary>
    public static JsonObject LastRequest => Model.Requests.Last();

    private static readonly List<TcpClient> Held = new List<TcpClient>();

    /// <summary>An endpoint that answers every request with the head of a stream and one event, then stalls.</summary>
    public static string Stalling()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                lock (Held) Held.Add(client);
                await client.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\n\r\ndata: {}\n\n"u8.ToArray());
            }
        });
        return "http://" + listener.LocalEndpoint;
    }

    public static string SystemPrompt(JsonObject request) => (string)request["messages"][0]["content"];
}
