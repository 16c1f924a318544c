using System;
using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Core.Batch;

/// <summary>
/// The refs a batch document creates, plus the refs it reuses: process-wide, because a later document must resolve the refs an earlier one made, and the object's guid is what is stored. Keyed by document id.
/// A ref is a shortcut: a guid prefix or an object name works as well.
/// </summary>
public static class BatchRefRegistry
{
    private static readonly object _lock = new object();
    private static readonly Dictionary<Guid, Dictionary<string, Guid>> _refs = new Dictionary<Guid, Dictionary<string, Guid>>();

    /// <summary>The object behind a ref, if the ref is known for this document.</summary>
    public static bool TryGet(Guid documentId, string name, out Guid objectId)
    {
        lock (_lock)
        {
            objectId = Guid.Empty;
            return _refs.TryGetValue(documentId, out var forDoc) && forDoc.TryGetValue(name, out objectId);
        }
    }

    public static void Set(Guid documentId, string name, Guid objectId)
    {
        lock (_lock)
        {
            if (!_refs.TryGetValue(documentId, out var forDoc)) _refs[documentId] = forDoc = new Dictionary<string, Guid>(StringComparer.Ordinal);
            forDoc[name] = objectId;
        }
    }

    /// <summary>All refs of a document, for the batch report.</summary>
    public static List<KeyValuePair<string, Guid>> All(Guid documentId)
    {
        lock (_lock) return _refs.TryGetValue(documentId, out var forDoc) ? forDoc.ToList() : new List<KeyValuePair<string, Guid>>();
    }

    /// <summary>Forgets all refs of a document.</summary>
    public static void Clear(Guid documentId)
    {
        lock (_lock) _refs.Remove(documentId);
    }
}
