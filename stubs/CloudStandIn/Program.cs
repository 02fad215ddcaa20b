// Stand-in for the outside servers 002 (belnenex) calls, on 127.0.0.1 only:
//  - the cloud API (metrics-api*.brightpath.example): /api/Auth/... (a plain sign-in) and /api/Metrics/...
//    (what is posted is kept; EvneZoRequest's read requests and GetCompMetrics answer from it;
//    GetUpgradeURL answers from the upgrade set in DATA/upgrade.json, whose file is served at /upgrade/NAME);
//  - the AI behind the cloud requests llmclassifier and gameplayanalysiscomplete, and Ollama's
//    /api/generate (on its own port, 11434 by default): answers computed from the prompt;
//  - the prompt CDN (prompts-cdn.example/downloads/FILE): files served from the prompt folder;
//  - the Steam Web API's GetUserStatsForGame: stats kept in DATA/steam/STEAMID_APPID.json.
// Written from the program's own calls. Usage:
//   CloudStandIn --port 5080 [--ollama-port 11434|0] [--data DIR] [--prompts DIR]
// A model's thinking time can be set in DATA/ai-delay-ms.txt (milliseconds before an answer).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class CloudStandIn
{
    static int port = 5080;
    static string dataDir = Path.Combine(Path.GetTempPath(), "cloud-standin");
    static string promptDir = ".";
    static readonly object keepLock = new();
    static readonly Dictionary<string, JsonObject> users = new(StringComparer.OrdinalIgnoreCase);
    static readonly string[] evneZoRequests = { "matchdata", "compmatchdata", "getgamecompinfo", "StartupData", "MatchSystemInfo", "NVIDIAConfig", "uievent", "airating", "llmclassifier", "gameplayanalysiscomplete" };
    static readonly string[] keptCommands = { "AddMetrics", "AddSystemMetrics", "SystemConfig", "AddAttributeList", "AddAttribute", "AddBetaComment", "AddCompMetrics", "UploadFile" };

    static int Main(string[] args)
    {
        int ollamaPort = 11434;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--ollama-port": ollamaPort = int.Parse(args[i + 1]); break;
                case "--data": dataDir = args[i + 1]; break;
                case "--prompts": promptDir = args[i + 1]; break;
            }
        }
        Directory.CreateDirectory(Path.Combine(dataDir, "kept"));
        var listeners = new List<HttpListener> { Listen(port) };
        if (ollamaPort > 0)
            listeners.Add(Listen(ollamaPort));
        Console.WriteLine($"CloudStandIn listening on 127.0.0.1:{port}" + (ollamaPort > 0 ? $" and 127.0.0.1:{ollamaPort}" : ""));
        Task.WaitAll(listeners.Select(Serve).ToArray());
        return 0;
    }

    static HttpListener Listen(int p)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{p}/");
        // The program names Ollama as localhost, and HttpListener matches the Host header.
        listener.Prefixes.Add($"http://localhost:{p}/");
        listener.Start();
        return listener;
    }

    static async Task Serve(HttpListener listener)
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        int status = 200;
        string reply;
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            (status, reply) = Route(path, context.Request.QueryString, body);
            if (reply == null && (path.StartsWith("/upgrade/") || path.StartsWith("/downloads/")))
            {
                byte[] file = ServeFile(path);
                if (file != null)
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.OutputStream.Write(file);
                    context.Response.Close();
                    return;
                }
                (status, reply) = (404, "not found");
            }
        }
        catch (Exception ex)
        {
            (status, reply) = (400, JsonSerializer.Serialize(ex.Message));
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static (int, string) Route(string path, System.Collections.Specialized.NameValueCollection query, string body)
    {
        if (path == "/api/Auth/check-username")
            return (200, new JsonObject { ["available"] = IsNameFree(query["username"]) }.ToJsonString());
        if (path.StartsWith("/api/Auth/"))
            return Auth(path.Substring("/api/Auth/".Length), JsonNode.Parse(body).AsObject());
        if (path == "/api/Metrics/EvneZoRequest")
            return EvneZoRequest(JsonNode.Parse(body).AsObject());
        if (path == "/api/Metrics/GetUpgradeURL")
            return GetUpgradeURL(JsonNode.Parse(body).AsObject());
        if (path == "/api/Metrics/GetCompMetrics")
        {
            string region = (string)JsonNode.Parse(body)["Region"];
            var rows = Kept("AddCompMetrics").Where(r => (string)r["Region"] == region);
            return (200, new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()).ToJsonString());
        }
        if (path.StartsWith("/api/Metrics/") && keptCommands.Contains(path.Substring("/api/Metrics/".Length)))
            return (200, Quote("kept " + Keep(path.Substring("/api/Metrics/".Length), body)));
        if (path == "/api/generate")
        {
            var request = JsonNode.Parse(body);
            return (200, new JsonObject { ["model"] = (string)request["model"], ["created_at"] = DateTime.UtcNow.ToString("o"), ["response"] = Answer((string)request["prompt"]), ["done"] = true }.ToJsonString());
        }
        if (path == "/ISteamUserStats/GetUserStatsForGame/v0002/")
            return SteamStats(query["appid"], query["key"], query["steamid"]);
        return (404, null);
    }

    static string Quote(string text) => JsonSerializer.Serialize(text);

    // ---------------- sign-in ----------------

    static bool IsNameFree(string name)
    {
        lock (users)
            return !string.IsNullOrWhiteSpace(name) && !users.ContainsKey(name.Trim());
    }

    static JsonObject FindUser(string name, string email)
    {
        if (!string.IsNullOrWhiteSpace(name) && users.TryGetValue(name.Trim(), out var user))
            return user;
        return string.IsNullOrWhiteSpace(email) ? null : users.Values.FirstOrDefault(u => string.Equals((string)u["Email"], email, StringComparison.OrdinalIgnoreCase));
    }

    static JsonObject ByToken(string token) =>
        string.IsNullOrEmpty(token) ? null : users.Values.FirstOrDefault(u => (string)u["Token"] == token);

    // The account the program saves: UserAccount {Email, ProfilePicture, Token, Name, Id, FollowPrivacy}.
    static string SignedIn(JsonObject user)
    {
        user["Token"] = Guid.NewGuid().ToString("N");
        var account = new JsonObject { ["Id"] = (int)user["Id"], ["Name"] = (string)user["Name"], ["Email"] = (string)user["Email"], ["ProfilePicture"] = (string)user["ProfilePicture"], ["Token"] = (string)user["Token"], ["FollowPrivacy"] = (int)user["FollowPrivacy"] };
        return Quote(account.ToJsonString());
    }

    // Replies are JSON string literals, as CloudServer.SendAccountCommand reads them.
    static (int, string) Auth(string route, JsonObject account)
    {
        string name = (string)account["Name"], email = (string)account["Email"], password = (string)account["Password"];
        lock (users)
        {
            switch (route)
            {
                case "register":
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password))
                        return (400, Quote("A user name and a password are needed."));
                    if (!IsNameFree(name))
                        return (409, Quote("The user name " + name + " is taken."));
                    users[name.Trim()] = NewUser(name.Trim(), email, password, account);
                    return (200, Quote("User " + name.Trim() + " created."));
                case "login":
                    var user = FindUser(name, email);
                    if (user == null || (string)user["Password"] != password)
                        return (401, Quote("Wrong user name or password."));
                    return (200, SignedIn(user));
                case "login-google":
                    // No Google to ask here: the payload's e-mail names the account, made on first use.
                    if (string.IsNullOrWhiteSpace(email))
                        return (400, Quote("The Google sign-in has no e-mail."));
                    var googleUser = FindUser(null, email);
                    if (googleUser == null)
                    {
                        string googleName = string.IsNullOrWhiteSpace(name) ? email.Split('@')[0] : name.Trim();
                        googleUser = users[googleName] = NewUser(googleName, email, null, account);
                    }
                    return (200, SignedIn(googleUser));
                case "update-user":
                    var signedIn = ByToken((string)account["Token"]);
                    if (signedIn == null)
                        return (401, Quote("Not signed in."));
                    if (!string.IsNullOrEmpty(email)) signedIn["Email"] = email;
                    if (account["ProfilePicture"] != null) signedIn["ProfilePicture"] = (string)account["ProfilePicture"];
                    if (account["FollowPrivacy"] != null) signedIn["FollowPrivacy"] = (int)account["FollowPrivacy"];
                    return (200, Quote("User " + (string)signedIn["Name"] + " updated."));
                case "send-reset":
                    // The signed-in user's password becomes the one sent.
                    var owner = ByToken((string)account["Token"]);
                    if (owner == null)
                        return (401, Quote("Not signed in."));
                    if (string.IsNullOrEmpty(password))
                        return (400, Quote("No new password."));
                    owner["Password"] = password;
                    return (200, Quote("Password of " + (string)owner["Name"] + " changed."));
            }
        }
        return (404, Quote("No such route: " + route));
    }

    static JsonObject NewUser(string name, string email, string password, JsonObject account) => new()
    {
        ["Id"] = users.Count + 1,
        ["Name"] = name,
        ["Email"] = email,
        ["Password"] = password,
        ["ProfilePicture"] = (string)account["ProfilePicture"],
        ["FollowPrivacy"] = account["FollowPrivacy"] is JsonValue v && v.TryGetValue(out int level) ? level : 0,
        ["Token"] = null,
    };

    // ---------------- kept records ----------------

    static int Keep(string name, string body)
    {
        lock (keepLock)
        {
            File.AppendAllText(Path.Combine(dataDir, "kept", name + ".jsonl"), JsonNode.Parse(body).ToJsonString() + "\n");
            return File.ReadLines(Path.Combine(dataDir, "kept", name + ".jsonl")).Count();
        }
    }

    static List<JsonObject> Kept(string name)
    {
        lock (keepLock)
        {
            string file = Path.Combine(dataDir, "kept", name + ".jsonl");
            return File.Exists(file) ? File.ReadLines(file).Where(l => l.Trim() != "").Select(l => JsonNode.Parse(l).AsObject()).ToList() : new List<JsonObject>();
        }
    }

    // The Data of kept EvneZoRequest records of one request name.
    static List<JsonObject> KeptData(string request) =>
        Kept(request).Select(r => JsonNode.Parse((string)r["Data"] ?? "null") as JsonObject).Where(d => d != null).ToList();

    static (int, string) EvneZoRequest(JsonObject command)
    {
        string request = evneZoRequests.FirstOrDefault(r => string.Equals(r, (string)command["Request"], StringComparison.OrdinalIgnoreCase));
        if (request == null)
            return (400, Quote("Unknown request: " + (string)command["Request"]));
        Keep(request, command.ToJsonString());
        string data = (string)command["Data"] ?? "";
        switch (request)
        {
            case "compmatchdata": return (200, CompMatchData());
            case "getgamecompinfo": return (200, GameCompInfo());
            case "llmclassifier":
            case "gameplayanalysiscomplete":
                var ask = JsonNode.Parse(data);
                string prompt = (string)ask["Query"] ?? "";
                var reply = new JsonObject
                {
                    ["Query"] = prompt,
                    ["Analysis"] = request == "llmclassifier" ? Classify(prompt) : Answer(prompt),
                    ["Source"] = (string)ask["Source"],
                    ["Game"] = (string)ask["Game"],
                };
                if (!string.IsNullOrEmpty((string)ask["Query2"]))
                    reply["Analysis2"] = request == "llmclassifier" ? Classify((string)ask["Query2"]) : Answer((string)ask["Query2"]);
                return (200, reply.ToJsonString());
        }
        return (200, Quote("kept " + request));
    }

    static double? Number(JsonNode node)
    {
        if (node is not JsonValue value) return null;
        if (value.TryGetValue(out double d)) return d;
        if (value.TryGetValue(out string s))
        {
            s = Regex.Replace(s, @"[^\d.,\-]", "").Replace(',', '.');
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        }
        return null;
    }

    // Per game: the average of every numeric field of the matches kept for it.
    static string CompMatchData()
    {
        var list = new JsonArray();
        foreach (var game in KeptData("matchdata").GroupBy(m => (string)m["GameID"]))
        {
            var sums = new Dictionary<string, (double sum, int n)>();
            foreach (var match in game)
            {
                if (JsonNode.Parse((string)match["JSONString"] ?? "{}") is not JsonObject stats) continue;
                foreach (var (key, node) in stats)
                    if (node is JsonValue v && v.TryGetValue(out double x))
                        sums[key] = sums.TryGetValue(key, out var s) ? (s.sum + x, s.n + 1) : (x, 1);
            }
            var avg = new JsonObject();
            foreach (var (key, s) in sums)
                avg[key] = s.sum / s.n;
            list.Add(new JsonObject { ["GameID"] = game.Key, ["TimeStamp"] = DateTime.Now, ["RecordType"] = "CompMatchData", ["JSONString"] = avg.ToJsonString() });
        }
        return list.ToJsonString();
    }

    // Per game name: the averages of the match system records kept (AverageGameStats).
    static string GameCompInfo()
    {
        var list = new JsonArray();
        int id = 0;
        foreach (var game in KeptData("MatchSystemInfo").Where(m => (string)m["Name"] != null).GroupBy(m => (string)m["Name"]))
        {
            double Avg(string field) => game.Select(m => Number(m[field]) ?? 0).Average();
            list.Add(new JsonObject
            {
                ["id"] = ++id,
                ["Name"] = game.Key,
                ["AverageFPS"] = Avg("AverageFPS"),
                ["AverageCPU"] = Avg("AverageCPU"),
                ["AverageGPU"] = Avg("AverageGPU"),
                ["AverageLatency"] = Avg("AverageLatency"),
                ["AverageSignal"] = Avg("AverageSignalStrength"),
                ["AverageMemory"] = Avg("AverageMemoryUsed"),
                ["AverageDuration"] = (int)Avg("Duration"),
            });
        }
        return list.ToJsonString();
    }

    // ---------------- upgrade, files, Steam ----------------

    static JsonObject Upgrade()
    {
        string file = Path.Combine(dataDir, "upgrade.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : null;
    }

    static (int, string) GetUpgradeURL(JsonObject request)
    {
        var upgrade = Upgrade();
        if (upgrade == null)
            return (404, Quote("No upgrade."));
        string name = (string)request["Filename"] ?? Path.GetFileName((string)upgrade["File"]);
        return (200, new JsonObject { ["Id"] = 1, ["Version"] = (string)upgrade["Version"], ["UpgradeURL"] = $"http://127.0.0.1:{port}/upgrade/{Uri.EscapeDataString(name)}", ["Filename"] = name }.ToJsonString());
    }

    static byte[] ServeFile(string path)
    {
        string name = Uri.UnescapeDataString(path.Substring(path.IndexOf('/', 1) + 1));
        if (name != Path.GetFileName(name) || name == "")
            return null;
        if (path.StartsWith("/upgrade/"))
        {
            string file = (string)Upgrade()?["File"];
            return file != null && File.Exists(Path.Combine(dataDir, file)) ? File.ReadAllBytes(Path.Combine(dataDir, file)) : null;
        }
        string prompt = Path.Combine(promptDir, name);
        return File.Exists(prompt) ? File.ReadAllBytes(prompt) : null;
    }

    // DATA/steam/STEAMID_APPID.json holds {"statname": value, ...}.
    static (int, string) SteamStats(string appid, string key, string steamid)
    {
        if (string.IsNullOrEmpty(key))
            return (403, "Forbidden");
        string file = Path.Combine(dataDir, "steam", $"{steamid}_{appid}.json");
        if (steamid == null || appid == null || steamid != Path.GetFileName(steamid) || !File.Exists(file))
            return (400, "Bad Request");
        var stats = new JsonArray();
        foreach (var (name, value) in JsonNode.Parse(File.ReadAllText(file)).AsObject())
            stats.Add(new JsonObject { ["name"] = name, ["value"] = value.DeepClone() });
        return (200, new JsonObject { ["playerstats"] = new JsonObject { ["steamID"] = steamid, ["gameName"] = "App " + appid, ["stats"] = stats, ["achievements"] = new JsonArray() } }.ToJsonString());
    }

    // ---------------- AI ----------------

    // The question is the last quoted line ("> ...") of the prompt, else its last line.
    static string Question(string prompt)
    {
        var lines = prompt.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToList();
        string quoted = lines.LastOrDefault(l => l.StartsWith(">"));
        return (quoted != null ? quoted.TrimStart('>').Trim() : lines.LastOrDefault() ?? "").Trim('"');
    }

    static string LineValue(string prompt, string label)
    {
        var m = Regex.Match(prompt, "^\\s*" + Regex.Escape(label) + "\\s*=\\s*(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.Trim().Trim('"') : null;
    }

    // The classification JSON Classifier reads: the game the question names (from the prompt's
    // list of titles, the one ending in UnknownGame), else the prompt's current or last game.
    static string Classify(string prompt)
    {
        string question = Question(prompt);
        string q = question.ToLowerInvariant();
        string titleLine = prompt.Split('\n').FirstOrDefault(l => l.Contains("UnknownGame") && l.Contains(','));
        var titles = (titleLine ?? "").Split(':').Last().Split(',').Select(t => t.Trim()).Where(t => t != "" && t != "UnknownGame");
        string topic = titles.FirstOrDefault(t => q.Contains(t.ToLowerInvariant()));
        if (topic == null && Regex.IsMatch(q, @"\ball games\b|\bmy games\b|\bin general\b"))
            topic = "All Games";
        topic ??= new[] { LineValue(prompt, "Current game"), LineValue(prompt, "Last game played") }.FirstOrDefault(g => !string.IsNullOrEmpty(g) && g != "None") ?? "All Games";
        string domain = q == "" ? "Unclear" : Regex.IsMatch(q, @"^(hi|hello|hey)\b[!. ]*$") ? "Salutation" : "Game";
        string subtopic = Regex.IsMatch(q, @"fps|frame|cpu|gpu|latency|ping|memory|network|pc|system") ? "system"
            : Regex.IsMatch(q, @"kill|death|stat|match|win|score|rank|play") ? "stats" : "general";
        string previous = LineValue(prompt, "previous_question");
        string relation = !string.IsNullOrEmpty(previous) && string.Equals(LineValue(prompt, "topic"), topic, StringComparison.OrdinalIgnoreCase) ? "followup" : "new_topic";
        string title = string.Join(" ", question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6));
        return new JsonObject
        {
            ["relation"] = relation,
            ["domain"] = domain,
            ["topic"] = topic,
            ["subtopic"] = subtopic,
            ["title"] = title,
            ["supported"] = (domain == "Game" && topic != "UnknownGame").ToString().ToLowerInvariant(),
            ["search_query"] = question,
            ["language"] = "English",
        }.ToJsonString();
    }

    // An answer made from the prompt: the question, the data sections (its "#" headings) and the
    // figures of its tables, within the word limit the prompt sets ("no more than N words").
    static string Answer(string prompt)
    {
        string delay = Path.Combine(dataDir, "ai-delay-ms.txt");
        if (File.Exists(delay))
            Thread.Sleep(int.Parse(File.ReadAllText(delay).Trim()));
        string question = Question(prompt);
        var headings = prompt.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("#")).Select(l => l.TrimStart('#').Trim()).Where(h => h != "").Distinct().ToList();
        int tableRows = prompt.Split('\n').Count(l => l.TrimStart().StartsWith("|") && !l.Contains("---"));
        var sb = new StringBuilder();
        sb.AppendLine($"You asked: {question}");
        sb.AppendLine($"I looked at {headings.Count} sections and {tableRows} table rows of your data.");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        foreach (var h in headings)
            sb.AppendLine("- " + h);
        string answer = sb.ToString();
        var limit = Regex.Match(prompt, @"no more than (\d+) words", RegexOptions.IgnoreCase);
        if (limit.Success)
        {
            var words = answer.Split(' ');
            if (words.Length > int.Parse(limit.Groups[1].Value))
                answer = string.Join(" ", words.Take(int.Parse(limit.Groups[1].Value)));
        }
        return answer + "\n!!! What else would you like to know about " + (headings.Count > 0 ? headings[0] : "your games") + "?";
    }
}
