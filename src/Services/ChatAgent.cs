using System.Text.Json.Nodes;

namespace SELTERO.Addin.Services;

/// <summary>
/// The conversation and its agent loop, with no WPF in it: a question goes to the model with the
/// tools; each tool call runs on Revit's thread through RevitApiHandler and its result goes back,
/// until the model answers. Also keeps chats as sessions and decides when to suggest a new chat.
/// </summary>
public class ChatAgent
{
    private readonly Config _cfg;
    private readonly RevitApiHandler _api;
    private readonly DeepSeekClient _client;
    private int _suggestAgainAt;

    public ChatAgent(Config cfg, RevitApiHandler api)
    {
        _cfg = cfg;
        _api = api;
        _client = new DeepSeekClient(cfg);
    }

    /// <summary>The conversation in the form DeepSeekClient.Send takes.</summary>
    public JsonArray Messages { get; set; } = new JsonArray();
    public ChatSession Session { get; private set; } = NewSession();
    public bool WriteMode { get; set; }

    /// <summary>Asked before a write tool runs while write mode is off: (tool, input) -> allowed.</summary>
    public Func<string, JsonObject, bool>? ConfirmWrite;
    public Action<string>? OnReasoning;
    /// <summary>Told of each tool call: (tool, input, result).</summary>
    public Action<string, JsonObject, JsonObject>? OnToolResult;

    /// <summary>
    /// Runs one question (text plus attachment blocks) to the model's answer. A failed or
    /// cancelled request leaves the conversation as it was and throws with the error text.
    /// </summary>
    public string Ask(JsonArray blocks, CancellationToken cancel)
    {
        if (TrialService.IsTrialMode() && UsageTracker.IsTrialLimitReached)
            throw new InvalidOperationException(
                $"The trial allows {UsageTracker.DailyQuestionLimit} questions a day. Activate a license or ask again tomorrow.");
        int before = Messages.Count;
        UsageTracker.RecordQuestion();
        var question = new JsonObject { ["role"] = "user", ["content"] = blocks };
        string text = ContextAdvisor.UserText(question);
        Session.Title ??= ContextAdvisor.Clip(text.Length > 0 ? text : "Chat", 60);
        Messages.Add(question);
        var answer = new List<string>();
        try
        {
            // The model is asked for its categories only when a skill is active.
            List<string> skills = SkillCatalog.ValidKeys(_cfg.Skills);
            _client.SystemExtra = skills.Count == 0 ? "" : SkillCatalog.Section(skills, _api.PresentCategories(), SkillMemory.Load());
            while (true)
            {
                JsonObject reply = _client.Send(Messages, ToolSchemas.BuildTools(WriteMode), WriteMode, cancel, OnReasoning);
                if (reply["type"]?.GetValue<string>() == "error")
                    throw new InvalidOperationException(reply["error"]?["message"]?.GetValue<string>() ?? "The AI service failed.");
                var content = (JsonArray)reply["content"]!.DeepClone();
                var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
                string reasoning = reply["reasoning"]?.GetValue<string>() ?? "";
                if (reasoning.Length > 0) message["reasoning_content"] = reasoning;
                Messages.Add(message);
                UsageTracker.AddTokens(JsonUtil.Int(reply["usage"] as JsonObject, "total_tokens", 0));

                var results = new JsonArray();
                foreach (JsonObject block in content.OfType<JsonObject>())
                {
                    string type = block["type"]?.GetValue<string>() ?? "";
                    if (type == "text") answer.Add(block["text"]?.GetValue<string>() ?? "");
                    if (type != "tool_use") continue;
                    string name = block["name"]?.GetValue<string>() ?? "";
                    JsonObject input = block["input"] as JsonObject ?? new JsonObject();
                    JsonObject result = !WriteMode && RevitWriters.Map.ContainsKey(name) && ConfirmWrite?.Invoke(name, input) != true
                        ? JsonUtil.Err($"The user declined {name}; nothing was changed.")
                        : _api.RunTool(name, input);
                    OnToolResult?.Invoke(name, input, result);
                    results.Add(new JsonObject
                    {
                        ["type"] = "tool_result",
                        ["tool_use_id"] = block["id"]?.GetValue<string>() ?? "",
                        ["content"] = result.ToJsonString(),
                    });
                }
                if (results.Count == 0) break;
                Messages.Add(new JsonObject { ["role"] = "user", ["content"] = results });
                cancel.ThrowIfCancellationRequested();
            }
        }
        catch
        {
            while (Messages.Count > before) Messages.RemoveAt(Messages.Count - 1);
            throw;
        }
        ChatHistory.Save(_cfg.Model, Messages);
        return string.Join("\n", answer);
    }

