using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    /// <summary>
    /// Turns captured audio into text by sending a WAV clip to the configured model as an
    /// inline base64 data part along with a transcription instruction, via a chat-completions
    /// call with an input_audio content part.
    /// </summary>
    public class Transcriber
    {
        private readonly Config _cfg;

        public Transcriber(Config cfg)
        {
            _cfg = cfg;
        }

        /// <summary>WAV bytes -> transcribed text (trimmed, may be empty).</summary>
        public string Transcribe(byte[] wav)
        {
            if (wav == null || wav.Length == 0)
            {
                return "";
            }
            string b64 = Convert.ToBase64String(wav);
            var body = new JsonObject
            {
                ["model"] = _cfg.TranscribeModel,
                ["messages"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = new JsonArray
                        {
                            new JsonObject { ["type"] = "text", ["text"] = "Transcribe this audio verbatim. Output only the transcription text with no preamble, labels, or quotation marks. If there is no intelligible speech, output nothing." },
                            new JsonObject { ["type"] = "input_audio", ["input_audio"] = new JsonObject { ["data"] = b64, ["format"] = "wav" } }
                        }
                    }
                }
            };
            using (var req = new HttpRequestMessage(HttpMethod.Post, _cfg.ChatCompletionsUrl))
            {
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _cfg.ApiKey);
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                // Blocks the calling thread until the request finishes or the two-minute client
                // timeout throws.
                using HttpResponseMessage resp = Http.SendAsync(req).GetAwaiter().GetResult();
                string json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // The body is read before the status check so error text can go into the
                // exception, cut to 800 characters.
                if ((int)resp.StatusCode >= 400)
                {
                    throw new Exception("Transcription HTTP " + (int)resp.StatusCode + ": " + Truncate(json, 800));
                }
                // A response lacking the expected choices/message/content path gives an empty
                // string; a non-string content throws.
                return (JsonNode.Parse(json) as JsonObject)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()?.Trim() ?? "";
            }
        }

        private static string Truncate(string s, int n)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            return s.Length <= n ? s : s.Substring(0, n);
        }

        // Shared: a new HttpClient per request exhausts sockets during a long dictation session.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }
}
