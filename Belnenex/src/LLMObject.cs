/*
 * Turns a user's gameplay question into an AI prompt, sends it to a cloud service or a local
 * model, and post-processes the answer before it reaches the client UI. GetAIAnalysisAsync checks
 * privacy, parses the client JSON, opens a new active request, loads or creates the conversation
 * context, runs classification, builds the prompt from a template filled with match statistics,
 * history and hardware data, then answers from a canned file or dispatches the request. Every
 * answer, whether from the cloud callback, the local model or a canned handler, goes through
 * AIAnalysisResponse. That method drops superseded replies, strips marker lines, updates per-game
 * memory, saves the conversation and calls SendAIResponse. The steps share static state: the
 * active request id and timestamp, watchdog timers keyed by request timestamp, the last query
 * text, and user settings written through EncryptedFile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using static Belnenex.Classifier;
using static Belnenex.LLMObject;
using System.Diagnostics.CodeAnalysis;
using static Belnenex.SpecificGameInfo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpGen.Runtime;
using System.Runtime.CompilerServices;


namespace Belnenex
{
    /// <summary>
    /// Static hub for the whole AI pipeline. Every field is static, so settings, memory and the
    /// active-request window are shared by all callers, and the static constructor runs once before
    /// first use.
    /// </summary>
    internal static class LLMObject
    {

        /// <summary>
        /// Reset at the start of each GetAIAnalysisAsync call. AIAnalysisResponse reads it only to
        /// log total seconds since the latest request began, so overlapping requests share one
        /// value.
        /// </summary>
        static DateTime requestTime = DateTime.Now;

        private static VersionInfo _versioninfo = new VersionInfo();
        /// <summary>
        /// Whitelist checked by SetAIModel and sent to the client by GetSupportedAIModels.
        /// IsUsingLocalModel routes any entry containing "-local" to the local model server instead
        /// of the cloud service, and CallLocalOllama strips that suffix before sending.
        /// </summary>
        private static List<string> SupportedAIModels = new List<string> { "default", "GPT4o", "GPT40Mini", "GPT41", "GPT41Mini", "GPT41Nano", "GPT5Mini", "GPT5Nano", "gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-3.1-flash-lite-preview", "gemma-3-4b-it", "gemma-3-12b-it", "gemma-3-27b-it", "gemma2-local", "gemma3:1b-local", "gemma3:4b-local", "gemma3:12b-local", "gemma3:27b-local", "deepseek-r1:8b-local" };

        /// <summary>
        /// Allowed values for SetGamerLevel, also pushed to the client by GetSupportedGamerLevels.
        /// </summary>
        private static List<string> SupportedGamerLevels = new List<string> { "Beginner", "Mainstream", "Advanced" };
        /// <summary>
        /// Allowed values for SetResponseVoice, also pushed to the client by
        /// GetSupportedResponseVoices.
        /// </summary>
        private static List<string> SupportedVoices = new List<string> { "PC Gamer", "Pirate", "Sports Caster", "Normal" };
        /// <summary>
        /// Default model name, replaced in the static constructor by LoadAIModel when AIModel.txt
        /// holds a value. It is stamped on every outgoing request and on rating uploads.
        /// </summary>
        private static string AIModel = "gemini-3.1-flash-lite-preview";
        /// <summary>
        /// Static field initializers run in text order before the static constructor body, so these
        /// three settings are read from their files when the class is first used. The setters later
        /// update the field and the file together.
        /// </summary>
        private static string WordCount = GetWordCount();
        private static string GamerLevel = GetGamerLevel(); // "Beginner", "Mainstream", "Advanced"
        private static string ResponseVoice = GetResponseVoice(); // "Pirate", "PC Gamer", "Sports Caster"
        /// <summary>
        /// JSON of the "Standard" metric dictionary, loaded once in the static constructor. It is
        /// the base layer passed to every table and payload formatter.
        /// </summary>
        private static string StandardDict;
        /// <summary>
        /// Raw question text of the most recent GetAIAnalysisAsync call. AIAnalysisResponse stores
        /// it as the question in per-game memory, so any answer is paired with whichever query was
        /// set last.
        /// </summary>
        private static string LastQuery;

        /// <summary>
        /// One metric merged from the dictionary sources. Key is the field name in match data,
        /// Display the column heading, Description the schema text, Better the direction shown
        /// ("N/A" when unknown), and IgnoreItem hides the metric from tables and payload filters.
        /// </summary>
        private sealed class MetricMeta
        {
            public bool IgnoreItem { get; set; } = false;
            public string Key { get; set; } = "";
            public string Display { get; set; } = "";
            public string Description { get; set; } = "";
            public string Better { get; set; } = "N/A";
        }

        /// <summary>
        /// Merges a standard dictionary and a game dictionary into one metric list keyed without
        /// regard to case. The standard JSON is applied first and the game JSON second, so game
        /// values overwrite standard ones field by field, and a metric present in both inputs
        /// appears once. Example: standard {"Kills":{"better":"higher"}} plus project fields
        /// [{"field":"kills","better":"lower"}] yield one entry with Key "Kills" and Better
        /// "lower".
        /// </summary>
        private static IReadOnlyList<MetricMeta> ParseMetricDicts(string dictJson, string standardDictJson)
        {
            var map = new Dictionary<string, MetricMeta>(StringComparer.OrdinalIgnoreCase);

            // Reads the plain format: an object mapping each metric name to an object of string
            // properties such as description and better. A null inner object still registers the
            // metric with its defaults. Unparsable JSON throws here and is caught by ApplyJson.
            void ApplyDictionaryJson(string json)
            {
                if (string.IsNullOrWhiteSpace(json))
                    return;

                var obj = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(json);
                if (obj == null)
                    return;

                foreach (var kvp in obj)
                {
                    if (!map.TryGetValue(kvp.Key, out var meta))
                    {
                        meta = new MetricMeta { Key = kvp.Key, Display = kvp.Key };
                        map[kvp.Key] = meta;
                    }

                    if (kvp.Value == null)
                        continue;

                    // A blank description is skipped, so an earlier layer's text survives. A blank
                    // better, by contrast, resets the direction to "N/A".
                    if (kvp.Value.TryGetValue("description", out var desc) && !string.IsNullOrWhiteSpace(desc))
                        meta.Description = desc;

                    if (kvp.Value.TryGetValue("better", out var better))
                        meta.Better = string.IsNullOrWhiteSpace(better) ? "N/A" : better;
                }
            }

            // Reads the project format, where root.fields is an array of objects. Each object
            // names a field and may carry ignoreItem, i18n and better entries. Non-object array
            // items and entries without a field name are skipped.
            void ApplyGameMetricsProjectJson(string json)
            {
                if (string.IsNullOrWhiteSpace(json))
                    return;

                var root = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(json);
                if (root == null)
                    return;

                var fields = root["fields"] as Newtonsoft.Json.Linq.JArray;
                if (fields == null)
                    return;

                // Language preference: exact current culture first, then two-letter, then en-US/en.
                string cur = CultureInfo.CurrentUICulture.Name;                 // e.g., en-US
                string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; // e.g., en

                foreach (var fJ in fields.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    var field = fJ["field"]?.ToString();
                    if (string.IsNullOrWhiteSpace(field))
                        continue;

                    if (!map.TryGetValue(field, out var meta))
                    {
                        meta = new MetricMeta { Key = field, Display = field };
                        map[field] = meta;
                    }

                    // ignoreItem (if present)
                    var ignoreItem = fJ["ignoreItem"]?.ToObject<bool?>() ?? false;
                    // ignoreItem is written for every field entry and defaults to false, so this
                    // layer decides visibility even for metrics that the standard layer defined.
                    meta.IgnoreItem = ignoreItem;

                    // i18n override displayName/description
                    var i18n = fJ["i18n"] as Newtonsoft.Json.Linq.JObject;
                    if (i18n != null)
                    {
                        string displayName = null;
                        string desc = null;

                        // For a French-Canadian UI the lookup order is fr-CA, fr, en-US, en.
                        // displayName and description are each taken from the first language
                        // object that defines them, so the two may come from different languages.
                        // The loop stops once both are found.
                        foreach (var lang in new[] { cur, two, "en-US", "en" })
                        {
                            if (i18n[lang] is Newtonsoft.Json.Linq.JObject loc)
                            {
                                if (displayName == null)
                                    displayName = loc["displayName"]?.ToString();
                                if (desc == null)
                                    desc = loc["description"]?.ToString();

                                if (displayName != null && desc != null)
                                    break;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(displayName))
                            meta.Display = displayName;

                        if (!string.IsNullOrWhiteSpace(desc))
                            meta.Description = desc;
                    }

                    // Overlay better direction
                    var better = fJ["better"]?.ToString();

                    // Only a non-blank project value replaces the direction here. Unlike the
                    // dictionary reader, a blank value leaves the earlier one in place.
                    if (!string.IsNullOrWhiteSpace(better))
                        meta.Better = better;
                }
            }

            // Apply either game_metrics.project.json OR a dictionary json
            bool ApplyJson(string json)
            {
                // An object with a fields array goes to the project reader, and anything else goes
                // to the dictionary reader. Parse and shape errors are swallowed and reported as
                // false, which the callers ignore. A failing layer therefore adds nothing further,
                // but entries it already added before the failure stay in the map.
                if (string.IsNullOrWhiteSpace(json))
                    return false;

                try
                {
                    // Detect project overlay
                    var t = Newtonsoft.Json.Linq.JToken.Parse(json);
                    if (t.Type == Newtonsoft.Json.Linq.JTokenType.Object &&
                        t["fields"] is Newtonsoft.Json.Linq.JArray)
                    {
                        ApplyGameMetricsProjectJson(json);
                    }
                    else
                    {
                        // Dictionary format
                        ApplyDictionaryJson(json);
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // 1) Apply standardDict (if provided)
            ApplyJson(standardDictJson);

            // 2) Apply dictJson overlay (either game_metrics.project.json OR a game dictionary json)
            ApplyJson(dictJson);

            // Stable order for prompt readability
            return map.Values
                .OrderBy(v => v.Display, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }



        /// <summary>
        /// Starts a new arbitration window. It cancels every pending watchdog, then records a fresh
        /// id (32 hex digits, because the "n" format has no hyphens) and the request timestamp
        /// under the lock. IsActiveRequest treats later replies whose id or timestamp no longer
        /// match as stale.
        /// </summary>
        private static string BeginNewRequest(DateTime requestTimeStamp)
        {
            CancelAllPending();

            string requestId = Guid.NewGuid().ToString("n");
            lock (_activeRequestLock)
            {
                _activeRequestId = requestId;
                _activeRequestTime = requestTimeStamp;
            }

            return requestId;
        }

        /// <summary>
        /// Decides whether a reply still belongs to the current request. When both the stored id
        /// and the incoming id are non-blank, it compares them ignoring case; otherwise it falls
        /// back to exact timestamp equality. After CancelActiveRequest the stored id is null and
        /// the time is DateTime.MinValue, so any reply with a real timestamp is rejected.
        /// </summary>
        private static bool IsActiveRequest(string requestId, DateTime requestTimeStamp)
        {
            lock (_activeRequestLock)
            {
                if (!string.IsNullOrWhiteSpace(_activeRequestId) && !string.IsNullOrWhiteSpace(requestId))
                {
                    return string.Equals(_activeRequestId, requestId, StringComparison.OrdinalIgnoreCase);
                }

                // Back-compat fallback for clients that do not send RequestId.
                return _activeRequestTime == requestTimeStamp;
            }
        }
        /// <summary>
        /// Guards _pending. Every add, remove and enumeration takes this lock, including the timer
        /// callback.
        /// </summary>
        private static readonly object _pendingLock = new object();
        /// <summary>
        /// Watchdog timers for cloud requests, keyed by the request's TimeStamp. The same timestamp
        /// comes back inside the original request JSON of the reply, and AIAnalysisResponse uses it
        /// to find and stop the matching timer.
        /// </summary>
        private static readonly Dictionary<DateTime, System.Timers.Timer> _pending = new();


        /// <summary>
        /// Guards the active request id and time as one pair, so no reader sees one of them updated
        /// without the other.
        /// </summary>
        private static readonly object _activeRequestLock = new object();
        private static string _activeRequestId = null;
        private static DateTime _activeRequestTime = DateTime.MinValue;

        /// <summary>
        /// Per-game short memory of (question, answer) pairs, oldest first. AIAnalysisResponse caps
        /// each list at QueryHistory entries and persists the map through SaveRecentQnAByGame.
        /// </summary>
        private static Dictionary<string, LinkedList<(string, string)>> RecentQnAByGame = new Dictionary<string, LinkedList<(string, string)>>();
        private static readonly string RecentQnAfilename = "RecentQnAByGame.json";

        /// <summary>
        /// One shared HttpClient for all local model calls. It keeps the default HttpClient
        /// timeout; a call that runs longer fails with a cancellation exception, which the general
        /// catch in CallLocalOllama handles.
        /// </summary>
        private static readonly HttpClient _ollamaClient = new HttpClient();
        private static readonly string _ollamaUrl = "http://localhost:11434/api/generate";

        /// <summary>
        /// Runs once before first use. It registers AIAnalysisResponse as the handler for the cloud
        /// "gameplayanalysiscomplete" reply, loads the stored model, the standard metric dictionary
        /// and the per-game memory, and then parses the query-history setting. Field initializers
        /// such as WordCount and QueryHistory have already run by this point.
        /// </summary>
        static LLMObject()
        {
            CloudServer.RegisterResponse("gameplayanalysiscomplete", AIAnalysisResponse);
            LoadAIModel();
            StandardDict = IMatchStats.GetStatsDictionary("Standard");
            LoadRecentQnAByGame();
            int.TryParse(GetQueryHistory(), out QueryHistory);

            // Refresh Loc cache once at startup based on APP setting
            Loc.RefreshCulture();
        }

        // Configuration variables
        private const int MaxHistory = 5;
        /// <summary>
        /// Number of Q&amp;A pairs per game that AIAnalysisResponse keeps in memory. Capped at 10,
        /// it is also the number of past queries BuildQuerySegments puts into the prompt. Zero
        /// turns off per-game memory, yet the prompt still gets one history item, because
        /// BuildConversationHistoryMarkdown takes at least one.
        /// </summary>
        private static int QueryHistory = MaxHistory;
        private static int QueryTimeout = 135000; // Timeout in milliseconds (135 seconds = 2 minutes + 15 seconds)
        /// <summary>
        /// Model names for the two classifier routes. model1 takes the value AIModel holds when the
        /// field initializers run. The second model and the *2 prompt files are passed to the
        /// classifier only in comparison mode.
        /// </summary>
        static string model1 = AIModel;
        static string model2 = "default";

        /// <summary>
        /// Prompt files for the classifier routes. Both routes point at the same system prompt and
        /// the same few-shot file.
        /// </summary>
        static string ClassifierPomptFile = "ClassifierSystemPrompt_B.txt";
        static string ClassifierPomptFile2 = "ClassifierSystemPrompt_B.txt";

        static string fewShotsFile = "ClassifierFewShots_B.txt";
        static string fewShotsFile2 = "ClassifierFewShots_B.txt";

        /// <summary>
        /// Base name of the main query template. ResolveQueryTemplatePath may swap in a
        /// domain-specific or subtopic-specific variant of it.
        /// </summary>
        static string QueryPromptFile = "QueryStructure_B.txt";
        static string QueryPromptFile2 = "QueryStructure_B.txt";


        /// <summary>
        /// Cancels all pending AI operations, allowing new requests to proceed without waiting.
        /// </summary>
        public static void CancelAllPending()
        {
            lock (_pendingLock)
            {
                // Each timer is stopped, disposed and cleared under the same lock. A timer
                // callback already queued then finds its entry gone and sends nothing. Errors from
                // an already-disposed timer are ignored.
                foreach (var timer in _pending.Values)
                {
                    try
                    {
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch { }
                }
                _pending.Clear();
            }
        }

        /// <summary>
        /// Cancels all pending AI operations and clears the active request (e.g., when switching to a new game).
        /// </summary>
        public static void CancelActiveRequest()
        {
            CancelAllPending();
            // Clearing the id and setting the time to DateTime.MinValue makes IsActiveRequest
            // reject every reply still in flight.
            lock (_activeRequestLock)
            {
                _activeRequestId = null;
                _activeRequestTime = DateTime.MinValue;
            }
        }


        
        /// <summary>
        /// Calls local Ollama when a local model is selected.
        /// </summary>
        /// <param name="prompt">The full prompt to send to Ollama</param>
        /// <param name="model">The model name (default: gemma2)</param>
        private static async Task<string> CallLocalOllama(string prompt, string model = "gemma2")
        {
            // Posts a non-streaming generate request and returns the text of the "response" field.
            // Every failure returns a localized error string instead of throwing, so callers
            // always get text to show. A connection failure also adds a hint that the local server
            // may not be running.
            try
            {
                Logger.Log("LLMObject: Calling local Ollama with gemma2 model", null);
                
                // Strip the "-local" suffix that was appended to indicate local processing
                if (model.EndsWith("-local", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "gemma3:4b-local" becomes "gemma3:4b". Only a trailing suffix is
                    // removed, while IsUsingLocalModel routes any name that contains "-local".
                    model = model.Substring(0, model.Length - "-local".Length);
                }
                
                // stream = false asks for the whole answer in one JSON object rather than a
                // chunked stream, so a single ReadAsStringAsync and one deserialize are enough.
                var requestBody = new
                {
                    model = model,
                    prompt = prompt,
                    stream = false
                };
                
                var content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json"
                );
                
                var response = await _ollamaClient.PostAsync(_ollamaUrl, content);
                
                if (response.IsSuccessStatusCode)
                {
                    string jsonResponse = await response.Content.ReadAsStringAsync();
                    // Dynamic access on the parsed object yields null for a missing member instead
                    // of throwing, and the next check turns that null into the empty-response
                    // message.
                    dynamic result = JsonConvert.DeserializeObject(jsonResponse);
                    
                    if (result?.response != null)
                    {
                        return result.response.ToString();
                    }
                    
                    Logger.Log("LLMObject: Ollama response missing 'response' field", null);
                    return Loc.S("AI_ErrorEmptyResponse");
                }
                else
                {
                    Logger.Log($"LLMObject: Ollama HTTP error: {response.StatusCode}", null);
                    return Loc.S("AI_ErrorProcessing");
                }
            }
            catch (HttpRequestException ex)
            {
                Logger.Log($"LLMObject: Ollama connection error: {ex.Message}", null);
                return Loc.S("AI_ErrorProcessing") + " (Ollama not running?)";
            }
            catch (Exception ex)
            {
                Logger.Log($"LLMObject: Ollama error: {ex.Message}", null);
                return Loc.S("AI_ErrorProcessing");
            }
        }

        /// <summary>
        /// Determines whether the selected model requires local Ollama processing.
        /// </summary>
        private static bool IsUsingLocalModel(string model)
        {
            // A substring test, so "gemma2-local" and "deepseek-r1:8b-local" both match. Null or
            // empty names go to the cloud path.
            return !string.IsNullOrEmpty(model) && 
                   model.Contains("-local");
        }

        /// <summary>
        /// Process local request with the selected local model, then pass the response to the normal response handler.
        /// </summary>
        private static async void ProcessLocalRequest(GameAnalysisRequest request, string model)
        {
            // Declared async void, so DispatchRequest returns at once and every exception must be
            // caught here. Both branches build a GameAnalysisResponse and pass serialized JSON to
            // AIAnalysisResponse, so local answers follow the same path as cloud ones. No watchdog
            // is armed for this path, but the stale check still applies through the RequestId
            // inside request.Data.
            try
            {
                Logger.Log("LLMObject: Processing local gemma2 request", null);
                
                DateTime startTime = DateTime.Now;
                
                // Call local Ollama
                string aiResponse = await CallLocalOllama(request.Query ?? "", model);
                
                // Whole seconds, truncated: a 2.9-second call reports 2.
                int elapsedSeconds = (int)(DateTime.Now - startTime).TotalSeconds;
                
                // Build response object matching expected format
                var responseObj = new GameAnalysisResponse
                {
                    Analysis = aiResponse,
                    Game = request.Game,
                    Query = request.Query,
                    Source = request.Source,
                    ResponseTime = elapsedSeconds
                };
                
                string responseJson = JsonConvert.SerializeObject(responseObj);
                // The original request is serialized so AIAnalysisResponse can read its TimeStamp,
                // Game and client Data exactly as it does for a cloud reply.
                string originalJson = JsonConvert.SerializeObject(request);
                
                // Call the same response handler that cloud responses use
                AIAnalysisResponse("gameplayanalysiscomplete", originalJson, responseJson);
            }
            catch (Exception ex)
            {
                Logger.Log($"LLMObject: Error processing local request: {ex.Message}", null);
                
                // Send error response
                var errorResponse = new GameAnalysisResponse
                {
                    Analysis = Loc.S("AI_ErrorProcessing") + ": " + ex.Message,
                    Game = request.Game,
                    Query = request.Query,
                    Source = request.Source,
                    ResponseTime = 0
                };
                
                string errorJson = JsonConvert.SerializeObject(errorResponse);
                string originalJson = JsonConvert.SerializeObject(request);
                
                AIAnalysisResponse("gameplayanalysiscomplete", originalJson, errorJson);
            }
        }

        // Callback when results arrive from ServerMainService
        public static void AIAnalysisResponse(string request, string dataSent, string serverResponse)
        {
            // Single sink for all answers, and the order of its steps matters. The original
            // request is parsed first so its watchdog can be stopped. The client payload is then
            // read for the stale check. Only a current reply goes on to marker cleanup, memory,
            // conversation storage and the client. t1 times only this post-processing.
            DateTime t1 = DateTime.Now;

            GameAnalysisRequest objToBeParsed = null;
            try
            {
                objToBeParsed = JsonConvert.DeserializeObject<GameAnalysisRequest>(dataSent);

            }
            catch (Exception e)
            {
                Logger.Log("AIAnalysisResponse: Error deserializing original request: " + e.Message, null);
                if (dataSent != null)
                    Logger.Log("AIAnalysisResponse: Original request data: " + dataSent, null);
            }

            // Cancel the watchdog first so it doesn't fire later with a null entry.
            if (objToBeParsed != null)
            {
                // The timer is removed under _pendingLock before anything else, so a late timer
                // callback finds no entry and cannot send the busy message after a real answer.
                // This also runs for replies that are later judged stale.
                lock (_pendingLock)
                {
                    if (_pending.TryGetValue(objToBeParsed.TimeStamp, out var t))
                    {
                        try { t.Stop(); } catch { }
                        try { t.Dispose(); } catch { }
                        _pending.Remove(objToBeParsed.TimeStamp);
                    }
                }
            }

            // Must-have: request corresponds to our local parse
            if (objToBeParsed == null)
            {
                Logger.Log("AIAnalysisResponse: Unable to parse original request", null);
                // Without the original request there is no source or request id, so a generic
                // error goes to the "client" source and processing stops.
                SendAIResponse(Loc.S("AI_ErrorProcessing"), "client", 0);
                return;
            }

            // Try to read the client payload
            GameAnalysisRequestClient clientReq = null;
            try
            {
                // A missing or unreadable client payload leaves clientReq null, which makes
                // IsActiveRequest fall back to comparing timestamps.
                if (!string.IsNullOrWhiteSpace(objToBeParsed.Data))
                    clientReq = JsonConvert.DeserializeObject<GameAnalysisRequestClient>(objToBeParsed.Data);
            }
            catch (Exception e)
            {
                Logger.Log("AIAnalysisResponse: Error parsing request client data: " + e.Message, null);
            }

            // Ignore superseded responses when game/question changed before this callback.
            if (!IsActiveRequest(clientReq?.RequestId, objToBeParsed.TimeStamp))
            {
                Logger.Log("AIAnalysisResponse: Ignoring stale response for a superseded request.", null);
                return;
            }

            // Use the request's game as context if available, else the current game
            // This ensures the conversation title and context match the game being analyzed
            string currentGameName = (objToBeParsed?.Game) ?? UIClient.GetCurrentGame();
            string currentQuery = LastQuery;

            // Parse the server response
            GameAnalysisResponse parsed = null;
            string analysisText;
            // An empty reply becomes the localized empty-response text. A reply that is not
            // GameAnalysisResponse JSON is used verbatim as the analysis. A JSON reply without
            // Analysis also falls back to the raw text.
            if (string.IsNullOrWhiteSpace(serverResponse))
            {
                analysisText = Loc.S("AI_ErrorEmptyResponse");
            }
            else
            {
                try
                {
                    parsed = JsonConvert.DeserializeObject<GameAnalysisResponse>(serverResponse);
                    analysisText = parsed?.Analysis ?? serverResponse;
                }
                catch
                {
                    analysisText = serverResponse; // fall back gracefully
                }
            }

            // From here on parsed is never null, so the later field assignments need no checks.
            if (parsed == null)
                parsed = new GameAnalysisResponse { Analysis = analysisText };

            string followup = "";
            // Align title with the actual game context used for this request
            string title = currentGameName;
            Logger.Log("AI Analysis Response: " + parsed.Analysis, null);

            string strResults = "";
            //extract the classifier results and prepend to the answer
            if (GetDisplayClassifier() == "true")
            {
                strResults = Classifier.GetLastClassificationDebugMarkdown(AIModel, false);
            }

            string analysisBody = parsed.Analysis ?? "";
            // Ensure exactly one blank line after the response before debug append
            analysisBody = analysisBody.TrimEnd();
            analysisBody = analysisBody + "\n\n";
            // Now prepend the debug info
            parsed.Analysis = strResults + analysisBody;

            //Now extract the followup and title from the AI Response
            ExtractFollowupAndTitleFromAnswer(parsed.Analysis, out followup, out title, out analysisText);

            Logger.Log("Extracted Followup: " + followup, null);
            Logger.Log("Extracted Title: " + title, null);
            Logger.Log("Extracted Analysis: " + analysisText, null);

            // Prefer the actual context we queried with so renames align
            title = currentGameName;
            // The cleaned answer, with marker lines removed, replaces the raw text. The extracted
            // title and follow-up are only logged: the title is reset to the game name and the
            // follow-up is cleared before anything is stored or sent.
            parsed.Analysis = analysisText;
            parsed.Title = title; // Use the corrected game context
                                  //clear the extracted followup
            followup = "";
            parsed.Followup = "";
            //***************************************************************************
            // Update recent Q&A memory for this game
            //***************************************************************************
            var ctx = Classifier.GetCurrentContext();

            // Extract the summary before storing in memory (so we don't store the full gaming history)

            string summaryOnly = ExtractSummaryFromAnswer(analysisText);
            // Memory is keyed by the game name from the original request. Example with
            // QueryHistory 5: the sixth answer for a game is appended at the tail, and the loop
            // drops the oldest, leaving five. The whole memory file is rewritten after every
            // answer.
            if (QueryHistory > 0)
            {
                if (!RecentQnAByGame.ContainsKey(currentGameName))
                    RecentQnAByGame[currentGameName] = new LinkedList<(string, string)>();


                // Use the summary only for memory, not the full gaming data
                var recentQnAList = RecentQnAByGame[currentGameName];
                recentQnAList.AddLast((currentQuery ?? "", summaryOnly ?? ""));
                while (recentQnAList.Count > QueryHistory)
                    recentQnAList.RemoveFirst();
                SaveRecentQnAByGame();
            }

            int elapsedtime = 0;
            // Elapsed seconds are counted from the request's own timestamp. For cloud replies this
            // covers the wait and the model call; canned replies built moments earlier report
            // about zero.
            if (objToBeParsed != null)
                elapsedtime = (int)(DateTime.Now - objToBeParsed.TimeStamp).TotalSeconds;

            GameAnalysisRequestClient reqClient = null;
            if (objToBeParsed != null && !string.IsNullOrEmpty(objToBeParsed.Data))
            {
                // The client payload is read again, and its domain, topic, subtopic, title and
                // query become the context recorded with the answer. Without a payload, the last
                // classifier result supplies them and the last question is left empty.
                reqClient = JsonConvert.DeserializeObject<GameAnalysisRequestClient>(objToBeParsed.Data);
                ctx = new Classifier.ConversationContext()
                {
                    Domain = reqClient.Domain,
                    Topic = reqClient.Topic,
                    Subtopic = reqClient.SubTopic,
                    Title = reqClient.Title,
                    LastUserQuestion = reqClient.Query
                };
            }
            else
            {
                Classifier.ExtendedClassificationResult classification = Classifier.GetLastClassification();
                ctx = new Classifier.ConversationContext()
                {
                    Domain = classification.domain,
                    Topic = classification.topic,
                    Subtopic = classification.subtopic,
                    Title = classification.title,
                    LastUserQuestion = ""
                };
            }


            // Parse the AI response to include classification information
            parsed.Domain = ctx.Domain;
            parsed.Topic = ctx.Topic;
            parsed.SubTopic = ctx.Subtopic;
            parsed.Title = ctx.Title;
            parsed.Language = ctx.Language;

            Logger.Log($"AIAnalysisResponse: Added classification - Domain='{parsed.Domain}', Topic='{parsed.Topic}', SubTopic='{parsed.SubTopic}'", null);

            // The serialized context is stored with the conversation, so a later
            // LoadExistingConversation can restore it.
            string contextJson = JsonConvert.SerializeObject(ctx);

            // Save conversation data with proper markdown formatting
            if (parsed != null && objToBeParsed != null && reqClient != null && !string.IsNullOrEmpty(reqClient.Name) && !string.IsNullOrEmpty(objToBeParsed.Data))
            {
                // A conversation record is written only when the client payload names the
                // conversation. The returned id travels back to the client in the response, so its
                // next question can continue the same conversation.
                parsed.ConversationId = SaveConversationData(
                        parsed.Analysis,
                        reqClient.Query,
                        parsed.Query,
                        reqClient.Name,
                        followup,
                        contextJson,
                        reqClient.Id
                    );

            }

            string strResult = JsonConvert.SerializeObject(parsed);

            // ayResponse covers only this callback's processing. totalResponse counts from
            // requestTime, which is the start of the most recent request, not necessarily this
            // one.
            int ayResponse = (int)(DateTime.Now - t1).TotalSeconds;
            int totalResponse = (int)(DateTime.Now - requestTime).TotalSeconds;
            Logger.Log($"AIAnalysisResponse: AI response time: {ayResponse} sec, Total AI time: {totalResponse} sec", null);

            if (strResult == null)
                strResult = Loc.S("AI_ErrorEmptyResponse");

            SendAIResponse(strResult, objToBeParsed?.Source, elapsedtime);

        }

        //*****************************************************
        // Extract followup question from the AI response
        //*****************************************************

        public static string ExtractFollowupAndTitleFromAnswer(string answer, out string followup, out string title, out string editedanswer)
        {
            // Parses the marker convention in model output. A line starting with four exclamation
            // marks, bare or in parentheses, carries a title; a line with three carries a
            // follow-up question. editedanswer comes back with output tags and all marker lines
            // removed and blank-line runs collapsed. The return value is the text under a Summary
            // heading, or empty when there is none.
            followup = "";
            title = "";
            editedanswer = answer ?? "";

            if (string.IsNullOrWhiteSpace(answer))
            {
                editedanswer = "";
                return "";
            }

            // Remove stray XML-style output tags if the model added them.
            editedanswer = Regex.Replace(
                editedanswer,
                @"(?i)</?output\s*>",
                string.Empty,
                RegexOptions.IgnoreCase);

            // Normal follow-up marker: !!! or (!!!).
            var normalMarkerRegex = new Regex(
                @"(?m)^[ \t]*(?:\(\!{3}\)|\!{3})[ \t]*(.*)$");

            // Priority title marker: !!!! or (!!!!).
            var titleMarkerRegex = new Regex(
                @"(?m)^[ \t]*(?:\(\!{4}\)|\!{4})[ \t]*(.*)$");

            // Prefer the title marker first if present.
            var titleMatch = titleMarkerRegex.Match(editedanswer);
            // Only the first match of each marker is used. Example: the line "!!!! Aim training
            // tips" gives the title "Aim training tips".
            if (titleMatch.Success)
                title = titleMatch.Groups[1].Value.Trim();

            var followupMatch = normalMarkerRegex.Match(editedanswer);
            if (followupMatch.Success)
                followup = followupMatch.Groups[1].Value.Trim();

            // Remove the marker lines after extracting them.
            // No trimming or pretty formatting here.
            editedanswer = Regex.Replace(
                editedanswer,
                @"(?m)^[ \t]*[•\-\*]?[ \t]*(?:\(\!{4}\)|\!{4})[ \t]*.*(?:\r?\n)?",
                string.Empty);

            // Four-mark lines are removed before three-mark lines. Either pattern also accepts a
            // leading bullet (•, - or *), so list-style markers disappear together with their
            // whole line and its newline.
            editedanswer = Regex.Replace(
                editedanswer,
                @"(?m)^[ \t]*[•\-\*]?[ \t]*(?:\(\!{3}\)|\!{3})[ \t]*.*(?:\r?\n)?",
                string.Empty);

            

            // Also catch lines where the marker trails the text.
            editedanswer = Regex.Replace(
                editedanswer,
                @"(?m)^[ \t]*[•\-\*]?[ \t]*.*\s*(?:\(\!{4}\)|\!{4})[ \t]*(?:\r?\n)?",
                string.Empty);

            // This pass and the previous one delete from the start of a line through a marker
            // found later on that line, plus the line break when the marker ends the line.
            // Example: "Want more tips? !!!" disappears entirely.
            editedanswer = Regex.Replace(
                editedanswer,
                @"(?m)^[ \t]*[•\-\*]?[ \t]*.*\s*(?:\(\!{3}\)|\!{3})[ \t]*(?:\r?\n)?",
                string.Empty);

            // Clean up extra blank lines left behind by removed marker lines.
            editedanswer = Regex.Replace(editedanswer, @"(\r?\n){3,}", "\n\n").Trim();

            // Extract Summary section
            var headings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Loc.SummaryHeading,
                "Summary", "Résumé", "Resumen", "Zusammenfassung", "要約"
            };

            // Matches a level-2 or level-3 heading whose whole text is one of the known summary
            // names, escaped for regex. The localized heading is included so the app language
            // works. Example: "### Résumé" matches, while "#### Summary" and "## Summary of play"
            // do not.
            var headersPattern = $@"(?im)^\s*#{{2,3}}\s*({string.Join("|", headings.Select(Regex.Escape))})\s*$";
            var sumMatch = Regex.Match(editedanswer, headersPattern, RegexOptions.Multiline);
            if (!sumMatch.Success)
                return "";

            // The summary runs from the end of the heading to the next line that starts with '#',
            // or to the end of the text. Example: "## Summary\nGood aim.\n## Tips\n..." returns
            // "Good aim.".
            int start = sumMatch.Index + sumMatch.Length;
            var nextHeading = Regex.Match(editedanswer.Substring(start), @"(?im)^\s*#");
            int end = nextHeading.Success ? start + nextHeading.Index : editedanswer.Length;

            return editedanswer.Substring(start, end - start).Trim();
        }

        // Summary used for memory (currently the full answer)
        public static string ExtractSummaryFromAnswer(string answer)
        {
            return answer;
        }


        public static bool SendAIAnalysisStrings(bool bGameData = true)
        {
            // Sends the greeting, labels and suggested questions for the current page to the
            // client. The game data text is fetched only to decide hasGameData and to log its
            // length.
            Logger.Log("Send AIAnalysisStrings", null);

            GameAnalysisStrings aiStrings = new GameAnalysisStrings();

            string gameRecommendations;
            bool hasGameData = UIClient.GetAllGameData(out gameRecommendations);

            Logger.Log($"SendAIAnalysisStrings: hasGameData={hasGameData}, gameDataLength={gameRecommendations?.Length ?? 0}", null);

            FillInAIStrings(aiStrings, hasGameData);

            // Convert to JSON
            var json = JsonConvert.SerializeObject(aiStrings);

            // Send result to client instead of returning string
            UIClient.SendCommandToClientAsync("gameanalysisstrings", json);
            return true;
        }

        // Merge an existing dictionary (map) with a standard dictionary
        public static Dictionary<string, object> MergeWithStandardDict(Dictionary<string, object> gameDict)
        {
            // Adds seven standard system metrics to a game dictionary without overwriting
            // anything, so a game that already defines AverageFPS keeps its own entry. The
            // dictionary passed in is changed in place, and the same instance is returned. The
            // values carry description and better members, the same names the plain dictionary
            // reader looks for.
            var standardDict = new Dictionary<string, object>();

            standardDict.Add("AverageFPS", new { description = "Average frames per second during the match (higher is better, but very low or very high can indicate a problem) - <= 0 means no data", better = "higher" });
            standardDict.Add("AverageCPU", new { description = "Average CPU utilization during the match, as a percentage,  <= 0 means no data", better = "lower" });
            standardDict.Add("AverageGPU", new { description = "Average GPU utilization during the match, as a percentage,   <= 0 means no data", better = "lower" });
            standardDict.Add("AverageLatency", new { description = "Average network latency (ping) in milliseconds during the match,  <= 0 means no data", better = "lower" });
            standardDict.Add("AverageSignalStrength", new { description = "Average wireless signal strength as a percentage during the match,  <= 0 means no data", better = "higher" });
            standardDict.Add("AverageMemoryUsed", new { description = "Average memory used by the game during the match, as a percentage of total system memory,  <= 0 means no data", better = "lower" });
            standardDict.Add("Duration", new { description = "Duration of the match in seconds", better = "N/A" });


            foreach (var kvp in standardDict)
            {
                if (!gameDict.ContainsKey(kvp.Key))
                {
                    gameDict[kvp.Key] = kvp.Value;
                }
            }
            return gameDict;
        }
        

        // AI analysis process will start up when Game ID is provided
        // Analysis process is to formulate AI request as per the parameters
        // The request is sent to the AI service (or a local model), which will process the request and return the AI analysis
        // The response will be read and provided to the user interface
        public static bool GetAIAnalysisAsync(
            string currentGame,
            List<AppInfoExtended> appInfoExtList,
            int memoryInstalled,
            string requestJson,
            bool enableComparison = false)
        {
            // requestTime feeds only the total-time log. t1 becomes the request timestamp that
            // keys the watchdog and backs the timestamp fallback of the stale check.
            requestTime = DateTime.Now;
            DateTime t1 = DateTime.Now;

            try
            {
                // Ensure Loc culture/app-language cache is current for the whole request pipeline.
                Loc.RefreshCulture();
                // Privacy check
                if (!ValidatePrivacy())
                    return false;

                // Parse client request
                var clientRequest = DeserializeClientRequest(requestJson);
                // A payload that deserializes to null ends the call without sending anything to
                // the client. Malformed JSON throws and is answered with the generic error in the
                // catch below.
                if (clientRequest == null)
                    return false;

                LastQuery = clientRequest.Query ?? "";
                // InitializeRequest must run before anything is dispatched. It cancels outstanding
                // watchdogs and issues the RequestId that replies are checked against; the id then
                // travels in the client payload that is serialized into the request's Data.
                InitializeRequest(clientRequest, currentGame, t1);

                // Load or create conversation context
                var context = LoadConversationContext(clientRequest, currentGame);

                // Run classification
                bool upgradedFromFollowup = string.IsNullOrEmpty(clientRequest.Id) || !string.Equals(context.Domain, "Game", StringComparison.OrdinalIgnoreCase);

                // Route A
                var classificationA = Classifier.RequestClassification(
                    clientRequest.Query ?? "", upgradedFromFollowup, model1, ClassifierPomptFile, fewShotsFile,
                    enableComparison ? model2 : null,
                    enableComparison ? ClassifierPomptFile2 : null,
                    enableComparison ? fewShotsFile2 : null,
                    enableComparison, true);

                // Route B dual mode 
                if (enableComparison)
                {
                    Classifier.GetLastClassification();
                }

                // Compatibility fallback for callers that expect one route.
                // If classification failed, keep defaults from client/context.
                if (classificationA != null)
                {
                    // A successful classification overwrites the client's domain, topic and
                    // subtopic. The title is always the current game. The language falls back to
                    // the UI culture's English name, such as "French (France)".
                    clientRequest.Domain = classificationA.domain;
                    clientRequest.Topic = classificationA.topic;
                    clientRequest.SubTopic = classificationA.subtopic;
                    clientRequest.Title = currentGame;
                    clientRequest.Language = classificationA.language ?? CultureInfo.CurrentUICulture.EnglishName;
                }

                // Route A is authoritative for actual context used by AI query.
                var contextA = Classifier.GetCurrentContext();
                // Forces the shared context back to the Game domain for currentGame, whatever the
                // classifier decided. The full prompt is then built even when a canned reply is
                // sent, because the canned check comes after it. A canned reply returns false, as
                // do the privacy and parse failures; only a dispatch returns true.
                ApplyClassificationSideEffects(classificationA, currentGame);
                

                // Build the AI request
                var aiRequest = BuildGameAnalysisRequestDual(
                    clientRequest, contextA, null,  currentGame, t1, appInfoExtList, memoryInstalled, false);

                // Check for canned responses (e.g., "List matches")
                if (HandleCannedResponses(clientRequest, contextA))
                    return false;

                // Dispatch to AI service
                return DispatchRequest(aiRequest, clientRequest);
            }
            catch (Exception ex)
            {
                // Any exception in the steps above is logged and answered with a generic localized
                // error sent to the "client" source.
                Logger.Log($"GetAIAnalysisAsync: Error: {ex.Message}", null);
                return SendAIResponse(Loc.S("AI_ErrorProcessing"), "client", 0, false);
            }
        }

        // ---------- Helper Methods ----------

        private static bool ValidatePrivacy()
        {
            // Only the Open privacy policy allows analysis. Any other policy sends the no-data
            // welcome text and stops the request before any data is read.
            if (PrivacySetting.GetPolicy() != PrivacyPolicy.Open)
            {
                string msg = Loc.S("AI_Welcome_NoData");
                SendAIResponse(msg, "client", 0, false);
                return false;
            }
            return true;
        }

        private static GameAnalysisRequestClient? DeserializeClientRequest(string json)
        {
            // A payload that carries only ConversationId has it copied into a blank Id, so later
            // steps can read Id alone.
            var request = JsonConvert.DeserializeObject<GameAnalysisRequestClient>(json);
            if (request != null &&
                string.IsNullOrWhiteSpace(request.Id) &&
                !string.IsNullOrWhiteSpace(request.ConversationId))
            {
                request.Id = request.ConversationId;
            }

            return request;
        }

        private static void InitializeRequest(GameAnalysisRequestClient request, string currentGame, DateTime timestamp)
        {
            // Start a new arbritration window for this request.
            string requestId = BeginNewRequest(timestamp);
            // The request id is written into the client object, which is later serialized into the
            // outgoing request's Data; AIAnalysisResponse reads it back from there for
            // IsActiveRequest. A missing conversation name defaults to the current game.
            request.RequestId = requestId;

            if (String.IsNullOrEmpty(request.Name))
                request.Name = currentGame;
        }

        private static Classifier.ConversationContext LoadConversationContext(GameAnalysisRequestClient request, string currentGame)
        {
            // If we have an ID or Name, try to load existing conversation
            if (!string.IsNullOrEmpty(request.Id) || !string.IsNullOrWhiteSpace(request.Name))
            {
                // InitializeRequest has already filled a blank Name with the current game, so this
                // branch runs whenever that name is non-blank. The default-context path below runs
                // only when the id and the name are both empty.
                return LoadExistingConversation(request);
            }

            // Otherwise create default context
            return CreateDefaultConversationContext(currentGame);
        }

        private static Classifier.ConversationContext LoadExistingConversation(GameAnalysisRequestClient request)
        {
            // Looks the conversation up by Id, then by name. If neither exists, it builds a
            // default context for UIClient's current game rather than for the caller's game. The
            // resulting context is installed as Classifier's current context and then read back.
            var store = new Conversations();
            Conversation? convo = null;

            if (!string.IsNullOrEmpty(request.Id))
                convo = store.GetById(request.Id);

            if (convo == null && !string.IsNullOrWhiteSpace(request.Name))
                convo = store.GetByName(request.Name);

            if (convo == null)
                return CreateDefaultConversationContext(UIClient.GetCurrentGame());

            // Ensure context is properly formatted
            string convocontext = convo.Context ?? "";
            // A stored context that is just a supported game name is upgraded to a JSON context
            // (Game domain, that game as topic, subtopic stats, last question) and saved back.
            // SetCurrentContext therefore receives JSON for such records.
            if (SpecificGameInfo.IsSupportedGame(convocontext))
            {
                var jsonContext = new Classifier.ConversationContext
                {
                    Domain = "Game",
                    Topic = convo.Context,
                    Subtopic = @"stats",
                    LastUserQuestion = convo.GetLastQuestion()
                };
                convocontext = JsonConvert.SerializeObject(jsonContext);
                convo.UpdateContext(convocontext);
            }

            Classifier.SetCurrentContext(convocontext);
            return Classifier.GetCurrentContext();
        }

        private static Classifier.ConversationContext CreateDefaultConversationContext(string game)
        {
            // Sets Classifier's current context to the serialized defaults and returns this local
            // object, not a fresh read from Classifier.
            var context = new Classifier.ConversationContext
            {
                Domain = "Game",
                Topic = game,
                Subtopic = "stats"
            };
            Classifier.SetCurrentContext(JsonConvert.SerializeObject(context));
            return context;
        }

        private static string ResolveQueryTemplatePath(string baseFileName, string? domain, string? subtopic)
        {
            // Picks the most specific template file that exists. Example: base
            // "QueryStructure_B.txt", domain "Game" and subtopic "stats" try
            // "QueryStructure_BGamestats.txt", then "QueryStructure_BGame.txt", then the base
            // file. A base name without an extension gets ".txt" for the variants, and any error
            // falls back to the base path.
            try
            {
                string withoutExt = Path.GetFileNameWithoutExtension(baseFileName);
                string ext = Path.GetExtension(baseFileName);
                if (string.IsNullOrWhiteSpace(ext)) ext = ".txt";

                string domainPart = SanitizeFileNamePart(domain);
                string subtopicPart = SanitizeFileNamePart(subtopic);

                // Priority:
                // 1) <base><Domain><Subtopic><ext>
                // 2) <base><Domain><ext>
                // 3) <base><ext>
                if (!string.IsNullOrWhiteSpace(domainPart) && !string.IsNullOrWhiteSpace(subtopicPart))
                {
                    string perDomSubPath = PromptFileManager.GetPromptFilePathIfAvailable($"{withoutExt}{domainPart}{subtopicPart}{ext}");
                    if (File.Exists(perDomSubPath)) return perDomSubPath;
                }

                if (!string.IsNullOrWhiteSpace(domainPart))
                {
                    string perDomPath = PromptFileManager.GetPromptFilePathIfAvailable($"{withoutExt}{domainPart}{ext}");
                    if (File.Exists(perDomPath)) return perDomPath;
                }

                return PromptFileManager.GetPromptFilePath(baseFileName);
            }
            catch (Exception ex)
            {
                Logger.Log($"ResolveQueryTemplatePath error: {ex.Message}", null);
                return PromptFileManager.GetPromptFilePath(baseFileName);
            }
        }

        private static string ResolveStatsGame(ConversationContext? context, string currentGame)
        {
            // Takes the conversation's topic as the game whose stats are loaded when the context
            // is in the Game domain and names a real game. Otherwise, including for "UnknownGame",
            // it uses the current game. This lets a conversation about another game pull that
            // game's history.
            if (context != null &&
                string.Equals(context.Domain, "Game", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(context.Topic) &&
                !string.Equals(context.Topic, "UnknownGame", StringComparison.OrdinalIgnoreCase))
            {
                return context.Topic;
            }

            return currentGame;
        }

        private static void StartWatchdog(GameAnalysisRequest request, string source)
        {
            // Arms a one-shot timer of QueryTimeout milliseconds (135 s), keyed by the request
            // timestamp. If no reply removes the entry first, the callback removes it, sends the
            // localized busy message once to the original source and disposes the timer. AutoReset
            // false keeps the timer from repeating.
            DateTime startedAt = request.TimeStamp;

            var timer = new System.Timers.Timer(QueryTimeout) { AutoReset = false };
            string sourceForTimer = source;

            timer.Elapsed += (s, e) =>
            {
                lock (_pendingLock)
                {
                    if (_pending.Remove(startedAt))
                    {
                        // Send "taking too long" only once, and clean its resources
                        SendAIResponse(
                            Loc.S("AI_ServerBusy"),
                            sourceForTimer,
                            (int)(DateTime.Now - startedAt).TotalSeconds
                        );

                        try { timer.Dispose(); } catch { }
                    }
                }
            };

            lock (_pendingLock)
            {
                // The entry is stored before Start, so the timer can never fire without finding
                // its own entry. A second request with the same timestamp would replace this
                // entry.
                _pending[startedAt] = timer;
            }

            timer.Start();
        }

        private static GameAnalysisRequest BuildGameAnalysisRequestDual(GameAnalysisRequestClient client, Classifier.ConversationContext contextA, Classifier.ExtendedClassificationResult? classificationB, string currentGame, DateTime timestamp, List<AppInfoExtended> appInfoExtList, int memoryInstalled, bool enableComparison)
        {
            // Builds the outgoing request for Route A from the stats game, the timestamp that keys
            // the watchdog, the current model, the rendered query and the serialized client
            // payload. Route B adds a second query and model only in comparison mode with a second
            // classification. Its template path is still chosen from Route A's domain and
            // subtopic.
            string statsGame = ResolveStatsGame(contextA, currentGame);
            var aiRequest = new GameAnalysisRequest
            {
                Game = statsGame,
                TimeStamp = timestamp,
                Model = AIModel
            };

            // --- Route A ---
            TemplateSegments segsA = LLMObject.BuildQuerySegments(
                client.Id, client.Name,  appInfoExtList, memoryInstalled,  bCyberelCommandCenter: false, userQuery: client.Query ?? "", classification: contextA,  statsGame: statsGame);

            string templatePathA = ResolveQueryTemplatePath(QueryPromptFile, contextA?.Domain, contextA?.Subtopic);
            string queryA = LLMObject.BuildQueryFromTemplate(templatePathA, segsA);
            // The token pass does not re-expand inserted values, so ReplacePlaceholders runs
            // afterwards to fill named settings that arrived inside them, such as a custom footer.
            queryA = LLMObject.ReplacePlaceholders(queryA);

            // The full prompt goes to the separate querylog.log, next to the replies that
            // SendAIResponse writes there.
            Logger.Log("**************************************************************************************************** \r\n ", "querylog.log");
            Logger.Log("Model : " + aiRequest.Model + " \r\n ", "querylog.log");
            Logger.Log("Query sent: \r\n " + queryA, "querylog.log");


            aiRequest.Query = queryA;
            aiRequest.Source = client.Source;
            // Data carries the client payload, with its RequestId and classification fields. It
            // comes back with the reply for the stale check and for conversation saving.
            aiRequest.Data   = Newtonsoft.Json.JsonConvert.SerializeObject(client);

            // --- Route B ---
            if (enableComparison && classificationB != null)
            {
                var contextB = new Classifier.ConversationContext()
                {
                    Domain = classificationB.domain,
                    Topic = classificationB.topic,
                    Subtopic = classificationB.subtopic,
                    Title = classificationB.title,
                    LastUserQuestion = client.Query
                };

                TemplateSegments segsB = LLMObject.BuildQuerySegments(
                    client.Id, client.Name,  appInfoExtList, memoryInstalled, bCyberelCommandCenter: false, userQuery: client.Query ?? "", classification: contextB, statsGame: statsGame);

                string templatePathB = ResolveQueryTemplatePath(QueryPromptFile2, contextA?.Domain, contextA?.Subtopic);
                string queryB = LLMObject.BuildQueryFromTemplate(templatePathB, segsB);
                queryB = LLMObject.ReplacePlaceholders(queryB);

                Logger.Log("**************************************************************************************************** \r\n ", "querylog.log");
                Logger.Log("Query B sent: \r\n " + queryB, "querylog.log");


                aiRequest.Query2 = queryB;
                aiRequest.Model2 = model2;
            }

            return aiRequest;
        }

        private static Classifier.ExtendedClassificationResult ClassifyRequest(GameAnalysisRequestClient request, Classifier.ConversationContext context)
        {
            // Single-route classification with no model or prompt overrides (all nulls) and
            // comparison off. upgradedFromFollowup is true for a new conversation or for one
            // outside the Game domain, the same rule GetAIAnalysisAsync applies inline.
            string query = request.Query;
            if (query == null) query = "";

            // upgradedFromFollowup means it's a new conversation or domain changed
            bool upgradedFromFollowup = string.IsNullOrEmpty(request.Id) || !string.Equals(context.Domain, "Game", StringComparison.OrdinalIgnoreCase);

            // Normal single-route classification (for tools / compatibility)
            return Classifier.RequestClassification(
                query,
                upgradedFromFollowup,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                true);
        }

        private static Classifier.ConversationContext ApplyClassificationSideEffects(Classifier.ExtendedClassificationResult classification, string currentGame)
        {
            // Normalizes Classifier's current context to the Game domain and currentGame. An empty
            // domain becomes Game/currentGame/stats. Any other domain, or a different topic,
            // becomes Game/currentGame/general, and only that second case is written back through
            // SetCurrentContext. Example: domain "Tech" ends with subtopic "general".
            var context = Classifier.GetCurrentContext();

            if (string.IsNullOrEmpty(context.Domain))
            {
                context.Domain = "Game";
                context.Topic = currentGame;
                context.Subtopic = "stats";
            }

            if (context.Domain != "Game" || context.Topic != currentGame)
            {
                context.Domain = "Game";
                context.Topic = currentGame;
                context.Subtopic = @"general";
                Classifier.SetCurrentContext(JsonConvert.SerializeObject(context));
            }

            return context;
        }

        private static GameAnalysisRequest BuildGameAnalysisRequest(
            GameAnalysisRequestClient client,
            Classifier.ConversationContext context,
            string currentGame,
            DateTime timestamp,
            List<AppInfoExtended> appInfoExtList,
            int memoryInstalled)
        {
            // Single-route version of BuildGameAnalysisRequestDual, with the same stats-game
            // choice, template lookup and placeholder pass. It does not write the prompt to the
            // query log.
            string statsGame = ResolveStatsGame(context, currentGame);
            var aiRequest = new GameAnalysisRequest
            {
                Game = statsGame,
                TimeStamp = timestamp,
                Model = AIModel
            };

            TemplateSegments segs = LLMObject.BuildQuerySegments(
                ConversationID: client.Id,
                ConversationName: client.Name,
                appInfoExtList: appInfoExtList,
                MemoryInstalled: memoryInstalled,
                bCyberelCommandCenter: false,
                userQuery: client.Query ?? "",
                classification: context,
                statsGame: statsGame
            );

            string templatePath = ResolveQueryTemplatePath(QueryPromptFile, context?.Domain, context?.Subtopic);

            string templateOutput = LLMObject.BuildQueryFromTemplate(templatePath, segs);
            string query = LLMObject.ReplacePlaceholders(templateOutput);

            aiRequest.Query = query;
            aiRequest.Source = client.Source;
            aiRequest.Data = JsonConvert.SerializeObject(client);

            return aiRequest;
        }

        private static bool HandleCannedResponses(GameAnalysisRequestClient client, Classifier.ConversationContext context)
        {
            // Serializes the context and the client so AICannedResponse can decide from the
            // classified domain and, if it answers, rebuild a request that carries the client's
            // RequestId. Returns true when a canned answer was sent.
            return AICannedResponse(
                client.Query ?? "",
                context.Topic,
                JsonConvert.SerializeObject(context),
                null,
                client.Id,
                JsonConvert.SerializeObject(client));
        }

        private static bool DispatchRequest(GameAnalysisRequest request, GameAnalysisRequestClient client)
        {
            // Check if the selected model requires local Ollama processing
            if (IsUsingLocalModel(request.Model))
            {
                // Local models go through the async local path, which arms no watchdog.
                ProcessLocalRequest(request, request.Model);
                return true;
            }

            // Default: send to cloud server
            string requestJson = JsonConvert.SerializeObject(request);
            
            // The watchdog is armed before the request is sent, so even a very fast reply finds
            // the timer to stop.
            StartWatchdog(request,  client.Source);
            UIClient.SendServiceRequest("gameplayanalysiscomplete", requestJson, false);

            return true;
        }

        // ---------------------------
        // Build the final AI query from a prompt template file (falls back to DefaultTemplate)
        // Supports tokens such as: {prepend} {userquery} {conversationhistory} {gaminghistory} {awccmanual} {systeminfo} {screenshot} {closingcommands}
        // ---------------------------
        private static string BuildQueryFromTemplate(string templatePath, TemplateSegments segs)
        {
            // Reads the template from disk, or uses DefaultTemplate when the file is missing or
            // unreadable, then replaces each {token} with its segment value in one pass. Missing
            // segments become empty text, and the boolean and count tokens give templates plain
            // strings such as "true" or "3". {backgroundinfo} maps to itself, so it survives as
            // literal text.
            string template;
            try
            {
                if (File.Exists(templatePath))
                {
                    template = AppFile.ReadAllText(templatePath);
                }
                else
                {
                    template = DefaultTemplate(); // fallback if file missing
                }
            }
            catch
            {
                template = DefaultTemplate();
            }

            // Token map (case-insensitive)
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // core text
                ["prepend"] = segs.Prepend ?? string.Empty,
                ["userquery"] = segs.UserQuery ?? string.Empty,
                ["userquestionblock"] = segs.UserQuestionBlock ?? string.Empty,

                // history blocks (memory-only vs include current)
                ["conversationhistory"] = segs.ConversationHistory ?? string.Empty,
                ["shortreplycontext"] = segs.ShortReplyContext ?? string.Empty,
                ["gaminghistory"] = segs.GamingHistory ?? string.Empty,
                ["gamingonlyhistory"] = segs.GamingOnlyHistory ?? string.Empty,
                ["systemhistory"] = segs.SystemHistory ?? string.Empty,

                // manual / extras
                ["awccmanual"] = segs.AWCCManual ?? string.Empty,
                ["routecontext"] = segs.RouteContext ?? segs.AWCCManual ?? string.Empty,
                ["search_query"] = segs.SearchQuery ?? string.Empty,
                ["route_domain"] = segs.RouteDomain ?? string.Empty,
                ["route_topic"] = segs.RouteTopic ?? string.Empty,
                ["route_subtopic"] = segs.RouteSubtopic ?? string.Empty,
                ["systeminfo"] = segs.SystemInfo ?? string.Empty,
                ["screenshot"] = segs.ScreenShot ?? string.Empty,
                ["closingcommands"] = segs.ClosingCommands ?? string.Empty,
                ["language"] = segs.Language ?? string.Empty,

                // backgroundinfo
                ["backgroundinfo"] = "{backgroundinfo}",
                ["currentgame"] = segs.CurrentGame ?? string.Empty,
                ["gameid"] = segs.GameId ?? string.Empty,
                ["model"] = segs.Model ?? string.Empty,
                ["source"] = segs.Source ?? string.Empty,
                ["gamerlevel"] = segs.GamerLevel ?? string.Empty,
                ["responsevoice"] = segs.ResponseVoice ?? string.Empty,
                ["wordcount"] = segs.WordCount ?? string.Empty,
                ["timestamp_local"] = segs.TimestampLocal ?? string.Empty,
                ["timestamp_utc"] = segs.TimestampUtc ?? string.Empty,
                ["awcc"] = segs.IsAwcc ? "CybeRel Command Center version 6.9.15.0" : " ",

                // helpful booleans for conditionals inside the template
                ["recent_qna_count"] = segs.RecentQnACount.ToString(),
                ["has_gaming_history"] = segs.HasGamingHistory ? "true" : "false",
                ["has_system_info"] = segs.HasSystemInfo ? "true" : "false"
            };

            // Replace tokens.
            // We substitute *values* directly to avoid twice-expanding any '{...}'
            // that might appear inside the inserted content.
            string result = ReplaceTokens(template, tokens);

            return result;
        }

        private static TemplateSegments BuildQuerySegments(
               string ConversationID,
               string ConversationName,
               List<AppInfoExtended> appInfoExtList,
               Int32 MemoryInstalled,
               bool bCyberelCommandCenter,
               string userQuery,
               Classifier.ConversationContext classification,
               string statsGame)
        {
            // --- MEMORY / CONTEXT ---
            int ragCount = Math.Min(QueryHistory, 10);


            // Collects every piece of prompt text for one request. ragCount caps history at 10
            // past queries: QueryHistory 5 gives 5, and 25 gives 10. The conversation key is
            // resolved by id or name before the history and the short reply context are built.
            // Match history is built in three variants, and hardware, header, footer and settings
            // complete the segments.
            Logger.Log($"BuildQuerySegments: Incoming ConversationID='{ConversationID ?? "<null>"}', ConversationName='{ConversationName ?? "<null>"}', ragCount={ragCount}", null);

            // --- MEMORY / CONTEXT (robust resolution) ---
            string resolvedConvoKey = ResolveConversationIdForHistory(ConversationID, ConversationName);

            Logger.Log($"BuildQuerySegments: Resolved conversation key='{resolvedConvoKey ?? "<null>"}'", null);

            string conversationHistory = BuildConversationHistoryMarkdown(resolvedConvoKey, ragCount);
            // The short reply context holds only the last exchange, with the answer cut to 700
            // characters.
            string shortReplyContext = BuildShortReplyContext(resolvedConvoKey, 700);

            // RecentQnACount is ragCount whenever any history text exists, and 0 otherwise.
            // Example: two stored exchanges with ragCount 5 give 5.
            int qnaCount = string.IsNullOrEmpty(conversationHistory) ? 0 : ragCount;

            Logger.Log($"BuildQuerySegments: conversationHistoryLength={conversationHistory?.Length ?? 0}, shortReplyContextLength={shortReplyContext?.Length ?? 0}, qnaCount={qnaCount}", null);

            // --- SEGMENT BUILDING ---
            string rDomain = classification?.Domain ?? "Other";
            string rTopic = classification?.Topic ?? "";
            string? rSubtopic = classification?.Subtopic ?? null;
            string rQuery = classification?.SearchQuery ?? (userQuery ?? "");
            // isAwcc also becomes true when the classified domain is "AWCC", ignoring case, and
            // the matching template token then gets non-blank text.
            bool isAwcc = bCyberelCommandCenter || string.Equals(rDomain, "AWCC", StringComparison.OrdinalIgnoreCase);

            StringBuilder sbManual = new StringBuilder();
            StringBuilder sbGameHist = new StringBuilder();
            StringBuilder sbGameHistOnly = new StringBuilder();
            StringBuilder sbSystemHist = new StringBuilder();

            // STREAMLINED LOGIC
            bool hasGamingHistory = false;

            // This actually loads the up to date data
            String initGameData = GameSystemStats.GetAllGameStats(statsGame);
            // Stats and the game's metric dictionary are loaded fresh on every request; the
            // dictionary is looked up by the game's id.
            String initGameDict = IMatchStats.GetStatsDictionary(UIClient.GetGameID(statsGame));

            // A supported game with both data and a dictionary gets three versions of the same
            // history. GamingHistory uses the game dictionary layered over the standard one,
            // GamingOnlyHistory uses the game dictionary alone, and SystemHistory uses the
            // standard dictionary alone, so a template can choose its metric set. Each version
            // holds the match table, followed by the averages and comparison data when present.
            if (!String.IsNullOrEmpty(initGameData) && !String.IsNullOrEmpty(initGameDict) && UIClient.IsGameSupported(statsGame))
            {

                // IF THE CURRENT GAME IS SUPPORTED, INCLUDE BOTH CURRENT GAME AND OTHER DATA
                // INCLUDE BOTH CURRENT GAME & OTHER DATA IN THE FULL OUTPUT
                sbGameHist.AppendLine("## " + Loc.S("AI_RecentMatches") + statsGame);
                sbGameHist.AppendLine("## " + Loc.S("AI_Dictionary_header"));

                sbGameHist.AppendLine(FormatMatchStatsMarkdownTable(initGameData, initGameDict, StandardDict));

                string avgdata = FormatCompetitiveDataJson(GameSystemStats.GetAvgMatchStatsString(statsGame), initGameDict, StandardDict);
                if (!String.IsNullOrEmpty(avgdata))
                    sbGameHist.AppendLine(Loc.F("AI_Avg90Format", avgdata));

                string compdata = FormatCompetitiveDataJson(UIClient.GetCompDataString(statsGame), initGameDict, StandardDict);
                if (!String.IsNullOrEmpty(compdata))
                    sbGameHist.AppendLine(Loc.F("AI_CompDataFormat", compdata));

                //IN OTHERHIST
                sbSystemHist.AppendLine("## " + Loc.S("AI_RecentMatches") + statsGame);
                sbSystemHist.AppendLine("## " + Loc.S("AI_Dictionary_header"));

                sbSystemHist.AppendLine(FormatMatchStatsMarkdownTable(initGameData, StandardDict));

                avgdata = FormatCompetitiveDataJson(GameSystemStats.GetAvgMatchStatsString(statsGame), StandardDict);
                if (!String.IsNullOrEmpty(avgdata))
                    sbSystemHist.AppendLine(Loc.F("AI_Avg90Format", avgdata));

                compdata = FormatCompetitiveDataJson(UIClient.GetCompDataString(statsGame), StandardDict);
                if (!String.IsNullOrEmpty(compdata))
                    sbSystemHist.AppendLine(Loc.F("AI_CompDataFormat", compdata));

                //IN OTHERGAMEHIST
                sbGameHistOnly.AppendLine("## " + Loc.S("AI_RecentMatches") + statsGame);
                sbGameHistOnly.AppendLine("## " + Loc.S("AI_Dictionary_header"));

                sbGameHistOnly.AppendLine(FormatMatchStatsMarkdownTable(initGameData, initGameDict));

                avgdata = FormatCompetitiveDataJson(GameSystemStats.GetAvgMatchStatsString(statsGame), initGameDict);
                if (!String.IsNullOrEmpty(avgdata))
                    sbGameHistOnly.AppendLine(Loc.F("AI_Avg90Format", avgdata));

                compdata = FormatCompetitiveDataJson(UIClient.GetCompDataString(statsGame), initGameDict);
                if (!String.IsNullOrEmpty(compdata))
                    sbGameHistOnly.AppendLine(Loc.F("AI_CompDataFormat", compdata));

                hasGamingHistory = true;
            }
            else if (!UIClient.IsGameSupported(statsGame))
            {
                // IF THE CURRENT GAME IS NOT SPPORTED, ONLY ADD IT TO THE OTHERHISTORY
                // Gather performance info for unsupported game
                string jsonData;
                string jsonData2;
                // A supported game that lacks data or a dictionary skips both branches, and every
                // history segment stays empty. For an unsupported game, metrics come from the
                // passed app list and the installed memory and are formatted against the standard
                // dictionary only.
                UIClient.GetUnsupportedGameMetrics(appInfoExtList, MemoryInstalled, out jsonData, out jsonData2);

                if (!String.IsNullOrEmpty(jsonData))
                {
                    Logger.Log("Template: Unsupported game metrics found", null);

                    sbGameHist.AppendLine("## " + Loc.S("AI_RecentMatches") + statsGame);
                    sbGameHist.AppendLine("## " + Loc.S("AI_Dictionary_header"));

                    sbGameHist.AppendLine(FormatMatchStatsMarkdownTable(jsonData, StandardDict));

                    jsonData2 = FormatCompetitiveDataJson(jsonData2, StandardDict);
                    if (!String.IsNullOrEmpty(jsonData2))
                        sbGameHist.AppendLine(Loc.F("AI_Avg90Format", jsonData2));

                    string compdata = FormatCompetitiveDataJson(UIClient.GetCompDataString(statsGame), StandardDict);
                    if (!String.IsNullOrEmpty(compdata))
                        sbGameHist.AppendLine(Loc.F("AI_CompDataFormat", compdata));
                   
                    // SystemHistory points at the same builder, so both tokens carry identical
                    // text. GamingOnlyHistory stays empty because there is no game dictionary.
                    sbSystemHist = sbGameHist;

                    hasGamingHistory = true;
                }
            }

            StringBuilder sbHardware = new StringBuilder();
            bool hasSystemInfo = false;
          
            // Always include hardware specs for context
            (string function, string payload) perfResult = PCLabsMain.ProcessRequest("systemmetrics");
            // Hardware specs are added only when the metrics request reports "success" with a
            // payload. Otherwise SystemInfo is empty and has_system_info is "false".
            if (!String.IsNullOrEmpty(perfResult.function) && perfResult.function == "success" && !String.IsNullOrEmpty(perfResult.payload))
            {
                sbHardware.AppendLine("## " + Loc.S("AI_HardwareConfig"));
                sbHardware.AppendLine(FormatHardwareSpecsMarkdown(perfResult.payload));
                hasSystemInfo = true;
            }

            // --- HEADER/FOOTER ---
            var d = new QueryDecorator();

            // The literal "All Games" selects a dedicated header; any other name is formatted into
            // the per-game prefix.
            if (statsGame == "All Games")
                d.Prepend = Loc.S("AI_Query_AllGames");
            else
                d.Prepend = Loc.F("AI_Query_Prefix", statsGame);

            // The footer may come from Footer.txt; placeholders inside it are filled later by
            // ReplacePlaceholders.
            d.Append = GetFooter(); // WordCount,ResponseVoice

            // --- USER QUESTION BLOCK ---
            var sbUser = $"## {Loc.S("AI_User_Question")}:\n> {userQuery}\n";

            // --- ASSEMBLE TEMPLATE SEGMENTS ---
            string timestampLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Both timestamps use a sortable 24-hour year-month-day pattern; local and UTC differ
            // by the machine's offset.
            string timestampUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            //final segmented data to expose to query
            
            return new TemplateSegments
            {
                Prepend = d.Prepend,
                UserQuery = userQuery,
                UserQuestionBlock = sbUser,

                ConversationHistory = conversationHistory,
                ShortReplyContext = shortReplyContext,

                GamingHistory = sbGameHist.ToString(),
                GamingOnlyHistory = sbGameHistOnly.ToString(),
                SystemHistory = sbSystemHist.ToString(),

                AWCCManual = sbManual.ToString(),
                RouteContext = sbManual.ToString(),
                SearchQuery = rQuery,
                RouteDomain = rDomain,
                RouteTopic = rTopic,
                RouteSubtopic = rSubtopic,
                ScreenShot = "",
                SystemInfo = sbHardware.ToString(),
                ClosingCommands = d.Append,
                Language = classification?.Language ?? CultureInfo.CurrentUICulture.EnglishName,

                CurrentGame = statsGame,
                GameId = UIClient.GetGameID(statsGame)?.ToString() ?? "",
                Model = AIModel, // e.g., "gemini-2.5-flash"
                Source = "CybeRel Command Center version 6.9.15.0",
                GamerLevel = GamerLevel,
                ResponseVoice = ResponseVoice,
                WordCount = WordCount,

                TimestampLocal = timestampLocal,
                TimestampUtc = timestampUtc,

                IsAwcc = isAwcc,
                RecentQnACount = qnaCount,
                HasGamingHistory = hasGamingHistory,
                HasSystemInfo = hasSystemInfo
            };
        }

        private static string CheckForTableQuery(string query, string context)
        {
            // Maps the classified domain to a canned-answer key: OutOfScope, Salutation and
            // Unclear, in any case, give "outofscope", "salutation" and "unclear", and anything
            // else gives an empty string. The context JSON is a serialized conversation context,
            // and Newtonsoft matches its Domain property to the domain member regardless of case.
            // A blank query returns empty before the context is read.
            if (string.IsNullOrWhiteSpace(query))
                return "";

            string normalizedQuery = query.Trim().TrimEnd('.', '?', '!');
            
            string normalizedAWCCGameResource = Loc.S("AI_Canned_AWCC_Game_Resources").TrimEnd('.', '?', '!');
            string normalizedAWCCSystemIssue = Loc.S("AI_Canned_AWCC_System_Issue").TrimEnd('.', '?', '!');
            string normalizedAWCCLastMatchSystemPerformance = Loc.S("AI_Canned_AWCC_LastMatchSystem_Performance").TrimEnd('.', '?', '!');
            string normalizedAWCCSystemPerformance = Loc.S("AI_Canned_AWCC_System_Performance").TrimEnd('.', '?', '!');
            string normalizeFreshInstallSystemInfo = Loc.S("AI_Canned_FreshInstall_SystemInfo").TrimEnd('.', '?', '!');

            // Classifier-driven shortcut based on the classified domain
            Classifier.ExtendedClassificationResult? classification =
                JsonConvert.DeserializeObject<Classifier.ExtendedClassificationResult>(context);

            if (classification is not null &&
                string.Equals(classification.domain, "OutOfScope", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log($"CheckForTableQuery: OutOfScope Question: '{query}'", null);
                return "outofscope";
            }

            if (classification is not null &&
                string.Equals(classification.domain, "Salutation", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log($"CheckForTableQuery: Salutation Question: '{query}'", null);
                return "salutation";
            }

            if (classification is not null &&
                string.Equals(classification.domain, "Unclear", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log($"CheckForTableQuery: Salutation Unclear: '{query}'", null);
                return "unclear";
            }

            return "";
            
        }


        public static bool AICannedResponse(
                string query,
                string game,
                string context,
                List<AppInfoExtended> appInfoExtList,
                string conversationId,
                string gmeAnalysisRequestClientString)
        {
            try
            {
                // Chooses a canned handler from the key CheckForTableQuery returns, lower-cased
                // before the switch. Each handler builds the reply itself, sends it through
                // AIAnalysisResponse and returns its own boolean. The match-data keys share one
                // handler that receives the key as its command. Unknown keys and any exception
                // return false, so GetAIAnalysisAsync goes on to dispatch.
                string normalized = (CheckForTableQuery(query, context) ?? "").ToLowerInvariant();
                // HandleMatchMarkdownCanned appends followupQ below the match tables, after a
                // horizontal rule.
                string followupQ = @"If you want, I can summarize the key patterns in these matches and suggest what to focus on next. Just tell me your goal.";
                switch (normalized)
                {
                    case "gameinsightsinfo":
                        return HandleGameInsightsInfo(
                            query,
                            game,
                            context,
                            appInfoExtList,
                            conversationId,
                            gmeAnalysisRequestClientString);

                    case "salutation":
                    return HandleCannedAnswer(
                            query,
                            game,
                            context,
                            appInfoExtList,
                            conversationId,
                            gmeAnalysisRequestClientString,
                            "salutation.txt");

                    case "outofscope":
                        return HandleCannedAnswer(
                            query,
                            game,
                            context,
                            appInfoExtList,
                            conversationId,
                            gmeAnalysisRequestClientString,
                            "outofscope.txt");

                    case "unclear":
                        return HandleCannedAnswer(
                            query,
                            game,
                            context,
                            appInfoExtList,
                            conversationId,
                            gmeAnalysisRequestClientString,
                            "unclear.txt");


                    case "getmatchdata":
                    case "getmatchdata_markdown":
                        return HandleMatchMarkdownCanned(query, game, context, appInfoExtList, conversationId, gmeAnalysisRequestClientString, normalized, followupQ);

                    case "getallmatches":
                    case "getallmatches_markdown":
                        return HandleMatchMarkdownCanned(query, game, context, appInfoExtList, conversationId, gmeAnalysisRequestClientString, normalized, followupQ);
                    case "getmatchessystemdata":
                        return HandleMatchMarkdownCanned(query, game, context, appInfoExtList, conversationId, gmeAnalysisRequestClientString, normalized, followupQ);
                    case "getmatchsystemcomaprison":
                        return HandleMatchMarkdownCanned(query, game, context, appInfoExtList, conversationId, gmeAnalysisRequestClientString, normalized, followupQ);
                    default:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("LLMObject.AICannedResponse exception: " + ex.Message, null);
                return false;
            }
        }

            // Save conversation data with proper markdown formatting
            private static string SaveConversationData(string analysis, string query, string querywithcontext, string title, string? followup, string contextStr, string? conversationId = null)
        {
            // Save the answer but not save failed call
            if (!string.IsNullOrEmpty(analysis))
            {
                // Stores one exchange only when there is analysis text. With no id, a conversation
                // is found or created by title and context. With an id that no longer resolves, a
                // new conversation is created. With a valid id, its stored context is replaced so
                // the topic follows the latest classification. Returns the id actually used; an
                // empty analysis returns the id passed in.
                var store = new Conversations();

                // If conversationId is provided, use it to find and update the existing conversation
                if (string.IsNullOrEmpty(conversationId))
                {
                     // This is a new conversation - create it
                     Logger.Log($"Creating new conversation for game: {contextStr}", null);
                     conversationId = store.GetOrCreate(title, contextStr).Id;
                }
                else
                {
                     // Use the provided ID to find the existing conversation
                     Logger.Log($"Using existing conversation ID: {conversationId} for game: {contextStr}", null);
                     if (!store.TryResolveId(conversationId, out _))
                     {
                         // Conversation not found, create a new one
                         Logger.Log($"Conversation not found by ID, creating new one with title: {title}", null);
                         conversationId = store.GetOrCreate(title, contextStr).Id;
                     }
                     else
                     {
                         // Update the conversation context to preserve the correct game topic
                         Logger.Log($"Updating conversation context to: {contextStr}", null);
                         store.UpdateContext(conversationId, contextStr);
                     }
                }

                // Add the query to the conversation, including the folllow up question if there is one
                store.AddQuery(conversationId, query, querywithcontext, analysis, followup ?? "");
            }
            return conversationId;
        }

                  
        private static bool HandleCannedAnswer(
            string query,
            string game,
            string context,
            List<AppInfoExtended> appInfoExtList,
            string? conversationId,
            string gmeAnalysisRequestClientString,
            string filename)
        {
            try
            {
                // Sends a fixed markdown answer from the prompt file the caller names, or a
                // built-in sentence when the file is missing or unreadable. The client payload is
                // relabelled Game/game/general with an empty title before being echoed. A request
                // and a response are then serialized and handed to AIAnalysisResponse, so the
                // reply is stored and sent like a model answer.
                Loc.RefreshCulture();
                string responseMarkdown = "";

                //------------------------------------------------------------------------
                // Load the markdown from Prompts folder
                //------------------------------------------------------------------------


                string filePath = PromptFileManager.GetPromptFilePath(filename);
                if (File.Exists(filePath))
                {
                    try
                    {
                        responseMarkdown = AppFile.ReadAllText(filePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"HandleAlienInsightsIntro: Error loading AlienInsightsIntro.txt: {ex.Message}", null);
                        responseMarkdown = "Next Level is the intelligent, AI-powered assistant for your gaming experience.";
                    }
                }
                else
                {
                    Logger.Log($"HandleAlienInsightsIntro: AlienInsightsIntro.txt not found", null);
                    responseMarkdown = "Next Level is the intelligent, AI-powered assistant for your gaming experience.";
                }

                //------------------------------------------------------------------------
                // Build GameAnalysisRequestClient payload indicating Game/general
                //------------------------------------------------------------------------

                var clientRequest = JsonConvert.DeserializeObject<GameAnalysisRequestClient>(gmeAnalysisRequestClientString);
                if (clientRequest != null)
                {
                    clientRequest.Domain = "Game";
                    clientRequest.Topic = game;
                    clientRequest.SubTopic = "general";
                    clientRequest.Title = "";
                }

                //------------------------------------------------------------------------
                // Mirror the normal AI response pipeline
                //------------------------------------------------------------------------

                var analysis = new GameAnalysisResponse
                {
                    Analysis = responseMarkdown,
                    Game = game,
                    Query = query ?? string.Empty,
                    Source = "Game",
                    ResponseTime = 0,
                    TotalTime = 0,
                    ConversationId = conversationId
                };

                // TimeStamp is set to now, so no watchdog entry matches it. The stale check passes
                // through the RequestId carried in the re-serialized client payload.
                string requestJson = JsonConvert.SerializeObject(new GameAnalysisRequest
                {
                    Game = game,
                    TimeStamp = DateTime.Now,
                    Model = AIModel,
                    Query = query ?? string.Empty,
                    Source = game,
                    Data = JsonConvert.SerializeObject(clientRequest)
                });

                string responseJson = JsonConvert.SerializeObject(analysis);

                AIAnalysisResponse("gameplayanalysiscomplete", requestJson, responseJson);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleAlienInsightsIntro exception: " + ex.Message, null);
                return false;
            }
        }

        private static bool HandleAlienInsightsIntro(
            string query,
            string game,
            string context,
            List<AppInfoExtended> appInfoExtList,
            string? conversationId,
            string gmeAnalysisRequestClientString)
        {
            try
            {
                // Same flow as HandleCannedAnswer, with a fixed intro file and its own labels. The
                // client payload gets a fixed domain, topic, subtopic and title, and the game is
                // "Default".
                Loc.RefreshCulture();
                string responseMarkdown = "";

                //------------------------------------------------------------------------
                // Load the markdown from Prompts folder
                //------------------------------------------------------------------------


                string filePath = PromptFileManager.GetPromptFilePath("AlienInsightsIntro.txt");
                if (File.Exists(filePath))
                {
                    try
                    {
                        responseMarkdown = AppFile.ReadAllText(filePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"HandleAlienInsightsIntro: Error loading AlienInsightsIntro.txt: {ex.Message}", null);
                        responseMarkdown = "Alien Insights is the intelligent, AI-powered assistant inside Cyberel Command Center.";
                    }
                }
                else
                {
                    Logger.Log($"HandleAlienInsightsIntro: AlienInsightsIntro.txt not found", null);
                    responseMarkdown = "Alien Insights is the intelligent, AI-powered assistant inside Cyberel Command Center.";
                }

                //------------------------------------------------------------------------
                // Build GameAnalysisRequestClient payload indicating AWCC/Game/insights-how-help
                //------------------------------------------------------------------------

                var clientRequest = JsonConvert.DeserializeObject<GameAnalysisRequestClient>(gmeAnalysisRequestClientString);
                if (clientRequest != null)
                {
                    clientRequest.Domain = "AWCC";
                    clientRequest.Topic = "Alien Insights";
                    clientRequest.SubTopic = "intro";
                    clientRequest.Title = "What can Alien Insights do?";
                }

                //------------------------------------------------------------------------
                // Mirror the normal AI response pipeline
                //------------------------------------------------------------------------

                var analysis = new GameAnalysisResponse
                {
                    Analysis = responseMarkdown,
                    Game = "Default",
                    Query = query ?? string.Empty,
                    Source = "AWCC",
                    ResponseTime = 0,
                    TotalTime = 0,
                    ConversationId = conversationId
                };

                string requestJson = JsonConvert.SerializeObject(new GameAnalysisRequest
                {
                    Game = "Default",
                    TimeStamp = DateTime.Now,
                    Model = AIModel,
                    Query = query ?? string.Empty,
                    Source = "AWCC",
                    Data = JsonConvert.SerializeObject(clientRequest)
                });

                string responseJson = JsonConvert.SerializeObject(analysis);

                AIAnalysisResponse("gameplayanalysiscomplete", requestJson, responseJson);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleAlienInsightsIntro exception: " + ex.Message, null);
                return false;
            }
        }

        private static bool HandleGameInsightsInfo(
            string query,
            string game,
            string context,
            List<AppInfoExtended> appInfoExtList,
            string? conversationId,
            string gmeAnalysisRequestClientString)
        {
            try
            {
                // Same flow as HandleCannedAnswer for the info file, with one extra step:
                // {supportedgames} in the text is replaced by a markdown bullet list of the games
                // marked supported.
                Loc.RefreshCulture();
                string responseMarkdown = "";

                //------------------------------------------------------------------------
                // Load the markdown from Prompts folder
                //------------------------------------------------------------------------


                string filePath = PromptFileManager.GetPromptFilePath("GameInsightsInfo.txt");
                if (File.Exists(filePath))
                {
                    try
                    {
                        responseMarkdown = AppFile.ReadAllText(filePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"HandleGameInsightsInfo: Error loading GameInsightsInfo.txt: {ex.Message}", null);
                        responseMarkdown = "You can play any game and ask Alien Insights questions about your gameplay.";
                    }
                }
                else
                {
                    Logger.Log($"HandleGameInsightsInfo: GameInsightsInfo.txt not found", null);
                    responseMarkdown = "You can play any game and ask Alien Insights questions about your gameplay.";
                }

                //------------------------------------------------------------------------
                // Replace {supportedgames} placeholder with actual supported games list
                //------------------------------------------------------------------------

                var supportedGame = new SupportedGame(); //reading from json file - CybeRelService/Configs/SupportedGames.json
                List<SupportedGame> games = supportedGame.ReadSupportedGames();

                var gamesList = new System.Text.StringBuilder();
                foreach (var game1 in games)
                {
                    // Only entries whose supported field equals "Yes", in any case, are listed.
                    // Each gets one "- label" line, in file order.
                    if (!string.IsNullOrEmpty(game1.supported) && game1.supported.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                    {
                        gamesList.AppendLine($"- {game1.label}");

                    }
                }
                responseMarkdown = responseMarkdown.Replace("{supportedgames}", gamesList.ToString());

                //------------------------------------------------------------------------
                // Build GameAnalysisRequestClient payload indicating AWCC/Game/game-help
                //------------------------------------------------------------------------

                var clientRequest = JsonConvert.DeserializeObject<GameAnalysisRequestClient>(gmeAnalysisRequestClientString);
                if (clientRequest != null)
                {
                    clientRequest.Domain = "AWCC";
                    clientRequest.Topic = "Alien Insights";
                    clientRequest.SubTopic = "game-help";
                    clientRequest.Title = "How can Alien Insights help me with games?";
                }

                //------------------------------------------------------------------------
                // Mirror the normal AI response pipeline
                //------------------------------------------------------------------------

                var analysis = new GameAnalysisResponse
                {
                    Analysis = responseMarkdown,
                    Game = "Default",
                    Query = query ?? string.Empty,
                    Source = "AWCC",
                    ResponseTime = 0,
                    TotalTime = 0,
                    ConversationId = conversationId
                };

                string requestJson = JsonConvert.SerializeObject(new GameAnalysisRequest
                {
                    Game = "Default",
                    TimeStamp = DateTime.Now,
                    Model = AIModel,
                    Query = query ?? string.Empty,
                    Source = "AWCC",
                    Data = JsonConvert.SerializeObject(clientRequest)
                });

                string responseJson = JsonConvert.SerializeObject(analysis);

                AIAnalysisResponse("gameplayanalysiscomplete", requestJson, responseJson);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleGameInsightsInfo exception: " + ex.Message, null);
                return false;
            }
        }

        private static bool HandleMatchMarkdownCanned(
            string query,
            string game,
            string context,          // passed on as the request source
            List<AppInfoExtended> appInfoExtList,
            string? conversationId,
            string gmeAnalysisRequestClientString,
            string command,
            string followupQuestion  // will be appended after markdown if non-empty
        )
        {
            try
            {
                // Answers data requests with tables from the game's stats handler instead of the
                // model. The default text stays when the command matches none of the four cases. A
                // blank game, a game without a handler, or empty markdown returns false, so the
                // request goes on to the AI.
                Loc.RefreshCulture();
                string markdown="No game data is available.  Please play a game.";

                // An empty game argument falls back to the current game for the handler lookup.
                string currentGame = string.IsNullOrEmpty(game) ? UIClient.GetCurrentGame() : game;
                if (string.IsNullOrWhiteSpace(currentGame))
                {
                    Logger.Log("HandleMatchMarkdownCanned: currentGame is empty", null);
                    return false;
                }

                // Find the handler for the current game
                var handler = SpecificGameInfo.GetGameStatsHandler(currentGame);
                if (handler == null)
                {
                    Logger.Log($"HandleMatchMarkdownCanned: no handler for game {currentGame}", null);
                    return false;
                }

                // Choose method by command
                 switch (command)
                 {
                    case "getmatchdata":
                        markdown = handler.GetMatchDataMarkdown(appInfoExtList);
                        break;
                    case "getallmatches":
                        markdown = handler.GetAllMatchesMarkdown(appInfoExtList);
                        break;
                    case "getmatchessystemdata":
                        markdown = SpecificGameInfo.GetMatchesSystemDataMarkdown(game);
                        break;
                    case "getmatchsystemcomaprison":
                        markdown = SpecificGameInfo.GetSystemMetricsComparisonMarkdown(game, 90);
                        break;
                 }



                if (string.IsNullOrWhiteSpace(markdown))
                {
                    Logger.Log($"HandleMatchMarkdownCanned: markdown empty for game {currentGame}", null);
                    return false;
                }

                // Append the exact follow-up question if provided
                if (!string.IsNullOrWhiteSpace(followupQuestion))
                {
                    markdown += "\n\n---\n\n";                 // blank line to ensure a new paragraph
                    markdown += followupQuestion.Trim() + "\n"; // final newline for clean segmentation
                }

                // Build response payload
                var analysis = new GameAnalysisResponse
                {
                    Analysis = markdown,
                    Game = currentGame,
                    Query = query ?? string.Empty,
                    Source = currentGame,
                    ResponseTime = 0,
                    TotalTime = 0,
                    ConversationId = conversationId
                };

                // Data is the client payload string as received, so its RequestId is still present
                // for the stale check. Source is the context argument.
                string requestJson = JsonConvert.SerializeObject(new GameAnalysisRequest
                {
                    Game = game,
                    TimeStamp = DateTime.Now,
                    Model = AIModel,
                    Query = query ?? string.Empty,
                    Source = context,
                    Data = gmeAnalysisRequestClientString
                });

                string responseJson = JsonConvert.SerializeObject(analysis);

                // Mirror the normal AI response pipeline
                AIAnalysisResponse("gameplayanalysiscomplete", requestJson, responseJson);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleMatchMarkdownCanned exception: " + ex.Message, null);
                return false;
            }
        }

        /// <summary>
        /// Returns true if the raw text still contains at least one {tolken} pattern.
        /// This lets us print whether data existed but wasn’t replaced vs. no data at all.
        /// </summary>
        public static bool ContainsTokens(string text)
        {
            // \w also matches non-ASCII letters, a wider set than the ASCII-only name pattern that
            // ReplaceTokens accepts.
            if (string.IsNullOrWhiteSpace(text)) return false;
            // single-pass, cheap check
            return Regex.IsMatch(text, @"\{(\w+)\}");
        }

        // ---------------------------
        // Core replacing engine
        // ---------------------------
        private static string ReplaceTokens(string template, IDictionary<string, string> tokens)
        {
            // Single-pass regex substitution. Each {name} made of ASCII letters, digits or
            // underscores is looked up in the dictionary (ignoring case for the one
            // BuildQueryFromTemplate passes), and unknown names become empty text. Inserted values
            // are not scanned again. Example: "{Prepend} {foo}" with prepend "Hi" gives "Hi ".
            return Regex.Replace(
                template,
                @"\{(?<k>[A-Za-z0-9_]+)\}",
                match =>
                {
                    var key = match.Groups["k"].Value;
                    if (tokens.TryGetValue(key, out var val))
                        return val ?? string.Empty;
                    return string.Empty; // drop unknown tokens
                },
                RegexOptions.CultureInvariant
            );
        }

        // Default in-memory template (only used if file missing)
        private static string DefaultTemplate()
        {
            // This is a verbatim string, so each line after the first keeps its source indentation
            // as leading spaces in the prompt.
            return @"{prepend}
                {userquestionblock}
                {gaminghistory}
                {conversationhistory}
                {shortreplycontext}
                {systeminfo}
                {closingcommands}";
        }

        // Replace the remaining named placeholders with the current settings
        private static string ReplacePlaceholders(string input)
        {
            // Fills four named settings still left in the text after token expansion; matching is
            // case-sensitive. Unlike the token pass, {CurrentGame} here becomes UIClient's current
            // game, not the stats game.
            return input
                .Replace("{CurrentGame}", UIClient.GetCurrentGame())
                .Replace("{GamerLevel}", GamerLevel)
                .Replace("{WordCount}", WordCount)
                .Replace("{ResponseVoice}", ResponseVoice);
        }

        // Format the hardware configuration JSON as a markdown list
        private static string FormatHardwareSpecsMarkdown(string hardwareDataJson)
        {
            // Turns the hardware JSON into a markdown bullet list; a missing property leaves its
            // label with empty text. Invalid JSON is not caught here and propagates to the caller.
            var hw = JsonConvert.DeserializeObject<JObject>(hardwareDataJson);
            if (hw == null)
                return Loc.S("AI_NoDataOrDict");

            var sb = new StringBuilder();
            sb.AppendLine("- **OS**: " + hw["OSName"]?.ToString());
            sb.AppendLine("- **CPU**: " + hw["ProcessorName"]?.ToString());
            sb.AppendLine("- **GPU**: " + hw["GPUName1"]?.ToString());
            sb.AppendLine("- **GPU 2**: " + hw["GPUName2"]?.ToString());
            sb.AppendLine("- **RAM**: " + hw["TotalPhysicalMemory"]?.ToString());
            sb.AppendLine($"- **Monitors**: {hw["PrimaryMonitorResolution"]} @ {hw["PrimaryMonitorRefreshRate"]}, {hw["SecondaryMonitorResolution"]} @ {hw["SecondaryMonitorRefreshRate"]}");
            sb.AppendLine("- **Disk**: " + hw["DiskSize"]?.ToString() + " (" + hw["DiskSpace"]?.ToString() + " free)");
            return sb.ToString();
        }

        // Compact a competitive/average data payload: unwrap embedded JSON, round floats, keep only known metrics
        private static string FormatCompetitiveDataJson(string jsonGameData, string dictJson = null, string standardDictJson = null)
        {
            // Cleans an averages or comparison payload for the prompt. It unwraps a JSON string
            // that holds JSON and a {"JSONString": ...} wrapper, rounds floats to two places, and
            // keeps only the visible metric keys when the dictionaries define any. Example: a
            // wrapper holding {"AverageFPS":59.876,"Junk":1}, with only AverageFPS defined, yields
            // {"AverageFPS":59.88}. Blank input gives empty text, and a parse error returns the
            // input unchanged.
            if (string.IsNullOrWhiteSpace(jsonGameData))
                return string.Empty;

            try
            {
                string trimmed = jsonGameData.Trim();
                JToken token = JToken.Parse(trimmed);

                // The payload may be a JSON string that itself holds JSON
                if (token.Type == JTokenType.String)
                {
                    string inner = token.Value<string>()?.Trim();
                    if (!string.IsNullOrWhiteSpace(inner))
                    {
                        if (inner.StartsWith("{") || inner.StartsWith("["))
                            token = JToken.Parse(inner);
                    }
                }

                // Unwrap a { "JSONString": ... } wrapper
                var wrapper = token as JObject;
                // The wrapper's value may be a string of JSON or already an object. A non-string
                // value is re-serialized, so both forms end as text that is parsed again.
                if (wrapper != null && wrapper.TryGetValue("JSONString", StringComparison.OrdinalIgnoreCase, out var wrapped))
                {
                    string raw;
                    if (wrapped == null || wrapped.Type != JTokenType.String)
                        raw = wrapped?.ToString(Formatting.None);
                    else
                        raw = wrapped.Value<string>();

                    string inner = raw?.Trim();
                    if (!string.IsNullOrWhiteSpace(inner))
                    {
                        if (inner.StartsWith("{") || inner.StartsWith("["))
                            token = JToken.Parse(inner);
                    }
                }

                RoundFloatValues(token);

                var keys = ParseMetricDicts(dictJson, standardDictJson)
                    .Where(m => !m.IgnoreItem)
                    .Select(m => m.Key)
                    .ToList();

                // With no visible metrics at all, the token passes through unfiltered. Filtered
                // objects use the dictionary's spelling of each key, in dictionary order. Array
                // items that are not objects are kept as they are.
                if (keys.Count > 0)
                {
                    if (token is JObject source)
                    {
                        var filtered = new JObject();
                        foreach (var key in keys)
                        {
                            if (source.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var val))
                                filtered[key] = val;
                        }
                        token = filtered;
                    }
                    else if (token is JArray array)
                    {
                        var filteredArray = new JArray();
                        foreach (var item in array)
                        {
                            if (item is JObject itemObj)
                            {
                                var filtered = new JObject();
                                foreach (var key in keys)
                                {
                                    if (itemObj.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var val))
                                        filtered[key] = val;
                                }
                                filteredArray.Add(filtered);
                            }
                            else
                            {
                                filteredArray.Add(item);
                            }
                        }
                        token = filteredArray;
                    }
                }

                string result = token.ToString(Formatting.None);
                Logger.Log($"FormatCompetitiveDataJson: rounded payload inLen={trimmed.Length}, outLen={result.Length}", null);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log("FormatCompetitiveDataJson: " + ex.Message, null);
                return jsonGameData;
            }
        }

        // Round all float values to two decimals, also inside strings that hold JSON
        private static void RoundFloatValues(JToken token)
        {
            // Walks the token tree in place. Floats are rounded with midpoints away from zero, so
            // 59.876 becomes 59.88, and integers are left alone. Strings that parse as JSON
            // objects or arrays are rounded inside and replaced by their compact form.
            if (token is JValue value)
            {
                if (value.Type == JTokenType.Float)
                {
                    double number = value.Value<double>();
                    value.Value = Math.Round(number, 2, MidpointRounding.AwayFromZero);
                }
                else if (value.Type == JTokenType.String)
                {
                    string text = value.Value<string>();
                    if (!string.IsNullOrWhiteSpace(text) && TryRoundEmbeddedJsonString(text, out var rounded))
                        value.Value = rounded;
                }
                return;
            }

            if (token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                    RoundFloatValues(prop.Value);
                return;
            }

            if (token is JArray array)
            {
                foreach (var item in array)
                    RoundFloatValues(item);
            }
        }

        private static bool TryRoundEmbeddedJsonString(string input, out string roundedJson)
        {
            // Only text that starts with { or [ after trimming is tried. On failure, false is
            // returned and the out value is the original input.
            roundedJson = input;
            string trimmed = input.Trim();
            if (!trimmed.StartsWith("{") && !trimmed.StartsWith("["))
                return false;

            try
            {
                var token = JToken.Parse(trimmed);
                RoundFloatValues(token);
                roundedJson = token.ToString(Formatting.None);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Read a value by key, falling back to a case-insensitive match; "N/A" when missing
        private static string GetValueCI(JObject obj, string key)
        {
            // Tries the exact key first, then the first property whose name matches ignoring case.
            // A missing key gives "N/A", which callers also use as a not-found marker.
            if (obj.TryGetValue(key, out var token))
                return token?.ToString() ?? "N/A";

            return obj.Properties()
                .FirstOrDefault(pr => string.Equals(pr.Name, key, StringComparison.OrdinalIgnoreCase))?
                .Value?.ToString() ?? "N/A";
        }


        /// <summary>
        /// Data bag passed from BuildQuerySegments to BuildQueryFromTemplate. Each property backs
        /// one or more template tokens, and a null property becomes empty text there.
        /// </summary>
        public class TemplateSegments
        {
            public string? Prepend { get; set; }
            public string? UserQuery { get; set; }
            public string? UserQuestionBlock { get; set; }

            // Short conversation history for RAG (memory-only)
            public string? ConversationHistory { get; set; }
            public string? ShortReplyContext { get; set; }

            // Gaming history
            public string? GamingHistory { get; set; }

            // separated add-ins
            public string? GamingOnlyHistory { get; set; }
            public string? SystemHistory { get; set; }

            // AWCC manual
            public string? AWCCManual { get; set; }

            // Always empty
            public string? ScreenShot { get; set; }

            // System Info / Resources (hardware/high-level performance)
            public string? SystemInfo { get; set; }

            // Footer / closing commands
            public string? ClosingCommands { get; set; }
            public string? Language { get; set; }

            // Template Replacements
            public string? RouteContext { get; set; }

            public string? SearchQuery { get; set; }
            public string? RouteDomain { get; set; }
            public string? RouteTopic { get; set; }
            public string? RouteSubtopic { get; set; }

            public string? CurrentGame { get; set; }
            public string? GameId { get; set; }
            public string? Model { get; set; }
            public string? Source { get; set; }
            public string? GamerLevel { get; set; }
            public string? ResponseVoice { get; set; }
            public string? WordCount { get; set; }
            public string? TimestampLocal { get; set; }
            public string? TimestampUtc { get; set; }

            public bool IsAwcc { get; set; }
            public int RecentQnACount { get; set; }
            public bool HasGamingHistory { get; set; }
            public bool HasSystemInfo { get; set; }
        }


        // Strip characters that are invalid in file names, and remove spaces
        private static string SanitizeFileNamePart(string s)
        {
            // Example: "Game Stats" becomes "GameStats". Blank or null input gives an empty
            // string, which ResolveQueryTemplatePath treats as "no variant".
            if (string.IsNullOrWhiteSpace(s)) return "";
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c.ToString(), "");
            // remove spaces
            return s.Replace(" ", ""); 
        }

        private static string ResolveConversationIdForHistory(string? conversationId, string? conversationName)
        {
            // Finds the canonical conversation id for prompt history in three steps: resolve the
            // trimmed id, resolve the trimmed name, then scan all conversations for a name that
            // matches ignoring case and outer spaces. Returns an empty string when nothing
            // matches, and the history builders then return nothing.
            var store = new Conversations();

            string idCandidate = conversationId?.Trim();
            string nameCandidate = conversationName?.Trim();

            Logger.Log($"ResolveConversationIdForHistory: idCandidate='{idCandidate ?? "<null>"}', nameCandidate='{nameCandidate ?? "<null>"}'",null);

            // 1) Try explicit ConversationID first (resolver may map raw ID or exact name to canonical ID)
            if (!string.IsNullOrWhiteSpace(idCandidate) && store.TryResolveId(idCandidate, out var fromId) && !string.IsNullOrWhiteSpace(fromId))
            {
                Logger.Log($"ResolveConversationIdForHistory: Resolved by explicit ID -> '{fromId}'",null);
                return fromId;
            }

            // 2) Try resolving by exact name using resolver (non-creating)
            if (!string.IsNullOrWhiteSpace(nameCandidate) && store.TryResolveId(nameCandidate, out var fromNameExact) && !string.IsNullOrWhiteSpace(fromNameExact))
            {
                Logger.Log($"ResolveConversationIdForHistory: Resolved by name via TryResolveId -> '{fromNameExact}'",null);
                return fromNameExact;
            }

            // 3) Case-insensitive name scan as fallback (helps when of leading/trailing spaces or different casing)
            var all = store.ListAll();
            var fromNameCi = all?.FirstOrDefault(c =>
                !string.IsNullOrWhiteSpace(c.Name) &&
                string.Equals(c.Name!.Trim(), nameCandidate, StringComparison.OrdinalIgnoreCase));

            if (fromNameCi != null)
            {
                Logger.Log($"ResolveConversationIdForHistory: Resolved by case-insensitive name scan -> '{fromNameCi.Id}'",null);
                return fromNameCi.Id;
            }

            Logger.Log("ResolveConversationIdForHistory: No conversation matched ID or name.",null);
            return string.Empty;
        }

        private static Conversation? ResolveConversationForHistory(Conversations store, string? convoIdOrName)
        {
            // Normalize input
            string key = convoIdOrName?.Trim();
            // Same lookup as ResolveConversationIdForHistory, but from a single key that may be an
            // id or a name, and it returns the conversation itself. A blank key returns null
            // without touching the store.
            if (string.IsNullOrWhiteSpace(key))
            {
                Logger.Log("ResolveConversationForHistory: key is null/empty after trim.");
                return null;
            }

            // 1) Try explicit resolution (maps raw ID or exact name to canonical ID)
            if (store.TryResolveId(key, out var canonicalId) && !string.IsNullOrWhiteSpace(canonicalId))
            {
                Logger.Log($"ResolveConversationForHistory: Resolved '{key}' to canonical ID '{canonicalId}'.");
                return store.GetByID(canonicalId);
            }

            // 2) Fallback: case-insensitive name scan (handles trailing spaces / case differences)
            var all = store.ListAll();
            var byNameCi = all?.FirstOrDefault(c =>
                !string.IsNullOrWhiteSpace(c.Name) &&
                string.Equals(c.Name!.Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase));
            if (byNameCi != null)
            {
                Logger.Log($"ResolveConversationForHistory: Found case-insensitive name match for '{key}' -> '{byNameCi.Id}'.");
                return byNameCi;
            }

            Logger.Log($"ResolveConversationForHistory: No match found for '{key}'.");
            return null;
        }

        private static string BuildConversationHistoryMarkdown(string convoID, int maxItems)
        {
            // Must exist & have content
            var store = new Conversations();
            if (string.IsNullOrWhiteSpace(convoID))
            {
                Logger.Log("BuildConversationHistoryMarkdown: convoID is null or empty");
                return string.Empty;
            }

            Logger.Log($"BuildConversationHistoryMarkdown: convoID is {convoID}", null);

            // Robust resolution: by ID, by exact name, or case-insensitive name
            var convo = ResolveConversationForHistory(store, convoID);
            if (convo == null)
            {
                Logger.Log($"BuildConversationHistoryMarkdown: No conversation found for key '{convoID ?? "<null>"}'.");
                return string.Empty;
            }

            // Takes the last maxItems exchanges, at least one, numbered from 1 in the prompt.
            // Example: seven stored exchanges with maxItems 5 skip the first two and list the rest
            // as Q1 to Q5 with their answers.
            var queries = convo.Queries;
            if (queries == null || queries.Count == 0) return string.Empty;

            int take = Math.Max(1, maxItems);
            var lastN = queries.Skip(Math.Max(0, queries.Count - take)).ToList();

            var sb = new StringBuilder();
            sb.AppendLine($"## {Loc.S("AI_History")}:");

            int i = 1;
            foreach (var q in lastN)
            {
                string summaryOnly = ExtractSummaryFromAnswer(q.Answer ?? "");
                
                sb.AppendLine($"**Q{i}:** {q.Question}");
                sb.AppendLine($"**A{i}:** {summaryOnly}".TrimEnd());
                sb.AppendLine();
                i++;
            }

            Logger.Log($"BuildConversationHistoryMarkdown: Loaded {lastN.Count} entries from conversation '{convo.Id}' ({convo.Name}).");
            return sb.ToString().TrimEnd();
        }

        private static string BuildShortReplyContext(string convoID, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(convoID))
                return string.Empty;

            var store = new Conversations();
            var convo = ResolveConversationForHistory(store, convoID);
            if (convo == null || convo.Queries == null || convo.Queries.Count == 0)
            {
                Logger.Log($"BuildShortReplyContext: No short-reply context available for key '{convoID}'.");
                return string.Empty;
            }


            var lastQuery = convo.Queries[convo.Queries.Count - 1];
            if (lastQuery == null)
                return string.Empty;

            string answer = lastQuery.Answer ?? string.Empty;

            // An answer longer than maxChars is cut and marked: with 700, a 1000-character answer
            // keeps its first 700 characters plus "...". An empty answer leaves out the answer
            // line.
            if (!string.IsNullOrEmpty(answer) && answer.Length > maxChars)
                answer = answer.Substring(0, maxChars) + "...";

            var sb = new StringBuilder();
            sb.AppendLine("## Follow-up context (use this to interpret short replies)");
            sb.AppendLine($"Last user question: {lastQuery.Question}");
            if (!string.IsNullOrWhiteSpace(answer))
                sb.AppendLine($"Last assistant answer (condensed): {answer}");
            sb.AppendLine("If the current user reply is short or ambiguous (e.g., yes/no/ok/same/more/less, or \"I prefer...\"), interpret it as a response to the context above and continue the same topic.");

            Logger.Log($"BuildShortReplyContext: Built context from conversation '{convo.Id}' with last question '{lastQuery.Question}'.");
            return sb.ToString().TrimEnd();
        }

        private static string FormatMatchStatsMarkdownTable(string matchDataJson, string dictJson, string standardDictJson = null)
        {
            try
            {
                // Renders the metric schema table and a match table from match JSON (an array of
                // objects) and the merged dictionaries. Matches pass an age filter and are sorted
                // newest first. Each match becomes a row with the timestamp, then one cell per
                // visible metric. With no matches or no metrics it returns the localized no-data
                // text; on any error it returns the raw match JSON.
                Logger.Log("inside FormatMatchStatsMarkdownTable",null);
                List<Newtonsoft.Json.Linq.JObject> matches = new List<Newtonsoft.Json.Linq.JObject>();
                if (matchDataJson != null)
                    matches = JsonConvert.DeserializeObject<List<Newtonsoft.Json.Linq.JObject>>(matchDataJson);

                if (matches != null)
                {
                    // Remove matches older than 90 days, or active/undated matches
                    for (int i = matches.Count - 1; i >= 0; i--)
                    {
                        // Iterating backwards keeps RemoveAt from shifting items not yet visited.
                        // A parsable timestamp older than 90 days drops the match. Without one,
                        // the match is dropped when bMatchActive is missing or "true", so only
                        // finished undated matches remain.
                        var tsRaw = GetValueCI(matches[i], "timestamp");
                        if (tsRaw != "N/A" && DateTime.TryParse(tsRaw, out var ts))
                        {
                            if (ts < DateTime.Now.AddDays(-90))
                                matches.RemoveAt(i);
                        }
                        else
                        {
                            // Fallback to MatchActive check if timestamp not parseable
                            var matchActive = GetValueCI(matches[i], "bMatchActive");
                            if (matchActive == "N/A" || matchActive.Equals("true", StringComparison.OrdinalIgnoreCase))
                            {
                                matches.RemoveAt(i);
                            }
                        }
                    }

                    // Sort matches by timestamp descending (most recent first)
                    matches = matches
                        .OrderByDescending(m =>
                        {
                            // Unparsable timestamps sort as DateTime.MinValue, which places
                            // undated matches last.
                            var tsRaw = GetValueCI(m, "timestamp");
                            if (tsRaw != "N/A" && DateTime.TryParse(tsRaw, out var dt))
                                return dt;
                            return DateTime.MinValue;
                        })
                        .ToList();
                }

                var dict = ParseMetricDicts(dictJson, standardDictJson);

                if (matches == null || matches.Count == 0 || dict == null || dict.Count == 0)
                    return Loc.S("AI_NoDataOrDict");

                // The keys and the schema table both skip ignored metrics, so columns and schema
                // rows line up. Display names label the columns.
                var keys = dict.Where(m => !m.IgnoreItem).Select(m => m.Key).ToList();
                var displayMap = dict.ToDictionary(m => m.Key, m => m.Display);

                var sb = new StringBuilder();

                sb.AppendLine($"\n### {Loc.S("AI_MetricDictionary")}");
                sb.AppendLine("**METRIC SCHEMA (MUST FOLLOW)\r\nThese definitions are authoritative. You MUST use them when interpreting the table.**");
                sb.AppendLine();

                // ---- HEADER ----
                sb.AppendLine($"| {Loc.S("AI_MD_Header_Metric")} | {Loc.S("AI_MD_Header_Meaning")} | {Loc.S("AI_MD_Header_BetterWhen")} |");
                sb.AppendLine("|--------|---------|-------------|");

                foreach (var metric in dict.Where(m => !m.IgnoreItem))
                {
                    sb.AppendLine($"| {metric.Display} | {metric.Description} | {metric.Better} |");
                }

                // ---- MATCH TABLE HEADER ----
                sb.Append("| Match Date/Time |");
                foreach (var key in keys)
                {
                    string display = displayMap.TryGetValue(key, out var d) ? d : key;
                    sb.Append($" {display} |");
                }
                sb.AppendLine();

                // Example with metrics Kills and Deaths: the header is "| Match Date/Time | Kills
                // | Deaths |" and this separator row is "|---|---|---|".
                sb.Append("|---|");
                foreach (var key in keys) sb.Append("---|");
                sb.AppendLine();

                // ---- MATCH ROWS ----
                foreach (var match in matches)
                {
                    sb.Append("|");

                    // First column: timestamp (format if possible, else N/A)
                    var tsRaw = GetValueCI(match, "timestamp");
                    // Timestamps parse with the current culture and print as month/day/year
                    // hours:minutes. Cells for absent metrics show "N/A".
                    if (tsRaw != "N/A" && DateTime.TryParse(tsRaw, out var ts))
                        sb.Append($" {ts:MM/dd/yyyy HH:mm} |");
                    else
                        sb.Append(" N/A |");

                    foreach (var key in keys)
                    {
                        sb.Append($" {GetValueCI(match, key)} |");
                    }

                    sb.AppendLine();
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                Logger.Log("FormatMatchStatsMarkdownTable error: " + ex.Message);
                return matchDataJson;
            }
        }

        private static void LoadRecentQnAByGame()
        {
            try
            {
                // Reads the memory file through EncryptedFile. Items are deserialized as plain
                // objects and read dynamically, accepting Question/Answer or question/answer;
                // missing values become empty strings. The in-memory map is cleared only after the
                // file has parsed, so a read or parse error leaves it unchanged.
                var filePath = ProcessUtils.GetFullyQualifiedFileName(RecentQnAfilename, true);
                if (File.Exists(filePath))
                {
                    var json = EncryptedFile.ReadAllText(filePath);
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, List<object>>>(json);
                    if (dict != null)
                    {
                        RecentQnAByGame.Clear();
                        foreach (var kvp in dict)
                        {
                            var list = new LinkedList<(string, string)>();
                            foreach (var item in kvp.Value)
                            {
                                // Items are JSON objects; accept either casing of the property names
                                dynamic entry = item;
                                string question = (string)(entry.Question ?? entry.question ?? "");
                                string answer = (string)(entry.Answer ?? entry.answer ?? "");
                                
                                list.AddLast((question, answer));
                            }
                            RecentQnAByGame[kvp.Key] = list;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("LoadRecentQnAByGame error: " + ex.Message);
            }
        }

        private static void SaveRecentQnAByGame()
        {
            try
            {
                // Writes every game's list, in order, as objects with Question and Answer, the
                // names LoadRecentQnAByGame reads. Errors are only logged.
                var filePath = ProcessUtils.GetFullyQualifiedFileName(RecentQnAfilename, true);
                var dict = RecentQnAByGame.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.Select(pair => new { Question = pair.Item1, Answer = pair.Item2 }).ToList()
                );
                var json = JsonConvert.SerializeObject(dict, Formatting.Indented);
                EncryptedFile.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                Logger.Log("SaveRecentQnAByGame error: " + ex.Message);
            }
        }

        //*******************************************
        // AI MODEL SETTER
        //*******************************************

        public static bool SetAIModel(string aiModel)
        {
            // Only names in SupportedAIModels change the model; anything else is logged, and the
            // method still returns true. Setting the current value again skips the file write. The
            // field changes before the file path is resolved, so even a false return leaves the
            // new model in effect for this process.
            if (SupportedAIModels.Contains(aiModel))
            {
                Logger.Log("UIClient.SetAIModel: Setting AI Model to " + aiModel, null);
                if (AIModel == aiModel)
                {
                    return true;
                }

                AIModel = aiModel;
                //File
                var filePath = ProcessUtils.GetFullyQualifiedFileName("AIModel.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,aiModel); //required
            }
            else
                Logger.Log("LLMObject.SetAIModel: AI Model set to invalid value: " + aiModel, null);
            return true;
        }

        //*******************************************
        // AI WORD COUNT GETTER AND SETTER
        //*******************************************
        public static bool SetWordCount(string wordCount)
        {
            // Accepts positive whole numbers only: "350" is stored, while "0", "-5" and "abc"
            // return false. A null or empty value is logged and returns true without any change. A
            // valid value is written to the file on every call.
            if (!String.IsNullOrEmpty(wordCount))
            {
                bool isValid = int.TryParse(wordCount, out int count);

                if (!isValid || count <= 0)
                {
                    Logger.Log("LLMObject.SetWordCount: Invalid word count value: " + wordCount, null);
                    return false;
                }

                WordCount = wordCount;
                var filePath = ProcessUtils.GetFullyQualifiedFileName("WordCount.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,WordCount); //required
            }
            else
                Logger.Log("LLMObject.SetWordCOunt: WordCount set to invalid value: " + wordCount, null);
            return true;
        }

        public static string GetWordCount()
        {
            // Called by the field initializer when the class loads. Returns the trimmed file text
            // when the file exists and holds text, and 400 when the file is missing or cannot be
            // read. The text is not checked for being a number.
            string defaultWordCount = "400"; // Default value
            var filePath = ProcessUtils.GetFullyQualifiedFileName("WordCount.txt", true);
            if (File.Exists(filePath))
            {
                try
                {
                    defaultWordCount = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultWordCount))
                    {
                        return defaultWordCount;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject.GetWordCount: Error loading Word Count: " + ex.Message, null);
                    defaultWordCount = "400"; // Fallback default
                }
            }
            return defaultWordCount;
        }


        //*******************************************
        // DISPLAY CLASSIFIER GETTER AND SETTER
        //*******************************************
        public static bool SetDisplayClassifier(string displayClassifier)
        {
            // bool.TryParse accepts "true" or "false" in any case, with surrounding spaces, and
            // the text is written as given. No in-memory copy is kept, because
            // GetDisplayClassifier reads the file on each call.
            if (!String.IsNullOrEmpty(displayClassifier))
            {
                bool isValid = bool.TryParse(displayClassifier, out bool count);

                if (!isValid)
                {
                    Logger.Log("LLMObject.SetDisplayClassifier: Invalid display classifier value: " + displayClassifier, null);
                    return false;
                }

                var filePath = ProcessUtils.GetFullyQualifiedFileName("DisplayClassifier.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,displayClassifier); //required
            }
            else
                Logger.Log("LLMObject.SetDisplayClassifier: DisplayClassifier set to invalid value: " + displayClassifier, null);
            return true;
        }

        public static string GetDisplayClassifier()
        {
            // Reads the file on every call, and AIAnalysisResponse calls it once per answer. The
            // default is "false" when the file is missing or unreadable.
            var filePath = ProcessUtils.GetFullyQualifiedFileName("DisplayClassifier.txt", true);
            string defaultdisplayClassifier = "false"; // Default value
            if (File.Exists(filePath))
            {
                try
                {
                    defaultdisplayClassifier = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultdisplayClassifier))
                    {
                        return defaultdisplayClassifier;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject.GetWordCount: Error loading Word Count: " + ex.Message, null);
                    defaultdisplayClassifier = "false"; // Fallback default
                }
            }
            return defaultdisplayClassifier;
        }

        //*******************************************
        // DISPLAY VERSION GETTER AND SETTER
        //*******************************************
        public static bool SetDisplayVersion(string displayVersion)
        {
            // Same validation and storage as SetDisplayClassifier, in its own file.
            if (!String.IsNullOrEmpty(displayVersion))
            {
                bool isValid = bool.TryParse(displayVersion, out bool count);

                if (!isValid)
                {
                    Logger.Log("LLMObject.SetDisplayVersion: Invalid display version value: " + displayVersion, null);
                    return false;
                }

                var filePath = ProcessUtils.GetFullyQualifiedFileName("DisplayVersion.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,displayVersion); //required
            }
            else
                Logger.Log("LLMObject.SetDisplayVersion: DisplayVersion set to invalid value: " + displayVersion, null);
            return true;
        }

        public static string GetDisplayVersion()
        {
            // File-backed like GetDisplayClassifier, with a default of "false" when the file is
            // missing or unreadable.
            var filePath = ProcessUtils.GetFullyQualifiedFileName("DisplayVersion.txt", true);
            string defaultdisplayVersion = "false"; // Default value
            if (File.Exists(filePath))
            {
                try
                {
                    defaultdisplayVersion = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultdisplayVersion))
                    {
                        return defaultdisplayVersion;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject.GetWordCount: Error loading Word Count: " + ex.Message, null);
                    defaultdisplayVersion = "false"; // Fallback default
                }
            }
            return defaultdisplayVersion;
        }

        //*******************************************
        // GET FOOTER
        //*******************************************
        public static string GetFooter()
        {
            // Closing instructions for the prompt: a localized template filled with the word
            // count, the response voice and the summary heading name. If Footer.txt exists and
            // holds text, that text replaces the template entirely.
            string defaultfooter = Loc.F("AI_Query_AppendTemplate", WordCount, ResponseVoice, Loc.S("AI_SummaryHeading"));


            var filePath = ProcessUtils.GetFullyQualifiedFileName("Footer.txt", true);
            if (File.Exists(filePath))
            {
                try
                {
                    defaultfooter = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultfooter))
                    {
                        return defaultfooter;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject GetFooter Error loading footer: " + ex.Message);
                    defaultfooter = Loc.F("AI_Query_AppendTemplate", WordCount, ResponseVoice, Loc.S("AI_SummaryHeading")); // Fallback default
                }
            }
            return defaultfooter;
        }

        //*******************************************
        // MAX HISTORY GETTER AND SETTER
        //*******************************************
        public static bool SetQueryHistory(string queryCount)
        {
            // Zero is allowed and turns off per-game memory; negatives and non-numbers return
            // false. Example: "3" keeps three exchanges per game and puts up to three past queries
            // from the conversation into the prompt.
            if (!String.IsNullOrEmpty(queryCount))
            {
                int a;
                bool isValid = int.TryParse(queryCount, out a);
                if (!isValid || a < 0)
                {
                    Logger.Log("LLMObject.SetQueryHistory: Invalid query history value: " + queryCount, null);
                    return false;
                }
                QueryHistory = a;

                var filePath = ProcessUtils.GetFullyQualifiedFileName("QueryCount.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,queryCount); //required
            }
            else
                Logger.Log("LLMObject.SetQueryCount: Query History Model set to invalid value: " + queryCount, null);
            return true;
        }

        public static string GetQueryHistory()
        {
            // Returns the stored text without parsing it; the static constructor does the parsing.
            var filePath = ProcessUtils.GetFullyQualifiedFileName("QueryCount.txt", true);
            if (File.Exists(filePath))
            {
                try
                {
                    string defaultQueryCount = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultQueryCount))
                    {
                        return defaultQueryCount;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject.GetQueryHistory: Error loading Query History: " + ex.Message, null);
                }
            }
            // The startup parse falls back to MaxHistory too if the file text is not a number.
            return MaxHistory.ToString(); // Default value
        }

        //*******************************************
        // SUPPORTED AI MODELS
        //*******************************************
        public static bool GetSupportedAIModels()
        {
            // Pushes the model list to the client as a JSON array.
            var json = JsonConvert.SerializeObject(SupportedAIModels);
            UIClient.SendCommandToClientAsync("SupportedAIModels", json);
            return true;
        }

        //*******************************************
        // AI MODEL GETTER AND SETTER
        //*******************************************
        public static string GetAIModel()
        {
            return AIModel;
        }

        //*******************************************
        // AI RESPONSE VOICE
        //*******************************************
        public static bool SetResponseVoice(string responseVoice)
        {
            // Same rules as SetAIModel, checked against SupportedVoices: an unknown value is
            // logged and true is still returned, and an unchanged value skips the write.
            if (SupportedVoices.Contains(responseVoice))
            {
                Logger.Log("LLMObject.SetAIModel: Setting response voice to " + responseVoice, null);
                if (ResponseVoice == responseVoice)
                {
                    return true;
                }

                ResponseVoice = responseVoice;
                //File
                var filePath = ProcessUtils.GetFullyQualifiedFileName("ResponseVoice.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,responseVoice); //required
            }
            else
                Logger.Log("LLMObject.SetResponseVoice: Response voice set to invalid value: " + responseVoice, null);
            return true;
        }

        public static bool GetSupportedResponseVoices()
        {
            var json = JsonConvert.SerializeObject(SupportedVoices);
            UIClient.SendCommandToClientAsync("SupportedResponseVoices", json);
            return true;
        }

        public static string GetResponseVoice()
        {
            // Defaults to "Normal" when the file is missing, empty or unreadable.
            var filePath = ProcessUtils.GetFullyQualifiedFileName("ResponseVoice.txt", true);
            if (File.Exists(filePath))
            {
                try
                {
                    string defaultResponseVoice = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultResponseVoice))
                    {
                        return defaultResponseVoice;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject.GetResponseVoice: Error loading Response Voice: " + ex.Message, null);
                }
            }
            return "Normal"; // Default value
        }


        //*******************************************
        // GAMER LEVEL GETTER AND SETTER
        //*******************************************
        public static bool SetGamerLevel(string gamerLevel)
        {
            // Same rules as SetResponseVoice, checked against SupportedGamerLevels.
            if (SupportedGamerLevels.Contains(gamerLevel))
            {
                Logger.Log("LLMObject.SetGamerLevel: Setting gamer level to " + gamerLevel, null);
                if (GamerLevel == gamerLevel)
                {
                    return true;
                }

                GamerLevel = gamerLevel;
                //File
                var filePath = ProcessUtils.GetFullyQualifiedFileName("GamerLevel.txt", true);
                if (string.IsNullOrWhiteSpace(filePath)) return false;          // service couldn't resolve a folder

                var fi = new FileInfo(filePath);
                fi.Directory?.Create();
                EncryptedFile.WriteAllText(filePath,GamerLevel); //required
            }
            else
                Logger.Log("LLMObject.GamerLevel: Gamer level set to invalid value: " + gamerLevel, null);
            return true;
        }

        public static bool GetSupportedGamerLevels()
        {
            var json = JsonConvert.SerializeObject(SupportedGamerLevels);
            UIClient.SendCommandToClientAsync("SupportedGamerLevels", json);
            return true;
        }

        public static string GetGamerLevel()
        {
            // Defaults to "Mainstream" when the file is missing, empty or unreadable.
            var filePath = ProcessUtils.GetFullyQualifiedFileName("GamerLevel.txt", true);
            if (File.Exists(filePath))
            {
                try
                {
                    string defaultLevel = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(defaultLevel))
                    {
                        return defaultLevel;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("UIClient.GetGamerLevel: Error loading Gamer Level: " + ex.Message, null);
                }
            }
            return "Mainstream"; // Default value
        }

        private static bool LoadAIModel()
        {
            // Load model from file if exists
            var filePath = ProcessUtils.GetFullyQualifiedFileName("AIModel.txt", true);
            // Called from the static constructor. It replaces the default model with the stored
            // name, which is not checked against SupportedAIModels.
            if (File.Exists(filePath))
            {
                try
                {
                    AIModel = AppFile.ReadAllText(filePath).Trim();
                    if (!string.IsNullOrEmpty(AIModel))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("LLMObject.LoadAIModel: Error loading AI Model: " + ex.Message, null);
                }
            }
            return true;
        }


        /*
        "Beginner": This level means they’re new to gaming or still learning the basics. They’re just starting out, so we’ll explain things in simple terms and avoid complicated terms.
        "Mainstream": This is for casual gamers who enjoy playing but don’t focus too much on perfecting every detail. They know the basics and can follow along with a bit of strategy.
        "Advanced": This level means they’re pretty experienced, maybe even competitive. They enjoy fine-tuning their skills, so we can get into more technical stuff or advanced tips.
        */


        // Send the AI response to the client
        public static bool SendAIResponse(string answer, string source = null, int elapsedtime = 0, bool bGameData = true)
        {
            // Last step before the client, accepting either GameAnalysisResponse JSON or plain
            // text. Text that is not JSON throws during deserialization and becomes the Analysis
            // of an empty response. JSON that deserializes to null returns false and sends
            // nothing. The shared strings are filled in, then Source, Game and TotalTime are set
            // before sending.
            Loc.RefreshCulture();
            GameAnalysisResponse parsedanswer = new GameAnalysisResponse();
            try
            {
                parsedanswer = JsonConvert.DeserializeObject<GameAnalysisResponse>(answer);
            }
            catch (Exception ex)
            {
                Logger.Log("LLMObject.SendAIResponse:Error: " + ex.Message, null);
                parsedanswer.Analysis = answer; // Fallback to raw answer if parsing fails
            }
            if (parsedanswer == null)
                return false;

            if (source == null) source = "";

            Logger.Log("Actual query sent: " + parsedanswer.Query, null);

            Logger.Log("Get AI Analysis: " + parsedanswer.Analysis, null);


            Logger.Log("----------------------------------------------------------------------------------------------------- \r\n ", "querylog.log");
            Logger.Log("Query Response: \r\n " + parsedanswer.Analysis, "querylog.log");
            Logger.Log("----------------------------------------------------------------------------------------------------- \r\n ", "querylog.log");

            Logger.Log("Query Response: \r\n " + parsedanswer.Analysis2, "querylog.log");

            // The response is passed as GameAnalysisStrings, so every reply also carries the
            // current welcome text, labels and suggested questions.
            FillInAIStrings(parsedanswer, bGameData);



            parsedanswer.Source = source;

            // Use the topic as the game for game-domain responses, otherwise the current game
            if (!String.IsNullOrEmpty(parsedanswer.Topic) && parsedanswer.Domain == "Game")
                parsedanswer.Game = parsedanswer.Topic;
            else
                parsedanswer.Game = UIClient.GetCurrentGame();

            // For a Game-domain reply with a topic, that topic becomes the Game shown to the
            // client; otherwise the current game is shown.
            parsedanswer.TotalTime = elapsedtime;
            Logger.Log($"AI Analysis - Chatgpt Time: {parsedanswer.ResponseTime} secs, Total Time: {parsedanswer.TotalTime.ToString()} secs", null);
            // Turns escaped "\\n" back to "\n" in the whole payload.
            var json = JsonConvert.SerializeObject(parsedanswer).Replace(@"\\n", @"\n");
            // Serialization turns a literal backslash-n pair in the text into an escaped backslash
            // followed by n. The replacement turns that into a JSON newline escape, so the client
            // sees a real line break.
            UIClient.SendCommandToClientAsync("gameaianalysis", json);
            return true;
        }

        public static bool FillInAIStrings(GameAnalysisStrings analysisStrings, bool bGameData = true)
        {
            // Sets the welcome text, labels, default question and suggested questions for the
            // active page. The Ai Analysis page shows both game and system suggestions. A
            // supported game on any other page except System Performance shows only game
            // suggestions, and every other case, such as a supported game on System Performance,
            // shows only system ones. Each suggestion gets an empty query_type entry, keeping both
            // lists the same length.
            Loc.RefreshCulture();

            if (UIClient.IsGameSupported(UIClient.GetCurrentGame()))
                analysisStrings.Welcome = Loc.S("AI_Welcome_Supported"); // Welcome message
            else
                analysisStrings.Welcome = Loc.S("AI_Welcome_Unsupported"); // Welcome message

            analysisStrings.FollowUpQuestion = Loc.S("AI_FollowUp_Question"); // Follow-up prompt label
            analysisStrings.Header = Loc.F("AI_Header_Format", UIClient.GetCurrentGame()); // Header format

            analysisStrings.Footer = "";

            analysisStrings.canned_queries = new List<String>();
            analysisStrings.query_type = new List<String>();

            var page = UIClient.GetActivePage();
            bool supported = UIClient.IsGameSupported(UIClient.GetCurrentGame());
            bool includeGamePrompts;   // show "best/improve/weakness" prompts
            bool includeSystemPrompts; // show FPS/latency prompts

            if (page == "Ai Analysis")
            {
                // When the AI Analysis tab is active, keep both sets regardless of game support
                includeGamePrompts = true;
                includeSystemPrompts = true;
            }
            else if (supported && page != "System Performance")
            {
                // Supported game: gamer prompts only
                includeGamePrompts = true;
                includeSystemPrompts = false;
            }
            else
            {
                // Not supported (or on System Performance page): system prompts only
                includeGamePrompts = false;
                includeSystemPrompts = true;
            }

            if (includeGamePrompts)
            {
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_Game_Good")); // 1
                analysisStrings.query_type.Add("");
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_Game_Improve")); // 2
                analysisStrings.query_type.Add("");
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_Game_Weakness")); // 3
                analysisStrings.query_type.Add("");
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_Game_Resources")); // 4
                analysisStrings.query_type.Add("");
            }

            if (includeSystemPrompts)
            {
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_System_Issue")); // System Health & Config
                analysisStrings.query_type.Add("");
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_System_FPS")); // FPS/Frame Rate
                analysisStrings.query_type.Add("");
                analysisStrings.canned_queries.Add(Loc.S("AI_Canned_System_Latency")); // Latency/Connection
                analysisStrings.query_type.Add("");
            }

            if (UIClient.IsGameSupported(UIClient.GetCurrentGame()))
            {
                analysisStrings.DefaultQuery = Loc.S("AI_DefaultQuery_Game");
            }
            else
            {
                analysisStrings.DefaultQuery = Loc.S("AI_DefaultQuery_System");
            }
            return true;
        }

        //****************************************************************************
        // Upload AI Rating
        //****************************************************************************

        public static string UploadAIRating(string Game, string data)
        {
            // Sends the rating, the current model and the rated question as an "airating" service
            // request. ExtractFields returns nulls instead of throwing, so missing or unparsable
            // fields become empty strings. "Success" is returned once the request is handed over;
            // the error text is returned only when building or sending throws.
            string tserver = "Success";

            var objToBeRated = new AIModelRating();
            try
            {
                // Extract the question, helpful values from the data string using JSON parsing
                var (question, helpful, answer) = ExtractFields(data);

                objToBeRated.Game = Game;
                objToBeRated.Rating = helpful ?? "";
                objToBeRated.Model = AIModel;
                objToBeRated.Query = question ?? "";

                string requestdata = JsonConvert.SerializeObject(objToBeRated);
                UIClient.SendServiceRequest("airating", requestdata, false);

            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.UploadAIRating: Error deserializing AIModelRating: " + ex.Message, null);
                return "Error: Invalid data format";
            }



            return tserver;
        }


        public static (string question, string helpful, string answer) ExtractFields(string data)
        {
            // Reads question, helpful and answer as strings from a JSON object. Any parse error
            // gives three nulls, and each absent field is null on its own.
            try
            {
                var jsonObj = JObject.Parse(data);
                // Extract the fields as needed
                var question = jsonObj.Value<string>("question");
                var helpful = jsonObj.Value<string>("helpful");
                var answer = jsonObj.Value<string>("answer");
                return (question, helpful, answer);
            }
            catch (Exception ex)
            {
                Logger.Log("UIClient.ExtractFields: Error extracting fields: " + ex.Message, null);
                return (null, null, null);
            }
        }


    }
}
