using System.Reflection;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using SELTERO.Addin.Services;
using Xunit;

namespace SELTERO.Addin.Tests;

/// <summary>Questions through ChatAgent + RevitApiHandler + DeepSeekClient against the stand-ins.</summary>
public class AgentTests
{
    [Fact]
    public void ReadQuestionRunsTheReaderOnRevitsThreadAndAnswersWithItsFigures()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        string answer = agent.Ask(TestEnv.Question("How long are the walls? get_wall_lengths"), default);

        Assert.Contains("get_wall_lengths", answer);
        Assert.Contains("\"total_length_m\":32", answer);
        // One tool round gives four messages: the question, the assistant's tool call, the tool
        // result and the final answer.
        Assert.Equal(4, agent.Messages.Count); // question, tool call, tool result, answer
        Assert.Equal("tool_result", (string)agent.Messages[2]["content"][0]["type"]);
        // The tool result's content must be a JSON string value, not an object, so
        // GetValue<string> succeeds only if the result was serialised.
        Assert.IsType<string>(agent.Messages[2]["content"][0]["content"].GetValue<string>());
        Assert.Equal(1, UsageTracker.QuestionsToday);
        Assert.True(UsageTracker.TokensToday > 0);
        // With write mode off the request uses the flash model; the write-mode test below expects
        // the pro model instead.
        Assert.Equal("deepseek-v4-flash", (string)TestEnv.LastRequest["model"]);
        // The conversation saved by ChatHistory must match the in-memory messages exactly,
        // compared as serialised JSON.
        var (saved, _, error) = ChatHistory.Load();
        Assert.Null(error);
        Assert.Equal(agent.Messages.ToJsonString(), saved.ToJsonString());
    }

    [Fact]
    public void StreamedReasoningReachesTheCallbackAndIsKeptOnTheReply()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        var reasoning = new List<string>();
        agent.OnReasoning = reasoning.Add;
        string answer = agent.Ask(TestEnv.Question("list_levels"), default);

        Assert.Contains("Level 2", answer);
        Assert.Contains("9.8425", answer);
        Assert.Contains(reasoning, r => r.Contains("calling list_levels"));
        Assert.True((bool)TestEnv.LastRequest["stream"]);
    }

    [Fact]
    public void WriteModeCreatesABoxAndSetsAParameterInTheModel()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent(writeMode: true);
        // Any confirmation prompt would throw and fail the test, which shows that write mode runs
        // writes without asking.
        agent.ConfirmWrite = (_, _) => throw new InvalidOperationException("write mode must not ask");

        string created = agent.Ask(TestEnv.Question(
            "create_box {\"length\": 2, \"width\": \"1\", \"height\": 3, \"units\": \"m\", \"comment\": \"Pump skid\"}"), default);
        // The answer is expected to end in the tool's JSON result, so parsing starts at its first
        // brace to read element_id.
        long id = (long)JsonNode.Parse(created.Substring(created.IndexOf('{')))["element_id"];
        Element box = env.Doc.GetElement(new ElementId(id));
        Assert.Equal("Generic Models", box.Category.Name);
        Assert.Equal("Pump skid", box.LookupParameter("Comments").AsString());

        agent.Ask(TestEnv.Question(
            "set_element_parameter {\"element_id\": 1001, \"parameter_name\": \"Unconnected Height\", \"value\": 3000}"), default);
        // 3000 with no unit is expected to be taken as millimetres, so Revit shows the new height
        // as "3000 mm".
        Assert.Equal("3000 mm", env.Doc.GetElement(new ElementId(1001)).LookupParameter("Unconnected Height").AsValueString());
        Assert.Equal("deepseek-v4-pro", (string)TestEnv.LastRequest["model"]);
    }

    [Fact]
    public void DeclinedWriteChangesNothingAndTheModelIsTold()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        var asked = new List<string>();
        // Each confirmation request is recorded as the tool name followed by its compact JSON
        // input, and false declines it.
        agent.ConfirmWrite = (name, input) => { asked.Add(name + input.ToJsonString()); return false; };
        string answer = agent.Ask(TestEnv.Question("delete_element {\"element_id\": 1001}"), default);

        Assert.Equal(new[] { "delete_element{\"element_id\":1001}" }, asked);
        Assert.NotNull(env.Doc.GetElement(new ElementId(1001)));
        Assert.Contains("declined", answer);
        // The declined result must be the last message sent to the model, so the model learns that
        // nothing changed.
        Assert.Contains("declined", (string)TestEnv.LastRequest["messages"].AsArray().Last()["content"]);
    }

    [Fact]
    public void AcceptedDeleteRemovesTheHostedElementsToo()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        agent.ConfirmWrite = (_, _) => true;
        string answer = agent.Ask(TestEnv.Question("delete_element {\"element_id\": 1001}"), default);

        // Element 1101 is the door hosted by wall 1001 (see the selection test), so deleting the
        // wall must report and remove both.
        Assert.Contains("\"deleted_ids\":[1001,1101]", answer);
        Assert.Null(env.Doc.GetElement(new ElementId(1101)));
    }

    [Fact]
    public void ScriptRunsThroughRoslynWithHeartbeatAndItsPatternReachesTheNextPrompt()
    {
        // The heartbeat setting is given here as the string "true", so the config must read a
        // string flag too.
        var env = new TestEnv(new JsonObject { ["heartbeat"] = "true" }).WithModel();
        var agent = env.Agent(writeMode: true);
        var beats = new List<string>();
        env.Api.OnHeartbeat = beats.Add;
        // Inside this C# literal, \\\" becomes \" in the text, which in turn is an escaped quote
        // in the JSON arguments. The 1500 ms sleep keeps the script running long enough for at
        // least one heartbeat to fire.
        string code = "System.Threading.Thread.Sleep(1500); var n = new FilteredElementCollector(Doc).OfClass(typeof(Level)).GetElementCount(); Console.WriteLine(\\\"levels \\\" + n); OUT = n;";
        string answer = agent.Ask(TestEnv.Question(
            "run_revit_csharp {\"code\": \"" + code + "\", \"description\": \"Count levels\"}"), default);

        Assert.Contains("\"result\":2", answer);
        Assert.Contains("levels 2", answer);
        Assert.Contains("state=", File.ReadAllText(Path.Combine(Config.AppDataDir, "script_watchdog.log")));
        // The console redirection used to capture script output must be cleared once the script
        // ends.
        Assert.Null(RoslynRunner.ConsoleOverride);
        Assert.Contains(beats, b => b.StartsWith("Script 00:0"));

        agent.Ask(TestEnv.Question("get_model_info"), default);
        // The description given with the script is expected to appear in the system prompt of the
        // next request.
        Assert.Contains("\"Count levels\"", TestEnv.SystemPrompt(TestEnv.LastRequest));
    }

    [Fact]
    public void ScriptCompileErrorComesBackWithItsHintAndRollsBack()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent(writeMode: true);
        string answer = agent.Ask(TestEnv.Question(
            "run_revit_csharp {\"code\": \"Doc.NewDimension();\"}"), default);

        Assert.Contains("compile error", answer);
        Assert.Contains("doc.Create.NewDimension(view, line, refArray)", answer);
        // A failed script must leave the document outside a transaction.
        Assert.False(env.Doc.IsModifiable);
    }

    [Fact]
    public void TheThirtyFirstTrialQuestionOfADayIsRefusedWithoutARequest()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        while (UsageTracker.QuestionsToday < UsageTracker.DailyQuestionLimit) UsageTracker.RecordQuestion();
        int requests = TestEnv.Model.Requests.Count;

        var ex = Assert.Throws<InvalidOperationException>(() => agent.Ask(TestEnv.Question("get_model_info"), default));
        Assert.Contains("30 questions a day", ex.Message);
        Assert.Equal(requests, TestEnv.Model.Requests.Count);
        // A refused question must neither reach the model nor be added to the conversation.
        Assert.Empty(agent.Messages);
        Assert.StartsWith("Trial today: 30/30 questions", UsageTracker.StatusText());
    }

    [Fact]
    public async Task AServerErrorGivesTheClientsMessageAndLeavesTheConversationUnchanged()
    {
        var env = new TestEnv(new JsonObject { ["model"] = "no-such-model", ["proxy_url"] = TestEnv.Model.Url + "/v1/chat/completions" }).WithModel();
        Environment.SetEnvironmentVariable("DEEPSEEK_BASE_URL", TestEnv.Closed);
        var agent = env.Agent();
        // The endpoint is unreachable: the relay answers, so the fallback key reached it.
        Assert.StartsWith("Results:\nget_model_info: {\"title\":\"Sample", agent.Ask(TestEnv.Question("get_model_info"), default));
        string before = agent.Messages.ToJsonString();
        // With write mode switched on, the same question is expected to fail with a readable
        // message instead of reaching the relay.
        agent.WriteMode = true;

        var ex = Assert.Throws<InvalidOperationException>(() => agent.Ask(TestEnv.Question("get_model_info"), default));
        Assert.Equal("The AI service is temporarily unreachable. Check your internet connection, then resend this message.", ex.Message);
        Assert.Equal(before, agent.Messages.ToJsonString());

        // An endpoint that stalls, streamed or not, times out to the relay instead of hanging or counting as a cancel.
        FieldInfo http = typeof(DeepSeekClient).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static);
        object standard = http.GetValue(null);
        // A one-second timeout lets a stalled request fail fast. The original client is put back
        // in finally because the field is static and shared by every later test.
        http.SetValue(null, new HttpClient { Timeout = TimeSpan.FromSeconds(1) });
        try
        {
            Environment.SetEnvironmentVariable("DEEPSEEK_BASE_URL", TestEnv.Stalling());
            var streamed = env.Agent();
            streamed.OnReasoning = _ => { };
            // Setting OnReasoning makes the request a streamed one, while the agent on the next
            // line has none set. Both must still reach the relay's answer. WaitAsync bounds each
            // run at 30 seconds, so a hang fails the test instead of blocking the test run.
            Assert.Contains("Level 2", await Task.Run(() => streamed.Ask(TestEnv.Question("list_levels"), default)).WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Contains("Level 2", await Task.Run(() => env.Agent().Ask(TestEnv.Question("list_levels"), default)).WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally { http.SetValue(null, standard); }
    }

    [Fact]
    public async Task ACancelledRequestLeavesTheConversationUnchanged()
    {
        var env = new TestEnv().WithModel();
        var agent = env.Agent();
        Assert.ThrowsAny<OperationCanceledException>(() =>
            agent.Ask(TestEnv.Question("get_categories"), new CancellationToken(true)));
        Assert.Empty(agent.Messages);

        // A stream that stalls midway still ends at the cancel.
        Environment.SetEnvironmentVariable("DEEPSEEK_BASE_URL", TestEnv.Stalling());
        var stalled = env.Agent();
        stalled.OnReasoning = _ => { };
        // The cancel arrives three seconds in, while the stalling stream is still open.
        var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Task.Run(() => stalled.Ask(TestEnv.Question("get_categories"), cancel)).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Empty(stalled.Messages);
    }

    [Fact]
    public void AnImageBlockGoesToTheVisionModel()
    {
        var env = new TestEnv().WithModel();
        string png = Path.Combine(env.Home, "shot.png");
        File.WriteAllBytes(png, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAADCAYAAAC56t6BAAAAEklEQVR4nGP4z8DwHwyBNAMDAFvoB/mYBS8qAAAAAElFTkSuQmCC"));
        var (block, _) = Attachments.FileToBlock(png);
        var blocks = TestEnv.Question("What is in this picture?");
        blocks.Add(block);
        string answer = env.Agent().Ask(blocks, default);

        Assert.Equal("deepseek-v4-flash-vision-exp", (string)TestEnv.LastRequest["model"]);
        // The request for the vision model must leave out reasoning_effort entirely.
        Assert.Null(TestEnv.LastRequest["reasoning_effort"]);
        Assert.Contains("2x3 PNG", answer);
    }
}
