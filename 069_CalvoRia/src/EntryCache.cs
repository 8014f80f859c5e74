/*
 * Returns one BlockCache per distinct CacheKey, creating the dictionary and each entry on first
 * request; a single lock covers every lookup and insert, so concurrent callers asking for the same
 * key share one instance.
 */
using System;
using System.Collections.Generic;

sealed class EntryCache
{
	Dictionary<CacheKey, BlockCache> cache = null;
	object lockKey = new object ();

	public EntryCache ()
	{
	}

	internal BlockCache GetOrAdd (CacheKey pattern)
	{
		if (pattern == null)
			throw new ArgumentNullException ();

		lock (lockKey) {
			if (cache == null)
				cache = new Dictionary<CacheKey, BlockCache> ();

			BlockCache rex;
			if (!cache.TryGetValue (pattern, out rex)) {
				rex = new BlockCache (pattern);
				cache[pattern] = rex;
			}

			return rex;
		}
	}
}
