// Stand-in for the model service (an OpenAI-compatible chat-completions API), not a model: every
// reply is computed from its request. A tool named in the last user text (optionally followed by a
// JSON object of arguments) is called; after tool results it answers with them; without tools it
// judges RELATED/UNRELATED by shared words or lists the prompt's lines; audio and images are
// described from their headers.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns
{
    /// <summary>
    /// Handle refuses, in order, a path not ending in /chat/completions (404), a missing or blank
    /// bearer key (401) and an unlisted model (400). The parsed body is queued in Requests once the
    /// key passes. Answer then gives either text or one tool call, sent as one JSON reply or as an
    /// event stream.
    /// </summary>
    public class ModelServer : StandInServer
    {
        private static readonly string[] Models = { "deepseek-v4-pro", "deepseek-v4-flash", "deepseek-v4-flash-vision-exp" };
        private int _calls;

        public ModelServer(int port = 0) : base(port) { }

        /// <summary>Every request body received, in order.</summary>
        public readonly ConcurrentQueue<JsonObject> Requests = new ConcurrentQueue<JsonObject>();

        protected override void Handle(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            if (!request.Url.AbsolutePath.EndsWith("/chat/completions"))
            {
                Reply(response, 404, Error("Not found: " + request.Url.AbsolutePath));
                return;
            }
            string auth = request.Headers["Authorization"] ?? "";
            // Any non-blank key is accepted; nothing checks it against real keys.
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
            {
                Reply(response, 401, Error("Authentication failed: no API key."));
                return;
            }
            var req = JsonNode.Parse(body) as JsonObject ?? throw new InvalidDataException("The body is not a JSON object.");
            Requests.Enqueue(req);
            string model = (string)req["model"] ?? "";
            if (!Models.Contains(model))
            {
                Reply(response, 400, Error("Model Not Exist: " + model));
                return;
            }

            var messages = req["messages"] as JsonArray ?? new JsonArray();
            var tools = (req["tools"] as JsonArray ?? new JsonArray()).Select(t => (string)t["function"]?["name"]).ToList();
            var (text, call, why) = Answer(messages, tools);
            string id = "call_" + Interlocked.Increment(ref _calls);
            string reasoning = $"The request holds {messages.Count} messages and {tools.Count} tools; {why}.";
            // Token counts are a quarter of the character count, not a tokenizer's. A
            // 400-character body gives 100 prompt tokens, and a 20-character answer gives 20 / 4 +
            // 1 = 6 completion tokens.
            var usage = new JsonObject
            {
                ["prompt_tokens"] = body.Length / 4,
                ["completion_tokens"] = (text ?? call?.args ?? "").Length / 4 + 1,
            };
            usage["total_tokens"] = (int)usage["prompt_tokens"] + (int)usage["completion_tokens"];

            if ((bool?)req["stream"] == true)
                Stream(response, model, reasoning, text, call == null ? null : ToolCall(id, call.Value), usage);
            else
            {
                var message = new JsonObject { ["role"] = "assistant", ["content"] = text, ["reasoning_content"] = reasoning };
                if (call != null) message["tool_calls"] = new JsonArray(ToolCall(id, call.Value));
                Reply(response, 200, new JsonObject
                {
                    ["id"] = id, ["object"] = "chat.completion", ["model"] = model,
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0, ["message"] = message, ["finish_reason"] = call != null ? "tool_calls" : "stop",
                    }),
                    ["usage"] = usage,
                });
            }
        }

        private static JsonObject Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } };

        private static JsonObject ToolCall(string id, (string name, string args) call) => new JsonObject
        {
            ["id"] = id, ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = call.name, ["arguments"] = call.args },
        };

        /// <summary>
        /// All chunks are built first and written in a single write rather than sent as they are
        /// produced. Text or tool arguments are always split into exactly two halves.
        /// </summary>
        private static void Stream(HttpListenerResponse response, string model, string reasoning, string text, JsonObject call, JsonObject usage)
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            var chunks = new List<JsonNode> { Delta(new JsonObject { ["role"] = "assistant", ["reasoning_content"] = reasoning }) };
            if (call != null)
            {
                string args = (string)call["function"]["arguments"];
                call["function"]["arguments"] = args.Substring(0, args.Length / 2);
                chunks.Add(Delta(new JsonObject { ["tool_calls"] = new JsonArray(Indexed(call)) }));
                chunks.Add(Delta(new JsonObject { ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = args.Substring(args.Length / 2) },
                }) }));
            }
            else
            {
                chunks.Add(Delta(new JsonObject { ["content"] = text.Substring(0, text.Length / 2) }));
                chunks.Add(Delta(new JsonObject { ["content"] = text.Substring(text.Length / 2) }));
            }
            chunks.Add(new JsonObject
            {
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = call != null ? "tool_calls" : "stop" }),
            });
            chunks.Add(new JsonObject { ["model"] = model, ["choices"] = new JsonArray(), ["usage"] = usage });
            var sb = new StringBuilder();
            foreach (JsonNode c in chunks) sb.Append("data: ").Append(c.ToJsonString()).Append("\n\n");
            sb.Append("data: [DONE]\n\n");
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static JsonObject Indexed(JsonObject call)
        {
            call["index"] = 0;
            return call;
        }

        private static JsonObject Delta(JsonObject delta) =>
            new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta }) };

        private static (string text, (string name, string args)? call, string why) Answer(JsonArray messages, List<string> tools)
        {
            var last = messages.LastOrDefault() as JsonObject ?? new JsonObject();
            if ((string)last["role"] == "tool")
            {
                var lines = new List<string>();
                // Tool results are listed, not composed into an answer. Each trailing tool message
                // is clipped to 1500 characters and labelled with the name of the call whose id it
                // matches.
                for (int i = messages.Count - 1; i >= 0 && (string)messages[i]["role"] == "tool"; i--)
                    lines.Insert(0, ToolName(messages, (string)messages[i]["tool_call_id"]) + ": " + Clip((string)messages[i]["content"] ?? "", 1500));
                return ("Results:\n" + string.Join("\n", lines), null, "answering from the tool results");
            }

            string prompt = Text(last["content"]);
            var notes = Media(last["content"]);
            if (tools.Count == 0)
            {
                if (notes.Count > 0) return (string.Join("\n", notes), null, "describing the media");
                return (prompt.Contains("RELATED or UNRELATED") ? Judge(prompt) : Summary(prompt), null, "answering the prompt");
            }

            var named = tools.Select(t => (t, at: Regex.Match(prompt, @"\b" + Regex.Escape(t) + @"\b")))
                .Where(x => x.at.Success).OrderBy(x => x.at.Index).FirstOrDefault();
            if (named.t != null)
            {
                string rest = prompt.Substring(named.at.Index + named.t.Length).TrimStart();
                return (null, (named.t, rest.StartsWith("{") ? JsonObjectPrefix(rest) : "{}"), "calling " + named.t);
            }
            notes.Insert(0, "No tool was named. You asked: " + Clip(prompt, 200));
            return (string.Join("\n", notes), null, "answering in text");
        }

        private static string ToolName(JsonArray messages, string callId) =>
            messages.OfType<JsonObject>().SelectMany(m => m["tool_calls"] as JsonArray ?? new JsonArray())
                .Where(c => (string)c["id"] == callId).Select(c => (string)c["function"]["name"]).FirstOrDefault() ?? callId;

        private static string Text(JsonNode content) => content is JsonArray parts
            ? string.Join("\n", parts.Where(p => (string)p["type"] == "text").Select(p => (string)p["text"]))
            : (string)content ?? "";

        // Images reported by size, audio by its WAV header.
        private static List<string> Media(JsonNode content)
        {
            var notes = new List<string>();
            foreach (JsonNode part in content as JsonArray ?? new JsonArray())
            {
                if ((string)part["type"] == "image_url")
                {
                    string url = (string)part["image_url"]["url"];
                    byte[] b = Convert.FromBase64String(url.Substring(url.IndexOf(',') + 1));
                    bool png = b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
                    notes.Add(png ? $"Image: {b.Length} bytes, {BigEndian(b, 16)}x{BigEndian(b, 20)} PNG." : $"Image: {b.Length} bytes.");
                }
                else if ((string)part["type"] == "input_audio")
                {
                    byte[] w = Convert.FromBase64String((string)part["input_audio"]["data"]);
                    if (w.Length < 44 || Encoding.ASCII.GetString(w, 8, 4) != "WAVE") throw new InvalidDataException("The audio is not a WAV file.");
                    int channels = BitConverter.ToInt16(w, 22), rate = BitConverter.ToInt32(w, 24), bits = BitConverter.ToInt16(w, 34);
                    // The samples are taken to start right after a 44-byte header. For example,
                    // 32,044 bytes of 16,000 Hz mono 16-bit audio give 32,000 / (16,000 × 1 × 16 /
                    // 8) = 1.0 seconds.
                    double seconds = (w.Length - 44) / (double)(rate * channels * bits / 8);
                    notes.Add($"Dictated {seconds:0.0} seconds of {rate} Hz audio.");
                }
            }
            return notes;
        }

        private static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        // RELATED when the new question shares a word of four or more letters with an earlier one.
        private static string Judge(string prompt)
        {
            var m = Regex.Match(prompt, @"Previous questions:\n(.*?)\n\nNew question: (.*)$", RegexOptions.Singleline);
            var shared = Words(m.Groups[2].Value).Intersect(Words(m.Groups[1].Value)).ToList();
            return shared.Count > 0
                ? "RELATED | It shares " + string.Join(", ", shared.Take(3)) + " with the earlier questions."
                : "UNRELATED | It shares no words with the earlier questions.";
        }

        private static IEnumerable<string> Words(string s) =>
            Regex.Matches(s.ToLowerInvariant(), @"[a-z0-9]{4,}").Select(w => w.Value).Distinct();

        // The lines after the instructions, listed.
        private static string Summary(string prompt)
        {
            int body = prompt.IndexOf("\n\n");
            var lines = (body >= 0 ? prompt.Substring(body + 2) : prompt).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join("\n", lines.Take(8).Select(l => "- " + Clip(l, 120)));
        }

        private static string JsonObjectPrefix(string s)
        {
            int depth = 0;
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quoted) { if (c == '\\') i++; else if (c == '"') quoted = false; }
                else if (c == '"') quoted = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return s.Substring(0, i + 1);
            }
            return "{}";
        }

        private static string Clip(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "...";
    }
}
