// Stand-in for nopCommerce's Nop.Services: the services that the TrackingCodeManager plug-in calls, each doing
// plainly what its name says over the stand-in store's database (called members only).
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Security;

namespace Nop.Services
{
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Caching
{
    /// <summary>Clears cached data when an entity of the type is inserted, updated or deleted</summary>
    public abstract class CacheEventConsumer<TEntity> : IConsumer<EntityInsertedEvent<TEntity>>,
        IConsumer<EntityUpdatedEvent<TEntity>>, IConsumer<EntityDeletedEvent<TEntity>> where TEntity : BaseEntity
    {
        protected readonly IStaticCacheManager _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

        protected virtual Task ClearCacheAsync(TEntity entity) => Task.CompletedTask;

        protected virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters) =>
            _staticCacheManager.RemoveByPrefixAsync(prefix, prefixParameters);

        /// <summary>
        /// Each event only calls ClearCacheAsync, which does nothing here unless overridden;
        /// nopCommerce's base class also drops its own cached entries for the entity type before
        /// that call.
        /// </summary>
        public virtual Task HandleEventAsync(EntityInsertedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
        public virtual Task HandleEventAsync(EntityUpdatedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
        public virtual Task HandleEventAsync(EntityDeletedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
    }

    /// <summary>Settings stored as "typename.propertyname" rows of the Setting table</summary>
    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static IEnumerable<System.Reflection.PropertyInfo> Properties(Type type) =>
            type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        private static string ToText(object value) => value switch
        {
            null => null,
            IEnumerable<string> list => string.Join(",", list),
            _ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
        };

        private static object FromText(Type type, string text) =>
            type == typeof(List<string>)
                ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);

        public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            var rows = await _settingRepository.GetAllAsync(q => q.Where(s => s.StoreId == 0 || s.StoreId == storeId));
            foreach (var property in Properties(type))
            {
                var row = rows.Where(s => s.Name == Key(type, property.Name)).OrderByDescending(s => s.StoreId).FirstOrDefault();
                if (row?.Value != null)
                    property.SetValue(settings, FromText(property.PropertyType, row.Value));
            }
            return settings;
        }

        public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            var rows = await _settingRepository.GetAllAsync(q => q.Where(s => s.StoreId == storeId));
            foreach (var property in Properties(typeof(T)))
            {
                var key = Key(typeof(T), property.Name);
                var value = ToText(property.GetValue(settings)) ?? "";
                var row = rows.FirstOrDefault(s => s.Name == key);
                if (row == null)
                    await _settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
                else if (row.Value != value)
                {
                    row.Value = value;
                    await _settingRepository.UpdateAsync(row);
                }
            }
        }