    // ---- sessions ----

    private static ChatSession NewSession() => new ChatSession { Id = Guid.NewGuid().ToString("N") };

    /// <summary>Keeps the current conversation in the sessions file, replacing its earlier copy.</summary>
    public void KeepSession()
    {
        if (Messages.Count == 0) return;
        List<ChatSession> all = ChatSessions.Load();
        all.RemoveAll(s => s.Id == Session.Id);
        Session.Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Session.Model = _cfg.Model;
        Session.Messages = (JsonArray)Messages.DeepClone();
        all.Insert(0, Session);
        ChatSessions.Save(all);
    }

    public void NewChat()
    {
        KeepSession();
        Session = NewSession();
        Messages = new JsonArray();
        _suggestAgainAt = 0;
        ChatHistory.Save(_cfg.Model, Messages);
    }

    public void OpenSession(ChatSession session)
    {
        KeepSession();
        Session = session;
        Messages = (JsonArray)session.Messages.DeepClone();
        _suggestAgainAt = 0;
        ChatHistory.Save(_cfg.Model, Messages);
    }

    public static void DeleteSession(string id)
    {
        List<ChatSession> all = ChatSessions.Load();
        all.RemoveAll(s => s.Id == id);
        ChatSessions.Save(all);
    }

    // ---- context advice ----

    /// <summary>Whether to suggest a new chat before this question is sent, and the reason to show.</summary>
    public (bool suggest, string reason) AdviseNewChat(string question)
    {
        if (ChatSession.EstimateTokens(Messages) < ContextAdvisor.MinHistoryTokens) return (false, "");
        int asked = ContextAdvisor.CountQuestions(Messages);
        if (asked < _suggestAgainAt) return (false, "");
        if (asked >= ContextAdvisor.ForceSuggestFromQuestions)
            return (true, $"This chat already holds {asked} questions; a new one answers faster and cheaper.");
        if (asked < ContextAdvisor.SuggestFromQuestions) return (false, "");
        var (verdict, reason) = ContextAdvisor.JudgeRelevance(_client, Messages, question);
        return (verdict == ContextAdvisor.Verdict.Unrelated, reason);
    }

    /// <summary>Declined: no suggestion for the next SuppressQuestions questions.</summary>
    public void DeclineNewChat() =>
        _suggestAgainAt = ContextAdvisor.CountQuestions(Messages) + ContextAdvisor.SuppressQuestions;

    /// <summary>Accepted: the old chat is kept and the new one starts with its summary.</summary>
    public void CompactIntoNewChat()
    {
        string? summary = ContextAdvisor.BuildCompact(_client, Messages, "Revit");
        string title = Session.Title ?? "Chat";
        NewChat();
        Session.Title = NextTitle(title);
        if (summary != null)
            Messages.Add(new JsonObject { ["role"] = "user", ["content"] = ContextAdvisor.SummaryMarker + "\n" + summary });
    }

    /// <summary>"Walls" -> "Walls (2)" -> "Walls (3)".</summary>
    public static string NextTitle(string title) =>
        $"{ContextAdvisor.StripNumSuffix(title)} ({(ContextAdvisor.NumSuffix(title) ?? 1) + 1})";

    // ---- learned notes ----

    /// <summary>Candidate preferences taken from this chat's questions by the model, one per line.</summary>
    public List<string> CandidateNotes()
    {
        var asked = Messages.OfType<JsonObject>().Where(m => m["role"]?.GetValue<string>() == "user")
            .Select(ContextAdvisor.UserText)
            .Where(t => t.Length > 0 && !t.StartsWith(ContextAdvisor.SummaryMarker));
        string prompt = "List the lasting preferences for working in Revit that these requests show, one short line each, nothing else.\n\n"
                        + string.Join("\n", asked.Select(t => ContextAdvisor.Clip(t.Replace('\n', ' '), 200)));
        return (_client.SimpleText(prompt, 400) ?? "").Split('\n')
            .Select(l => l.Trim().TrimStart('-', '*', ' ')).Where(l => l.Length > 0).ToList();
    }
}
