using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// The cloud stand-in with its Ollama port (127.0.0.1:11434) open.
/// </summary>
public sealed class CloudStandInWithOllama : CloudStandInServer
{
    public CloudStandInWithOllama() : base(11434) { }
}

/// <summary>
/// AI analysis through the cloud model and a local model, the AI settings, the conversation
/// history, the prompt catalog and the AI rating, each from the program's start.
/// </summary>
[Collection("program")]
public class AiTests : IClassFixture<CloudStandInWithOllama>
{
    private readonly CloudStandInServer cloud;

    public AiTests(CloudStandInWithOllama cloud)
    {
        this.cloud = cloud;
    }

    private ProgramHarness Start()
    {
        var program = new ProgramHarness();
        cloud.PointAt(program);
        // Sample match histories for every supported game.
        program.Run("/createstats");
        program.Start("/noui");
        return program;
    }

    private static JObject Analyse(UiSocket ui, string question)
    {
        return JObject.Parse(ui.Ask("getgameanalysis", JsonConvert.SerializeObject(new { Query = question }), "gameaianalysis"));
    }

    [Fact]
    public void AnalysisOfAGameWithMatchDataAndOfAllGamesThroughTheCloudModel()
    {
        using var program = Start();
        using var ui = program.Connect();
        ui.Send("setcurrentgame", "Valorant");
        var strings = JObject.Parse(ui.Ask("getgameanalysisstrings", "", "gameanalysisstrings"));
        Assert.Equal("AI analysis: Valorant", (string)strings["Header"]);
        Assert.Equal("How did I do in my last match?", (string)strings["DefaultQuery"]);

        var reply = Analyse(ui, "How did I do in my last Valorant match?");
        Assert.Equal("Valorant", (string)reply["Game"]);
        Assert.Equal("stats", (string)reply["SubTopic"]);
        string analysis = (string)reply["Analysis"];
        Assert.Contains("You asked: How did I do in my last Valorant match?", analysis);
        Assert.Contains("- Recent matches: Valorant", analysis);
        // The prompt carried the match table built from Valorant's matches.
        Assert.True(int.Parse(Regex.Match(analysis, @"(\d+) table rows").Groups[1].Value) > 10, analysis);
        // The classifier saw the question; the follow-up line was taken out of the answer.
        Assert.Contains("> How did I do in my last Valorant match?", (string)JObject.Parse((string)cloud.Kept("llmclassifier").Last()["Data"])["Query"]);
        Assert.DoesNotContain("!!!", analysis);

        ui.Send("setcurrentgame", "All Games");
        reply = Analyse(ui, "How are my \"games\" going overall?");
        Assert.Equal("All Games", (string)reply["Game"]);
        Assert.Contains("You asked: How are my \"games\" going overall?", (string)reply["Analysis"]);
        var sent = JObject.Parse((string)cloud.Kept("gameplayanalysiscomplete").Last()["Data"]);
        Assert.Equal("All Games", (string)sent["Game"]);
        Assert.Equal("gemini-3.1-flash-lite-preview", (string)sent["Model"]);
        Assert.Contains("asking about their games in general", (string)sent["Query"]);
    }

