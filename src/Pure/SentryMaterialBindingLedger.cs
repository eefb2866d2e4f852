using System;
using System.Collections.Generic;

namespace JalvaTor.SentrySkinCompat.Pure
{
    /// <summary>
    /// Last Unity material identity and selected GUID observed for each
    /// renderer, keyed by renderer identity. No UnityEngine object is
    /// dereferenced by this ledger, and it has no internal lock: the
    /// caller serializes every access.
    /// </summary>
    public sealed class SentryMaterialBindingLedger
    {
        public const int Capacity = 256;

        private readonly Dictionary<int, Entry> _entries =
            new Dictionary<int, Entry>();

        private readonly Queue<int> _order = new Queue<int>();

        public int Count => _entries.Count;

        public bool NeedsRebind(int rendererId, int materialId, string? groupGuid)
        {
            // Zero ids are treated as unidentified, so they always report a rebind.
            if (rendererId == 0 || materialId == 0)
            {
                return true;
            }

            if (!_entries.TryGetValue(rendererId, out Entry entry))
            {
                return true;
            }

            if (entry.MaterialId != materialId)
            {
                return true;
            }

            // A null group is stored and compared as empty, so null and "" count as the same
            // selection.
            return !string.Equals(entry.GroupGuid, groupGuid ?? string.Empty, StringComparison.Ordinal);
        }

        public bool Record(int rendererId, int materialId, string? groupGuid)
        {
            if (rendererId == 0)
            {
                return false;
            }

            // True when an entry for the renderer already existed and is overwritten. False for a
            // newly tracked renderer.
            bool existed = _entries.ContainsKey(rendererId);
            _entries[rendererId] = new Entry(materialId, groupGuid ?? string.Empty);
            // Only a new renderer joins the eviction order. An overwrite keeps its original place,
            // so eviction follows first recording, not latest use.
            if (!existed)
            {
                _order.Enqueue(rendererId);
                Trim();
            }

            return existed;
        }

        public bool TryGet(int rendererId, out int materialId, out string groupGuid)
        {
            materialId = 0;
            groupGuid = string.Empty;
            if (!_entries.TryGetValue(rendererId, out Entry entry))
            {
                return false;
            }

            materialId = entry.MaterialId;
            groupGuid = entry.GroupGuid;
            return true;
        }

        public bool Forget(int rendererId)
        {
            // The id also leaves the eviction order, so a later Record queues it once, afresh.
            if (!_entries.Remove(rendererId))
            {
                return false;
            }
            int[] keep = _order.ToArray();
            _order.Clear();
            foreach (int id in keep)
            {
                if (id != rendererId)
                {
                    _order.Enqueue(id);
                }
            }
            return true;
        }

        public void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }

        private void Trim()
        {
            // Forget takes its id out of the order queue, so the queue holds each tracked renderer
            // once. The 257th distinct renderer evicts the one recorded earliest.
            while (_entries.Count > Capacity && _order.Count > 0)
            {
                int oldest = _order.Dequeue();
                if (_entries.ContainsKey(oldest))
                {
                    _entries.Remove(oldest);
                }
            }
        }

        public readonly struct Entry
        {
            public Entry(int materialId, string groupGuid)
            {
                MaterialId = materialId;
                GroupGuid = groupGuid;
            }

            public int MaterialId { get; }

            public string GroupGuid { get; }
        }
    }
}
