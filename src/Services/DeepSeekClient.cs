using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services
{
    public class DeepSeekClient
    {
        /// <summary>
        /// Used only by the third tier, after the primary and backup keys failed against the
        /// configured URL.
        /// </summary>
        private const string ProxyFallbackUrl = "https://api.relay-proxy.example/v1/chat/completions";
        private readonly Config _cfg;

        // Shared client with a 5 minute timeout.
        private static readonly object HttpLock = new object();
        /// <summary>
        /// The field is replaced by ResetHttp under HttpLock, but request paths read it without the
        /// lock.
        /// </summary>
        private static HttpClient Http = CreateHttp();

        private static HttpClient CreateHttp() =>
            new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>Dispose and rebuild the pooled HTTP client so the next request gets a fresh
        /// connection instead of reusing a stale one.</summary>
        private static void ResetHttp()
        {
            try
            {
                lock (HttpLock)
                {
                    // Dispose errors are ignored so a new client is always created.
                    try { Http.Dispose(); } catch { }
                    Http = CreateHttp();
                }
                AddinLog.Info("HTTP client pool reset after all tiers failed.");
            }
            catch { /* ignore cleanup errors */ }
        }

        public DeepSeekClient(Config cfg) => _cfg = cfg;

        /// <summary>Appended to the system prompt that Send builds (the active skills' section).</summary>
        public string SystemExtra { get; set; }

        // One attempt to a full chat-completions URL with a given bearer. Throws on
        // network failure; returns (status, body) otherwise (4xx/5xx are NOT thrown).
        // The JSON body is always sent as UTF-8.
        private (int status, string text) SendHttp(string url, string apiKey, string requestBody, CancellationToken cancel)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var resp = Http.SendAsync(request, cancel).GetAwaiter().GetResult();
            var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return ((int)resp.StatusCode, text);
        }

        /// <summary>Sends an OpenAI-format request with stream=true and assembles the accumulated response.
        /// Reasoning/thinking tokens from the model are forwarded to the optional onReasoning callback.
        /// The caller (TrySend/anywhere) receives the same synthesized JSON shape as a non-streaming
        /// response: { choices: [{ message: {...}, finish_reason: "..." }], usage: { ... } }.</summary>
        private (int status, string text) SendHttpStream(string url, string apiKey, string requestBody,
            Action<string> onReasoning, CancellationToken cancel)
        {
            // A body that does not parse as an object is replaced by an empty object, which then
            // carries only the stream flags.
            var body = JsonNode.Parse(requestBody) as JsonObject ?? new JsonObject();
            body["stream"] = true;
            body["stream_options"] = new JsonObject { ["include_usage"] = true };

            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // ResponseHeadersRead lets the body be read line by line as it arrives instead of
            // buffered whole.
            var resp = Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)
                           .GetAwaiter().GetResult();

            int status = (int)resp.StatusCode;
            // Error bodies are returned raw for ParseResponse to turn into an error object; the
            // SSE parser only runs on success codes.
            if (status >= 400)
            {
                var err = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return (status, err);
            }

            // Accumulators
            var finalContent = new StringBuilder();
            var finalToolCalls = new List<ToolAcc>();
            string finalFinish = null;
            JsonObject finalUsage = null;

            // The client's timeout covers only the headers here, so the reads get it too; a stalled
            // read ends at the user's cancel or at the timeout.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                timeout.CancelAfter(Http.Timeout);
                string line;
                while ((line = reader.ReadLineAsync(timeout.Token).AsTask().GetAwaiter().GetResult()) != null)
                {
                    if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
                    if (string.IsNullOrEmpty(line)) continue;
                    if (!line.StartsWith("data:")) continue;
                    var payload = line.Substring("data:".Length).Trim();
                    // "[DONE]" ends reading even if the server keeps the connection open; anything
                    // after it is ignored.
                    if (payload == "[DONE]") break;
                    JsonObject chunk;
                    // A malformed data line is skipped instead of aborting the whole reply.
                    try { chunk = JsonNode.Parse(payload) as JsonObject; }
                    catch { continue; }
                    if (chunk == null) continue;

                    // A later usage object replaces an earlier one; the last one seen is kept.
                    if (chunk["usage"] is JsonObject u) finalUsage = (JsonObject)u.DeepClone();

                    var choices = chunk["choices"] as JsonArray;
                    if (choices == null || choices.Count == 0) continue;
                    var ch = choices[0] as JsonObject;
                    var fr = ch?["finish_reason"]?.GetValue<string>();
                    // Only a non-empty finish_reason overwrites the stored one, so intermediate
                    // chunks with a null reason do not erase it.
                    if (!string.IsNullOrEmpty(fr)) finalFinish = fr;

                    // Delta object (partial output for the current chunk)
                    var delta = ch?["delta"] as JsonObject;
                    if (delta == null) continue;

                    // Reasoning / thinking (may be a separate field)
                    var rstr = delta["reasoning_content"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(rstr))
                    {
                        // Exceptions from the callback are swallowed so a UI fault cannot break
                        // the stream.
                        try { onReasoning?.Invoke(rstr); } catch { }
                    }

                    // Normal text content
                    var cstr = delta["content"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(cstr)) finalContent.Append(cstr);

                    // Tool calls (OpenAI streaming: index + incremental function.arguments)
                    var tcs = delta["tool_calls"] as JsonArray;
                    if (tcs != null)
                    {
                        foreach (var tc in tcs)
                        {
                            if (!(tc is JsonObject tcj)) continue;
                            // The chunk's index picks the accumulator slot; a missing index is
                            // treated as 0, and the list is padded with empty accumulators so a
                            // later index can arrive before an earlier one.
                            int idx = (int)(tcj["index"]?.GetValue<double>() ?? 0);
                            while (finalToolCalls.Count <= idx) finalToolCalls.Add(new ToolAcc());
                            var acc = finalToolCalls[idx];
                            var tid = tcj["id"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(tid)) acc.Id = tid;
                            if (tcj["function"] is JsonObject fnj)
                            {
                                var nm = fnj["name"]?.GetValue<string>();
                                if (!string.IsNullOrEmpty(nm)) acc.Name = nm;
                                var argPiece = fnj["arguments"]?.GetValue<string>();
                                if (!string.IsNullOrEmpty(argPiece)) acc.Args.Append(argPiece);
                            }
                        }
                    }
                }
            }

            // Synthesize the same OpenAI shape as a non-streaming response
            var msg = new JsonObject();
            if (finalContent.Length > 0) msg["content"] = finalContent.ToString();

            var toolCalls = new JsonArray();
            foreach (var t in finalToolCalls)
            {
                // Slots that never received a function name are dropped, including padding slots
                // created for a skipped index.
                if (string.IsNullOrEmpty(t.Name)) continue;
                toolCalls.Add(new JsonObject
                {
                    ["id"] = t.Id ?? "",
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = t.Name,
                        ["arguments"] = t.Args.Length > 0 ? t.Args.ToString() : "{}"
                    }
                });
            }
            if (toolCalls.Count > 0) msg["tool_calls"] = toolCalls;

            var synthetic = new JsonObject
            {
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["message"] = msg,
                    ["finish_reason"] = finalFinish ?? "stop"
                }),
                ["model"] = "",
                ["usage"] = finalUsage ?? new JsonObject { ["total_tokens"] = 0 }
            };
            return (status, synthetic.ToJsonString());
        }

        // Last-resort relay through the proxy. Authenticates with the license key when
        // present, otherwise with the given fallback key, and sends the machine id.
        private (int status, string text) SendViaProxy(string requestBody, string fallbackApiKey, CancellationToken cancel)
        {
            // A non-empty license key takes priority over the fallback key; with neither, an
            // empty bearer is sent.
            var bearer = string.IsNullOrEmpty(_cfg.LicenseKey) ? fallbackApiKey ?? "" : _cfg.LicenseKey;
            using var request = new HttpRequestMessage(HttpMethod.Post, _cfg.ProxyUrl ?? ProxyFallbackUrl);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            request.Headers.TryAddWithoutValidation("X-Machine-Id", TrialService.GetMachineIdPublic());
            request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            var resp = Http.SendAsync(request, cancel).GetAwaiter().GetResult();
            var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return ((int)resp.StatusCode, text);
        }

        // Anthropic-format messages → OpenAI-format messages
        // Key differences:
        //   System: separate param → prepended as {role:"system", content:"..."}
        //   Tool results: role:"user" with content:[{type:"tool_result"}] → {role:"tool", tool_call_id:"..."}
        //   Tool calls: content:[{type:"tool_use"}] → {role:"assistant", tool_calls:[...]}
        private static JsonArray BuildOpenAIMessages(JsonArray anthropicMessages, string systemText)
        {
            var arr = new JsonArray();
            if (!string.IsNullOrEmpty(systemText))
                arr.Add(new JsonObject { ["role"] = "system", ["content"] = systemText });

            foreach (var m in anthropicMessages)
            {
                if (m is not JsonObject msg) continue;
                var role = msg["role"]?.GetValue<string>() ?? "";
                var content = msg["content"];

                // A plain-string content is passed through with its role unchanged, whatever that
                // role is; roles other than user and assistant are kept only in this form.
                if (content is JsonValue str) { arr.Add(new JsonObject { ["role"] = role, ["content"] = str.GetValue<string>() ?? "" }); continue; }
                // Array content for any role other than user or assistant produces no output
                // message.
                if (content is not JsonArray blocks) continue;

                if (role == "user")
                {
                    // User messages may contain: text blocks, image blocks, and/or tool_result blocks.
                    // Tool results are user-role in Anthropic format but must be role:"tool" in OpenAI format.
                    var texts = new List<string>();
                    var images = new List<JsonObject>();
                    foreach (var b in blocks)
                    {
                        if (b is not JsonObject bj) continue;
                        var t = bj["type"]?.GetValue<string>() ?? "";
                        switch (t)
                        {
                            case "text":
                                texts.Add(bj["text"]?.GetValue<string>() ?? "");
                                break;
                            case "image":
                                images.Add(new JsonObject
                                {
                                    ["type"] = "image_url",
                                    ["image_url"] = new JsonObject
                                    {
                                        ["url"] = "data:" + (bj["source"]?["media_type"]?.GetValue<string>() ?? "image/png")
                                            + ";base64," + (bj["source"]?["data"]?.GetValue<string>() ?? "")
                                    }
                                });
                                break;
                            case "tool_result":
                                // Tool results: emit as OpenAI tool messages (interleaved with user content)
                                arr.Add(new JsonObject
                                {
                                    ["role"] = "tool",
                                    ["tool_call_id"] = bj["tool_use_id"]?.GetValue<string>() ?? "",
                                    ["content"] = bj["content"]?.GetValue<string>() ?? ""
                                });
                                break;
                        }
                    }

                    // If we have text and/or images, emit them as a single user message.
                    // When images are present we must use content array format for vision.
                    if (texts.Count > 0 || images.Count > 0)
                    {
                        // With no images, text blocks are joined with newlines into one string;
                        // with images, each text block stays a separate part, followed by all
                        // images.
                        if (images.Count > 0)
                        {
                            // Vision message: content array with text + image_url blocks
                            var contentArr = new JsonArray();
                            foreach (var t in texts)
                                contentArr.Add(new JsonObject { ["type"] = "text", ["text"] = t });
                            foreach (var img in images)
                                contentArr.Add(img);
                            arr.Add(new JsonObject { ["role"] = "user", ["content"] = contentArr });
                        }
                        else
                        {
                            // No images — keep the existing simple text format
                            arr.Add(new JsonObject { ["role"] = "user", ["content"] = string.Join("\n", texts) });
                        }
                    }
                }
                else if (role == "assistant")
                {
                    // Assistant messages: text + tool_use blocks → content + tool_calls
                    var texts = new List<string>();
                    var toolCalls = new JsonArray();
                    foreach (var b in blocks)
                    {
                        if (b is not JsonObject bj) continue;
                        var t = bj["type"]?.GetValue<string>() ?? "";
                        switch (t)
                        {
                            case "text":
                                texts.Add(bj["text"]?.GetValue<string>() ?? "");
                                break;
                            case "tool_use":
                                toolCalls.Add(new JsonObject
                                {
                                    ["id"] = bj["id"]?.GetValue<string>() ?? "",
                                    ["type"] = "function",
                                    ["function"] = new JsonObject
                                    {
                                        ["name"] = bj["name"]?.GetValue<string>() ?? "",
                                        ["arguments"] = (bj["input"] as JsonObject)?.ToJsonString() ?? "{}"
                                    }
                                });
                                break;
                            // other block types (e.g. thinking) are dropped
                        }
                    }
                    // The assistant message is emitted even when it has neither text nor tool
                    // calls, for example when it held only thinking blocks.
                    var oaiMsg = new JsonObject { ["role"] = "assistant" };
                    if (texts.Count > 0) oaiMsg["content"] = string.Join("\n", texts);
                    if (toolCalls.Count > 0) oaiMsg["tool_calls"] = toolCalls;
                    arr.Add(oaiMsg);
                }
            }
            return arr;
        }

        // Detects whether a set of (Anthropic-shape) messages contains at least one image
        // content block. Used to route vision requests to a multimodal OpenAI model.
        private static bool ContainsImage(JsonArray messages)
        {
            if (messages == null) return false;
            foreach (var m in messages)
            {
                if (m is not JsonObject mj) continue;
                if (mj["content"] is not JsonArray blocks) continue;
                foreach (var b in blocks)
                {
                    if (b is not JsonObject bj) continue;
                    // Only top-level content blocks are checked; images nested inside tool_result
                    // content are not detected.
                    if (bj["type"]?.GetValue<string>() == "image") return true;
                }
            }
            return false;
        }

        // Anthropic tools → OpenAI tools
        private static JsonArray BuildOpenAITools(JsonArray anthropicTools)
        {
            var arr = new JsonArray();
            if (anthropicTools == null) return arr;
            foreach (var t in anthropicTools)
            {
                if (t is not JsonObject tj) continue;
                var schema = tj["input_schema"] as JsonObject;
                arr.Add(new JsonObject
                {
                    ["type"] = "function",
                    ["function"] = new JsonObject
                    {
                        ["name"] = tj["name"]?.GetValue<string>() ?? "",
                        ["description"] = tj["description"]?.GetValue<string>() ?? "",
                        ["parameters"] = schema?.DeepClone() ?? new JsonObject()
                    }
                });
            }
            return arr;
        }

        // OpenAI response → Anthropic-shaped response
        private static JsonObject ParseOpenAIResponse(JsonObject data)
        {
            var choices = data["choices"] as JsonArray;
            // An empty choices array makes the indexer throw rather than return null.
            var first = choices?[0] as JsonObject;
            if (first == null) return Error("No choices in response");

            var msg = first["message"] as JsonObject;
            var finish = first["finish_reason"]?.GetValue<string>() ?? "stop";
            var content = new JsonArray();

            var text = msg?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(text))
                content.Add(new JsonObject { ["type"] = "text", ["text"] = text });

            // Tool calls
            var toolCalls = msg?["tool_calls"] as JsonArray;
            if (toolCalls != null)
            {
                foreach (var tc in toolCalls)
                {
                    if (tc is not JsonObject tcj) continue;
                    var fn = tcj["function"] as JsonObject;
                    var argsStr = fn?["arguments"]?.GetValue<string>() ?? "{}";
                    JsonObject args;
                    // Arguments that are not a JSON object, or fail to parse, become an empty
                    // input so one bad tool call does not sink the reply.
                    try { args = JsonNode.Parse(argsStr) as JsonObject ?? new(); }
                    catch { args = new(); }
                    content.Add(new JsonObject
                    {
                        ["type"] = "tool_use",
                        ["id"] = tcj["id"]?.GetValue<string>() ?? "",
                        ["name"] = fn?["name"]?.GetValue<string>() ?? "",
                        ["input"] = args
                    });
                }
            }

            // Unknown finish reasons, for example "content_filter", are reported as end_turn.
            var stopReason = finish switch { "tool_calls" => "tool_use", "stop" => "end_turn", "length" => "max_tokens", _ => "end_turn" };

            return new JsonObject
            {
                ["type"] = "message",
                ["content"] = content,
                ["stop_reason"] = stopReason,
                ["model"] = data["model"]?.GetValue<string>() ?? "",
                ["reasoning"] = msg?["reasoning_content"]?.GetValue<string>() ?? "",
                ["usage"] = data["usage"]?.DeepClone() ?? new JsonObject { ["total_tokens"] = 0 }
            };
        }

        public JsonObject Send(JsonArray messages, JsonArray tools, bool writeMode, CancellationToken cancel = default, Action<string> onReasoning = null)
        {
            var systemText = ToolSchemas.SystemPrompt + SystemExtra + (writeMode
                ? ToolSchemas.WritePromptSuffix
                : ToolSchemas.WritePromptReadMode);

            var oaiMessages = BuildOpenAIMessages(messages, systemText);
            var oaiTools = BuildOpenAITools(tools);

            // Peak hours get a smaller token budget. See Config.IsPeakHourNow.
            bool peakNow = Config.IsPeakHourNow;

            // Requests carrying an image go to the multimodal model. Otherwise write mode
            // uses the configured model and read mode uses Flash.
            bool hasImages = ContainsImage(messages);
            // Image detection runs on the Anthropic-shape input, since image blocks no longer have
            // type "image" after conversion.
            string primaryModel = hasImages
                ? Config.DefaultVisionModel
                : (writeMode ? _cfg.Model : Config.DefaultReadModel);

            var reqObj = new JsonObject
            {
                ["model"] = primaryModel,
                ["max_tokens"] = peakNow ? Config.PeakMaxTokens : Config.MaxTokens,
                ["messages"] = oaiMessages
            };
            // Low reasoning effort in read mode or at peak hours, but never on vision
            // turns: the vision model rejects reasoning_effort=low.
            if ((!writeMode || peakNow) && !hasImages) reqObj["reasoning_effort"] = "low";
            if (oaiTools.Count > 0) reqObj["tools"] = oaiTools;
            var body = reqObj.ToJsonString();

            // A missing or embedded secret is replaced by the online key when one is available.
            var apiKey = (string.IsNullOrEmpty(_cfg.AuthSecret) || _cfg.ApiKeyFromEmbedded)
                ? (TrialService.OnlineApiKey ?? _cfg.AuthSecret)
                : _cfg.AuthSecret;
            var backupKey = ApiKeyStore.GetBackupKey();

            // 3-tier fallback
            var result = TrySend("primary", body, _cfg.ChatCompletionsUrl, apiKey, cancel, onReasoning);
            if (result != null) return result;

            // The backup tier is skipped when it would just repeat the primary call with the same
            // key.
            if (!string.IsNullOrEmpty(backupKey) && backupKey != apiKey)
            {
                var backupResult = TrySend("backup", body, _cfg.ChatCompletionsUrl, backupKey, cancel, onReasoning);
                if (backupResult != null) return backupResult;
            }

            // Tier 3: relay through the proxy. Connection errors are caught here so they
            // end up in the all-tiers-failed path below.
            var sw = Stopwatch.StartNew();
            try
            {
                // The proxy uses the backup key as its fallback bearer when one exists;
                // SendViaProxy prefers the license key over both.
                var relayKey = backupKey ?? apiKey;
                // The proxy is always called without streaming, so onReasoning gets nothing on
                // this tier.
                var (proxyStatus, proxyText) = SendViaProxy(body, relayKey, cancel);
                var proxyResult = ParseResponse(proxyStatus, proxyText);
                if (proxyResult != null && proxyResult["type"]?.GetValue<string>() != "error")
                {
                    AddinLog.Info($"tier=proxy ok status={proxyStatus} in {sw.ElapsedMilliseconds}ms");
                    return proxyResult;
                }
                AddinLog.Error($"tier=proxy failed status={proxyStatus} in {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                AddinLog.Error($"tier=proxy connection error: {ex.Message}");
            }

            // All three tiers failed — reset HTTP pool so the next user message starts
            // fresh, and give the user a clear message.
            ResetHttp();
            AddinLog.Error("All tiers failed — primary, backup, and proxy.");

            return Error("The AI service is temporarily unreachable. Check your internet connection, then resend this message.");
        }

        // Tries one tier. Returns parsed response on success, null on any failure
        // (network error, 4xx/5xx, non-JSON). Logs details to AddinLog.
        // When onReasoning != null, uses streaming transport (SSE lines forwarded to the
        // callback) and returns a synthesized non-streaming-shaped JSON object. This gives
        // the user live feedback on the model's reasoning before the final answer.
        private JsonObject TrySend(string tier, string bodyJson, string url, string apiKey, CancellationToken cancel, Action<string> onReasoning = null)
        {
            // Time the call so logs reveal per-tier latency.
            var sw = Stopwatch.StartNew();
            try
            {
                (int status, string text) r = (onReasoning == null)
                    ? SendHttp(url, apiKey, bodyJson, cancel)
                    : SendHttpStream(url, apiKey, bodyJson, onReasoning, cancel);
                // A 429 is handled before parsing so a rate-limited tier is logged as such, not as
                // a generic failure.
                if (r.status == 429)
                {
                    // Rate-limited: give up on this tier and let the caller move on to the next one.
                    AddinLog.Info($"tier={tier} rate-limited (429) in {sw.ElapsedMilliseconds}ms");
                    return null;
                }
                var parsed = ParseResponse(r.status, r.text);
                // ParseResponse returns an error object rather than null for HTTP or JSON
                // failures, so the type check is what turns those into a null fall-through.
                if (parsed != null && parsed["type"]?.GetValue<string>() != "error")
                {
                    AddinLog.Info($"tier={tier} ok status={r.status} in {sw.ElapsedMilliseconds}ms");
                    return parsed;
                }
                AddinLog.Error($"tier={tier} failed status={r.status} in {sw.ElapsedMilliseconds}ms: {Truncate(r.text, 200)}");
                return null;
            }
            catch (HttpRequestException hex)
            {
                AddinLog.Error($"tier={tier} connection error in {sw.ElapsedMilliseconds}ms: {hex.Message}");
                return null;
            }
            // Honor the user's cancel; a timeout fails this tier like any other error.
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                AddinLog.Error($"tier={tier} unexpected error in {sw.ElapsedMilliseconds}ms: {ex.Message}");
                return null;
            }
        }

        private static JsonObject ParseResponse(int status, string text)
        {
            JsonObject data;
            try { data = JsonNode.Parse(text) as JsonObject; }
            catch { data = null; }
            // Bodies that are not JSON are cut to 1500 characters in the error message.
            if (data == null) return Error($"HTTP {status} non-JSON response: {Truncate(text, 1500)}");
            // The server's error message is preferred; the whole body is used when it has none.
            if (status >= 400) return Error($"HTTP {status}: {data["error"]?["message"]?.GetValue<string>() ?? text}");
            return ParseOpenAIResponse(data);
        }

        /// <summary>Plain text-in / text-out completion on the primary endpoint.
        /// No tools, no images, low reasoning effort. Returns null on any failure.</summary>
        public string SimpleText(string prompt, int maxTokens,
                                 CancellationToken cancel = default,
                                 string model = null)
        {
            // Without credentials no request is made.
            if (!_cfg.HasAuth) return null;

            var body = new JsonObject
            {
                ["model"] = model ?? _cfg.Model,
                ["max_tokens"] = maxTokens,
                ["reasoning_effort"] = "low",
                ["messages"] = new JsonArray(
                    new JsonObject { ["role"] = "user", ["content"] = prompt })
            };
            string bodyJson = body.ToJsonString();

            try
            {
                // Only the stored secret is used here, with no online key substitution and no
                // fallback tiers.
                var (status, text) = SendHttp(_cfg.ChatCompletionsUrl, _cfg.AuthSecret, bodyJson, cancel);
                JsonObject data = JsonNode.Parse(text) as JsonObject;
                if (data == null) return null;
                // An error body lacks choices and yields null, the same as any failure.
                return data["choices"]?[0]?["message"]?["content"]?.GetValue<string>();
            }
            catch { return null; }
        }

        private static JsonObject Error(string msg) => new()
        {
            ["type"] = "error",
            ["error"] = new JsonObject { ["message"] = msg }
        };

        /// <summary>
        /// Cuts to the first n characters; null or empty input gives "".
        /// </summary>
        private static string Truncate(string s, int n) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n));

        /// <summary>Accumulator for tool_calls chunks in streaming SSE responses.</summary>
        private sealed class ToolAcc
        {
            public string Id;
            public string Name;
            public readonly StringBuilder Args = new StringBuilder();
        }
    }
}
