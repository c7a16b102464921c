// Stand-in for nopCommerce's Nop.Core (entities, paging, work and store context, caching, file provider, engine):
// only the members that the TrackingCodeManager plug-in and the stand-in store call.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    public abstract partial class BaseEntity
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// Unlike nopCommerce's IPagedList, this one has no HasPreviousPage or HasNextPage.
    /// </summary>
    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            TotalPages = (int)Math.Ceiling(TotalCount / (double)pageSize);
            PageIndex = pageIndex;
            PageSize = pageSize;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Vendor> GetCurrentVendorAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false);
        bool IsCurrentConnectionSecured();
    }

    /// <summary>Store URL and page URL of the current request</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

        public virtual bool IsCurrentConnectionSecured() => Request?.IsHttps ?? false;

        public virtual string GetStoreLocation(bool? useSsl = null)
        {
            if (Request == null)
                return "/";
            var scheme = (useSsl ?? IsCurrentConnectionSecured()) ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            return $"{scheme}://{Request.Host}{Request.PathBase}/";
        }

        public virtual string GetThisPageUrl(bool includeQueryString, bool? useSsl = null, bool lowercaseUrl = false)
        {
            if (Request == null)
                return string.Empty;
            var url = GetStoreLocation(useSsl).TrimEnd('/') + Request.Path + (includeQueryString ? Request.QueryString.Value : "");
            return lowercaseUrl ? url.ToLowerInvariant() : url;
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes.ToList();
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; }
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>In-process cache of the stand-in store</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime Expires)> _items = new();

        /// <summary>
        /// Only entities are turned into their Id here. nopCommerce also turns lists of numbers or
        /// entities, decimals and null into key text.
        /// </summary>
        private static string Format(string key, object[] parameters) =>
            parameters?.Length > 0 ? string.Format(key, parameters.Select(p => p is BaseEntity e ? e.Id : p).ToArray()) : key;

        public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(Format(cacheKey.Key, cacheKeyParameters), cacheKey.Prefixes.Select(p => Format(p, cacheKeyParameters)).ToArray())
            { CacheTime = cacheKey.CacheTime };

        public virtual async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow)
                return (T)item.Value;
            var value = await acquire();
            if (value != null && key.CacheTime > 0)
                _items[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return value;
        }

        public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = Format(prefix, prefixParameters);
            // Matches the prefix against the cached key text itself, and the key's Prefixes list
            // is stored nowhere. nopCommerce removes entries by the prefixes declared on their
            // CacheKey.
            foreach (var key in _items.Keys.Where(k => k.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase)))
                _items.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityUpdatedEvent<T> where T : BaseEntity
    {
        public EntityUpdatedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity) => Entity = entity;
        public T Entity { get; }
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands an event to every registered consumer of its type</summary>
    public class EventPublisher : IEventPublisher
    {
        public virtual async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in Infrastructure.EngineContext.Current.ResolveAll<Nop.Services.Events.IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        IEnumerable<T> ResolveAll<T>();
    }

    /// <summary>Resolves from the current request's scope, else from the root provider</summary>
    public class NopEngine : IEngine
    {
        public IServiceProvider ServiceProvider { get; set; }

        protected virtual IServiceProvider GetServiceProvider() =>
            ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;

        public virtual T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public virtual object Resolve(Type type) => GetServiceProvider().GetService(type);

        public virtual IEnumerable<T> ResolveAll<T>() => GetServiceProvider().GetServices<T>();
    }

    public class EngineContext
    {
        public static IEngine Current { get; set; } = new NopEngine();
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        string GetFileNameWithoutExtension(string filePath);
        string ReadAllText(string path, Encoding encoding);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task AppendAllTextAsync(string path, string contents, Encoding encoding);
        void DeleteFile(string filePath);
        void CreateDirectory(string path);
        string GetDirectoryName(string path);
    }

    /// <summary>Files under the store's root; "~/App_Data" lies where the store keeps its data</summary>
    public class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string root, string appDataPath)
        {
            Root = root;
            AppDataPath = appDataPath;
        }

        public string Root { get; }
        public string AppDataPath { get; }

        public virtual string MapPath(string path)
        {
            path = path.TrimStart('~').TrimStart('/', '\\');
            // App_Data paths are sent to AppDataPath rather than resolved under Root as in
            // nopCommerce.
            if (path.StartsWith("App_Data", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(AppDataPath, path["App_Data".Length..].TrimStart('/', '\\'));
            return Path.Combine(Root, path);
        }

        public virtual bool FileExists(string filePath) => File.Exists(filePath);
        public virtual string GetFileNameWithoutExtension(string filePath) => Path.GetFileNameWithoutExtension(filePath);
        public virtual string ReadAllText(string path, Encoding encoding) => File.ReadAllText(path, encoding);
        public virtual async Task<byte[]> ReadAllBytesAsync(string filePath) => File.Exists(filePath) ? await File.ReadAllBytesAsync(filePath) : Array.Empty<byte>();
        public virtual Task AppendAllTextAsync(string path, string contents, Encoding encoding) => File.AppendAllTextAsync(path, contents, encoding);
        public virtual void DeleteFile(string filePath) { if (File.Exists(filePath)) File.Delete(filePath); }
        public virtual void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public virtual string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    }
}
