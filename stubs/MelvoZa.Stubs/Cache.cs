// Stand-in for the maker's cache library (MelvoZa.Package.Cache) and its server constants, which can't be had.
// An in-process store: all managers of one CacheName share it, and an entry past its expiry reads as null.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MelvoZa.Package.Cache
{
    public class CacheConfig
    {
        public string CacheName { get; set; }
        public bool Appendonly { get; set; }
        public bool EnableCSC { get; set; }
    }

    public class EDoc2CacheManager
    {
        private class Entry
        {
            public object Value;
            public DateTime Expires = DateTime.MaxValue;
        }

        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>> Stores = new ConcurrentDictionary<string, ConcurrentDictionary<string, Entry>>();
        private static readonly ConcurrentDictionary<string, SortedDictionary<decimal, decimal>> SortedSets = new ConcurrentDictionary<string, SortedDictionary<decimal, decimal>>();
        private readonly string name;

        public EDoc2CacheManager(CacheConfig config) : this(config.CacheName, config.Appendonly) { }

        public EDoc2CacheManager(string cacheName, bool appendonly)
        {
            name = cacheName;
        }

        private ConcurrentDictionary<string, Entry> Store
        {
            get { return Stores.GetOrAdd(name, _ => new ConcurrentDictionary<string, Entry>()); }
        }

        public object this[string key]
        {
            get { return Get(key); }
            set { Store[key] = new Entry { Value = value }; }
        }

        public object Get(string key)
        {
            if (key == null || !Store.TryGetValue(key, out Entry entry)) return null;
            if (entry.Expires > DateTime.Now) return entry.Value;
            Store.TryRemove(key, out _);
            return null;
        }

        public void Add(string key, object value, CacheDependency.ExpirationCacheDependency dependency)
        {
            Store[key] = new Entry { Value = value, Expires = dependency?.Expires ?? DateTime.MaxValue };
        }

        public void Remove(string key)
        {
            Store.TryRemove(key, out _);
        }

        private SortedDictionary<decimal, decimal> Set(string key)
        {
            return SortedSets.GetOrAdd(name + "\n" + key, _ => new SortedDictionary<decimal, decimal>());
        }

        public void ZAdd(decimal score, decimal member, string key)
        {
            var set = Set(key);
            lock (set) set[member] = score;
        }

        public decimal? ZScore(decimal member, string key)
        {
            var set = Set(key);
            lock (set) return set.TryGetValue(member, out decimal score) ? score : (decimal?)null;
        }

        public long ZCard(string key)
        {
            var set = Set(key);
            lock (set) return set.Count;
        }

        public void ZDel(string key)
        {
            SortedSets.TryRemove(name + "\n" + key, out _);
        }
    }
}

namespace MelvoZa.Package.Cache.CacheDependency
{
    public class ExpirationCacheDependency
    {
        public ExpirationCacheDependency(TimeSpan slidingTime) : this(DateTime.Now + slidingTime) { }

        public ExpirationCacheDependency(DateTime absoluteTime)
        {
            Expires = absoluteTime;
        }

        public DateTime Expires { get; }
    }
}

namespace MelvoZa.Package.Server
{
    public static class Const
    {
        public const int SUCCESS = 200;
        public const string PARAM_RESULT = "result";
        public const string PARAM_DATA = "data";
    }
}
