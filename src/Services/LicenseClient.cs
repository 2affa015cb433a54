using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services;

/// <summary>
/// Talks JSON over HTTP to the licence server at Config.LicenseServerUrl. A server that cannot be
/// reached (or answers with no JSON) gives status "offline", so CheckTrial falls back to the local trial.
/// </summary>
public static class LicenseClient
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Status "ok", "expired", "revoked", "machine", "invalid" or "offline".</summary>
    public static (string status, string? message, string? apiKey, string? paidUntil) Check(string key, string machineId) =>
        Call("/license/check", key, machineId);

    public static (string status, string? message, string? apiKey, string? paidUntil) Activate(string key, string machineId) =>
        Call("/license/activate", key, machineId);

    /// <summary>Throws when the server can't be reached; TrialService.CancelSubscription reports that.</summary>
    public static (bool success, string message) Cancel(string key, string machineId)
    {
        JsonObject o = Post("/license/cancel", key, machineId);
        return (o["success"]?.GetValue<bool>() == true, Text(o, "message") ?? "The server did not cancel the subscription.");
    }

    private static (string status, string? message, string? apiKey, string? paidUntil) Call(string path, string key, string machineId)
    {
        JsonObject o;
        try { o = Post(path, key, machineId); }
        catch (Exception ex) { return ("offline", "License server unreachable: " + ex.Message, null, null); }
        string status = Text(o, "status") ?? "invalid";
        return (status, Text(o, "message") ?? $"License server answered \"{status}\".", Text(o, "api_key"), Text(o, "paid_until"));
    }

    private static JsonObject Post(string path, string key, string machineId)
    {
        string url = (Config.Load().LicenseServerUrl ?? "").TrimEnd('/') + path;
        var body = new JsonObject { ["license_key"] = key, ["machine_id"] = machineId, ["app"] = Config.AddinKind };
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using HttpResponseMessage resp = Http.PostAsync(url, content).GetAwaiter().GetResult();
        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return JsonNode.Parse(text) as JsonObject
               ?? throw new InvalidDataException($"HTTP {(int)resp.StatusCode}: the answer is not a JSON object.");
    }

    private static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
}
