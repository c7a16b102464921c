// Stand-in for the nopCommerce store: registers the host's services, loads the plug-ins named by
// Plugins/*/plugin.json, runs their INopStartup classes, creates and seeds the SQLite database on the first start
// and installs the plug-ins then.
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Events;
using Nop.Web.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);

var appDataPath = builder.Configuration["AppDataPath"] ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data");
Directory.CreateDirectory(appDataPath);
// The store's database is one SQLite file under App_Data; nopCommerce itself runs on SQL Server,
// MySQL or PostgreSQL.
DataSettingsManager.ConnectionString = $"Data Source={Path.Combine(appDataPath, "nop.db")};Foreign Keys=True";
var fileProvider = new NopFileProvider(AppContext.BaseDirectory, appDataPath);
var pluginService = new PluginService(fileProvider);

var services = builder.Services;
var mvc = services.AddControllersWithViews();
foreach (var descriptor in pluginService.GetPluginDescriptors())
    foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(descriptor.ReferencedAssembly).GetApplicationParts(descriptor.ReferencedAssembly))
        mvc.PartManager.ApplicationParts.Add(part);
services.AddFluentValidationAutoValidation();
services.AddHttpContextAccessor();
services.AddNopServices(fileProvider, pluginService);

//settings and event consumers of the host and the plug-ins
foreach (var type in NopTypeFinder.FindClassesOfType(typeof(ISettings)))
    services.AddScoped(type, provider => provider.GetRequiredService<Nop.Services.Configuration.ISettingService>().LoadSettingAsync(type).GetAwaiter().GetResult());
foreach (var type in NopTypeFinder.FindClassesOfType(typeof(IConsumer<>)))
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

var startups = NopTypeFinder.FindClassesOfType(typeof(INopStartup)).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

var app = builder.Build();
EngineContext.Current = new NopEngine { ServiceProvider = app.Services };

await Installation.InstallDatabaseAsync(app.Services, builder.Configuration["StoreUrl"] ?? "http://127.0.0.1:5080/");
await pluginService.InstallPluginsOnFirstStartAsync(app.Services);

foreach (var startup in startups)
    startup.Configure(app);

app.UseRouting();
app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();

public partial class Program
{
}
