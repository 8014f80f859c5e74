/*
 * Keeps two separate caches of byte data keyed by integer id. The first is a fixed array of slots
 * with block-size buffers. Store fills it and TryLoadSlot reads it back, with
 * least-recently-accessed eviction and an id-to-slot map, all guarded by syncRoot. The second maps
 * ids to weak references of variable-length entries under weakLock. A small circular array of
 * strong references keeps recently stored or loaded entries from being collected. Both caches are
 * built lazily on the first Store or StoreBuffer, and the load methods return false until then.
 */
using System;
using System.Collections.Generic;

internal sealed partial class BlockCache
{
    private CacheSlot[] slots;
    private Dictionary<int, CacheSlot> slotMap;
    /// <summary>
    /// The flag is volatile so that the unlocked checks in EnsureInitialized and in the load
    /// methods see it set only after the fields it guards are built.
    /// </summary>
    private volatile bool initialized;
    private CacheKey settings;
    private Dictionary<int, WeakReference> weakEntries;
    private object weakLock;
    private int weakLimit;
    private object[] retained;
    private int retainedIndex;
    private readonly object syncRoot = new object();

    public BlockCache(CacheKey settings)
    {
        this.settings = settings;
    }

    private void EnsureInitialized()
    {
        if (initialized)
        {
            return;
        }
        // The second test under the lock stops two threads that both passed the first check from
        // building the structures twice.
        lock (syncRoot)
        {
            if (initialized)
            {
                return;
            }
            slots = new CacheSlot[settings.GetSlotCount()];
            for (int i = 0; i < settings.GetSlotCount(); i++)
            {
                slots[i] = new CacheSlot();
            }
            slotMap = new Dictionary<int, CacheSlot>();
            weakEntries = new Dictionary<int, WeakReference>();
            weakLock = new object();
            weakLimit = settings.GetWeakCapacity();
            retained = new object[settings.GetRetainedCount()];
            initialized = true;
        }
    }

    public void Store(CacheSlot slot)
    {
        EnsureInitialized();
        lock (syncRoot)
        {
            CacheSlot target;
            // An id that is already cached only has its access time refreshed; its stored bytes
            // are not replaced.
            if (slotMap.TryGetValue(slot.Id, out target) && target != null)
            {
                target.LastAccess = slot.LastAccess;
                return;
            }
            // Picks the slot with the earliest LastAccess, and a tie keeps the lower index: access
            // times 5, 2, 2 select slot 1.
            int oldest = 0;
            DateTime oldestTime = slots[0].LastAccess;
            for (int i = 1; i < settings.GetSlotCount(); i++)
            {
                if (slots[i].LastAccess < oldestTime)
                {
                    oldest = i;
                    oldestTime = slots[i].LastAccess;
                }
            }
            target = slots[oldest];
            // A slot with no buffer has never held data and gets a buffer of block size. Otherwise
            // the map entry for its previous id is set to null rather than removed.
            if (target.Data == null)
            {
                target.Data = new byte[settings.GetBlockSize()];
            }
            else
            {
                slotMap[target.Id] = null;
            }
            CopySlot(slot, target);
            slotMap[target.Id] = target;
            // Null entries build up as slots are reused, so the map is compacted once it holds
            // more than twice the slot count, for example above 8 entries for 4 slots.
            if (slotMap.Count > settings.GetSlotCount() * 2)
            {
                RemoveEmptyMappings();
            }
        }
    }

    /// <summary>
    /// Keys are collected first and removed afterwards, because a Dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private void RemoveEmptyMappings()
    {
        Dictionary<int, CacheSlot> map = slotMap;
        List<int> emptyKeys = new List<int>();
        foreach (KeyValuePair<int, CacheSlot> pair in map)
        {
            if (pair.Value == null)
            {
                emptyKeys.Add(pair.Key);
            }
        }
        foreach (int key in emptyKeys)
        {
            map.Remove(key);
        }
    }