    [Fact]
    public void LocalModelExecutePromptCancelAndRating()
    {
        using var program = Start();
        using var ui = program.Connect();
        ui.Send("setcurrentgame", "Valorant");
        ui.Send("setaimodel", "gemma3:1b-local");
        Assert.Equal("gemma3:1b-local", ui.Ask("getaimodel", "", "AIModel"));
        int cloudAnswers = cloud.Kept("gameplayanalysiscomplete").Count;

        var reply = Analyse(ui, "How can I lower my latency in Valorant?");
        Assert.Contains("You asked: How can I lower my latency in Valorant?", (string)reply["Analysis"]);
        Assert.Equal("system", (string)reply["SubTopic"]);
        // Answered by the local model, not the cloud.
        Assert.Equal(cloudAnswers, cloud.Kept("gameplayanalysiscomplete").Count);

        var prompt = new { Command = "aiquery", Title = "FPS tips", Prompt = "How can I get a higher frame rate?", Game = "Valorant" };
        reply = JObject.Parse(ui.Ask("executeprompt", JsonConvert.SerializeObject(prompt), "gameaianalysis"));
        Assert.Contains("You asked: How can I get a higher frame rate?", (string)reply["Analysis"]);
        Assert.Equal("Invalid prompt.", ui.Ask("executeprompt", "{\"Title\":\"no command\"}", "PromptExecutionResult"));

        // A cancelled request's answer is dropped; the next request is answered.
        File.WriteAllText(Path.Combine(cloud.DataDir, "ai-delay-ms.txt"), "1500");
        try
        {
            ui.Send("getgameanalysis", JsonConvert.SerializeObject(new { Query = "Is my ping good?" }));
            ui.Send("cancelairesponse", "");
            Poll.Until(() => program.LogText.Contains("Ignoring stale response for a superseded request."), "the cancelled answer");
        }
        finally
        {
            File.Delete(Path.Combine(cloud.DataDir, "ai-delay-ms.txt"));
        }
        Assert.Contains("You asked: Is my CPU busy?", (string)Analyse(ui, "Is my CPU busy?")["Analysis"]);

        ui.Send("airating", JsonConvert.SerializeObject(new { question = "Is my CPU busy?", helpful = "yes", answer = "..." }));
        var rating = JObject.Parse((string)cloud.WaitForKept("airating", r => ((string)r["Data"]).Contains("Is my CPU busy?"))["Data"]);
        Assert.Equal("yes", (string)rating["Rating"]);
        Assert.Equal("gemma3:1b-local", (string)rating["Model"]);
        Assert.Equal("Valorant", (string)rating["Game"]);
    }

    [Fact]
    public void AiSettingsTakeSupportedValuesOnly()
    {
        using var program = Start();
        using var ui = program.Connect();

        Assert.Contains("deepseek-r1:8b-local", JArray.Parse(ui.Ask("getsupportedaimodels", "", "SupportedAIModels")).Values<string>());
        Assert.Equal(new[] { "Beginner", "Mainstream", "Advanced" }, JArray.Parse(ui.Ask("getsupportedgamerlevels", "", "SupportedGamerLevels")).Values<string>());
        Assert.Equal(new[] { "PC Gamer", "Pirate", "Sports Caster", "Normal" }, JArray.Parse(ui.Ask("getsupportedresponsevoices", "", "SupportedResponseVoices")).Values<string>());

        var cases = new[]
        {
            // set command, get command, reply, default, a supported value, a value the code refuses
            ("setaimodel", "getaimodel", "AIModel", "gemini-3.1-flash-lite-preview", "GPT41Mini", "no-such-model"),
            ("setgamerlevel", "getgamerlevel", "GamerLevel", "Mainstream", "Advanced", "Expert"),
            ("setresponsevoice", "getresponsevoice", "ResponseVoice", "Normal", "Pirate", "Robot"),
            ("setwordcount", "getwordcount", "WordCount", "400", "150", "-5"),
            ("setdisplayclassifier", "getdisplayclassifier", "DisplayClassifier", "false", "true", "yes"),
            ("setdisplayversion", "getdisplayversion", "DisplayVersion", "false", "true", "1"),
            ("setqueryhistory", "getqueryhistory", "QueryHistory", "5", "0", "many"),
        };
        foreach (var (set, get, reply, initial, good, bad) in cases)
        {
            Assert.Equal(initial, ui.Ask(get, "", reply));
            ui.Send(set, good);
            Assert.Equal(good, ui.Ask(get, "", reply));
            ui.Send(set, bad);
            Assert.Equal(good, ui.Ask(get, "", reply));
        }
        Assert.Equal("150", File.ReadAllText(Path.Combine(program.DataDir, "WordCount.txt")));
        Assert.Equal("Pirate", File.ReadAllText(Path.Combine(program.DataDir, "ResponseVoice.txt")));

        // The word count and the voice go into the prompt the model gets.
        Analyse(ui, "How is my PC doing?");
        Assert.Contains("no more than 150 words, in the voice of a Pirate", (string)JObject.Parse((string)cloud.Kept("gameplayanalysiscomplete").Last()["Data"])["Query"]);
    }