        public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = Properties(typeof(T)).Select(p => Key(typeof(T), p.Name)).ToList();
            foreach (var row in await _settingRepository.GetAllAsync(q => q.Where(s => keys.Contains(s.Name))))
                await _settingRepository.DeleteAsync(row);
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task DeleteLocalizedPermissionNameAsync(PermissionRecord permissionRecord);
    }

    /// <summary>Locale resources of the store's one language</summary>
    public class LocalizationService : ILocalizationService
    {
        private const int LANGUAGE_ID = 1;
        private readonly IRepository<LocaleStringResource> _resourceRepository;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository) => _resourceRepository = resourceRepository;

        /// <summary>
        /// The stub looks the key up across rows of any language and falls back to the key itself;
        /// nopCommerce looks it up in the current working language.
        /// </summary>
        public virtual async Task<string> GetResourceAsync(string resourceKey)
        {
            var key = resourceKey.Trim().ToLowerInvariant();
            var resource = (await _resourceRepository.GetAllAsync(q => q.Where(r => r.ResourceName == key))).FirstOrDefault();
            return resource?.ResourceValue ?? resourceKey;
        }

        public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var existing = (await _resourceRepository.GetAllAsync()).ToDictionary(r => r.ResourceName);
            foreach (var (name, value) in resources)
            {
                var key = name.ToLowerInvariant();
                if (!existing.TryGetValue(key, out var resource))
                    await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId ?? LANGUAGE_ID, ResourceName = key, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource);
                }
            }
        }

        /// <summary>
        /// languageId is ignored here, so rows with the prefix go in every language, whereas
        /// nopCommerce deletes only that language's rows when one is passed.
        /// </summary>
        public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.ToLowerInvariant();
            foreach (var resource in await _resourceRepository.GetAllAsync(q => q.Where(r => r.ResourceName.StartsWith(prefix))))
                await _resourceRepository.DeleteAsync(resource);
        }

        public virtual Task DeleteLocalizedPermissionNameAsync(PermissionRecord permissionRecord) =>
            DeleteLocaleResourcesAsync($"Permission.{permissionRecord.SystemName}");
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionProvider
    {
        IEnumerable<PermissionRecord> GetPermissions();
        HashSet<(string systemRoleName, PermissionRecord[] permissions)> GetDefaultPermissions();
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
        Task<bool> AuthorizeAsync(string permissionRecordSystemName);
        Task InstallPermissionsAsync(IPermissionProvider permissionProvider);
    }

    /// <summary>Grants a permission to the current customer when one of its roles is mapped to it</summary>
    public class PermissionService : IPermissionService
    {
        private readonly IRepository<PermissionRecord> _permissionRepository;
        private readonly IRepository<PermissionRecordCustomerRoleMapping> _mappingRepository;
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;

        public PermissionService(IRepository<PermissionRecord> permissionRepository,
            IRepository<PermissionRecordCustomerRoleMapping> mappingRepository, IRepository<CustomerRole> roleRepository,
            ICustomerService customerService, IWorkContext workContext)
        {
            _permissionRepository = permissionRepository;
            _mappingRepository = mappingRepository;
            _roleRepository = roleRepository;
            _customerService = customerService;
            _workContext = workContext;
        }

        public virtual Task<bool> AuthorizeAsync(PermissionRecord permission) =>
            permission == null ? Task.FromResult(false) : AuthorizeAsync(permission.SystemName);

        public virtual async Task<bool> AuthorizeAsync(string permissionRecordSystemName)
        {
            var customer = await _workContext.GetCurrentCustomerAsync();
            if (customer == null || string.IsNullOrEmpty(permissionRecordSystemName))
                return false;
            var roleIds = (await _customerService.GetCustomerRolesAsync(customer)).Select(r => r.Id).ToList();
            var permission = (await _permissionRepository.GetAllAsync(q => q.Where(p => p.SystemName == permissionRecordSystemName))).FirstOrDefault();
            if (permission == null)
                return false;
            return (await _mappingRepository.GetAllAsync(q => q.Where(m => m.PermissionRecordId == permission.Id && roleIds.Contains(m.CustomerRoleId)))).Any();
        }

        public virtual async Task InstallPermissionsAsync(IPermissionProvider permissionProvider)
        {
            var defaults = permissionProvider.GetDefaultPermissions();
            foreach (var permission in permissionProvider.GetPermissions())
            {
                if ((await _permissionRepository.GetAllAsync(q => q.Where(p => p.SystemName == permission.SystemName))).Any())
                    continue;
                var record = new PermissionRecord { Name = permission.Name, SystemName = permission.SystemName, Category = permission.Category };
                await _permissionRepository.InsertAsync(record);
                foreach (var (roleName, _) in defaults.Where(d => d.permissions.Any(p => p.SystemName == permission.SystemName)))
                {
                    var role = (await _roleRepository.GetAllAsync(q => q.Where(r => r.SystemName == roleName))).FirstOrDefault();
                    if (role != null)
                        await _mappingRepository.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = record.Id, CustomerRoleId = role.Id });
                }
            }
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<string> GetCustomerFullNameAsync(Customer customer);
        Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer);
        Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName);
        Task<bool> IsAdminAsync(Customer customer);
        Task<bool> IsGuestAsync(Customer customer);
        Task<bool> IsRegisteredAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;

        public CustomerService(IRepository<CustomerRole> roleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository)
        {
            _roleRepository = roleRepository;
            _mappingRepository = mappingRepository;
        }

        public virtual Task<string> GetCustomerFullNameAsync(Customer customer) =>
            Task.FromResult($"{customer?.FirstName} {customer?.LastName}".Trim());

        public virtual async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer)
        {
            var roleIds = (await _mappingRepository.GetAllAsync(q => q.Where(m => m.CustomerId == customer.Id))).Select(m => m.CustomerRoleId).ToList();
            return await _roleRepository.GetAllAsync(q => q.Where(r => r.Active && roleIds.Contains(r.Id)));
        }

        public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName) =>
            (await GetCustomerRolesAsync(customer)).Any(r => r.SystemName == customerRoleSystemName);

        public virtual Task<bool> IsAdminAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
        public virtual Task<bool> IsGuestAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName);
        public virtual Task<bool> IsRegisteredAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin : Plugins.IPlugin
    {
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;
        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;
        public virtual Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values kept for any entity by its type name, id and a key</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _attributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> attributeRepository) => _attributeRepository = attributeRepository;

        private async Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return (await _attributeRepository.GetAllAsync(q => q.Where(a =>
                a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId))).FirstOrDefault();
        }

        public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            if (string.IsNullOrEmpty(attribute?.Value))
                return defaultValue;
            return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
        }

        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute == null)
                await _attributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            else
            {
                attribute.Value = text;
                await _attributeRepository.UpdateAsync(attribute);
            }
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IUserAgentHelper
    {
        bool IsMobileDevice();
    }

    /// <summary>Tells a mobile device from the request's User-Agent</summary>
    public class UserAgentHelper : IUserAgentHelper
    {
        private static readonly string[] _mobileMarks = { "Mobi", "Android", "iPhone", "iPad", "iPod", "Windows Phone", "BlackBerry", "Opera Mini" };
        private readonly IHttpContextAccessor _httpContextAccessor;

        public UserAgentHelper(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        public virtual bool IsMobileDevice()
        {
            var userAgent = _httpContextAccessor.HttpContext?.Request.Headers.UserAgent.ToString() ?? "";
            return _mobileMarks.Any(mark => userAgent.Contains(mark, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ICustomerActivityService
    {
        Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null);
    }

    public class CustomerActivityService : ICustomerActivityService
    {
        private readonly IRepository<ActivityLog> _activityLogRepository;
        private readonly IWorkContext _workContext;

        public CustomerActivityService(IRepository<ActivityLog> activityLogRepository, IWorkContext workContext)
        {
            _activityLogRepository = activityLogRepository;
            _workContext = workContext;
        }

        /// <summary>
        /// The stub always writes the entry and stores no IP address; nopCommerce looks up the
        /// activity type by keyword and writes nothing, returning null, when that type is missing
        /// or disabled.
        /// </summary>
        public virtual async Task<ActivityLog> InsertActivityAsync(string systemKeyword, string comment, BaseEntity entity = null)
        {
            var log = new ActivityLog
            {
                SystemKeyword = systemKeyword,
                Comment = comment,
                EntityId = entity?.Id,
                EntityName = entity?.GetType().Name,
                CustomerId = (await _workContext.GetCurrentCustomerAsync())?.Id ?? 0,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _activityLogRepository.InsertAsync(log);
            return log;
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps notifications in the session's TempData, shown on the next admin page</summary>
    public class NotificationService : INotificationService
    {
        public const string TEMP_DATA_KEY = "nop.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionaryFactory _tempDataFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, Microsoft.AspNetCore.Mvc.ViewFeatures.ITempDataDictionaryFactory tempDataFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataFactory = tempDataFactory;
        }

        private void Prepare(NotifyType type, string message, bool encode)
        {
            var tempData = _tempDataFactory.GetTempData(_httpContextAccessor.HttpContext);
            var list = tempData.Peek(TEMP_DATA_KEY) is string json ? System.Text.Json.JsonSerializer.Deserialize<List<NotifyData>>(json) : new List<NotifyData>();
            list.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[TEMP_DATA_KEY] = System.Text.Json.JsonSerializer.Serialize(list);
        }

        public virtual void SuccessNotification(string message, bool encode = true) => Prepare(NotifyType.Success, message, encode);
        public virtual void ErrorNotification(string message, bool encode = true) => Prepare(NotifyType.Error, message, encode);
    }

    public class Token
    {
        public Token(string key, object value, bool neverHtmlEncoded = false)
        {
            Key = key;
            Value = value;
            NeverHtmlEncoded = neverHtmlEncoded;
        }

        public string Key { get; }
        public object Value { get; }
        public bool NeverHtmlEncoded { get; }
    }

    public interface ITokenizer
    {
        string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode);
    }

    /// <summary>Replaces each %Key% of a template with the token's value</summary>
    public class Tokenizer : ITokenizer
    {
        /// <summary>
        /// The stub always matches keys ignoring case and leaves %if% ... %endif% blocks as plain
        /// text; nopCommerce evaluates those conditional blocks and follows a setting for
        /// case-sensitive replacement.
        /// </summary>
        public virtual string Replace(string template, IEnumerable<Token> tokens, bool htmlEncode)
        {
            foreach (var token in tokens)
            {
                var value = token.Value?.ToString() ?? "";
                if (htmlEncode && !token.NeverHtmlEncoded)
                    value = WebUtility.HtmlEncode(value);
                template = template.Replace($"%{token.Key}%", value, StringComparison.InvariantCultureIgnoreCase);
            }
            return template;
        }
    }

    public class EntityTokensAddedEvent<T, U> where T : BaseEntity
    {
        public EntityTokensAddedEvent(T entity, IList<U> tokens)
        {
            Entity = entity;
            Tokens = tokens;
        }

        public T Entity { get; }
        public IList<U> Tokens { get; }
    }

    public static class EventPublisherExtensions
    {
        /// <summary>Lets consumers add tokens for the entity</summary>
        public static Task EntityTokensAddedAsync<T, U>(this IEventPublisher eventPublisher, T entity, IList<U> tokens) where T : BaseEntity =>
            eventPublisher.PublishAsync(new EntityTokensAddedEvent<T, U>(entity, tokens));
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("FileName")]
        public string AssemblyFileName { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
        public System.Reflection.Assembly ReferencedAssembly { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        bool HideInWidgetList { get; }
        Task<IList<string>> GetWidgetZonesAsync();
        string GetWidgetViewComponentName(string widgetZone);
    }

    public interface IWidgetPluginManager
    {
        Task<IWidgetPlugin> LoadPluginBySystemNameAsync(string systemName);
        Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone = "");
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
        Task<string> FormatMpnAsync(Product product, string attributesXml = null);
        Task<string> FormatGtinAsync(Product product, string attributesXml = null);
    }

    /// <summary>Products; an attribute combination's own SKU, MPN or GTIN goes before the product's</summary>
    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly IProductAttributeParser _productAttributeParser;

        public ProductService(IRepository<Product> productRepository, IProductAttributeParser productAttributeParser)
        {
            _productRepository = productRepository;
            _productAttributeParser = productAttributeParser;
        }

        public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        private async Task<string> FormatAsync(Product product, string attributesXml, Func<ProductAttributeCombination, string> ofCombination, string ofProduct)
        {
            // The stub matches a combination only by its trimmed XML text, so the same attributes
            // written in another order find none; nopCommerce compares the parsed attribute
            // values.
            var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
            var value = combination == null ? null : ofCombination(combination);
            return string.IsNullOrEmpty(value) ? ofProduct : value;
        }

        public virtual Task<string> FormatSkuAsync(Product product, string attributesXml = null) => FormatAsync(product, attributesXml, c => c.Sku, product.Sku);
        public virtual Task<string> FormatMpnAsync(Product product, string attributesXml = null) => FormatAsync(product, attributesXml, c => c.ManufacturerPartNumber, product.ManufacturerPartNumber);
        public virtual Task<string> FormatGtinAsync(Product product, string attributesXml = null) => FormatAsync(product, attributesXml, c => c.Gtin, product.Gtin);
    }

    public interface IProductAttributeService
    {
        Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    }

    public interface IProductAttributeParser
    {
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
    }

    /// <summary>Attribute combinations of a product, matched by their attributes XML</summary>
    public class ProductAttributeService : IProductAttributeService, IProductAttributeParser
    {
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductAttributeService(IRepository<ProductAttributeCombination> combinationRepository) => _combinationRepository = combinationRepository;

        public virtual Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
            _combinationRepository.GetAllAsync(q => q.Where(c => c.ProductId == productId).OrderBy(c => c.Id));

        public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
        {
            if (product == null || string.IsNullOrWhiteSpace(attributesXml))
                return null;
            var xml = attributesXml.Trim();
            return (await GetAllProductAttributeCombinationsAsync(product.Id)).FirstOrDefault(c => (c.AttributesXml ?? "").Trim() == xml);
        }
    }

    public interface ICategoryService
    {
        Task<Category> GetCategoryByIdAsync(int categoryId);
        Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0);
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
    }

    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;
        private readonly IRepository<ProductCategory> _productCategoryRepository;

        public CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository)
        {
            _categoryRepository = categoryRepository;
            _productCategoryRepository = productCategoryRepository;
        }

        public virtual Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

        /// <summary>
        /// The stub walks up the parents with no check of published, deleted, access or store
        /// mapping and ignores languageId; nopCommerce stops at such categories and uses localized
        /// names. Example: Shoes under Clothing gives "Clothing &gt;&gt; Shoes".
        /// </summary>
        public virtual async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0)
        {
            var names = new List<string>();
            var seen = new HashSet<int>();
            while (category != null && seen.Add(category.Id))
            {
                names.Insert(0, category.Name);
                category = allCategories?.FirstOrDefault(c => c.Id == category.ParentCategoryId) ?? await GetCategoryByIdAsync(category.ParentCategoryId);
            }
            return string.Join($" {separator} ", names);
        }

        /// <summary>
        /// showHidden is ignored, so mappings to hidden categories come back too; nopCommerce
        /// leaves those out unless showHidden is true.
        /// </summary>
        public virtual Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false) =>
            _productCategoryRepository.GetAllAsync(q => q.Where(pc => pc.ProductId == productId).OrderBy(pc => pc.DisplayOrder));
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        decimal ConvertCurrency(decimal amount, decimal exchangeRate);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
        {
            _currencyRepository = currencyRepository;
            _currencySettings = currencySettings;
        }

        public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public virtual decimal ConvertCurrency(decimal amount, decimal exchangeRate) =>
            amount != decimal.Zero && exchangeRate != decimal.Zero ? amount * exchangeRate : amount;

        public virtual async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode)
        {
            var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
                ?? throw new Exception("Primary store currency cannot be loaded");
            if (targetCurrencyCode == null || targetCurrencyCode.Id == primary.Id)
                return amount;
            return ConvertCurrency(amount, targetCurrencyCode.Rate / primary.Rate);
        }
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByAddressAsync(Address address);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class CountryService : ICountryService, IStateProvinceService
    {
        private readonly IRepository<Country> _countryRepository;
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public CountryService(IRepository<Country> countryRepository, IRepository<StateProvince> stateProvinceRepository)
        {
            _countryRepository = countryRepository;
            _stateProvinceRepository = stateProvinceRepository;
        }

        public virtual Task<Country> GetCountryByAddressAsync(Address address) => _countryRepository.GetByIdAsync(address?.CountryId);

        public virtual Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => _stateProvinceRepository.GetByIdAsync(address?.StateProvinceId);
    }
}

