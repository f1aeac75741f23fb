using System;
using Common.Common.Enumerations;
using Common.Common.Helpers;

namespace Common.Common.Models
{
    /// <summary>
    /// A cache entry; creating one stores it through CacheHelper.Set.
    /// </summary>
    public class CachedItem<T>
    {
        public string Key { get; set; }
        public T Value { get; set; }
        /// <summary>Seconds until the entry expires.</summary>
        public double Duration { get; set; }

        public CachedItem(string key, T value, CacheDurationEnum duration)
        {
            Key = key;
            Value = value;
            Duration = (DateTime.Today.AddDays(1) - DateTime.Now).TotalSeconds;
            CacheHelper.Set(this);
        }
    }
}
