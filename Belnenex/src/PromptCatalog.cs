/*
 * Keeps a JSON-file-backed catalog of prompt folders and matches user queries against stored
 * prompts to recover their domain, topic and subtopic. All data lives in the static _topics list
 * behind one reader-writer lock. Every public method calls EnsureInit first, which loads the file
 * once, or seeds defaults, and fills in missing values. Methods that return folders or prompts
 * return copies, so callers never touch the shared list. Each successful change saves the whole
 * list to disk and pushes it to the UI while still holding the write lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using static Belnenex.Classifier;

namespace Belnenex
{
    /// <summary>
    /// Single entry used by both the server and the UI.
    /// Put Domain / Topic / Subtopic on the prompt, not on the containing topic,
    /// so a folder/topic can hold mixed four-way prompts.
    /// </summary>
    public sealed class PromptEntry
    {
        /// <summary>
        /// A fresh 32-character hex id without dashes is generated on construction. Deserialisation
        /// overwrites it with the stored value, and EnsureInit replaces stored ids that are null or
        /// blank.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string Prompt { get; set; } = string.Empty;
        public string Context { get; set; } = string.Empty;
        public string Game { get; set; } = string.Empty;
        /// <summary>
        /// GetPromptClassification returns Domain, Topic and Subtopic, and it never matches an
        /// entry whose three fields are all blank.
        /// </summary>
        public string Domain { get; set; } = string.Empty;
        public string Topic { get; set; } = string.Empty;
        public string Subtopic { get; set; } = string.Empty;
        public string LocalID { get; set; } = string.Empty;
        /// <summary>
        /// Set at construction, so seeded defaults get a new value each time they are seeded, while
        /// loaded entries keep the stored value.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Stays null until ApplyEdits_NoLock stamps it.
        /// </summary>
        public DateTime? UpdatedUtc { get; set; }
    }

    /// <summary>
    /// Topic is now only a grouping / folder. Domain, Topic, and Subtopic live on PromptEntry.
    /// </summary>
    public sealed class PromptTopic
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// EnsureInit replaces a null list left by deserialisation, so later code iterates it
        /// without null checks.
        /// </summary>
        public List<PromptEntry> Prompts { get; set; } = new List<PromptEntry>();
    }

    public static class PromptCatalog
    {
        /// <summary>
        /// Load and save resolve this name through ProcessUtils.GetFullyQualifiedFileName with the
        /// same flag, so both use the same path.
        /// </summary>
        private const string StorageFile = "PromptCatalog.json";
        /// <summary>
        /// Guards _topics and _initialized. Methods ending in _NoLock expect the caller to already
        /// hold the write lock. The lock is non-recursive by default, which is why each public
        /// method calls EnsureInit before taking the lock itself.
        /// </summary>
        private static readonly ReaderWriterLockSlim _lock = new();
        /// <summary>
        /// Folder names and prompt titles are compared ordinally, ignoring case, so Stats and stats
        /// count as the same name.
        /// </summary>
        private static readonly StringComparer CI = StringComparer.OrdinalIgnoreCase;
        private static List<PromptTopic> _topics = new();
        private static bool _initialized;

        private static void EnsureInit()
        {
            // The unlocked read is a fast path. The flag is checked again under the write lock, so
            // only the first caller loads.
            if (_initialized) return;

            _lock.EnterWriteLock();
            try
            {
                // A thread that waited on the lock while another loaded finds the flag set and
                // returns without loading again.
                if (_initialized) return;

                string file = ProcessUtils.GetFullyQualifiedFileName(StorageFile, true);
                bool loadFailed = false;
                if (File.Exists(file))
                {
                    try
                    {
                        // If the file is unreadable or the JSON is invalid, the catalog falls back
                        // to the defaults below. The stored file is then left as it is at startup.
                        var loaded = JsonConvert.DeserializeObject<List<PromptTopic>>(AppFile.ReadAllText(file));
                        // A file containing JSON null deserialises to null, which keeps the empty
                        // starting list and so leads to seeding below.
                        if (loaded != null) _topics = loaded;
                    }
                    catch (Exception ex)
                    {
                        // fall through to defaults
                        Logger.Log("PromptCatalog.Load: " + ex.Message);
                        loadFailed = true;
                    }
                }

                // A missing or empty catalog is replaced by the built-in defaults; otherwise the
                // stored entries are repaired in place.
                if (_topics == null || _topics.Count == 0)
                {
                    SeedDefaults();
                }
                else
                {
                    foreach (var t in _topics)
                    {
                        if (t.Prompts == null) t.Prompts = new List<PromptEntry>();

                        foreach (var p in t.Prompts)
                        {
                            // Null text fields become empty strings so trimming, normalising and
                            // comparing need no null checks. Game, Domain, Topic and Subtopic are
                            // not repaired and may stay null.
                            if (string.IsNullOrWhiteSpace(p.Id)) p.Id = Guid.NewGuid().ToString("N");
                            p.Title ??= string.Empty;
                            p.Command ??= string.Empty;
                            p.Prompt ??= string.Empty;
                            p.Context ??= string.Empty;
                            p.LocalID ??= string.Empty;
                        }
                    }
                }

                // The flag is set before saving, and a failed save is only logged. Initialisation
                // therefore always completes once per process, and the normalised data is written
                // back on every start whose load did not fail.
                _initialized = true;
                if (!loadFailed) Save_NoLock();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Replaces _topics with three built-in folders. Entries in the first two folders set
        /// Domain and Subtopic but leave Topic empty. Entries in the third set none of the three,
        /// so GetPromptClassification never matches them.
        /// </summary>
        private static void SeedDefaults()
        {
            _topics = new List<PromptTopic>
            {
                new PromptTopic
                {
                    Name = "Game Stats",
                    Prompts = new List<PromptEntry>
                    {
                        new PromptEntry
                        {
                            Title = "Summary of my last match",
                            Command = "game.stats.summary",
                            LocalID = "summary_last_match",
                            Prompt = "Give me a concise table of my latest match.",
                            Context = "GetMatchData",
                            Domain = "Game",
                            Subtopic = "stats",
                        },
                        new PromptEntry
                        {
                            Title = "Summary of my matches",
                            Command = "game.stats.summary",
                            LocalID = "summary__matches",
                            Prompt = "Give me a concise table of my recent matches.",
                            Context = "GetAllMatches",
                            Domain = "Game",
                            Subtopic = "stats",
                        },
                        new PromptEntry
                        {
                            Title = "How have my match Stats Changed over time",
                            Command = "game.stats.trend",
                            LocalID = "trend_change_over_time",
                            Prompt = "Analyze how my match statistics have changed over time (last 30/60/90 days).",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "stats",
                        },
                        new PromptEntry
                        {
                            Title = "How might I improve on this game",
                            Command = "game.stats.coaching",
                            LocalID = "coaching_improve_game",
                            Prompt = "Based on my recent performance, list 3–5 specific recommendations to improve.",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "stats",
                        },
                    },
                },
                new PromptTopic
                {
                    Name = "System Performance",
                    Prompts = new List<PromptEntry>
                    {
                        new PromptEntry
                        {
                            // The first two entries in this folder share their Prompt text, so a
                            // query equal to it matches the first one in list order. Both carry
                            // the same classification.
                            Title = "How is my system performing?",
                            Command = "system.performance.overview",
                            LocalID = "system_performance_overview",
                            Prompt = "How is my system performing?",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "System",
                        },
                        new PromptEntry
                        {
                            Title = "How did my system perform during my game?",
                            Command = "system.performance.overview",
                            LocalID = "system_performance_overview",
                            Prompt = "How is my system performing?",
                            Context = "GameSystemPerformance",
                            Domain = "Game",
                            Subtopic = "System",
                        },
                        new PromptEntry
                        {
                            Title = "What are my current CPU and GPU temperatures?",
                            Command = "system.temperature.check",
                            LocalID = "system_temps",
                            Prompt = "What are my current CPU and GPU temperatures?",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "System",
                        },
                        new PromptEntry
                        {
                            Title = "How much RAM am I using?",
                            Command = "system.memory.usage",
                            LocalID = "system_ram_usage",
                            Prompt = "How much RAM am I using?",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "System",
                        },
                        new PromptEntry
                        {
                            Title = "What's my current FPS in game?",
                            Command = "system.fps.current",
                            LocalID = "system_fps",
                            Prompt = "What's my current FPS in game?",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "System",
                        },
                        new PromptEntry
                        {
                            Title = "Are there any performance bottlenecks?",
                            Command = "system.bottleneck.analysis",
                            LocalID = "system_bottlenecks",
                            Prompt = "Are there any performance bottlenecks?",
                            Context = "",
                            Domain = "Game",
                            Subtopic = "System",
                        },
                    },
                },
                new PromptTopic
                {
                    Name = "Customize my Alienware",
                    Prompts = new List<PromptEntry>
                    {
                        new PromptEntry
                        {
                            Title = "What lighting effects can I apply?",
                            Command = "alienware.lighting.effects",
                            LocalID = "alienware_lighting_effects",
                            Prompt = "What lighting effects can I apply?",
                            Context = "AlienwareUsage",
                        },
                        new PromptEntry
                        {
                            Title = "How do I change my RGB colors?",
                            Command = "alienware.rgb.change",
                            LocalID = "alienware_rgb_colors",
                            Prompt = "How do I change my RGB colors?",
                            Context = "AlienwareUsage",
                        },
                        new PromptEntry
                        {
                            Title = "What fan profiles are available?",
                            Command = "alienware.fan.profiles",
                            LocalID = "alienware_fan_profiles",
                            Prompt = "What fan profiles are available?",
                            Context = "AlienwareUsage",
                        },
                        new PromptEntry
                        {
                            Title = "How do I set up game-specific profiles?",
                            Command = "alienware.profiles.gamespecific",
                            LocalID = "alienware_game_profiles",
                            Prompt = "How do I set up game-specific profiles?",
                            Context = "AlienwareUsage",
                        },
                        new PromptEntry
                        {
                            Title = "Can I sync lighting with my game?",
                            Command = "alienware.lighting.gamesync",
                            LocalID = "alienware_lighting_sync",
                            Prompt = "Can I sync lighting with my game?",
                            Context = "AlienwareUsage",
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Compares the normalised query with each classifiable prompt's normalised Title and
        /// Prompt, in folder and then entry order, and takes the first match. Example: "  What's my
        /// current FPS in game?! " becomes whats my current fps in game, which equals the seeded
        /// title, giving Domain Game, an empty Topic and Subtopic System.
        /// </summary>
        public static bool GetPromptClassification(string query, out ExtendedClassificationResult classification)
        {
            // Assigned before any check, so the out value is never null, even when false is
            // returned.
            classification = new ExtendedClassificationResult();
            if (string.IsNullOrWhiteSpace(query))
                return false;

            bool found = false;

            EnsureInit();

            string normalized = NormalizePromptQuery(query);

            _lock.EnterReadLock();
            try
            {
                foreach (var topic in _topics)
                {
                    foreach (var p in topic.Prompts)
                    {
                        if (string.IsNullOrWhiteSpace(p.Domain) && string.IsNullOrWhiteSpace(p.Topic) && string.IsNullOrWhiteSpace(p.Subtopic))
                            continue;

                        string normalizedTitle = NormalizePromptQuery(p.Title);
                        string normalizedPrompt = NormalizePromptQuery(p.Prompt);
                        if (normalized == normalizedTitle || normalized == normalizedPrompt)
                        {
                            classification.domain = p.Domain ?? "";
                            classification.topic = p.Topic ?? "";
                            classification.subtopic = p.Subtopic;
                            found = true;
                            break;
                        }
                    }

                    if (found)
                        break;
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }

            return found;
        }

        /// <summary>
        /// Trims, lowercases with invariant rules, keeps letters and digits, turns each run of
        /// whitespace into one space, and drops every other character. Example: "Hi,  there - 2!"
        /// becomes hi there 2, since the dropped dash does not reset the space run.
        /// </summary>
        private static string NormalizePromptQuery(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            value = value.Trim().ToLowerInvariant();

            var sb = new System.Text.StringBuilder(value.Length);
            bool previousSpace = false;

            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(c);
                    previousSpace = false;
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (!previousSpace)
                    {
                        sb.Append(' ');
                        previousSpace = true;
                    }
                }
            }

            // A space can still trail when the text ends with whitespace followed by dropped
            // punctuation, as in "ok !" giving "ok ", so a final Trim removes it.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Deep copies of every folder and prompt, so callers may change the result without
        /// affecting the catalog or holding the lock.
        /// </summary>
        public static IReadOnlyList<PromptTopic> GetAll()
        {
            EnsureInit();

            _lock.EnterReadLock();
            try
            {
                return _topics.Select(CloneTopic).ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Names are sorted with current-culture rules ignoring case, which differ from the ordinal
        /// comparer used for lookups.
        /// </summary>
        public static IReadOnlyList<string> GetTopicNames()
        {
            EnsureInit();

            _lock.EnterReadLock();
            try
            {
                return _topics.Select(t => t.Name)
                              .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                              .ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public static PromptTopic GetTopic(string name)
        {
            EnsureInit();

            _lock.EnterReadLock();
            try
            {
                // Takes the first folder whose name matches ignoring case and returns a copy, or
                // null when none matches.
                var t = _topics.FirstOrDefault(x => CI.Equals(x.Name, name));
                return t == null ? null : CloneTopic(t);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns false for a blank name or when a folder of that name already exists ignoring
        /// case. Otherwise it adds an empty folder under the trimmed name, saves and notifies the
        /// UI.
        /// </summary>
        public static bool CreateTopic(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                if (_topics.Any(t => CI.Equals(t.Name, name)))
                    return false;

                _topics.Add(new PromptTopic
                {
                    Name = name.Trim(),
                    Prompts = new List<PromptEntry>(),
                });

                Save_NoLock();
                NotifyUI_NoLock();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public static bool RenameTopic(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return false;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                var topic = _topics.FirstOrDefault(x => CI.Equals(x.Name, oldName));
                if (topic == null)
                    return false;

                // The folder being renamed also takes part in this check, so renaming to a
                // case-only variant such as stats to Stats returns false.
                if (_topics.Any(x => CI.Equals(x.Name, newName)))
                    return false;

                topic.Name = newName.Trim();
                Save_NoLock();
                NotifyUI_NoLock();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public static bool DeleteTopic(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                // Removes every folder matching the name, along with all of its prompts.
                int removed = _topics.RemoveAll(t => CI.Equals(t.Name, name));
                if (removed == 0)
                    return false;

                Save_NoLock();
                NotifyUI_NoLock();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds a prompt to a topic folder.
        /// </summary>
        public static PromptEntry AddPrompt(
            string topicName,
            string title,
            string command,
            string prompt,
            string context = null,
            string localID = null)
        {
            // Returns null for a blank folder name or title, a missing folder, or a title that
            // already exists in that folder ignoring case. On success it returns a copy of the
            // stored entry.
            if (string.IsNullOrWhiteSpace(topicName) || string.IsNullOrWhiteSpace(title))
                return null;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                var topic = _topics.FirstOrDefault(x => CI.Equals(x.Name, topicName));
                if (topic == null)
                    return null;

                if (topic.Prompts.Any(p => CI.Equals(p.Title, title)))
                    return null;

                // Domain, Topic and Subtopic keep their empty defaults here, so a prompt added
                // this way is skipped by GetPromptClassification.
                var p = new PromptEntry
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Title = title.Trim(),
                    Command = command?.Trim() ?? string.Empty,
                    Prompt = prompt?.Trim() ?? string.Empty,
                    Context = (context ?? string.Empty).Trim(),
                    LocalID = (localID ?? string.Empty).Trim(),
                };

                topic.Prompts.Add(p);
                Save_NoLock();
                NotifyUI_NoLock();
                return ClonePrompt(p);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Update a prompt. If moveToTopic is supplied and differs from the current folder,
        /// the prompt is moved, creating the destination folder if needed.
        /// </summary>
        public static bool EditPrompt(
            string id,
            string newTitle = null,
            string newCommand = null,
            string newPrompt = null,
            string newContext = null,
            string newLocalID = null,
            string moveToTopic = null)
        {
            if (string.IsNullOrWhiteSpace(id))
                return false;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                PromptTopic source = null;
                PromptEntry entry = null;

                // Looks up the entry by exact id across all folders and stops at the first folder
                // that holds it.
                foreach (var t in _topics)
                {
                    entry = t.Prompts.FirstOrDefault(p => p.Id == id);
                    if (entry != null)
                    {
                        source = t;
                        break;
                    }
                }

                if (entry == null || source == null)
                    return false;

                // A move needs a non-blank folder name that differs, ignoring case, from the
                // current folder. A missing destination is created under the trimmed name.
                if (!string.IsNullOrWhiteSpace(moveToTopic) && !CI.Equals(moveToTopic, source.Name))
                {
                    var dest = _topics.FirstOrDefault(x => CI.Equals(x.Name, moveToTopic));
                    if (dest == null)
                    {
                        dest = new PromptTopic { Name = moveToTopic.Trim(), Prompts = new List<PromptEntry>() };
                    }

                    // An existing destination is already in the list, so only a newly built folder
                    // is appended, at the end.
                    if (!_topics.Contains(dest))
                        _topics.Add(dest);

                    // The entry is removed from its source, and an edited copy with the same id
                    // and creation time is appended at the end of the destination. The source
                    // folder stays in the list even if it is now empty.
                    source.Prompts.RemoveAll(p => p.Id == id);

                    var updated = ClonePrompt(entry);
                    ApplyEdits_NoLock(updated, newTitle, newCommand, newPrompt, newContext, newLocalID);
                    dest.Prompts.Add(updated);
                }
                else
                {
                    // Without a move, the entry is edited in place and keeps its position.
                    ApplyEdits_NoLock(entry, newTitle, newCommand, newPrompt, newContext, newLocalID);
                }

                Save_NoLock();
                NotifyUI_NoLock();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public static bool DeletePromptById(string topicName, string id)
        {
            if (string.IsNullOrWhiteSpace(topicName) || string.IsNullOrWhiteSpace(id))
                return false;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                var topic = _topics.FirstOrDefault(x => CI.Equals(x.Name, topicName));
                if (topic == null)
                    return false;

                // Ids match exactly and case-sensitively, unlike folder names and titles.
                int removed = topic.Prompts.RemoveAll(p => p.Id == id);
                if (removed == 0)
                    return false;

                Save_NoLock();
                NotifyUI_NoLock();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public static bool DeletePromptByTitle(string topicName, string title)
        {
            if (string.IsNullOrWhiteSpace(topicName) || string.IsNullOrWhiteSpace(title))
                return false;

            EnsureInit();

            _lock.EnterWriteLock();
            try
            {
                var topic = _topics.FirstOrDefault(x => CI.Equals(x.Name, topicName));
                if (topic == null)
                    return false;

                // Removes every prompt in the folder whose title matches ignoring case.
                int removed = topic.Prompts.RemoveAll(p => CI.Equals(p.Title, title));
                if (removed == 0)
                    return false;

                Save_NoLock();
                NotifyUI_NoLock();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// A blank newTitle leaves the title unchanged. Every other field changes whenever a
        /// non-null value is passed, so an empty string clears it. UpdatedUtc is stamped on every
        /// call, even when no field changed.
        /// </summary>
        private static void ApplyEdits_NoLock(
            PromptEntry p,
            string newTitle,
            string newCommand,
            string newPrompt,
            string newContext,
            string newLocalID)
        {
            if (!string.IsNullOrWhiteSpace(newTitle))
                p.Title = newTitle.Trim();

            if (newCommand != null)
                p.Command = newCommand.Trim();

            if (newPrompt != null)
                p.Prompt = newPrompt.Trim();

            if (newContext != null)
                p.Context = newContext.Trim();

            if (newLocalID != null)
                p.LocalID = newLocalID.Trim();

            p.UpdatedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Writes the whole catalog as indented JSON after creating the parent folder. Failures are
        /// only logged, so callers still report success when the file was not written.
        /// </summary>
        private static void Save_NoLock()
        {
            try
            {
                string file = ProcessUtils.GetFullyQualifiedFileName(StorageFile, true);
                new FileInfo(file).Directory?.Create();

                string json = JsonConvert.SerializeObject(_topics, Formatting.Indented);
                AppFile.WriteAllText(file, json);
            }
            catch (Exception ex)
            {
                Logger.Log("PromptCatalog.Save: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the full catalog to the UI under the PromptTopics command. It runs under the
        /// caller's write lock, so the list sent matches what was just saved.
        /// </summary>
        private static void NotifyUI_NoLock()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_topics, Formatting.Indented);
                UIClient.SendCommandToClientAsync("PromptTopics", json, true);
            }
            catch (Exception ex)
            {
                Logger.Log("PromptCatalog.NotifyUI: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a new folder holding a new list of copied prompts, so the result shares no
        /// references with _topics.
        /// </summary>
        private static PromptTopic CloneTopic(PromptTopic t)
        {
            return new PromptTopic
            {
                Name = t.Name,
                Prompts = t.Prompts.Select(ClonePrompt).ToList(),
            };
        }

        /// <summary>
        /// Copies every property, including Id and both timestamps. Used both for read results and
        /// when moving a prompt between folders.
        /// </summary>
        private static PromptEntry ClonePrompt(PromptEntry p)
        {
            return new PromptEntry
            {
                Id = p.Id,
                Title = p.Title,
                Command = p.Command,
                Prompt = p.Prompt,
                Context = p.Context,
                Game = p.Game,
                Domain = p.Domain,
                Topic = p.Topic,
                Subtopic = p.Subtopic,
                LocalID = p.LocalID,
                CreatedUtc = p.CreatedUtc,
                UpdatedUtc = p.UpdatedUtc,
            };
        }
    }
}
