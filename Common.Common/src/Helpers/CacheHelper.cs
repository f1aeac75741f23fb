/*
 * Wraps the process-wide MemoryCache.Default in static helpers that run every operation under one
 * shared lock and swallow all exceptions, turning failures into a no-op, default(T), false or
 * null. Set stores a CachedItem with an absolute expiry. Get, HasKey and GetKeys read entries, and
 * Remove, RemoveWith and ClearAll delete them by case-insensitive match, by prefix or all at once.
 * The lock orders only calls made through this class; code that touches MemoryCache.Default
 * directly is not serialized with them.
 */
using Common.Common.Models;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Caching;

namespace Common.Common.Helpers
{
    public class CacheHelper
    {
        /// <summary>
        /// Shared by every method, so a Contains check and the read or write that follows it see
        /// the same cache state for callers of this class.
        /// </summary>
        private static readonly object _lockedObject = new object();
		public static void Set<T>(CachedItem<T> ci)
        {
            try
            {
                lock (_lockedObject)
                {
                    // A null item or null Value is skipped silently, since MemoryCache rejects
                    // null values. Duration is in seconds and the expiry is absolute: Duration 60
                    // expires the entry 60 seconds after Set, whether or not it is read in
                    // between.
                    if (ci != null && ci.Value != null)
                    {
                        // Önce varsa sil sonra ekle
                        if (MemoryCache.Default.Contains(ci.Key))
                            MemoryCache.Default.Remove(ci.Key);
                        // The old entry was just removed, so AddOrGetExisting stores the new value
                        // instead of returning the old one.
                        MemoryCache.Default.AddOrGetExisting(ci.Key, ci.Value, DateTimeOffset.Now.AddSeconds(ci.Duration));
                    }
                }
            }
            catch { }
        }
        public static T Get<T>(string key)
        {
            try
            {
                // A stored value of another type throws InvalidCastException, which the catch
                // turns into default(T), the same result as a missing key.
                lock (_lockedObject)
                    return MemoryCache.Default.Contains(key) ? (T)MemoryCache.Default.GetCacheItem(key).Value : default;
            }
            catch { return default; }
        }
        public static bool HasKey(string key)
        {
            try
            {
                lock (_lockedObject)
                {
                    if (MemoryCache.Default.Contains(key))
                        return true;
                    return false;
                }
            }
            catch { return false; }
        }
        public static List<string> GetKeys(string filter)
        {
            try
            {
                lock (_lockedObject)
                {
                    // tüm cahceteki key leri getir
                    List<string> result = new List<string>();
                    foreach (KeyValuePair<string, object> item in MemoryCache.Default)
                    {
                        if (filter.IsNullOrEmpty())
                            result.Add(item.Key);
                        else
                        {
                            // filtreli key leri main listeye at
                            if (item.Key.Contains(filter.ToLowerEng()))
                                result.Add(item.Key);
                        }
                    }
                    result.Sort();
                    return result;
                }
            }
            catch { return null; }
        }
        public static void Remove(string key)
        {
            try
            {
                lock (_lockedObject)
                {
                    if (key.IsNullOrEmpty())
                        return;
                    // Keys are copied to a list first, so the entries are removed after the cache
                    // enumeration has finished.
                    var keyList = MemoryCache.Default.Select(x => x.Key).ToList();
                    if (keyList == null)
                        return;
                    foreach (var keyItem in keyList)
                    {
                        // Both sides are lowercased and trimmed, so " Token " removes "token" and
                        // "TOKEN" alike, and every matching key goes, not just the first.
                        if (keyItem.ToLowerEng().Trim().Equals(key.ToLowerEng().Trim()))
                            MemoryCache.Default.Remove(keyItem);
                    }
                }
            }
            catch { }
        }
        public static void RemoveWith(string key)
        {
            try
            {
                lock (_lockedObject)
                {
                    if (key.IsNullOrEmpty())
                        return;
                    // Prefix match in which the argument is lowercased and trimmed but each cache
                    // key is only lowercased: " Order " removes "order_1" and "Orders" but not "
                    // order_2".
                    var keyList = MemoryCache.Default.Where(x => x.Key.ToLowerEng().StartsWith(key.ToLowerEng().Trim())).Select(x => x.Key).ToList();

                    if (keyList == null)
                        return;
                    foreach (var keyItem in keyList)
                    {
                        MemoryCache.Default.Remove(keyItem);
                    }
                }
            }
            catch { }
        }
        public static void ClearAll()
        {
            try
            {
                lock (_lockedObject)
                {
                    var keyList = MemoryCache.Default.Select(x => x.Key).ToList();
                    if (keyList == null)
                        return;
                    foreach (var keyItem in keyList)
                    {
                        MemoryCache.Default.Remove(keyItem);
                    }
                }
                // Runs after the lock is released, so other cache calls are not held up while the
                // collection runs.
                GC.Collect();
            }
            catch { }
        }

    }
}
