// Stand-in for nopCommerce's store infrastructure: service registration, current customer / store / currency,
// plug-in loading, installing and uninstalling, widget plug-ins, database schema and installation data.
using System.Reflection;
using System.Text.Json;
using System.Data;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Web.Infrastructure
{
    public static class ServiceCollectionExtensions
    {
        public static void AddNopServices(this IServiceCollection services, INopFileProvider fileProvider, PluginService pluginService)
        {
            services.AddSingleton(fileProvider);
            services.AddSingleton(pluginService);
            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<INopDataProvider, SqLiteNopDataProvider>();
            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IUserAgentHelper, UserAgentHelper>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerActivityService, CustomerActivityService>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<ITokenizer, Tokenizer>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeService>();
            services.AddScoped<ICategoryService, CategoryService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, CountryService>();
            services.AddScoped<IDiscountService, DiscountService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderReportService, OrderReportService>();
            services.AddScoped<IWidgetPluginManager, WidgetPluginManager>();
        }
    }

    /// <summary>The current customer is the one whose id the "Nop.customer" cookie holds; without one, a new guest</summary>
    public class WebWorkContext : IWorkContext
    {
        public const string CUSTOMER_COOKIE = "Nop.customer";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<CustomerRole> _roleRepository;
        private readonly IRepository<CustomerCustomerRoleMapping> _mappingRepository;
        private readonly ICurrencyService _currencyService;
        private readonly CurrencySettings _currencySettings;
        private Customer _cachedCustomer;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Customer> customerRepository,
            IRepository<CustomerRole> roleRepository, IRepository<CustomerCustomerRoleMapping> mappingRepository,
            ICurrencyService currencyService, CurrencySettings currencySettings)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerRepository = customerRepository;
            _roleRepository = roleRepository;
            _mappingRepository = mappingRepository;
            _currencyService = currencyService;
            _currencySettings = currencySettings;
        }

        public virtual async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null)
                return null;
            // Takes a numeric customer id from the cookie. nopCommerce first uses the customer
            // signed in through its authentication service and finds guests by the GUID kept in
            // its customer cookie.
            if (int.TryParse(httpContext.Request.Cookies[CUSTOMER_COOKIE], out var customerId))
                _cachedCustomer = await _customerRepository.GetByIdAsync(customerId);
            if (_cachedCustomer is not { Active: true })
            {
                _cachedCustomer = new Customer { Active = true, CreatedOnUtc = DateTime.UtcNow };
                await _customerRepository.InsertAsync(_cachedCustomer);
                var guests = (await _roleRepository.GetAllAsync(q => q.Where(r => r.SystemName == NopCustomerDefaults.GuestsRoleName))).First();
                await _mappingRepository.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = _cachedCustomer.Id, CustomerRoleId = guests.Id });
                if (!httpContext.Response.HasStarted)
                    httpContext.Response.Cookies.Append(CUSTOMER_COOKIE, _cachedCustomer.Id.ToString(), new CookieOptions { HttpOnly = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
            }
            return _cachedCustomer;
        }

        /// <summary>
        /// Always null, unlike nopCommerce, which gives the active vendor that the current customer
        /// is linked to.
        /// </summary>
        public virtual Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);

        /// <summary>
        /// Always the primary store currency, whereas nopCommerce first honours the currency the
        /// customer chose and then the language's default currency.
        /// </summary>
        public virtual Task<Currency> GetWorkingCurrencyAsync() => _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    /// <summary>The store's one store</summary>
    public class WebStoreContext : IStoreContext
    {
        private readonly IRepository<Store> _storeRepository;

        public WebStoreContext(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        /// <summary>
        /// Always the store with the lowest id. nopCommerce picks the store whose host names match
        /// the request and falls back to the first store only when none does.
        /// </summary>
        public virtual async Task<Store> GetCurrentStoreAsync() => (await _storeRepository.GetAllAsync(q => q.OrderBy(s => s.Id))).FirstOrDefault();
    }

    /// <summary>Plug-ins described by Plugins/*/plugin.json; the installed ones are listed in App_Data/plugins.json</summary>
    public class PluginService
    {
        private const string INSTALLED_PLUGINS_FILE = "~/App_Data/plugins.json";
        private readonly INopFileProvider _fileProvider;
        private readonly List<PluginDescriptor> _descriptors = new();

        public PluginService(INopFileProvider fileProvider)
        {
            _fileProvider = fileProvider;
            var pluginsDirectory = fileProvider.MapPath("~/Plugins");
            if (!Directory.Exists(pluginsDirectory))
                return;
            foreach (var file in Directory.GetFiles(pluginsDirectory, "plugin.json", SearchOption.AllDirectories))
            {
                var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
                descriptor.ReferencedAssembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.AssemblyFileName));
                descriptor.PluginType = descriptor.ReferencedAssembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
                _descriptors.Add(descriptor);
            }
            var installed = InstalledSystemNames();
            foreach (var descriptor in _descriptors)
                descriptor.Installed = installed?.Contains(descriptor.SystemName) == true;
        }

        private List<string> InstalledSystemNames()
        {
            var path = _fileProvider.MapPath(INSTALLED_PLUGINS_FILE);
            return File.Exists(path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) : null;
        }

        private void SaveInstalledSystemNames() =>
            File.WriteAllText(_fileProvider.MapPath(INSTALLED_PLUGINS_FILE),
                JsonSerializer.Serialize(_descriptors.Where(d => d.Installed).Select(d => d.SystemName).ToList()));

        public IList<PluginDescriptor> GetPluginDescriptors() => _descriptors;

        public PluginDescriptor GetPluginDescriptorBySystemName(string systemName) =>
            _descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        public IPlugin GetPluginInstance(PluginDescriptor descriptor, IServiceProvider serviceProvider)
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        }

        public IEnumerable<T> GetInstalledPlugins<T>(IServiceProvider serviceProvider) where T : class, IPlugin =>
            _descriptors.Where(d => d.Installed && typeof(T).IsAssignableFrom(d.PluginType)).Select(d => (T)GetPluginInstance(d, serviceProvider));

        /// <summary>Runs the plug-in's migrations up, then its InstallAsync</summary>
        public async Task InstallPluginAsync(PluginDescriptor descriptor, IServiceProvider serviceProvider)
        {
            new MigrationManager().ApplyUpMigrations(descriptor.ReferencedAssembly);
            await GetPluginInstance(descriptor, serviceProvider).InstallAsync();
            descriptor.Installed = true;
            SaveInstalledSystemNames();
        }

        /// <summary>Runs the plug-in's UninstallAsync, then its migrations down</summary>
        public async Task UninstallPluginAsync(PluginDescriptor descriptor, IServiceProvider serviceProvider)
        {
            await GetPluginInstance(descriptor, serviceProvider).UninstallAsync();
            new MigrationManager().ApplyDownMigrations(descriptor.ReferencedAssembly);
            descriptor.Installed = false;
            SaveInstalledSystemNames();
        }

        public async Task InstallPluginsOnFirstStartAsync(IServiceProvider serviceProvider)
        {
            if (InstalledSystemNames() != null)
                return;
            foreach (var descriptor in _descriptors)
                await InstallPluginAsync(descriptor, serviceProvider);
            SaveInstalledSystemNames();
        }
    }

    public class WidgetPluginManager : IWidgetPluginManager
    {
        private readonly PluginService _pluginService;
        private readonly IServiceProvider _serviceProvider;
        private readonly WidgetSettings _widgetSettings;

        public WidgetPluginManager(PluginService pluginService, IServiceProvider serviceProvider, WidgetSettings widgetSettings)
        {
            _pluginService = pluginService;
            _serviceProvider = serviceProvider;
            _widgetSettings = widgetSettings;
        }

        public virtual Task<IWidgetPlugin> LoadPluginBySystemNameAsync(string systemName) =>
            Task.FromResult(_pluginService.GetInstalledPlugins<IWidgetPlugin>(_serviceProvider)
                .FirstOrDefault(p => p.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase)));

        /// <summary>
        /// Filters by the active names and the zone only. nopCommerce's manager also takes a
        /// customer and a store and drops plug-ins limited to other customer roles or stores.
        /// </summary>
        public virtual async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone = "")
        {
            var active = new List<IWidgetPlugin>();
            foreach (var plugin in _pluginService.GetInstalledPlugins<IWidgetPlugin>(_serviceProvider)
                .Where(p => _widgetSettings.ActiveWidgetSystemNames.Contains(p.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase)))
                if (string.IsNullOrEmpty(widgetZone) || (await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                    active.Add(plugin);
            return active;
        }
    }

    /// <summary>Renders the active widget plug-ins' view components of a widget zone</summary>
    public class WidgetViewComponent : ViewComponent
    {
        private readonly IWidgetPluginManager _widgetPluginManager;

        public WidgetViewComponent(IWidgetPluginManager widgetPluginManager) => _widgetPluginManager = widgetPluginManager;

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            var components = (await _widgetPluginManager.LoadActivePluginsAsync(widgetZone))
                .Select(p => p.GetWidgetViewComponentName(widgetZone)).ToList();
            return View((widgetZone, additionalData, components));
        }
    }

    /// <summary>The host's own tables: one for each entity of the stand-in library</summary>
    [NopMigration("2020/01/31 11:24:16:2551771", "Nop.Data base schema", MigrationProcessType.Installation)]
    public class SchemaMigration : Migration
    {
        private static IEnumerable<Type> EntityTypes => typeof(BaseEntity).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseEntity)) && !t.IsAbstract);

        public override void Up()
        {
            var tableFor = typeof(FluentMigratorExtensions).GetMethod(nameof(FluentMigratorExtensions.TableFor));
            foreach (var type in EntityTypes)
                tableFor.MakeGenericMethod(type).Invoke(null, new object[] { Create });
        }

        public override void Down()
        {
            foreach (var type in EntityTypes)
                Delete.Table(Nop.Data.Mapping.NameCompatibilityManager.GetTableName(type));
        }
    }

    /// <summary>A role's permission goes with the permission record, as nopCommerce's foreign key has it</summary>
    public class PermissionRecordCustomerRoleMappingBuilder : NopEntityBuilder<PermissionRecordCustomerRoleMapping>
    {
        public override void MapEntity(CreateTableExpressionBuilder table) =>
            table.WithColumn(nameof(PermissionRecordCustomerRoleMapping.PermissionRecordId)).AsInt32().NotNullable()
                .ForeignKey(nameof(PermissionRecord), nameof(BaseEntity.Id)).OnDelete(Rule.Cascade);
    }

    /// <summary>Creates the database on the first start with what a nopCommerce installation brings</summary>
    public static class Installation
    {
        public const string ADMIN_EMAIL = "admin@yourStore.com";

        public static async Task InstallDatabaseAsync(IServiceProvider services, string storeUrl)
        {
            var dbPath = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(DataSettingsManager.ConnectionString).DataSource;
            // The database is created and seeded on the first start whenever its file is missing,
            // whereas nopCommerce waits for its install page. DatabaseInstalled is set either way.
            if (!File.Exists(dbPath))
            {
                new MigrationManager().ApplyUpMigrations(typeof(Installation).Assembly);
                using var scope = services.CreateScope();
                var provider = scope.ServiceProvider;

                await provider.GetRequiredService<IRepository<Store>>().InsertAsync(new Store { Name = "Your store name", Url = storeUrl });
                await provider.GetRequiredService<IRepository<Language>>().InsertAsync(new Language { Name = "English", LanguageCulture = "en-US" });
                var currency = new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1 };
                await provider.GetRequiredService<IRepository<Currency>>().InsertAsync(currency);

                var customers = provider.GetRequiredService<IRepository<Customer>>();
                var roles = provider.GetRequiredService<IRepository<CustomerRole>>();
                var mappings = provider.GetRequiredService<IRepository<CustomerCustomerRoleMapping>>();
                // The administrator gets no password, whereas nopCommerce's installation saves the
                // one entered on its install page.
                var admin = new Customer { Email = ADMIN_EMAIL, Username = ADMIN_EMAIL, FirstName = "John", LastName = "Smith", Active = true, CreatedOnUtc = DateTime.UtcNow };
                await customers.InsertAsync(admin);
                foreach (var name in new[] { NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName, NopCustomerDefaults.VendorsRoleName })
                {
                    var role = new CustomerRole { Name = name, SystemName = name, Active = true };
                    await roles.InsertAsync(role);
                    if (name == NopCustomerDefaults.AdministratorsRoleName || name == NopCustomerDefaults.RegisteredRoleName)
                        await mappings.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });
                }

                var settingService = provider.GetRequiredService<ISettingService>();
                await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });
                await settingService.SaveSettingAsync(new TaxSettings { PricesIncludeTax = false, DefaultTaxRate = 0 });
                await settingService.SaveSettingAsync(new WidgetSettings());
                await provider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
                {
                    ["Admin.Configuration.Updated"] = "The settings have been updated successfully.",
                    ["Admin.AccessDenied.Description"] = "You do not have permission to perform the selected operation."
                });
            }
            DataSettingsManager.DatabaseInstalled = true;
        }
    }
}
