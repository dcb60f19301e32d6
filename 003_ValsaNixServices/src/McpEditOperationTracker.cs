/*
 * Keeps one in-memory entry per edit operation, keyed by its GUID in 32-digit N form, and allows
 * only one entry at a time to be queued, running or of unknown outcome. A caller registers with
 * Begin, moves the entry forward with TryStart, then ends it with Complete, Fail or Timeout. Get,
 * and a repeated Begin with the same id, return snapshots instead of the entry itself. Every
 * access goes through one lock, and this class never removes entries.
 */
namespace ValsaNix.Services;
/// <summary>
/// 한컴 UI와 문서를 바꾸는 MCP 연산을 한 번에 하나로 관리한다.
/// 
/// 대기·실행 중이거나 결과를 모르는 연산이 있으면 다음 편집을 받지 않는다.
/// 같은 operationId로 다시 오면 기존 연산의 상태를 돌려준다.
/// </summary>
internal sealed class McpEditOperationTracker
{
    /// <summary>
    /// Immutable copy of an entry, so callers never hold the mutable Entry; OutcomeUnknown is true
    /// only in the unknown state.
    /// </summary>
    internal sealed record Receipt(string OperationId, int DocumentId, string Kind, string State,
        bool OutcomeUnknown, bool? Executed, string? Error);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    internal (Receipt Receipt, bool Started) Begin(string? requestedId, int documentId, string kind, string fingerprint)
    {
        string id;
        // Any accepted GUID spelling is normalized to N form, so braced and hyphenated forms of
        // the same GUID map to one key.
        if (requestedId is null) id = Guid.NewGuid().ToString("N");
        else if (Guid.TryParse(requestedId, out var guid)) id = guid.ToString("N");
        else throw new ArgumentException("operationId must be a GUID");
        lock (_gate)
        {
            // A retry with the same id must match the document, kind and fingerprint. A match
            // returns the current state with Started false and skips the single-edit check, so
            // resubmitting lets a caller poll its own running operation.
            if (_entries.TryGetValue(id, out var found))
            {
                if (found.DocumentId != documentId || found.Kind != kind || found.Fingerprint != fingerprint)
                    throw new InvalidOperationException("operationId already belongs to a different edit");
                return (found.Snapshot(), false);
            }
            // Only new operations are blocked; the check runs inside the lock so that two
            // concurrent Begin calls cannot both pass it.
            AssertCanEditCore();
            var entry = new Entry { Id = id, DocumentId = documentId, Kind = kind, Fingerprint = fingerprint };
            _entries.Add(id, entry);
            return (entry.Snapshot(), true);
        }
    }

    internal void AssertCanEdit()
    {
        lock (_gate) AssertCanEditCore();
    }

    private void AssertCanEditCore()
    {
        // Completed, failed and interrupted entries do not block, but unknown does, and it keeps
        // blocking until Complete or Fail overwrites it.
        var active = _entries.Values.FirstOrDefault(e => e.State is "queued" or "running" or "unknown");
        if (active is not null)
            throw new InvalidOperationException($"Hancom edit operation {active.Id} is {active.State}; poll edit_operation before another edit");
    }

    internal Receipt Get(string operationId)
    {
        lock (_gate)
        {
            // A non-GUID id and an unregistered GUID both report the same not-found error.
            if (!Guid.TryParse(operationId, out var guid) || !_entries.TryGetValue(guid.ToString("N"), out var e))
                throw new InvalidOperationException("Edit operation not found");
            return e.Snapshot();
        }
    }

    internal bool TryStart(string id)
    {
        lock (_gate)
        {
            // The id must be the normalized one from the receipt; any other id makes the indexer
            // throw KeyNotFoundException.
            var e = _entries[id];
            // Returns false once the entry has started or Timeout has interrupted it, so a late
            // worker does not run it.
            if (e.State != "queued") return false;
            e.State = "running";
            return true;
        }
    }

    internal void Complete(string id, bool executed)
    {
        // Sets the state whatever it was before, which also resolves an unknown entry.
        lock (_gate) { _entries[id].State = "completed"; _entries[id].Executed = executed; }
    }

    internal void Fail(string id, Exception error)
    {
        lock (_gate) { var e = _entries[id]; e.State = "failed"; e.Error = error.Message; }
    }

    internal Receipt Timeout(string id)
    {
        lock (_gate)
        {
            var e = _entries[id];
            // Completed or failed entries stay unchanged, and the snapshot reports whichever state
            // remains.
            if (e.State == "queued") e.State = "interrupted";   // 시작 전: Hancom 부작용 없음
            else if (e.State == "running") e.State = "unknown"; // 시작된 잡: 결과를 알 수 없음
            return e.Snapshot();
        }
    }

    private sealed class Entry
    {
        public required string Id;
        public required int DocumentId;
        public required string Kind;
        public required string Fingerprint;
        public string State = "queued";
        public bool? Executed;
        public string? Error;
        public Receipt Snapshot() => new(Id, DocumentId, Kind, State, State == "unknown", Executed, Error);
    }
}
