/*
 * Classifies a user question with a language-model service and keeps a running conversation
 * context built from the answers. RequestClassification fills a prompt template with the supported
 * games, game state, the previous context, few-shot examples and the question. It sends the prompt
 * synchronously under the "llmclassifier" name, parses the returned JSON and folds it into the
 * primary context. When comparison is on, a second prompt and model update a separate secondary
 * context. LLMResponse, registered by the static constructor, applies a classification to the
 * primary context with follow-up and topic-preservation rules. Every method that writes the shared
 * fields does so inside one lock, and the question sent with a request waits in a pending field
 * until LLMResponse consumes it.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Belnenex
{
    public static class Classifier
    {
        // ---------------------------
        // Backing state – semantic context
        // ---------------------------

        private static readonly object _lock = new object();

        /// <summary>
        /// Primary context, changed by RequestClassification, SetCurrentContext, ResetContext and
        /// LLMResponse. The primary prompt reads it as the previous context.
        /// </summary>
        private static ConversationContext _currentContext = new ConversationContext();
        /// <summary>
        /// Most recent primary result, written by RequestClassification (only when mutateContext is
        /// true) and by LLMResponse, cleared by ResetContext, and returned as the shared instance
        /// by GetLastClassification.
        /// </summary>
        private static ExtendedClassificationResult? _lastClassification = null;
        private static ExtendedClassificationResult? cachedcls = null; // 'Not-casted' version of _lastClassification
        /// <summary>
        /// Secondary context for comparison runs. Only RequestClassification writes it, when
        /// comparison is enabled, mutateContext is true and a second result parses. It becomes the
        /// previous context of the second prompt, and ResetContext does not clear it.
        /// </summary>
        private static ConversationContext _currentContextB = new ConversationContext();
        private static ExtendedClassificationResult? _lastClassificationB = null;
        private static ExtendedClassificationResult? cachedclsB = null; // 'Not-casted' version of _lastClassificationB

        // We remember the question we sent in the last classifier request so
        // we can store it as LastUserQuestion on success.
        private static string? _pendingUserQuestion = null;
        private static string? _systemPromptTemplateCache;
        private static string? _fewShotsCache;
        static Classifier()
        {
            // Registers LLMResponse as the callback for the "llmclassifier" name, the same name
            // RequestClassification uses as its service name and request Source. As a static
            // constructor it runs once, before the first use of any member of the class.
            CloudServer.RegisterResponse("llmclassifier", LLMResponse);
        }


        // ---------------------------
        // Public API – semantic context
        // ---------------------------

        public static ExtendedClassificationResult? GetLastClassification()
        {
            lock (_lock)
            {
                // Returns the stored instance itself, not a copy, so a caller that changes its
                // fields changes the shared state outside the lock.
                return _lastClassification;
            }
        }
        /// <summary>
        /// Also returns the shared instance, for the secondary pipeline; it is set only by
        /// comparison runs in RequestClassification.
        /// </summary>
        public static ExtendedClassificationResult? GetLastSecondaryClassification()
        {
            lock (_lock)
            {
                return _lastClassificationB;
            }
        }

        /// <summary>
        /// Returns a copy so callers cannot alter the shared context, but Supported and SearchQuery
        /// are not copied and come back as their defaults ("false" and null).
        /// </summary>
        public static ConversationContext GetCurrentContext()
        {
            lock (_lock)
            {
                return new ConversationContext
                {
                    Domain = _currentContext.Domain,
                    Topic = _currentContext.Topic,
                    Subtopic = _currentContext.Subtopic,
                    Title = _currentContext.Title,
                    Language = _currentContext.Language,
                    LastUserQuestion = _currentContext.LastUserQuestion
                };
            }
        }

        /// <summary>
        /// Replaces the whole primary context object with the deserialized JSON. If the text is
        /// malformed (the error is logged) or is the JSON literal null, it returns false and leaves
        /// the context untouched. The last classification and pending question are not affected.
        /// </summary>
        public static bool SetCurrentContext(string context)
        {
            bool success = false;
            lock (_lock)
            {
                try
                {
                    var parsed = JsonConvert.DeserializeObject<ConversationContext>(context);
                    if (parsed != null)
                    {
                        _currentContext = parsed;
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("Classifier.SetCurrentContext: failed to parse context JSON: " + ex.Message);
                }
            }
            return success;
        }

        /// <summary>
        /// Clears only primary state: the context, the last classification and the pending
        /// question. The secondary context, secondary classification and both debug caches keep
        /// their values.
        /// </summary>
        public static void ResetContext()
        {
            lock (_lock)
            {
                _currentContext = new ConversationContext();
                _lastClassification = null;
                _pendingUserQuestion = null;
            }
        }

        // ---------------------------
        // Main entry – request classification via LLMServer
        // ---------------------------

        public static ExtendedClassificationResult? RequestClassification(
            string userQuestion,
            bool bIncludeLatestGame,
            string? modelOverride = null,
            string? systemPromptFileOverride = null,
            string? fewShotsFileOverride = null,
            string? modelOverride2 = null,
            string? systemPromptFileOverride2 = null,
            string? fewShotsFileOverride2 = null,
            bool enableComparison = false,
            bool mutateContext = true)
        {
            // Null, empty or whitespace-only questions return null before any prompt is built or
            // request sent, so nothing changes.
            if (string.IsNullOrWhiteSpace(userQuestion))
                return null;

            // Build the relation/context-aware prompt
            string prompt = BuildClassifierPrompt(userQuestion, bIncludeLatestGame, systemPromptFileOverride, fewShotsFileOverride, null);
            // Stays empty when comparison is off and is sent that way as Query2.
            string prompt2 = "";
            // The second prompt can use other template and few-shot files, and it takes the
            // secondary context as its previous context, so each pipeline sees its own history.
            if (enableComparison)
			{
                prompt2 = BuildClassifierPrompt(userQuestion, bIncludeLatestGame, systemPromptFileOverride2, fewShotsFileOverride2, _currentContextB);
            }
            // Construct a GameAnalysisRequest JSON
            var request = new GameAnalysisRequest
            {
                Game = UIClient.GetCurrentGame(),
                TimeStamp = DateTime.Now,
                Model = modelOverride ?? "default",
                Query = prompt,
                Query2 = prompt2,
                Model2 = enableComparison ? (modelOverride2 ?? "default") : null,
                Source = "llmclassifier",
                Data = "",
            };

            // Model falls back to "default". When comparison is off, Model2 is null and Query2 is
            // empty.
            string requestJson = JsonConvert.SerializeObject(request);

            lock (_lock)
            {
                // Stored before sending so LLMResponse can record it as LastUserQuestion; it is
                // set even when mutateContext is false. This method itself uses userQuestion
                // directly.
                _pendingUserQuestion = userQuestion;
            }

            // Call LLMServer via UIClient
            var (ok, responseText) = UIClient.SendServiceRequestWithResponse("llmclassifier", requestJson);
            // A failed call or a blank body returns null with no context change, and the pending
            // question stays set.
            if (!ok || string.IsNullOrWhiteSpace(responseText))
                return null;

            // LLMServer returns a GameAnalysisResponse
            ExtendedClassificationResult? result = null;
			ExtendedClassificationResult? result2 = null;
			// Each analysis goes through ExtractJson before parsing. Both share one try: if
			// Analysis parses and Analysis2 throws, result is kept and only result2 is lost; if
			// Analysis throws, Analysis2 is never tried. Any failure logs the message and the raw
			// response.
			try
            {
                var gar = JsonConvert.DeserializeObject<GameAnalysisResponse>(responseText);
                if (!string.IsNullOrWhiteSpace(gar?.Analysis))
				{
                    result = JsonConvert.DeserializeObject<ExtendedClassificationResult>(ExtractJson(gar.Analysis));
                }
                if (!string.IsNullOrWhiteSpace(gar?.Analysis2))
                {
                    result2 = JsonConvert.DeserializeObject<ExtendedClassificationResult>(ExtractJson(gar.Analysis2));
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Classifier.RequestClassification: failed to parse response JSON: " + ex.Message);
                Logger.Log("Classifier.RequestClassification: raw response payload: " + responseText);
            }

            // A missing primary result returns null even when a secondary result parsed.
            if (result == null)
                return null;

            // Normalize Topic: don't allow 'null' or the literal 'null' to overwrite meaningful state
            result.topic = NormalizeClassifierTopic(result.topic);
            if (result2 != null)
            {
                result2.topic = NormalizeClassifierTopic(result2.topic);
            }

                // With mutateContext false the caller gets the normalized primary result, but no
                // stored field changes apart from the pending question set above, and no catalog
                // override is applied.
                if (!mutateContext)
                {
                    return result;
                }

            lock (_lock)
            {
                // A catalog entry for the question takes precedence: its domain and normalized
                // topic replace the model's before anything is stored. Title, language and the
                // remaining fields stay as the model returned them.
                if (PromptCatalog.GetPromptClassification(userQuestion, out var cachedPromptClassification))
                {
                    result.domain = cachedPromptClassification.domain;
                    result.topic = NormalizeClassifierTopic(cachedPromptClassification.topic);
                    if (cachedPromptClassification.domain == "Game" && result.domain != "Game")
                    {
                        result.subtopic = UIClient.GetCurrentGame();
                    }
                    Logger.Log($"Classifier.RequestClassification: prompt catalog override applied for question: {userQuestion}");
                }
                // Both fields hold the same instance. cachedcls is read only by
                // GetLastClassificationDebugMarkdown, and LLMResponse does not update it.
                cachedcls = result; //used by debug code
                _lastClassification = result;

                // Update semantic context – map topic/subtopic into Domain/Topic/Subtopic.
                _currentContext.Domain = result.domain ?? "Other";
                // Example: a JSON topic of "null" normalizes to "All Games", so Subtopic below
                // becomes "general" whatever subtopic the model sent; the comparison ignores case.
                _currentContext.Topic = NormalizeClassifierTopic(result.topic);

                // If topic is "All Games", treat as non-game-specific and set subtopic to "general"
                _currentContext.Subtopic = string.Equals(_currentContext.Topic, "All Games", StringComparison.OrdinalIgnoreCase)
                    ? "general"
                    : result.subtopic;

                // Copied directly, nulls included, so a result that omits title or language clears
                // the previous values.
                _currentContext.Title = result.title;
                _currentContext.Supported = result.supported;
                _currentContext.SearchQuery = result.search_query;
                _currentContext.Language = result.language;
                // Taken from the argument, so the next prompt's previous_question is this question
                // whether or not the model called it a follow-up.
                _currentContext.LastUserQuestion = userQuestion;
            }

            // Runs only when comparison is on, a second result parsed and mutateContext is true,
            // in its own lock section. It applies the same domain, topic and subtopic rules as the
            // primary but no catalog override.
            if (enableComparison && result2 != null)
            {
                lock (_lock)
                {
                    _lastClassificationB = result2;
                    cachedclsB = result2;
                    _currentContextB.Domain = result2.domain ?? "Other";
                    _currentContextB.Topic = NormalizeClassifierTopic(result2.topic);

                    _currentContextB.Subtopic = string.Equals(
                        _currentContextB.Topic, "All Games", StringComparison.OrdinalIgnoreCase)
                        ? "general"
                        : result2.subtopic;

                    _currentContextB.Title = result2.title;
                    _currentContextB.LastUserQuestion = userQuestion;
                    _currentContextB.Supported = result2.supported;
                    _currentContextB.SearchQuery = result2.search_query;
                    _currentContextB.Language = result2.language;
                }
            }




            // Only the primary result is returned; callers read the secondary one through
            // GetLastSecondaryClassification.
            return result;
        }
        // Extracts the {...} block from markdown-fenced text
        public static string ExtractJson(string raw)
        {
            // Blank input, null included, is returned unchanged.
            if (string.IsNullOrWhiteSpace(raw))
                return raw;

            raw = raw.Trim();

            // Strip ``` fences if present
            if (raw.StartsWith("```"))
            {
                // Takes everything from the first '{' to the last '}', dropping the fence lines
                // and any language tag; for example "```json\n{"a":1}\n```" yields {"a":1}. Text
                // that does not start with a fence, or a fence without a brace pair, is returned
                // trimmed but otherwise unchanged.
                int first = raw.IndexOf('{');
                int last = raw.LastIndexOf('}');
                if (first >= 0 && last > first)
                {
                    return raw.Substring(first, last - first + 1);
                }
            }

            return raw; // last fallback
        }

        /// <summary>
        /// Builds a markdown table from the primary debug cache, or the secondary one when
        /// bSecondary is set, reading it under the lock. Null fields print as the word null, and
        /// model is appended with no separating space.
        /// </summary>
        public static string GetLastClassificationDebugMarkdown(string model, bool bSecondary = false)
        {
            ExtendedClassificationResult? cc;
            lock (_lock)
            {
                cc = bSecondary ? cachedclsB : cachedcls;
                if (cc == null)
                {
                    return $"### 📚 Classification Debug\n_No classification available._\n\n---\n";
                }

                var debug = new StringBuilder();
                debug.AppendLine("### 📚 Classification Debug");
                debug.AppendLine();
                debug.AppendLine("Current Model:" + model);

                debug.AppendLine("| Field | Value |");
                debug.AppendLine("|-------|-------|");

                debug.AppendLine($"| relation | {cc.relation ?? "null"} |");
                debug.AppendLine($"| domain | {cc.domain ?? "null"} |");
                debug.AppendLine($"| topic | {cc.topic ?? "null"} |");
                debug.AppendLine($"| subtopic | {cc.subtopic ?? "null"} |");
                debug.AppendLine($"| title | {cc.title ?? "null"} |");

                debug.AppendLine();
                debug.AppendLine("---");
                debug.AppendLine(); // Blank line so next section starts clean

                return debug.ToString();
            }
        }
        /// <summary>
        /// Joins the supported game entries with ", " and appends the extra option; for example,
        /// entries A and B give "A, B, UnknownGame", and an empty list gives ", UnknownGame".
        /// </summary>
        private static string BuildSupportedGamesList()
        {
            // Add "UnknownGame" as an allowed classifier output even if not a real SpecificGame enum entry.
            return string.Join(", ", SpecificGameInfo.SupportedGames) + ", UnknownGame";
        }
        /// <summary>
        /// Copy of the secondary context with Domain, Topic, Subtopic, Title and LastUserQuestion.
        /// Language, Supported and SearchQuery keep their defaults in the copy.
        /// </summary>
        public static ConversationContext GetSecondaryContext()
        {
            lock (_lock)
            {
                return new ConversationContext
                {
                    Domain = _currentContextB.Domain,
                    Topic = _currentContextB.Topic,
                    Subtopic = _currentContextB.Subtopic,
                    Title = _currentContextB.Title,
                    LastUserQuestion = _currentContextB.LastUserQuestion
                };
            }
        }
        private static string BuildPreviousContextString(ConversationContext? ctxOverride = null)
        {


            // Without an override this reads a copy of the primary context through
            // GetCurrentContext; the secondary prompt passes the secondary context object itself.
            var ctx = ctxOverride ?? GetCurrentContext();

            var sb = new StringBuilder();
            // If the last question is empty there is no previous context
            if (string.IsNullOrWhiteSpace((ctx.LastUserQuestion ?? "").Replace("\"", "")))
                return "No previous context.";
            // Uses the line format of the default few-shot examples' previous-context blocks, plus
            // a language line. Double quotes in the question become single quotes so the quoted
            // value stays well formed: He said "hi" becomes previous_question = "He said 'hi'". A
            // question that is empty once quotes are removed, such as "", yields "No previous
            // context."
            sb.AppendLine($"domain = {ctx.Domain}");
            sb.AppendLine($"topic = {ctx.Topic}");
            sb.AppendLine($"subtopic = {ctx.Subtopic}");
            sb.AppendLine($"language = {ctx.Language}");
            sb.Append($"previous_question = \"{(ctx.LastUserQuestion ?? "").Replace("\"", "'")}\"");
            return sb.ToString();
        }

        /// <summary>
        /// Callback registered as "llmclassifier" with CloudServer.
        /// Updates the semantic conversation context based on the classifier JSON.
        /// 
        /// Semantics:
        /// - If relation == "followup", keep Domain/Topic/Subtopic; update LastUserQuestion.
        /// - Otherwise, update Domain/Topic/Subtopic based on classifier output,
        ///   with special handling so that a later "UnknownGame" does not wipe
        ///   an existing, more specific topic (and preserves domain when sensible).
        /// </summary>
        public static void LLMResponse(string request, string dataSent, string serverResponse)
        {
            try
            {
                Logger.Log("Classifier.LLMResponse: received response from llmclassifier.");

                // Each early exit here leaves the context and the pending question untouched.
                if (string.IsNullOrWhiteSpace(serverResponse))
                {
                    Logger.Log("Classifier.LLMResponse: empty serverResponse.");
                    return;
                }

                // Optionally unwrap the GameAnalysisResponse if someone still sends one
                string jsonCandidate;
                // A body shaped as a GameAnalysisResponse yields its Analysis text. Other JSON
                // deserializes with a null Analysis and falls back to the raw body, as does text
                // that fails to parse. Unlike in RequestClassification, the candidate is not
                // passed through ExtractJson.
                try
                {
                    var gar = JsonConvert.DeserializeObject<GameAnalysisResponse>(serverResponse);
                    jsonCandidate = gar?.Analysis ?? serverResponse;
                }
                catch
                {
                    jsonCandidate = serverResponse;
                }

                ExtendedClassificationResult? result = null;
                try
                {
                    result = JsonConvert.DeserializeObject<ExtendedClassificationResult>(jsonCandidate);
                }
                catch (Exception ex)
                {
                    Logger.Log("Classifier.LLMResponse: failed to parse classification JSON: " + ex.Message);
                    Logger.Log("Classifier.LLMResponse: raw analysis text: " + jsonCandidate);
                }

                if (result == null)
                {
                    Logger.Log("Classifier.LLMResponse: classification result is null; leaving context unchanged.");
                    return;
                }

                lock (_lock)
                {
                    // Only _lastClassification is set here; the debug cache and secondary state
                    // are left alone.
                    _lastClassification = result;

                    // Case is ignored. A result whose JSON omits relation keeps the default
                    // "new_topic" and takes the other branch, as does "unclear". With no pending
                    // question, LastUserQuestion becomes null.
                    if (string.Equals(result.relation, "followup", StringComparison.OrdinalIgnoreCase))
                    {
                        // ------------------------------------------
                        // Follow-up: keep semantic context, update only LastUserQuestion
                        // ------------------------------------------
                        _currentContext.LastUserQuestion = _pendingUserQuestion;
                    }
                    else
                    {
                        // ------------------------------------------
                        // New topic: update domain/topic/subtopic with special-case
                        // handling so "UnknownGame" doesn't wipe a meaningful topic.
                        // ------------------------------------------

                        // Normalize incoming topic to "All Games" if missing/null-like
                        string incomingTopic = NormalizeClassifierTopic(result.topic);

                        bool incomingIsUnknownGame =
                            string.Equals(incomingTopic, "UnknownGame", StringComparison.OrdinalIgnoreCase);

                        // The check ignores case and excludes only empty, "UnknownGame" and
                        // "General", so a previous "All Games" topic counts as specific.
                        bool hadSpecificTopicBefore =
                            !string.IsNullOrEmpty(_currentContext.Topic) &&
                            !string.Equals(_currentContext.Topic, "UnknownGame", StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(_currentContext.Topic, "General", StringComparison.OrdinalIgnoreCase);

                        // Must be computed before Domain is overwritten below; computed afterwards
                        // it would compare the new domain with itself and always be true. A null
                        // incoming domain is compared as "Other".
                        bool domainUnchanged =
                            string.Equals(_currentContext.Domain, result.domain ?? "Other", StringComparison.OrdinalIgnoreCase);

                        // Always update Domain for record keeping
                        _currentContext.Domain = result.domain ?? "Other";

                        // Worked case: context Domain "Game", Topic "Roblox"; result domain
                        // "Game", topic "UnknownGame" gives true, true, true, so Topic stays
                        // "Roblox". If the result domain were "Other", Topic would become
                        // "UnknownGame".
                        bool preserveTopic = incomingIsUnknownGame && hadSpecificTopicBefore && domainUnchanged;

                        if (!preserveTopic)
                        {
                            // Normal path: update Topic
                            _currentContext.Topic = incomingTopic;
                        }
                        else
                        {
                            // Keep the existing more-specific Topic (e.g. "Roblox")
                            // and leave the user in that game context.
                            Logger.Log("Classifier.LLMResponse: Preserving current Topic '" + _currentContext.Topic +
                                       "' instead of overwriting with 'UnknownGame'");
                        }

                        // Subtopic: if we are in "All Games" (after normalization), downgrade to "general"
                        _currentContext.Subtopic = string.Equals(_currentContext.Topic, "All Games", StringComparison.OrdinalIgnoreCase)
                            ? "general"
                            : result.subtopic;

                        // Subtopic above tests the resulting Topic, so a preserved topic still
                        // takes the incoming subtopic. Title, LastUserQuestion and Language are
                        // overwritten even when the topic was preserved.
                        _currentContext.Title = result.title;

                        // Only set LastUserQuestion for non-followup (new topic) questions
                        _currentContext.LastUserQuestion = _pendingUserQuestion;

                        // Language (always update)
                        _currentContext.Language = result.language;
                    }

                    // Clear the pending question either way
                    _pendingUserQuestion = null;
                }

                // Logs the raw result fields, so the topic shown is the model's value before
                // normalization, not the stored one.
                Logger.Log($"Classifier.LLMResponse: relation={result.relation}, domain={result.domain}, topic={result.topic}, subtopic={result.subtopic}, title={result.title}");
            }
            catch (Exception ex)
            {
                // Any exception from the body is logged and not rethrown to the caller of the
                // callback.
                Logger.Log("Classifier.LLMResponse: exception: " + ex.Message);
            }
        }



        // ---------------------------
        // Classification prompt
        // ---------------------------

        private static string BuildClassifierPrompt(
string userQuestion,
bool bIncludeLatestGame,
string? systemPromptFileOverride,
string? fewShotsFileOverride,
ConversationContext? contextOverride)
        {
            // LoadSystemPrompt receives the loaded few-shot text, not a file name, in its
            // fewShotsOverride parameter.
            string fewShots = LoadFewShots(fewShotsFileOverride);
            string systemPrompt = LoadSystemPrompt(
                bIncludeLatestGame,
                userQuestion,
                systemPromptFileOverride,
                fewShots,
                contextOverride);

            // The assembled prompt is trimmed and given one trailing newline; no other text is
            // added.
            var sb = new StringBuilder();
            sb.AppendLine(systemPrompt.Trim());
            return sb.ToString();
        }


        // ---------------------------
        // Helper methods to normalize/validate topic
        // ---------------------------



        private static string NormalizeClassifierTopic(string? topic)
        {
            // Maps missing or null-like topics to "All Games" and trims the rest; for example "
            // Roblox " becomes "Roblox", and "NULL" or "nnull" in any case become "All Games".
            if (string.IsNullOrWhiteSpace(topic))
                return "All Games";

            string t = topic.Trim();

            if (string.Equals(t, "null", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "nnull", StringComparison.OrdinalIgnoreCase))
            {
                return "All Games";
            }

            return t;
        }

        private static string LoadSystemPrompt(
            bool bIncludeLatestGame,
            string userQuestion,
            string? overrideFile,
            string? fewShotsOverride,
            ConversationContext? contextOverride)
        {
            // The template comes from the prompt-file location under the default or override name,
            // and a missing file falls back to the built-in template. Read exceptions are caught
            // neither here nor in RequestClassification.
            string classifierFileName = (overrideFile == null)
                ? PromptFileManager.GetPromptFilePath("ClassifierSystemPrompt.txt")
                : PromptFileManager.GetPromptFilePath(overrideFile);

            string prompt = File.Exists(classifierFileName)
                ? AppFile.ReadAllText(classifierFileName)
                : GetDefaultSystemPrompt();

            var supportedGames = BuildSupportedGamesList();
            // Placeholders are replaced in a fixed order: supported games, current game, last
            // game, previous context, question, then examples. Each Replace changes every
            // occurrence, and a placeholder absent from the template (the built-in one has no
            // {CURRENTGAME}) is skipped.
            prompt = prompt.Replace("{SUPPORTEDGAMES}", supportedGames);

            string currentGame = UIClient.GetCurrentGame() ?? "None";
            // With bIncludeLatestGame false, both game placeholders become a single space, so no
            // game-state values are sent; a null current or last game prints as None.
            string currentGameBlock = prompt.Replace("{CURRENTGAME}", bIncludeLatestGame ? $"Current game = {currentGame}" : " ");

            string lastGame = UIClient.GetLastGamePlayed() ?? "None";
            string lastGameBlock = currentGameBlock.Replace("{LASTGAME}", bIncludeLatestGame ? $"Last game played = {lastGame}" : " ");

            string prevContextStr = BuildPreviousContextString(contextOverride);

            var resultString = lastGameBlock.Replace("{PREVIOUS_CONTEXT}", prevContextStr)
                                       .Replace("{USER_QUESTION}", userQuestion)
                                       .Replace("{EXAMPLES}", fewShotsOverride ?? LoadFewShots(null));

            return resultString;
        }

        private static string LoadFewShots(string? overrideFile)
        {
            // The path is resolved by ProcessUtils, not by PromptFileManager as for the system
            // prompt. A missing file or any read exception falls back to the built-in examples.
            string fewShotsFileName = ProcessUtils.GetFullyQualifiedFileName(overrideFile ?? "ClassifierFewShots.txt", false);
            try
            {
                return File.Exists(fewShotsFileName)
                    ? AppFile.ReadAllText(fewShotsFileName)
                    : GetDefaultFewShots();
            }
            catch
            {
                return GetDefaultFewShots();
            }
        }

        // ---------------------------
        // Default prompts
        // ---------------------------

        private static string GetDefaultSystemPrompt()
        {
            // Built-in template for when the file is missing. It asks only for relation, domain,
            // topic and subtopic, so title, language, supported and search_query stay null unless
            // the model returns them.
            return @"
You are a classification model for a gaming assistant. Your goal is to classify the USER'S NEW QUESTION
relative to the previous conversation context and system knowledge.

Your output MUST be a JSON object:

{
  ""relation"": ""..."",
  ""domain"": ""..."",
  ""topic"": ""..."",
  ""subtopic"": ""...""
}

-----------------------------------------------------
VALID DOMAINS:
- ""Game""
- ""Other""

-----------------------------------------------------
SUPPORTED GAME TITLES:
{SUPPORTEDGAMES}

When domain = ""Game"":
- topic must match EXACTLY one of the supported game titles above,
  OR ""UnknownGame"" if no match.
- subtopic must be one of:
    - ""general""  → gameplay theory or general info
    - ""system""   → computer performance (FPS, CPU/GPU, network)
    - ""stats""    → the user's gameplay stats or analysis

If the user refers to ""my last game"", ""my last match"", ""recent game"", etc.,
you MUST use LastGamePlayed as the topic when domain = ""Game"".

-----------------------------------------------------
SYSTEM STATE:
LastGamePlayed = {LASTGAME}

-----------------------------------------------------
PREVIOUS CONTEXT:
{PREVIOUS_CONTEXT}

-----------------------------------------------------
RELATION LOGIC:
- ""followup"" if the question logically continues the previous topic.
- ""new_topic"" if the question changes topic.
- ""unclear"" if ambiguous (default to new_topic behavior).

-----------------------------------------------------
EXAMPLES:
{EXAMPLES}

-----------------------------------------------------
USER'S NEW QUESTION:
{USER_QUESTION}

-----------------------------------------------------
OUTPUT:
ONLY output the JSON object. NO EXPLANATION.";
        }

        private static string GetDefaultFewShots()
        {
            // Built-in examples for when the few-shot file is missing or unreadable. Each shows a
            // previous-context block in the format BuildPreviousContextString produces, without
            // its language line.
            return @"
Example 1:
Previous context:
domain = Game
topic = Valorant
subtopic = system
previous_question = ""Why am I only getting 45 FPS in Valorant?""

New question:
""What about in Apex, my FPS drops too.""

Expected output:
{
    ""relation"": ""new_topic"",
    ""domain"": ""Game"",
    ""topic"": ""Apex Legends"",
    ""subtopic"": ""system""
}

Example 2:
Previous context:
domain = Game
topic = Fortnite
subtopic = system
previous_question = ""Why does Fortnite stutter when fights start?""

New question:
""Would capping FPS help make frame times more stable?""

Expected output:
{
    ""relation"": ""followup"",
    ""domain"": ""Game"",
    ""topic"": ""Fortnite"",
    ""subtopic"": ""system""
}

Example 3:
Previous context:
domain = Other
topic = General
subtopic = null
previous_question = ""How do I clean dust out of my PC safely?""

New question:
""Why is my FPS so low in Rainbow Six Siege X?""

Expected output:
{
    ""relation"": ""new_topic"",
    ""domain"": ""Game"",
    ""topic"": ""Rainbow Six Siege X"",
    ""subtopic"": ""system""
}";
        }

        /// <summary>
        /// Shape of one classifier answer, with property names matching the lower-case JSON keys
        /// the prompts request. Properties without initializers are null when the JSON omits them,
        /// while relation, domain and topic keep their defaults.
        /// </summary>
        public sealed class ExtendedClassificationResult
        {
            // Semantic middle-tier fields (for learning AI context)
            public string relation { get; set; }= "new_topic";   // "new_topic" | "followup" | "unclear"
            public string domain { get; set; } = ""; // "Game" | "Other" etc
            public string topic { get; set; } = ""; // e.g. "Roblox" (game), "Python" (other)
            public string subtopic { get; set; } // e.g. "general" (game theory), "system" (fps/ping/network), "stats" (performance)

            public string supported { get; set; } // SupportedGames Enum value as string (search_internet)
            public string search_query { get; set; } // query to search on the internet
            public string title { get; set; }
            public string language { get; set; }
        }
        /// <summary>
        /// Running conversation state, with Supported defaulting to the string "false". The
        /// parameterless constructor gives the empty state used by the field initializers and
        /// ResetContext, and serves JSON deserialization in SetCurrentContext.
        /// </summary>
        public sealed class ConversationContext
        {
            public string Domain { get; set; } = ""; // "Game" | "Other" etc
            public string Topic { get; set; } = ""; // e.g. "Roblox" (game), "Python" (other)
            public string Subtopic { get; set; } // e.g. "general" (game theory), "system" (fps/ping/network), "stats" (performance)
            public string Supported { get; set; } = "false"; // SupportedGames Enum value as string (search_internet)
            public string Title { get; set; }
            public string SearchQuery { get; set; } // query to search on the internet
            public string Language { get; set; }
            public string LastUserQuestion { get; set; }

            public ConversationContext() { }
        }
    }
}