    /// <summary>
    /// Copies a cached slot into the caller's destination, whose Data must already be at least
    /// block size. A mapping set to null counts as a miss.
    /// </summary>
    public bool TryLoadSlot(int id, ref CacheSlot destination)
    {
        if (!initialized)
        {
            return false;
        }
        lock (syncRoot)
        {
            CacheSlot source;
            if (slotMap.TryGetValue(id, out source) && source != null)
            {
                CopySlot(source, destination);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stamps the source with the current UTC time before copying, so a read also counts as an
    /// access and keeps that slot from being evicted. The whole block size is copied whatever
    /// Length holds.
    /// </summary>
    private void CopySlot(CacheSlot source, CacheSlot destination)
    {
        source.LastAccess = DateTime.UtcNow;
        destination.Id = source.Id;
        destination.Length = source.Length;
        destination.LastAccess = source.LastAccess;
        Buffer.BlockCopy(source.Data, 0, destination.Data, 0, settings.GetBlockSize());
    }

    /// <summary>
    /// Keeps strong references in a circular array so that the most recently used weakly referenced
    /// entries are not collected. An entry already present is not added again, and the write index
    /// wraps to zero at the end.
    /// </summary>
    private void Retain(object entry)
    {
        for (int i = 0; i < retained.Length; i++)
        {
            if (retained[i] == entry)
            {
                return;
            }
        }
        retained[retainedIndex] = entry;
        retainedIndex++;
        if (retainedIndex == retained.Length)
        {
            retainedIndex = 0;
        }
    }

    /// <summary>
    /// Runs only when the map has reached its limit. It keeps the references whose targets are
    /// still alive and sets the next limit to twice that count, never below 10: 3 alive gives 10,
    /// and 20 alive gives 40.
    /// </summary>
    private void PruneWeakEntries()
    {
        if (weakEntries.Count >= weakLimit)
        {
            Dictionary<int, WeakReference> alive = new Dictionary<int, WeakReference>();
            foreach (KeyValuePair<int, WeakReference> pair in weakEntries)
            {
                if (pair.Value.IsAlive)
                {
                    alive.Add(pair.Key, pair.Value);
                }
            }
            weakEntries = alive;
            weakLimit = Math.Max(alive.Count * 2, 10);
        }
    }

    public void StoreBuffer(int id, byte[] buffer, int offset, int count, bool isComplete)
    {
        EnsureInitialized();
        lock (weakLock)
        {
            WeakReference reference;
            CacheEntry entry = null;
            // An existing live entry is updated only when the new count exceeds its buffer length,
            // so a shorter store never replaces longer cached data.
            if (weakEntries.TryGetValue(id, out reference))
            {
                entry = reference.Target as CacheEntry;
            }
            if (entry != null)
            {
                if (entry.buffer.Length < count)
                {
                    entry.Update(buffer, offset, count, isComplete);
                }
            }
            else
            {
                // A missing or collected entry is replaced by a new one, and pruning first limits
                // how many dead references pile up.
                PruneWeakEntries();
                entry = new CacheEntry(buffer, offset, count, isComplete);
                weakEntries[id] = new WeakReference(entry);
            }
            Retain(entry);
        }
    }

    public bool TryLoadBuffer(int id, byte[] buffer, int offset, int count, out int copied)
    {
        copied = 0;
        if (!initialized)
        {
            return false;
        }
        lock (weakLock)
        {
            WeakReference reference;
            if (!weakEntries.TryGetValue(id, out reference))
            {
                return false;
            }
            CacheEntry entry = reference.Target as CacheEntry;
            if (entry == null)
            {
                return false;
            }
            // A request longer than the cached buffer is a miss unless the entry is complete; then
            // only what exists is copied, so count 100 with 60 cached bytes gives copied 60.
            // Otherwise the first count bytes are copied.
            int available = entry.buffer.Length;
            copied = count;
            if (available < count)
            {
                if (!entry.isComplete)
                {
                    return false;
                }
                copied = available;
            }
            Buffer.BlockCopy(entry.buffer, 0, buffer, offset, copied);
            Retain(entry);
            return true;
        }
    }

    private sealed partial class CacheEntry
    {
        public byte[] buffer;
        public bool isComplete;

        public CacheEntry()
        {
        }

        public CacheEntry(byte[] data, int offset, int count, bool complete)
        {
            Update(data, offset, count, complete);
        }
    }
}
