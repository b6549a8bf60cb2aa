// Stand-in for the maker's framework (GALREVAN.Framework.Cache.ICacheService): a get-or-create
// cache keyed by string, handed on to Microsoft.Extensions.Caching.Memory.
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<T> GetOrCreate<T>(string key, Func<Task<T>> func);
        void Remove(string key);
    }

    public class CacheService : ICacheService
    {
        private readonly IMemoryCache _cache;

        public CacheService(IMemoryCache cache)
        {
            _cache = cache;
        }

        public async Task<T> GetOrCreate<T>(string key, Func<Task<T>> func)
        {
            if (_cache.TryGetValue(key, out T value))
                return value;
            value = await func();
            if (value != null)
                _cache.Set(key, value);
            return value;
        }

        public void Remove(string key)
        {
            _cache.Remove(key);
        }
    }
}