namespace Nop.Services.Discounts
{
    public interface IDiscountService
    {
        Task<Discount> GetDiscountByIdAsync(int discountId);
        Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? customerId = null, int? orderId = null,
            bool includeCancelledOrders = true, int pageIndex = 0, int pageSize = int.MaxValue);
    }

    public class DiscountService : IDiscountService
    {
        private readonly IRepository<Discount> _discountRepository;
        private readonly IRepository<DiscountUsageHistory> _historyRepository;

        public DiscountService(IRepository<Discount> discountRepository, IRepository<DiscountUsageHistory> historyRepository)
        {
            _discountRepository = discountRepository;
            _historyRepository = historyRepository;
        }

        public virtual Task<Discount> GetDiscountByIdAsync(int discountId) => _discountRepository.GetByIdAsync(discountId);

        /// <summary>
        /// customerId and includeCancelledOrders are ignored here, while nopCommerce filters by
        /// both.
        /// </summary>
        public virtual Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? customerId = null, int? orderId = null,
            bool includeCancelledOrders = true, int pageIndex = 0, int pageSize = int.MaxValue) =>
            _historyRepository.GetAllPagedAsync(q =>
            {
                if (discountId.HasValue)
                    q = q.Where(h => h.DiscountId == discountId.Value);
                if (orderId.HasValue)
                    q = q.Where(h => h.OrderId == orderId.Value);
                return q.OrderByDescending(h => h.CreatedOnUtc).ThenBy(h => h.Id);
            }, pageIndex, pageSize);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;
        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;
        public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
        /// <summary>
        /// Ordered by id only; nopCommerce orders stores by display order, then by id.
        /// </summary>
        public virtual Task<IList<Store>> GetAllStoresAsync() => _storeRepository.GetAllAsync(q => q.OrderBy(s => s.Id));
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
    }

    /// <summary>One tax rate for every product (TaxSettings.DefaultTaxRate); prices are kept with or without tax as TaxSettings says</summary>
    public class TaxService : ITaxService
    {
        private readonly TaxSettings _taxSettings;

        public TaxService(TaxSettings taxSettings) => _taxSettings = taxSettings;

        /// <summary>
        /// The stub applies one rate from the settings to every product and ignores the product and
        /// customer; nopCommerce asks the active tax provider for the rate of the product's tax
        /// category and customer. Example: rate 10, prices kept without tax, includingTax true: 20
        /// becomes 22.00.
        /// </summary>
        public virtual Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
        {
            var rate = _taxSettings.DefaultTaxRate;
            if (_taxSettings.PricesIncludeTax && !includingTax)
                price /= 1 + rate / 100;
            else if (!_taxSettings.PricesIncludeTax && includingTax)
                price *= 1 + rate / 100;
            return Task.FromResult((Math.Round(price, 2), rate));
        }
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
        }

        public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public virtual Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            _orderItemRepository.GetAllAsync(q => q.Where(i => i.OrderId == orderId).OrderBy(i => i.Id));

        /// <summary>"rate:value;rate:value" into rate => value</summary>
        public virtual SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
        {
            var rates = new SortedDictionary<decimal, decimal>();
            foreach (var pair in (taxRatesStr ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(':');
                if (parts.Length == 2 && decimal.TryParse(parts[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)
                    && decimal.TryParse(parts[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                    rates[rate] = value;
            }
            return rates;
        }
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0,
            int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);
        Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts = true);
    }

    /// <summary>The stand-in store has no product attributes, tier prices or discounts: an item's unit price is its product's price</summary>
    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _itemRepository;
        private readonly IRepository<Product> _productRepository;

        public ShoppingCartService(IRepository<ShoppingCartItem> itemRepository, IRepository<Product> productRepository)
        {
            _itemRepository = itemRepository;
            _productRepository = productRepository;
        }

        /// <summary>
        /// A missing product gives 0 and includeDiscounts has no effect; nopCommerce computes the
        /// unit price with attribute adjustments, tier prices and discounts.
        /// </summary>
        public virtual async Task<(decimal unitPrice, decimal discountAmount, List<Discount> appliedDiscounts)> GetUnitPriceAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts = true) =>
            ((await _productRepository.GetByIdAsync(shoppingCartItem.ProductId))?.Price ?? 0, 0, new List<Discount>());

        /// <summary>
        /// createdFromUtc and createdToUtc are ignored here; nopCommerce filters the cart by them.
        /// </summary>
        public virtual Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0,
            int? productId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
        {
            if (customer == null)
                return Task.FromResult<IList<ShoppingCartItem>>(new List<ShoppingCartItem>());
            var typeId = (int?)shoppingCartType;
            return _itemRepository.GetAllAsync(q => q.Where(i => i.CustomerId == customer.Id
                && (typeId == null || i.ShoppingCartTypeId == typeId)
                && (storeId == 0 || i.StoreId == storeId)
                && (productId == null || i.ProductId == productId)).OrderBy(i => i.Id));
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, decimal subTotalWithoutDiscountInclTax, decimal subTotalWithDiscountInclTax,
            SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<object> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>Sums the cart's items at their products' prices; no shipping is chosen here, so the cart has no total yet</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IRepository<Product> _productRepository;
        private readonly Tax.ITaxService _taxService;

        public OrderTotalCalculationService(IRepository<Product> productRepository, Tax.ITaxService taxService)
        {
            _productRepository = productRepository;
            _taxService = taxService;
        }

        /// <summary>
        /// Discount amounts are always 0, both subtotals are equal and each rate maps to 0, where
        /// nopCommerce maps it to the tax at that rate. Example: quantity 2 at 10.00, rate 20,
        /// prices kept without tax, includingTax true: 12.00 × 2 = 24.00 and {20: 0}.
        /// </summary>
        public virtual async Task<(decimal discountAmountInclTax, decimal discountAmountExclTax, decimal subTotalWithoutDiscountInclTax, decimal subTotalWithDiscountInclTax,
            SortedDictionary<decimal, decimal> taxRates)> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
        {
            var subTotal = 0m;
            var taxRates = new SortedDictionary<decimal, decimal>();
            foreach (var item in cart)
            {
                var product = await _productRepository.GetByIdAsync(item.ProductId);
                if (product == null)
                    continue;
                var (price, rate) = await _taxService.GetProductPriceAsync(product, product.Price, includingTax, null);
                subTotal += price * item.Quantity;
                taxRates[rate] = 0;
            }
            return (0, 0, subTotal, subTotal, taxRates);
        }

        /// <summary>
        /// Gives a null total with no discounts, gift cards or reward points for any cart;
        /// nopCommerce gives a figure once shipping and the other parts can be computed.
        /// </summary>
        public virtual Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<object> appliedGiftCards,
            int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
            bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true) =>
            Task.FromResult<(decimal?, decimal, List<Discount>, List<object>, int, decimal)>((null, 0, new List<Discount>(), new List<object>(), 0, 0));

        /// <summary>The tax of the cart's items, the only taxed part of a cart here</summary>
        public virtual async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
        {
            // usePaymentMethodAdditionalFee has no effect, unlike nopCommerce, which adds the tax
            // of shipping and the payment fee. Example: 24.00 with tax and 20.00 without gives
            // 4.00.
            var (_, _, inclTax, _, taxRates) = await GetShoppingCartSubTotalAsync(cart, true);
            var (_, _, exclTax, _, _) = await GetShoppingCartSubTotalAsync(cart, false);
            return (inclTax - exclTax, taxRates);
        }
    }

    public interface IOrderReportService
    {
        Task<decimal> ProfitReportAsync(int categoryId = 0, int productId = 0, int manufacturerId = 0, int vendorId = 0, int storeId = 0,
            int? orderId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null);
    }

    /// <summary>Profit: order totals less tax, shipping and the products' costs</summary>
    public class OrderReportService : IOrderReportService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<Product> _productRepository;

        public OrderReportService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<Product> productRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _productRepository = productRepository;
        }

        /// <summary>
        /// Only orderId and storeId filter the orders; the category, product, manufacturer, vendor
        /// and date arguments are ignored, whereas nopCommerce applies them. Example: total 110,
        /// tax 10, shipping 5, fee 0 and two items costing 20 give 110 - 10 - 5 - 0 - 40 = 55.
        /// </summary>
        public virtual async Task<decimal> ProfitReportAsync(int categoryId = 0, int productId = 0, int manufacturerId = 0, int vendorId = 0, int storeId = 0,
            int? orderId = null, DateTime? createdFromUtc = null, DateTime? createdToUtc = null)
        {
            var orders = await _orderRepository.GetAllAsync(q => q.Where(o => (orderId == null || o.Id == orderId) && (storeId == 0 || o.StoreId == storeId)));
            var profit = 0m;
            foreach (var order in orders)
            {
                profit += order.OrderTotal - order.OrderTax - order.OrderShippingExclTax - order.PaymentMethodAdditionalFeeExclTax;
                foreach (var item in await _orderItemRepository.GetAllAsync(q => q.Where(i => i.OrderId == order.Id)))
                    profit -= ((await _productRepository.GetByIdAsync(item.ProductId))?.ProductCost ?? 0) * item.Quantity;
            }
            return profit;
        }
    }
}
