/*
 * Keeps chat conversations in memory, each as a bounded queue of question/answer records, and
 * provides a thread-safe registry over them. Conversation holds one thread's queries, drops the
 * oldest once a cap is passed, and derives a short Description from the first answer.
 * Conversations keeps two static, case-insensitive maps, from id to conversation and from name to
 * id, guarded by one static reader/writer lock. Mutating registry methods take the write lock,
 * resolve an id or name, change the conversation, then call Save while still holding the lock. The
 * two maps are updated together so that a name points at a live id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Belnenex;

namespace Belnenex;

/// <summary>
/// A single thread of queries with its own cap; its methods take no locks, and Conversations calls
/// them while holding its own lock.
/// </summary>
public sealed class Conversation
{
    /// <summary>
    /// Builds a fresh read-only copy of the queue on every read, so callers get a snapshot that
    /// later additions or trims do not change.
    /// </summary>
    [JsonInclude]
    public IReadOnlyList<Query> Queries => _queries.ToList().AsReadOnly();
    // Required fields
    public string Id { get; init; } = Guid.NewGuid().ToString("n");
    public string Name { get; private set; }
    public string Description { get; private set; }
    /// <summary>
    /// Every assignment shown formats this as "yyyy-MM-dd HH:mm:ss" in UTC; after deserialization
    /// it holds the last loaded query's time, and it stays null when no queries are supplied.
    /// </summary>
    public string TimeStamp { get; set; }

    // Tunables
    public int MaxQueries { get; private set; } = 200;

    // Context settings
    // A free text field for any context settings, persona settings, or other notes
    public string Context { get; private set; } = string.Empty;
    public bool Pinned { get; private set; }

    // Stored as a LinkedList for O(1) head/tail ops (enqueue/dequeue)
    private readonly LinkedList<Query> _queries = new();

    // Deserialization ctor
    [JsonConstructor]
    public Conversation(string id, string name, int maxQueries, string context, IReadOnlyList<Query> queries = null, bool pinned = false)
    {
        // A blank id gets a new 32-digit hex GUID; the name fallback below then uses its first six
        // characters after "Conversation-".
        Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("n") : id;
        Name = string.IsNullOrWhiteSpace(name) ? "Conversation-" + Id.Substring(0, 6) : name.Trim();
        // Non-positive caps fall back to 200 here, whereas the other constructor and SetMaxQueries
        // clamp them up to 1.
        MaxQueries = maxQueries > 0 ? maxQueries : 200;
        Context = context ?? string.Empty;
        Pinned = pinned;
        Description = "";
        if (queries is not null)
        {
            int index = 0;
            foreach (var q in queries)
            {
                index++;
                // Description comes only from the first supplied query, cut to 200 characters plus
                // "..." when longer; trimming runs after the loop, so this query may be dropped
                // while its Description remains.
                if (index == 1)
                {
                    Description = q.Answer.Length <= 200 ? q.Answer : q.Answer.Substring(0, 200) + "...";
                }
                _queries.AddLast(q);
                TimeStamp = q.Timestamp.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // With MaxQueries 3 and five loaded queries, the two oldest are removed from the head,
            // leaving the last three.
            TrimIfNeeded();
        }
    }

    public Conversation(string name, string context, int maxQueries = 200)
    {
        Name = string.IsNullOrWhiteSpace(name) ? "Conversation-" + Id.Substring(0, 6) : name.Trim();
        Context = context ?? string.Empty;
        // A cap of 0 or -5 becomes 1, so the queue keeps at least the newest query.
        MaxQueries = Math.Max(1, maxQueries);
        Pinned = false;
        Description = "";
        TimeStamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public void Rename(string newName)
    {
        Name = string.IsNullOrWhiteSpace(newName) ? Name : newName.Trim();
    }

    public void UpdateContext(string newContext)
    {
        Context = newContext ?? string.Empty;
    }

    public void SetMaxQueries(int max)
    {
        MaxQueries = Math.Max(1, max);
        TrimIfNeeded();
    }

    public void SetPinned(bool value)
    {
        Pinned = value;
    }

    public void AddQuery(Query q)
    {
        if (_queries.Count == 0)
        {
            // Only the first answer sets Description, cut at 50 characters: an 80-character answer
            // becomes its first 50 characters plus "...", 53 in all.
            Description = q.Answer.Length <= 50 ? q.Answer : q.Answer.Substring(0, 50) + "...";
        }
        // Query is a record, so "with" makes a copy; a default timestamp is replaced by the
        // current UTC time before queuing, then the trim drops the oldest entries over the cap.
        _queries.AddLast(q with { Timestamp = q.Timestamp == default ? DateTimeOffset.UtcNow : q.Timestamp });
        TrimIfNeeded();
    }

    /// <summary>
    /// Returns false when there are no queries, or when a non-blank question differs from the last
    /// query's question by exact, case-sensitive comparison; a blank question skips the check.
    /// </summary>
    public bool UpdateLastAnswer(string newAnswer, string question = null)
    {
        if (_queries.Count == 0) return false;
        var last = _queries.Last?.Value;
        if (last is null) return false;

        if (!string.IsNullOrWhiteSpace(question) &&
            !string.Equals(last.Question, question, StringComparison.Ordinal))
        {
            // Keep semantics: only update if the last query's question matches
            return false;
        }

        // The record is copied with the new answer and a fresh timestamp, then swapped in for the
        // tail node so the queue order is unchanged.
        var updated = last with { Answer = newAnswer, Timestamp = DateTimeOffset.UtcNow };

        // Replace the tail in-place
        _queries.RemoveLast();
        _queries.AddLast(updated);

        // Description reflects the answer when it is the only query
        if (_queries.Count == 1)
        {
            // Description is refreshed only when this is the sole query; with more queries it
            // keeps the text from the first answer.
            Description = newAnswer.Length <= 50 ? newAnswer : newAnswer.Substring(0, 50) + "...";
        }
        return true;
    }

    public string GetLastQuestion() => _queries.Last?.Value?.Question;

    public IReadOnlyList<Query> GetAll() => _queries.ToList().AsReadOnly();

    /// <summary>
    /// A blank term yields an empty list; otherwise a query matches when its question, contextual
    /// question or answer contains the term ignoring case, e.g. "PORT" matches "port 8080".
    /// </summary>
    public IReadOnlyList<Query> Search(string term)
    {
        if (string.IsNullOrWhiteSpace(term)) return Array.Empty<Query>();
        return _queries.Where(q =>
                Contains(q.Question, term) ||
                Contains(q.QuestionWithContext, term) ||
                Contains(q.Answer, term))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Removes from the head, which holds the oldest entries because new queries are appended at
    /// the tail.
    /// </summary>
    private void TrimIfNeeded()
    {
        while (_queries.Count > MaxQueries)
            _queries.RemoveFirst();
    }

    /// <summary>
    /// Null or empty text never matches; the comparison is ordinal and case-insensitive.
    /// </summary>
    internal static bool Contains(string s, string needle) =>
        !string.IsNullOrEmpty(s) && s.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// Registry of conversations addressed by id or by name; all of its state is static, so separate
/// instances see and change the same conversations.
/// </summary>
public sealed class Conversations
{
    // Memory-only mode: completely bypasses disk persistence (for testing)
    private const bool MemoryOnly = true;

    /// <summary>
    /// Both maps ignore case, so "Chat" and "chat" are the same name, and ids match regardless of
    /// casing.
    /// </summary>
    private static readonly Dictionary<string, Conversation> _byId = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> _nameToId = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ReaderWriterLockSlim _lock = new();
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        IncludeFields = false
    };

    // For JSON top-level; we serialize a list of conversations.
    private sealed class StoreDto
    {
        public List<Conversation> Conversations { get; set; }
    }

    private readonly string _storePath;

    public Conversations(string storageFilePath = null)
    {
        // A blank path falls back to the result of ProcessUtils.GetFullyQualifiedFileName for
        // "conversations.json"; the constructor then calls Load.
        _storePath = string.IsNullOrWhiteSpace(storageFilePath)
            ? ProcessUtils.GetFullyQualifiedFileName("conversations.json", true)
            : storageFilePath;
        Load();
    }

    // ---- Cross-thread lookup helper ----
    public bool TryResolveId(string idOrName, out string id)
    {
        id = null;
        if (string.IsNullOrWhiteSpace(idOrName)) return false;

        _lock.EnterReadLock();
        try
        {
            // An exact id is tried before a name; on an id hit the caller's own spelling is
            // returned, which may differ in case from the stored id.
            if (_byId.ContainsKey(idOrName)) { id = idOrName; return true; }
            if (_nameToId.TryGetValue(idOrName, out var found)) { id = found; return true; }
            return false;
        }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>
    /// Same lookup without locking, for callers that already hold the write lock; the lock uses the
    /// default no-recursion policy, so entering the read lock from inside the write lock would
    /// throw.
    /// </summary>
    private bool TryResolveIdNoLock(string idOrName, out string id)
    {
        id = null;
        if (string.IsNullOrWhiteSpace(idOrName)) return false;

        if (_byId.ContainsKey(idOrName)) { id = idOrName; return true; }
        if (_nameToId.TryGetValue(idOrName, out var found)) { id = found; return true; }
        return false;
    }

    // ---- Capacity & eviction policy ----
    // Last activity = timestamp of the LAST query (fallback to epoch)
    private static DateTimeOffset GetLastUpdated(Conversation c)
    {
        var qs = c.Queries;
        // A conversation with no queries counts as MinValue and is therefore evicted before any
        // conversation with history.
        return (qs?.Count > 0) ? qs[qs.Count - 1].Timestamp : DateTimeOffset.MinValue;
    }

    private void EvictIfAtCapacity()
    {
        // Capacity is 30: once 30 conversations exist, creating another first removes one.
        if (_byId.Count < 30) return;

        // Prefer non-pinned; if all are pinned, fall back to all
        var candidates = _byId.Values.Where(c => !c.Pinned);
        // Pinned conversations are spared while any unpinned one exists: with 29 pinned and 1
        // unpinned, the unpinned one is removed regardless of age.
        if (!candidates.Any()) candidates = _byId.Values;

        // The victim is the candidate whose last query is oldest; ties keep dictionary enumeration
        // order because OrderBy is stable.
        var victim = candidates
            .OrderBy(c => GetLastUpdated(c)) // oldest first
            .FirstOrDefault();

        if (victim is not null)
        {
            _byId.Remove(victim.Id);
            _nameToId.Remove(victim.Name);
        }
    }

    public Conversation GetOrCreate(string name, string context = "", int maxQueries = 200)
    {
        Conversation conv = null;
        // The upgradeable read lock lets the existence check run alongside plain readers, while
        // only one upgradeable holder is admitted at a time, so this check and the creation below
        // are not interleaved with another GetOrCreate.
        _lock.EnterUpgradeableReadLock();
        try
        {
            // Does exist?
            if (_nameToId.TryGetValue(name, out var id) && _byId.TryGetValue(id, out conv))
            {
                Logger.Log("GetOrCreate: Conversation with name '" + name + "' already exists. Returning existing conversation.");
                return conv;
            }

            _lock.EnterWriteLock();
            try
            {
                // Make room
                EvictIfAtCapacity();

                // Create
                conv = new Conversation(name, context, maxQueries);

                // Register
                _byId[conv.Id] = conv;
                // The name key is the conversation's trimmed name, or its generated fallback when
                // the given name was blank.
                _nameToId[conv.Name] = conv.Id;

                Save();

                Logger.Log($"GetOrCreate: Created new conversation with name '{name}' with context '{context}'.");
                return conv;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
        finally
        {
            _lock.ExitUpgradeableReadLock();
        }
    }

    public string GenerateUniqueName(string baseName)
    {
        // Reads the name map without taking a lock of its own; Rename calls it under the write
        // lock. A blank base becomes "Conversation", and names compare without case, so if "Chat"
        // and "Chat (2)" are taken, the result is "Chat (3)".
        baseName = string.IsNullOrWhiteSpace(baseName) ? "Conversation" : baseName.Trim();

        if (!_nameToId.ContainsKey(baseName))
            return baseName;

        int i = 2;
        string candidate;
        do
        {
            candidate = $"{baseName} ({i})";
            i++;
        } while (_nameToId.ContainsKey(candidate));

        return candidate;
    }

    public Conversation GetById(string id)
    {
        _lock.EnterReadLock();
        try
        {
            return _byId.TryGetValue(id, out var c) ? c : null;
        }
        catch
        {
        }
        finally
        {
            _lock.ExitReadLock();
        }

        return null;
    }

    public IReadOnlyList<Conversation> ListAll()
    {
        IReadOnlyList<Conversation> result = null;
        _lock.EnterReadLock();
        try
        {
            // Pinned conversations come first because true sorts above false in descending order,
            // then names follow in case-insensitive order.
            result = _byId.Values
                .OrderByDescending(c => c.Pinned)
                .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .AsReadOnly();
        }
        catch
        {
            Logger.Log("ListAll: Exception listing conversations.");
        }
        _lock.ExitReadLock();
        return result;
    }

    public Conversation GetByName(string name)
    {
        Conversation conv = null;
        _lock.EnterReadLock();

        try
        {
            // Both lookups must succeed; a name whose id is missing from the id map yields null.
            conv = _nameToId.TryGetValue(name, out var id) && _byId.TryGetValue(id, out var c) ? c : null;
        }
        catch
        {
            Logger.Log("GetByName: Exception getting conversation by name: " + name);
        }

        _lock.ExitReadLock();
        return conv;
    }

    public Conversation GetByID(string ID)
    {
        Conversation conv = null;
        _lock.EnterReadLock();

        try
        {
            conv = _byId.TryGetValue(ID, out var c) ? c : null;
        }
        catch
        {
            Logger.Log("GetByID: Exception getting conversation by ID: " + ID);
        }
        _lock.ExitReadLock();
        return conv;
    }

    public void SetMax(string id, int max)
    {
        _lock.EnterWriteLock();
        try
        {
            // An unknown id is ignored; lowering the cap trims the oldest queries at once.
            if (_byId.TryGetValue(id, out var c))
            {
                c.SetMaxQueries(max);
                Save();
            }
        }
        finally { _lock.ExitWriteLock(); }
    }

    public void SetPinned(string idOrName, bool pinned)
    {
        _lock.EnterWriteLock();
        try
        {
            // Accepts either an id or a name; unknown values return without change, and the
            // finally block still releases the lock.
            if (!TryResolveIdNoLock(idOrName, out var id) || id is null) return;
            if (_byId.TryGetValue(id, out var c))
            {
                c.SetPinned(pinned);
                Save();
            }
        }
        finally { _lock.ExitWriteLock(); }
    }

    public void Pin(string idOrName) => SetPinned(idOrName, true);
    public void Unpin(string idOrName) => SetPinned(idOrName, false);

    public bool Delete(string idOrName)
    {
        bool result = false;
        _lock.EnterWriteLock();
        try
        {
            if (!TryResolveIdNoLock(idOrName, out var id) || id is null) return false;
            if (!_byId.TryGetValue(id, out var conv)) return false;

            // Both map entries are removed together; any exception is logged and reported as
            // false.
            _byId.Remove(id);
            _nameToId.Remove(conv.Name);
            Save();
            result = true;
        }
        catch
        {
            Logger.Log("Delete: Exception deleting conversation: " + idOrName);
        }
        finally
        {
            _lock.ExitWriteLock();
        }
        return result;
    }

    public void Rename(string idOrName, string newName)
    {
        // Blank names return before any lock is taken, so a rename can never empty a name.
        if (string.IsNullOrWhiteSpace(newName)) return;

        _lock.EnterWriteLock();
        try
        {
            if (!TryResolveIdNoLock(idOrName, out var id) || id is null) return;
            if (!_byId.TryGetValue(id, out var conv)) return;

            // The old name's entry is removed before the rename and the new one is added after it.
            // If the new name already belongs to another thread, a numbered name such as
            // "Chat (2)" is taken instead.
            if (_nameToId.TryGetValue(newName.Trim(), out var existingId) &&
                !string.Equals(existingId, conv.Id, StringComparison.OrdinalIgnoreCase)) newName = GenerateUniqueName(newName);
            _nameToId.Remove(conv.Name);
            conv.Rename(newName.Trim());
            _nameToId[conv.Name] = conv.Id;
            Save();
        }
        finally { _lock.ExitWriteLock(); }
    }

    // ---- Context ----
    public void UpdateContext(string idOrName, string newContext)
    {
        _lock.EnterWriteLock();
        try
        {
            if (!TryResolveIdNoLock(idOrName, out var id) || id is null) return;
            if (!_byId.TryGetValue(id, out var conv)) return;

            conv.UpdateContext(newContext);
            Save();
        }
        finally { _lock.ExitWriteLock(); }
    }

    // ---- Queries ----
    public void AddQuery(string conversationId, string question, string questionWithContext, string answer, string followup)
    {
        _lock.EnterWriteLock();
        try
        {
            // An unknown id throws KeyNotFoundException here, whereas UpdateLastAnswer and the
            // read methods report a miss with false or an empty result.
            if (!_byId.TryGetValue(conversationId, out var conv))
                throw new KeyNotFoundException("Conversation not found: " + conversationId);

            conv.AddQuery(new Query(question, questionWithContext, answer, followup, DateTimeOffset.UtcNow));
            conv.TimeStamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            Save();
        }
        finally { _lock.ExitWriteLock(); }
    }

    public bool UpdateLastAnswer(string conversationId, string newAnswer, string question = null)
    {
        _lock.EnterWriteLock();
        try
        {
            if (!_byId.TryGetValue(conversationId, out var conv))
                return false;

            // A false result from the conversation, meaning no queries or a mismatched question,
            // leaves TimeStamp unchanged and skips Save.
            bool updated = conv.UpdateLastAnswer(newAnswer, question);
            if (!updated) return false;

            conv.TimeStamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            Save();
            return true;
        }
        finally { _lock.ExitWriteLock(); }
    }

    // Returns all queries in the specified conversation (empty if not found)
    public IReadOnlyList<Query> GetAllQueries(string conversationId)
    {
        // Starts empty, so an unknown id returns an empty list rather than null.
        IReadOnlyList<Query> result = Array.Empty<Query>();
        _lock.EnterReadLock();
        try
        {
            if (_byId.TryGetValue(conversationId, out var conv))
                result = conv.GetAll();
        }
        catch
        {
            Logger.Log("GetAllQueries: Exception getting all queries for conversation: " + conversationId);
        }
        _lock.ExitReadLock();
        return result;
    }

    // ---- Search ----
    public IReadOnlyList<Query> SearchInConversation(string conversationId, string term)
    {
        _lock.EnterReadLock();
        try
        {
            if (!_byId.TryGetValue(conversationId, out var conv)) return Array.Empty<Query>();
            return conv.Search(term);
        }
        finally { _lock.ExitReadLock(); }
    }

    public IReadOnlyList<(Conversation conversation, Query convoquery)> SearchAll(string term)
    {
        var results = new List<(Conversation, Query)>();
        // A blank term returns before the lock is taken; each match is paired with its
        // conversation, in dictionary enumeration order.
        if (string.IsNullOrWhiteSpace(term)) return results;

        _lock.EnterReadLock();
        try
        {
            foreach (var conv in _byId.Values)
            {
                results.AddRange(conv.Search(term).Select(q => (conv, q)));
            }
        }
        catch
        {
            Logger.Log("SearchAll: Exception searching all conversations for term: " + term);
        }
        _lock.ExitReadLock();

        return results;
    }

    private void Load() { return; }

    private void Save() { return; }

}
