/*
 * Keeps a bounded in-memory list of item fingerprints made of "unique-id" and, when enabled,
 * "sync-code", so callers can tell whether an item, or an exact version of it, was seen.
 * Initialize must run first: it creates the list and fixes the mode and size limit. Add replaces
 * any entry with the same unique-id and drops the oldest when full; lookups compare values as
 * strings under a lock on the list.
 */
using System;
using System.Collections;

using Microsoft.WindowsMobile.PocketOutlook;

namespace AlvoVik
{
    public class SyncCache
    {
        private int cacheMaxCount = 500;

        private bool useSyncCodes;

        public bool Initialize(bool useSyncCodesIn)
        {
            return Initialize(useSyncCodesIn, 500);
        }

        public bool Initialize(bool useSyncCodesIn, int maxSize)
        {
            cacheMaxCount = maxSize;

            cache = new ArrayList();

            useSyncCodes = useSyncCodesIn;

            return true;
        }
    
        public ArrayList cache = null;

        /// <summary>
        /// Copies only the required keys, converted to strings, so later changes to the caller's
        /// table do not reach the cache. A missing key throws a plain Exception. Trimming happens
        /// only once the list already holds more than cacheMaxCount, so with the default of 500 it
        /// settles at 501 entries.
        /// </summary>
        public bool Add(Hashtable item)
        {
            string[] requiredKeys;

            if (useSyncCodes)
            {
                requiredKeys = new string[]
                {
                    "unique-id",
                    "sync-code"
                };
            }
            else
            {
                requiredKeys = new string[]
                {
                    "unique-id"
                };
            }

            if (!Hash.AssertRequiredKeys(item, requiredKeys))
            {
                throw new Exception();
            }

            Hashtable itemToAdd = new Hashtable();

            foreach (string requiredKey in requiredKeys)
            {
                itemToAdd[requiredKey] = item[requiredKey].ToString();
            }

            lock (cache)
            {
                Remove(itemToAdd);

                if (cache.Count > cacheMaxCount)
                {
                    cache.RemoveAt(0);
                }

                cache.Add(itemToAdd);
            }
            return true;
        }

        /// <summary>
        /// Scans from the newest entry backwards and removes only the first match. Add already
        /// keeps one entry per unique-id.
        /// </summary>
        public bool Remove(Hashtable item)
        {
            if (!Hash.AssertRequiredKeys(item, new string[] { "unique-id" }))
            {
                return false;
            }

            lock (cache)
            {
                int count = cache.Count;

                while (--count >= 0)
                {
                    Hashtable itemInCache = (Hashtable)cache[count];

                    if (item["unique-id"].ToString() == itemInCache["unique-id"].ToString())
                    {
                        cache.RemoveAt(count);
                        break;
                    }
                }
            }
            return true;
        }

        public bool Exists(Hashtable item)
        {
            return CheckExistence(item, false);
        }

        public bool ExistsExactly(Hashtable item)
        {
            return CheckExistence(item, true);
        }

        /// <summary>
        /// Returns the sync code of the first entry with the same unique-id. Returns null when no
        /// entry matches, the entry has no code, or the lookup throws.
        /// </summary>
        public string GetSyncCode(Hashtable item) 
        {
            try
            {
                lock (cache)
                {
                    foreach (Hashtable itemInCache in cache)
                    {

                        if (itemInCache["unique-id"].ToString() == item["unique-id"].ToString())
                        {
                            if (itemInCache.ContainsKey("sync-code"))
                            {
                                return itemInCache["sync-code"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Log("SyncCache.GetSyncCode", exception);
            }

            return null;
        }

        /// <summary>
        /// With checkSyncCodes true, the item passed in must carry "sync-code": a missing key gives
        /// null, and ToString throws. A matching unique-id with a different code does not end the
        /// search.
        /// </summary>
        public bool CheckExistence(Hashtable item, bool checkSyncCodes)
        {
            lock (cache)
            {
                foreach (Hashtable itemInCache in cache)
                {
                    if (itemInCache["unique-id"].ToString() == item["unique-id"].ToString())
                    {
                        if (checkSyncCodes)
                        {
                            if (itemInCache["sync-code"].ToString() == item["sync-code"].ToString())
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