    [Fact]
    public void ConversationHistoryGetSearchRenamePinUnpinDelete()
    {
        using var program = Start();
        using var ui = program.Connect();
        ui.Send("setcurrentgame", "Valorant");
        string id = (string)Analyse(ui, "What are my biggest weaknesses in Valorant?")["ConversationId"];
        Assert.False(string.IsNullOrEmpty(id));

        JObject Listed() => (JObject)JArray.Parse(ui.Ask("getallaiconversations", "", "IAConversationsList")).SingleOrDefault(c => (string)c["Id"] == id);
        Assert.Equal("Valorant", (string)Listed()["Name"]);
        Assert.Contains("What are my biggest weaknesses in Valorant?", ui.Ask("getaiconversation", id, "IAConversation"));
        Assert.Contains("Valorant", ui.Ask("searchaiconversation", "weaknesses", "IASearchConversations"));
        Assert.Equal("[]", ui.Ask("searchaiconversation", "no-such-words", "IASearchConversations"));

        Assert.Equal("Aim practice", ui.Ask("renameaiconversation", JsonConvert.SerializeObject(new { Id = id, NewName = "Aim practice" }), "IARenameConversation"));
        Assert.Equal("Aim practice", (string)Listed()["Name"]);
        Assert.Equal("Conversation 'nope' not found.", ui.Ask("renameaiconversation", "{\"Id\":\"nope\",\"NewName\":\"x\"}", "IARenameConversation"));

        Assert.Equal("OK", ui.Ask("pinaiconversation", id, "IAPinConversation"));
        Assert.True((bool)Listed()["Pinned"]);
        Assert.Equal("OK", ui.Ask("unpinaiconversation", id, "IAUnpinConversation"));
        Assert.False((bool)Listed()["Pinned"]);

        Assert.Equal($"Conversation '{id} : Aim practice' deleted.", ui.Ask("deleteaiconversation", id, "IADeleteConversation"));
        Assert.Null(Listed());
        Assert.Null(ui.Ask("getaiconversation", id, "IAConversation"));
    }

    [Fact]
    public void PromptCatalogTopicsAndPromptsAddEditDelete()
    {
        using var program = Start();
        using var ui = program.Connect();
        // A stored catalog that does not parse gives the default topics and is left as it is.
        string catalog = Path.Combine(program.DataDir, "PromptCatalog.json");
        File.WriteAllText(catalog, "{ not json");
        Assert.NotEmpty(JArray.Parse(ui.Ask("getprompttopics", "", "PromptTopics")));
        Assert.Equal("{ not json", File.ReadAllText(catalog));

        Assert.Equal("Topic 'Aim' added.", ui.Ask("addprompttopic", "Aim", "PromptTopicAdded"));
        Assert.Equal("Topic 'Aim' already exists.", ui.Ask("addprompttopic", "Aim", "PromptTopicAdded"));
        var added = JObject.Parse(ui.Ask("addprompt", JsonConvert.SerializeObject(new { Topic = "Aim", Title = "Flicks", Command = "aiquery", Prompt = "How do I flick faster?" }), "PromptAdded"));
        string promptId = (string)added["Entry"]["Id"];
        Assert.Equal("How do I flick faster?", (string)JObject.Parse(ui.Ask("getprompts", "Aim", "Prompts"))["Prompts"].Single()["Prompt"]);

        var edited = JObject.Parse(ui.Ask("editprompt", JsonConvert.SerializeObject(new { Id = promptId, Prompt = "How do I aim better?" }), "PromptEdited"));
        Assert.Equal("Flicks", (string)edited["Entry"]["Title"]);
        Assert.Equal("How do I aim better?", (string)JObject.Parse(ui.Ask("getprompts", "Aim", "Prompts"))["Prompts"].Single()["Prompt"]);
        Assert.Equal("Prompt not found.", ui.Ask("editprompt", "{\"Id\":\"nope\",\"Prompt\":\"x\"}", "PromptEdited"));
        Assert.Contains("How do I aim better?", File.ReadAllText(Path.Combine(program.DataDir, "PromptCatalog.json")));

        Assert.Equal("Prompt 'Flicks' deleted from topic 'Aim'.", ui.Ask("deleteprompt", "{\"Topic\":\"Aim\",\"Title\":\"Flicks\"}", "PromptDeleted"));
        Assert.Empty(JObject.Parse(ui.Ask("getprompts", "Aim", "Prompts"))["Prompts"]);
        Assert.Equal("Topic 'Aim' deleted.", ui.Ask("deleteprompttopic", "Aim", "PromptTopicDeleted"));
        Assert.DoesNotContain("\"Aim\"", ui.Ask("getprompttopics", "", "PromptTopics"));
    }
}
