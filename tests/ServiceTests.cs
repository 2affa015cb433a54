/*
 * These tests check the rules that the agent's jobs rely on, each called directly instead of
 * through a whole conversation. They cover Revit tool handlers run by RevitApiHandler.RunTool,
 * file attachments, dictation through the model service, kept chat sessions, the context advisor,
 * custom skills and learned notes, and saved settings. Each test starts from a new TestEnv, and
 * WithModel adds the sample document with wall 1001, its hosted door 1101 and levels. Settings and
 * skills are written to disk and read back through their Load methods to prove they persist.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using SELTERO.Addin.Services;
using Xunit;

namespace SELTERO.Addin.Tests;

/// <summary>The rules the jobs rest on: tools, attachments, dictation, sessions, context advice, skills, settings.</summary>
public class ServiceTests
{
    [Fact]
    public void WriterRulesRefuseAndRollBack()
    {
        var env = new TestEnv().WithModel();
        // A local helper parses the JSON argument text and runs one tool directly, without the
        // agent or the model.
        JsonObject Run(string tool, string args) => env.Api.RunTool(tool, JsonNode.Parse(args).AsObject());

        Assert.Equal("Parameter is read-only: Length", (string)Run("set_element_parameter", "{\"element_id\":1001,\"parameter_name\":\"Length\",\"value\":1}")["error"]);
        Assert.Equal("Revit rejected the value for Unconnected Height",
            (string)Run("set_element_parameter", "{\"element_id\":1001,\"parameter_name\":\"Unconnected Height\",\"value\":\"tall\"}")["error"]);
        // 9.84252 feet is 3 m in Revit's internal units, so the rejected "tall" value must have
        // left the height unchanged.
        Assert.Equal("9.84252", env.Doc.GetElement(new ElementId(1001)).LookupParameter("Unconnected Height").AsDouble().ToString("0.#####"));
        // The element id and the value "0" are both given as strings, and the handler must convert
        // both.
        Assert.True((bool)Run("set_element_parameter", "{\"element_id\":\"1001\",\"parameter_name\":\"Room Bounding\",\"value\":\"0\"}")["ok"]);
        Assert.StartsWith("Unknown units 'yd'", (string)Run("create_box", "{\"length\":1,\"width\":1,\"height\":1,\"units\":\"yd\"}")["error"]);
        Assert.Equal("Unknown tool: paint_walls", (string)Run("paint_walls", "{}")["error"]);

        JsonObject placed = Run("place_family", "{\"type_name\":\"M_Concrete-Rectangular-Column: 450 x 600mm\",\"x\":5,\"y\":5}");
        Assert.Equal("Column", (string)placed["structural_type"]);
        Assert.Equal("Level 1", (string)placed["level"]);
        // Placing a family type must activate its symbol, here type 5001 named in the call.
        Assert.True(((FamilySymbol)env.Doc.GetElement(new ElementId(5001))).IsActive);
        Assert.Equal("Level not found: Roof", (string)Run("place_family", "{\"type_id\":5002,\"x\":0,\"y\":0,\"level_name\":\"Roof\"}")["error"]);
        // Neither the refusals nor the placements may leave a transaction open.
        Assert.False(env.Doc.IsModifiable);
    }

    [Fact]
    public void ReaderRulesCountUnmeasuredFramingAndRefuseUnknownCategories()
    {
        var env = new TestEnv().WithModel();
        JsonObject framing = env.Api.RunTool("get_framing_lengths", new JsonObject());
        // Of three framing members, one has no measurable length, so it is counted apart and the
        // 20 m total comes from the other two.
        Assert.Equal(3, (int)framing["framing_count"]);
        Assert.Equal(1, (int)framing["unmeasured_count"]);
        Assert.Equal(20, (double)framing["total_length_m"], 3);
        Assert.Equal("Category not found: Beams", (string)env.Api.RunTool("get_elements_by_category", new JsonObject { ["category"] = "Beams" })["error"]);
        JsonObject parameters = env.Api.RunTool("get_element_parameters", new JsonObject { ["element_id"] = 1001 });
        Assert.Equal("Level 1", (string)parameters["parameters"].AsArray().First(p => (string)p["name"] == "Base Constraint")["value"]);
    }

    [Fact]
    public void SelectionIsSummarisedOnRevitsThread()
    {
        var env = new TestEnv().WithModel();
        // An empty selection gives no text and a count of zero.
        Assert.Equal((null, 0), env.Api.SummarizeSelection());

        env.UiDoc.Selection.SetElementIds(new[] { new ElementId(1001), new ElementId(1101) });
        var (text, count) = env.Api.SummarizeSelection();
        Assert.Equal(2, count);
        Assert.Contains("(2 total)", text);
        Assert.Contains("By category: Doors: 1, Walls: 1", text);
        // Each line lists the id, category and type name, followed by the element's Comments and
        // Mark values.
        Assert.Contains("1001 | Walls | Generic - 200mm  (Comments=North facade, Mark=W1)", text);
    }

    [Fact]
    public void FileToBlockRules()
    {
        var env = new TestEnv();
        string F(string name, string text) { string p = Path.Combine(env.Home, name); File.WriteAllText(p, text); return p; }

        var (csv, csvName) = Attachments.FileToBlock(F("walls.csv", "id,len\n1,10"));
        Assert.Equal("Attached file \"walls.csv\":\n\nid,len\n1,10", (string)csv["text"]);
        Assert.Equal("walls.csv", csvName);
        // 200001 characters is more than the attachment keeps, so the text ends in a truncation
        // marker and the shown name says so.
        var (big, bigName) = Attachments.FileToBlock(F("big.log", new string('x', 200001)));
        Assert.EndsWith("x\n\n[...truncated...]", (string)big["text"]);
        Assert.Equal("big.log (truncated)", bigName);
        // The upper-case .JPG still counts as an image even though the bytes are not a real JPEG,
        // so the type here follows the file extension.
        var (img, imgName) = Attachments.FileToBlock(F("a.JPG", "jpeg"));
        Assert.Equal("image/jpeg", (string)img["source"]["media_type"]);
        Assert.Equal("a.JPG (image)", imgName);
        Assert.Equal((null, "e.png: image is empty."), Attachments.FileToBlock(F("e.png", "")));
        Assert.Equal((null, "r.pdf: PDF not supported. Export to CSV/TXT first."), Attachments.FileToBlock(F("r.pdf", "%PDF")));
        Assert.Equal((null, "s.xlsx: Office files not supported. Export to CSV/TXT first."), Attachments.FileToBlock(F("s.xlsx", "PK")));
        Assert.StartsWith("m.dwg: unsupported type \".dwg\".", Attachments.FileToBlock(F("m.dwg", "AC")).display);
    }

    [Fact]
    public void DictationIsTranscribedByTheModelServiceAndItsHttpErrorReported()
    {
        new TestEnv();
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        // These two lines write a standard PCM WAV header: mono, 16000 Hz, 16-bit, with a byte
        // rate of 32000 and a 32000-byte data chunk. That gives 32000 / (16000 × 2 bytes) = 1.0
        // second, the length the transcript reports.
        w.Write("RIFF"u8); w.Write(36 + 32000); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(32000); w.Write(new byte[32000]);
        Assert.Equal("Dictated 1.0 seconds of 16000 Hz audio.", new Transcriber(Config.Load()).Transcribe(wav.ToArray()));

        Environment.SetEnvironmentVariable("DEEPSEEK_API_KEY", null);
        var ex = Assert.ThrowsAny<Exception>(() => new Transcriber(Config.Load()).Transcribe(wav.ToArray()));
        Assert.StartsWith("Transcription HTTP 401: ", ex.Message);
    }

    [Fact]
    public void SessionsAreKeptListedReopenedAndDeleted()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        agent.Ask(TestEnv.Question("Which levels are there? list_levels"), default);
        // The assistant reply holds reasoning_content in memory, but the saved sessions file must
        // not contain it.
        Assert.NotNull(agent.Messages[1]["reasoning_content"]);
        string id = agent.Session.Id;
        // Starting a new chat empties the current one and keeps the old one as a session titled
        // after its first question.
        agent.NewChat();

        Assert.Empty(agent.Messages);
        ChatSession kept = Assert.Single(ChatSessions.Load());
        Assert.Equal("Which levels are there? list_levels", kept.Title);
        Assert.Equal(4, kept.Messages.Count);
        Assert.DoesNotContain("reasoning_content", File.ReadAllText(ChatSessions.SessionsPath));

        agent.OpenSession(kept);
        Assert.Equal(id, agent.Session.Id);
        Assert.Equal(4, agent.Messages.Count);
        ChatAgent.DeleteSession(id);
        Assert.Empty(ChatSessions.Load());
    }

    private static JsonArray LongChat(int questions)
    {
        // Each assistant reply gets 25000 / questions characters, so the chat is about the same
        // length whatever the count. For example, 12 questions give replies of 2083 characters
        // each.
        var messages = new JsonArray();
        for (int i = 0; i < questions; i++)
        {
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = $"How thick are the walls on level {i}?" });
            messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = new string('w', 25000 / questions) });
        }
        return messages;
    }

    [Fact]
    public void ContextAdviceBranches()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        agent.Messages = LongChat(9);
        // With nine questions the chat has too few turns for advice, however long it is.
        Assert.False(agent.AdviseNewChat("Which pipes are undersized?").suggest); // too few questions
        // The first two messages of the 12-question chat are a single short exchange, so there is
        // too little text to advise on.
        agent.Messages = new JsonArray(LongChat(12).Take(2).Select(m => m.DeepClone()).ToArray());
        Assert.False(agent.AdviseNewChat("Which pipes are undersized?").suggest); // too short

        agent.Messages = LongChat(12);
        // A new question that shares the word "walls" with earlier questions counts as the same
        // topic, so no new chat is suggested.
        Assert.Equal((false, "It shares walls with the earlier questions."), agent.AdviseNewChat("Are the walls fire rated?"));
        var (suggest, reason) = agent.AdviseNewChat("Which pipes are undersized?");
        Assert.True(suggest);
        Assert.Equal("It shares no words with the earlier questions.", reason);
        // Once the user declines, the same advice is not repeated for this chat.
        agent.DeclineNewChat();
        Assert.False(agent.AdviseNewChat("Which pipes are undersized?").suggest); // suppressed

        agent.Messages = LongChat(20);
        int requests = TestEnv.Model.Requests.Count;
        // At 20 questions a new chat is suggested without asking the model, so the request count
        // must not change.
        Assert.True(agent.AdviseNewChat("Are the walls fire rated?").suggest); // forced, no judge needed
        Assert.Equal(requests, TestEnv.Model.Requests.Count);
    }

    [Fact]
    public void AcceptedAdviceCarriesASummaryIntoANumberedNewChat()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        agent.Ask(TestEnv.Question("Walls"), default);
        // Compacting saves the old chat and opens a new one whose title is numbered from the old
        // one, holding a single summary message.
        agent.CompactIntoNewChat();

        Assert.Equal("Walls (2)", agent.Session.Title);
        string summary = (string)agent.Messages.Single()["content"];
        Assert.StartsWith(ContextAdvisor.SummaryMarker + "\n- User: Walls", summary);
        Assert.Equal("Walls", Assert.Single(ChatSessions.Load()).Title);
        // NextTitle raises an existing number, so "Walls (2)" becomes "Walls (3)".
        Assert.Equal("Walls (3)", ChatAgent.NextTitle(agent.Session.Title));

        Environment.SetEnvironmentVariable("DEEPSEEK_BASE_URL", TestEnv.Closed);
        var offline = new DeepSeekClient(Config.Load());
        var chat = JsonNode.Parse("[{\"role\":\"user\",\"content\":\"Walls\"},{\"role\":\"user\",\"content\":\"Doors\"}]").AsArray();
        // With the model unreachable, the summary falls back to listing the user's questions in
        // order.
        Assert.Equal("The chat covered: Walls; Doors.", ContextAdvisor.BuildCompact(offline, chat, "Revit"));
    }

    [Fact]
    public void SkillsSectionReachesTheRequestWithPresentCategoriesAndLearnedNotes()
    {
        // "nonsense" is no known skill, so only Structural and Architecture are expected in the
        // prompt.
        var env = new TestEnv(new JsonObject { ["skills"] = "structural,architecture,nonsense" }).WithModel();
        var memory = SkillMemory.Load();
        // A note saved for the structural skill must appear in the system prompt as a starred
        // line.
        memory.AddNotes(new Dictionary<string, List<string>> { ["structural"] = new() { "Report beam lengths in metres" } });
        memory.Save();
        env.Agent().Ask(TestEnv.Question("get_model_info"), default);

        string system = TestEnv.SystemPrompt(TestEnv.LastRequest);
        Assert.Contains("discipline(s): Structural, Architecture.", system);
        Assert.Contains("- Structural: framing layout", system);
        Assert.Contains("Priority categories: Structural Framing.", system);
        Assert.Contains("Priority categories: Walls, Doors, Furniture.", system);
        Assert.Contains("* Report beam lengths in metres", system);
    }

    [Fact]
    public void CustomSkillsAreAddedRemovedAndPersisted()
    {
        new TestEnv();
        // The key is made lowercase, with non-alphanumeric characters turned into underscores.
        // "Fire-Safety!" collides with an existing key and gets a _2 suffix. A label that repeats
        // one already added, ignoring case, or the key of a built-in skill, gives null.
        Assert.Equal("fire_safety", SkillCatalog.AddCustom("Fire Safety"));
        Assert.Equal("fire_safety_2", SkillCatalog.AddCustom("Fire-Safety!"));
        Assert.Null(SkillCatalog.AddCustom("fire safety"));
        Assert.Null(SkillCatalog.AddCustom("architecture"));

        // Caches are emptied before each reload so the check reads what is saved on disk, not what
        // is held in memory.
        TestEnv.EmptyCaches();
        SkillCatalog.LoadCustom();
        Assert.True(SkillCatalog.IsCustom("fire_safety_2"));
        Assert.True(SkillCatalog.RemoveCustom("fire_safety"));
        // A built-in skill cannot be removed, so removing it reports false.
        Assert.False(SkillCatalog.RemoveCustom("architecture"));
        TestEnv.EmptyCaches();
        SkillCatalog.LoadCustom();
        Assert.Equal(new[] { "fire_safety_2" }, SkillCatalog.All.Where(s => SkillCatalog.IsCustom(s.Key)).Select(s => s.Key));

        // A file that was locked at the first load, with a malformed entry, loses nothing at the next save.
        File.WriteAllText(SkillCatalog.CustomSkillsPath, "[{\"key\":\"hvac\",\"label\":7},{\"key\":\"acoustics\",\"label\":\"Acoustics\"}]");
        TestEnv.EmptyCaches();
        // The file is opened with no sharing, so the load cannot read it. The later save must
        // still keep the valid acoustics entry already on disk.
        using (new FileStream(SkillCatalog.CustomSkillsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) SkillCatalog.LoadCustom();
        Assert.Equal("lighting", SkillCatalog.AddCustom("Lighting"));
        TestEnv.EmptyCaches();
        SkillCatalog.LoadCustom();
        Assert.True(SkillCatalog.IsCustom("acoustics"));
        Assert.True(SkillCatalog.IsCustom("lighting"));
    }

    [Fact]
    public void LearnedNotesAreCappedAndDeduplicatedIgnoringCase()
    {
        new TestEnv();
        var memory = new SkillMemory();
        var notes = new List<string> { "Use metric", "use METRIC" };
        notes.AddRange(Enumerable.Range(1, 14).Select(i => "Note " + i));
        // Only the known "general" skill is counted, so the result is 1, and the unknown skill's
        // notes are dropped.
        Assert.Equal(1, memory.AddNotes(new Dictionary<string, List<string>> { ["general"] = notes, ["unknown"] = notes }));
        List<string> kept = memory.NotesFor("general");
        Assert.Equal(SkillCatalog.MaxNotes, kept.Count);
        // "use METRIC" repeats "Use metric" ignoring case and is dropped, so the first copy is
        // kept and the list is then cut to MaxNotes.
        Assert.Equal(new[] { "Use metric", "Note 1" }, kept.Take(2));
        Assert.Empty(memory.NotesFor("unknown"));
    }

    [Fact]
    public void SettingsAreWrittenAndSurviveLoad()
    {
        new TestEnv(new JsonObject { ["window_owned"] = false, ["heartbeat"] = true });
        // Clearing the variable makes the base URL come from the saved config instead of the
        // environment.
        Environment.SetEnvironmentVariable("DEEPSEEK_BASE_URL", null);
        var cfg = Config.Load();
        Assert.False(cfg.WindowOwned);
        Assert.True(cfg.Heartbeat);
        cfg.SetSkills(new[] { "structural", "fire_safety" });
        // The gateway URL's trailing slash and the spaces around the model name are removed when
        // saved.
        cfg.SetGateway("http://127.0.0.1:8700/", "gw-key", " deepseek-v4-flash ");
        var loaded = Config.Load();
        Assert.Equal(new[] { "structural", "fire_safety" }, loaded.Skills);
        Assert.Equal("http://127.0.0.1:8700", loaded.BaseUrl);
        Assert.Equal("deepseek-v4-flash", loaded.Model);

        loaded.SetApiKey("direct-key");
        // Setting a direct API key switches the base URL back to the public DeepSeek endpoint
        // while keeping the chosen model.
        Assert.Equal("https://api.deepseek.com", Config.Load().BaseUrl);
        Assert.Equal("deepseek-v4-flash", Config.Load().Model);
    }
}
