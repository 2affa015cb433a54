/*
 * Counts questions and tokens per local calendar day, mirrors them to usage.json, and posts the
 * totals to the license server. Load is lazy. It re-runs whenever the date changes, resetting both
 * counters and restoring the file's values only when the file's day is today. Every public member
 * calls Load first, so the midnight rollover happens on the next access, not on a timer. Recording
 * a question saves locally and then reports, while token additions only save.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace SELTERO.Addin.Services;

public static class UsageTracker
{
    /// <summary>
    /// Read by IsTrialLimitReached and shown in the trial status line.
    /// </summary>
    public const int DailyQuestionLimit = 30;

    private static long _tokens;
    private static int _questions;
    /// <summary>
    /// Null until the first Load, which forces the first access to read the file.
    /// </summary>
    private static string _day;
    private static bool _loaded;

    private static string UsagePath =>
        Path.Combine(Config.AppDataDir, "usage.json");

    /// <summary>
    /// Uses local time, so the day boundary follows the machine's clock and time zone.
    /// </summary>
    private static string Today => DateTime.Now.ToString("yyyy-MM-dd");

    private static void Load()
    {
        if (_loaded && _day == Today) return;
        _loaded = true;
        _day = Today;
        _tokens = 0;
        _questions = 0;
        try
        {
            // A file from an earlier day is ignored, so the counters start at zero. The next Save
            // overwrites that file.
            if (File.Exists(UsagePath) &&
                JsonNode.Parse(File.ReadAllText(UsagePath)) is JsonObject o &&
                o["day"]?.GetValue<string>() == Today)
            {
                // Negative stored values are clamped to zero. A missing key reads as zero.
                _tokens = Math.Max(0, o["tokens"]?.GetValue<long>() ?? 0);
                _questions = Math.Max(0, o["questions"]?.GetValue<int>() ?? 0);
            }
        }
        catch { }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Config.AppDataDir);
            var o = new JsonObject
            {
                ["day"] = Today, ["tokens"] = _tokens, ["questions"] = _questions,
            };
            // Replaces the whole file with today's totals.
            File.WriteAllText(UsagePath, o.ToJsonString());
        }
        catch { }
    }

    public static long TokensToday { get { Load(); return _tokens; } }
    public static int QuestionsToday { get { Load(); return _questions; } }

    /// <summary>
    /// Order matters here. Load may roll over the day before the increment, and Report reads the
    /// saved totals after it.
    /// </summary>
    public static void RecordQuestion() { Load(); _questions++; Save(); Report(); }
    public static void AddTokens(long n)
    {
        // Zero and negative amounts are ignored, so the total can never go down.
        if (n <= 0) return;
        Load();
        _tokens += n;
        Save(); // local only — token usage is tracked on each question's Report()
    }

    /// <summary>True when the 30-question daily limit is reached.</summary>
    public static bool IsTrialLimitReached => QuestionsToday >= DailyQuestionLimit;
    /// <summary>Status line shown in the chat panel.</summary>
    public static string StatusText()
    {
        // TRIAL: the 30 questions/day counter + token total.
        // PAID : question count + token total, no daily limit on a subscription.
        if (TrialService.IsTrialMode())
            return $"Trial today: {QuestionsToday}/{DailyQuestionLimit} questions · {FormatTokens(TokensToday)} tokens";
        return $"Today: {QuestionsToday} questions · {FormatTokens(TokensToday)} tokens";
    }

    private static string FormatTokens(long n)
    {
        // Examples: 1,234,567 gives "1.2M", 1,500 gives "1.5k", and 999 stays "999".
        if (n >= 1_000_000) return $"{n / 1_000_000.0:0.0}M";
        if (n >= 1_000) return $"{n / 1000.0:0.0}k";
        return n.ToString();
    }

    public static void Report()
    {
        try
        {
            var cfg = Config.Load();
            // The payload is built on the calling thread, so it captures the totals at the moment
            // of the call, not when the request is sent.
            var payload = new JsonObject
            {
                ["machine_id"] = TrialService.GetMachineIdPublic(),
                ["license_key"] = cfg.LicenseKey ?? "",
                ["app"] = "revit",
                ["day"] = Today,
                ["tokens"] = TokensToday,
                ["questions"] = QuestionsToday,
            }.ToJsonString();

            // Fire-and-forget — usage reporting must never block or crash the add-in.
            Task.Run(() =>
            {
                try
                {
                    // A missing server URL uses the built-in default. TrimEnd prevents a double
                    // slash before the path.
                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        (cfg.LicenseServerUrl ?? "https://api.vendor.example").TrimEnd('/') + "/usage/report");
                    req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    using var cts = new CancellationTokenSource();
                    // The token cancels after 8 seconds, before the client's own 10-second
                    // timeout, so the token limit is the one that applies.
                    cts.CancelAfter(8000);
                    // The response is disposed without checking its status, so failed reports are
                    // dropped silently.
                    http.SendAsync(req, cts.Token).GetAwaiter().GetResult().Dispose();
                }
                catch { }
            });
        }
        catch { }
    }
}
