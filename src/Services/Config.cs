/*
 * Resolves the add-in's settings. Static Load reads each value from environment variables first,
 * then from config.json in the app data folder, then from built-in defaults. The instance setters
 * change a property and immediately write it back through a read-modify-write of config.json. The
 * API key is kept encrypted under api_key_enc via SecretProtector, and plaintext api_key or
 * auth_token entries are converted on each Load. Static helpers report peak hours by converting
 * between local time and China Standard Time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    public class Config
    {
        /// <summary>
        /// Endpoint that SetApiKey resets to; Load instead builds its endpoint from a base URL plus
        /// the fixed path.
        /// </summary>
        public const string DefaultChatUrl = "https://api.deepseek.com/v1/chat/completions";
        public const string DefaultModel = "deepseek-v4-pro";
        public const string DefaultReadModel = "deepseek-v4-flash";
        public const string DefaultVisionModel = "deepseek-v4-flash-vision-exp";
        public const string DefaultTranscribeModel = "deepseek-v4-pro";
        public const int MaxTokens = 8192;
        public const int PeakMaxTokens = 4096;
        public const int ToolResultItemLimit = 20;

        // ── Gateway defaults ──
        public const string DefaultGatewayUrl = "https://api.deepseek.com";
        public const string DefaultGatewayModel = "deepseek-v4-pro";

        /// <summary>Remote-addin discriminator.</summary>
        public const string AddinKind = "revit";

        /// <summary>
        /// AI capability degradation hours (CST). Computed from system timezone conversion
        /// so display stays correct regardless of the user's local time setting.
        /// </summary>
        public static string PeakStatusText
        {
            // Takes today's local date at 09:00 and 18:00, treats those times as China Standard
            // Time, and converts them to local time. Example: in a UTC+1 zone this gives
            // "02:00-11:00".
            get
            {
                var now = DateTime.Now;
                try
                {
                    var cst = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                    var startCst = new DateTime(now.Year, now.Month, now.Day, 9, 0, 0);
                    var endCst = new DateTime(now.Year, now.Month, now.Day, 18, 0, 0);
                    var start = TimeZoneInfo.ConvertTime(startCst, cst, TimeZoneInfo.Local);
                    var end = TimeZoneInfo.ConvertTime(endCst, cst, TimeZoneInfo.Local);
                    return $"Peak hours: {start:HH:mm}-{end:HH:mm} (local time) "
                         + "AI capability degraded, Heavy tasks better run off-peak.";
                }
                catch
                {
                    // Used when the time-zone ID cannot be found, since FindSystemTimeZoneById
                    // throws in that case.
                    return "Peak hours: 09:00-18:00 (Beijing time) "
                         + "AI capability degraded, Heavy tasks better run off-peak.";
                }
            }
        }

        public static string RevitVersion { get; set; }
        public static string RevitBuild { get; set; }

        /// <summary>
        /// Weekday peak windows in China Standard Time are 09:00–12:00 and 14:00–18:00, with the
        /// end minute excluded. Example: 11:59 is minute 719 (peak), 12:00 is minute 720 (not
        /// peak), and 13:30 is not peak.
        /// </summary>
        public static bool IsPeakHour(DateTime localNow)
        {
            DateTime cst;
            try
            {
                var cstZone = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
                cst = TimeZoneInfo.ConvertTime(localNow, TimeZoneInfo.Local, cstZone);
            }
            catch
            {
                // Without the zone, the local clock is treated as if it were China Standard Time.
                cst = localNow;
            }
            // The weekend test uses the day in China Standard Time, which can differ from the
            // local day.
            if (cst.DayOfWeek == DayOfWeek.Saturday || cst.DayOfWeek == DayOfWeek.Sunday) return false;
            int m = cst.Hour * 60 + cst.Minute;
            return (m >= 9 * 60 && m < 12 * 60) || (m >= 14 * 60 && m < 18 * 60);
        }

        public static bool IsPeakHourNow => IsPeakHour(DateTime.Now);

        /// <summary>
        /// The app data folder shared by config, chat history and chat sessions.
        /// </summary>
        public static string AppDataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTERO");
        public static string ConfigPath => Path.Combine(AppDataDir, "config.json");
        public static string HistoryPath => Path.Combine(AppDataDir, "chat_history.json");

        public string ChatCompletionsUrl { get; private set; }
        public string Model { get; private set; }
        public string TranscribeModel { get; private set; }

        /// <summary>Single credential for DeepSeek (no separate token vs key): Bearer or x-api-key.</summary>
        public string ApiKey { get; private set; }

        public bool HasAuth => !string.IsNullOrEmpty(ApiKey);
        /// <summary>True when the key came from the key store rather than environment or config.</summary>
        public bool ApiKeyFromEmbedded { get; private set; }

        /// <summary>Auto-claim the Revit window to this plugin when its dialog opens.</summary>
        public bool WindowOwned { get; private set; }

        /// <summary>
        /// Use WPF software rendering instead of GPU hardware acceleration.
        /// Required on some Windows 11 Preview / RDP / virtual-display setups where
        /// D3D initialization fails. Default false (hardware). Full Revit restart needed.
        /// </summary>
        public bool SoftwareRender { get; private set; }

        public bool Heartbeat { get; private set; }

        public string LicenseServerUrl { get; private set; }
        public string LicenseKey { get; private set; }
        public string ProxyUrl { get; private set; }

        /// <summary>Active skill keys, as stored; SkillCatalog.ValidKeys filters them.</summary>
        public List<string> Skills { get; private set; }

        /// <summary>Bearer secret: the API key, or empty when none is set.</summary>
        public string AuthSecret => ApiKey ?? "";
        public string BaseUrl => (ChatCompletionsUrl ?? "").EndsWith("/v1/chat/completions")
            ? (ChatCompletionsUrl ?? "").Substring(0, (ChatCompletionsUrl ?? "").Length - "/v1/chat/completions".Length)
            : (ChatCompletionsUrl ?? "");

        public static Config Load()
        {
            // A config file that is unreadable or is not a JSON object is treated as absent, so
            // every key falls through to env or defaults.
            JsonObject cfg = null;
            try
            {
                if (File.Exists(ConfigPath))
                    cfg = JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject;
            }
            catch { cfg = null; }

            // Returns null for a missing key or a JSON null, letting the ?? chains below move on
            // to the next source.
            string CfgStr(string key)
            {
                if (cfg != null && cfg.TryGetPropertyValue(key, out var node) && node != null)
                    return node.GetValue<string>();
                return null;
            }

            string CfgSecret(string key) => SecretProtector.Unprotect(CfgStr(key));

            // node.ToString() yields "true" for a JSON boolean and the raw text for a string, so
            // both true and "true" parse. Any unparsable value uses the default.
            bool CfgBool(string key, bool def)
            {
                if (cfg != null && cfg.TryGetPropertyValue(key, out var node) && node != null
                    && bool.TryParse(node.ToString(), out bool v)) return v;
                return def;
            }

            // The first non-null source wins: four env variables in order, then the decrypted
            // api_key_enc, then the plaintext api_key, then auth_token.
            string apiKey = Env("DEEPSEEK_API_KEY") ?? Env("ANTHROPIC_API_KEY") ??
                            Env("DEEPSEEK_AUTH_TOKEN") ?? Env("ANTHROPIC_AUTH_TOKEN") ??
                            CfgSecret("api_key_enc") ?? CfgStr("api_key") ?? CfgStr("auth_token");
            bool embeddedInUse = false;
            // The key store is consulted only when no env or config key exists, and
            // ApiKeyFromEmbedded records that it was used.
            if (apiKey == null)
            {
                var keyText = ApiKeyStore.GetKey();
                if (keyText != null) { apiKey = keyText; embeddedInUse = true; }
            }
            // Runs after the key is resolved, so this Load may still have used a plaintext value;
            // later loads read the encrypted one.
            MigrateLegacyApiKey();
            string baseUrl = Env("DEEPSEEK_BASE_URL") ?? Env("ANTHROPIC_BASE_URL") ?? CfgStr("base_url") ?? DefaultGatewayUrl;
            baseUrl = baseUrl.TrimEnd('/');
            string chatUrl = baseUrl + "/v1/chat/completions";
            string model = Env("DEEPSEEK_MODEL") ?? Env("ANTHROPIC_MODEL") ?? CfgStr("model") ?? DefaultModel;
            string transcribeModel = Env("DEEPSEEK_TRANSCRIBE_MODEL") ?? Env("ANTHROPIC_TRANSCRIBE_MODEL") ?? CfgStr("transcribe_model") ?? DefaultTranscribeModel;

            // Skills are comma-separated with empty entries dropped, so "a,,b" becomes [a, b].
            // window_owned defaults to true; software_render and heartbeat default to false.
            return new Config
            {
                ChatCompletionsUrl = chatUrl,
                Model = model,
                TranscribeModel = transcribeModel,
                ApiKey = apiKey,
                ApiKeyFromEmbedded = embeddedInUse,
                LicenseServerUrl = CfgStr("license_server_url") ?? "https://api.license-server.example",
                LicenseKey = CfgStr("license_key") ?? "",
                ProxyUrl = CfgStr("proxy_url"),
                Skills = new List<string>((CfgStr("skills") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)),
                WindowOwned = CfgBool("window_owned", true),
                SoftwareRender = CfgBool("software_render", false),
                Heartbeat = CfgBool("heartbeat", false)
            };
        }

        /// <summary>
        /// A blank or whitespace env variable counts as unset, so it cannot hide a config value.
        /// </summary>
        static string Env(string name)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        /// <summary>Set the single DeepSeek credential (direct OpenAI-compat endpoint).</summary>
        public void SetApiKey(string apiKey)
        {
            // Resets the endpoint and deletes base_url from the file, so the next Load falls back
            // to env or the default gateway URL. Model is left unchanged.
            ChatCompletionsUrl = DefaultChatUrl;
            ApiKey = apiKey;
            PersistApiKeyEncrypted(apiKey);
            Remove("base_url");
        }

        /// <summary>Point Revit at an OpenAI-compatible gateway with model settings.</summary>
        public void SetGateway(string baseUrl, string apiKey, string model)
        {
            // Writes the file in this order: base_url, then the encrypted key, then the model. A
            // blank model is ignored by SetModel.
            baseUrl = (baseUrl ?? "").TrimEnd('/');
            ChatCompletionsUrl = baseUrl + "/v1/chat/completions";
            ApiKey = apiKey;
            Persist("base_url", baseUrl);
            PersistApiKeyEncrypted(apiKey);
            SetModel(model);
        }

        public void SetModel(string model)
        {
            // A blank model keeps the current one and writes nothing.
            if (string.IsNullOrWhiteSpace(model)) return;
            Model = model.Trim();
            Persist("model", Model);
        }

        public void SetSkills(IEnumerable<string> keys)
        {
            Skills = new List<string>(keys);
            // Stored as one comma-joined string, which Load splits again on commas.
            Persist("skills", string.Join(",", Skills));
        }

        /// <summary>
        /// Rereads the file on every call so other keys survive; exceptions from WriteConfig are
        /// not caught here.
        /// </summary>
        static void Persist(string key, string value)
        {
            var cfg = ReadConfig();
            cfg[key] = value;
            WriteConfig(cfg);
        }

        static void Remove(string key)
        {
            var cfg = ReadConfig();
            // Writes only when the key is present, so an absent key leaves the file untouched.
            if (cfg.ContainsKey(key))
            {
                cfg.Remove(key);
                WriteConfig(cfg);
            }
        }

        public static void PersistApiKeyEncrypted(string apiKey)
        {
            // An empty key, or protection returning nothing, leaves the file unchanged; on success
            // the plaintext fields are removed.
            if (string.IsNullOrEmpty(apiKey)) return;
            var protectedKey = SecretProtector.Protect(apiKey);
            if (string.IsNullOrEmpty(protectedKey)) return;
            var cfg = ReadConfig();
            cfg["api_key_enc"] = protectedKey;
            cfg.Remove("api_key");
            cfg.Remove("auth_token");
            WriteConfig(cfg);
        }

        static void MigrateLegacyApiKey()
        {
            try
            {
                var cfg = ReadConfig();
                string legacy = null;
                // api_key takes precedence over auth_token; errors anywhere are swallowed so Load
                // still completes.
                if (cfg.TryGetPropertyValue("api_key", out var v1) && v1 != null) legacy = v1.GetValue<string>();
                if (legacy == null && cfg.TryGetPropertyValue("auth_token", out var v2) && v2 != null) legacy = v2.GetValue<string>();
                if (string.IsNullOrEmpty(legacy)) return;
                var protectedKey = SecretProtector.Protect(legacy);
                if (string.IsNullOrEmpty(protectedKey)) return;
                cfg["api_key_enc"] = protectedKey;
                cfg.Remove("api_key");
                cfg.Remove("auth_token");
                WriteConfig(cfg);
            }
            catch { }
        }

        static JsonObject ReadConfig()
        {
            try
            {
                // Any read or parse failure yields an empty object, and the next write then
                // replaces the file with just the keys set on it.
                if (File.Exists(ConfigPath))
                    return (JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject) ?? new JsonObject();
            }
            catch { }
            return new JsonObject();
        }

        static void WriteConfig(JsonObject cfg)
        {
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(ConfigPath, JsonUtil.ToIndentedString(cfg));
        }
    }
}
