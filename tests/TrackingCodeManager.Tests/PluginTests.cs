/*
 * Checks the plug-in's life cycle in the store: what its install leaves in the database, that
 * uninstall removes it and install puts it back, that a restart raises the settings of an older
 * version, and that its admin menu and system warning appear as expected. PluginDataStoredAsync
 * reads six separate traces of an install and insists they agree, so a half-done install or
 * uninstall fails instead of passing. Tests that change shared state, a permission mapping or the
 * static engine context, restore it before ending, because every class shares one store.
 */
using System.Net;
using MelveVo.Plugin.Misc.TrackingCodeManager;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace TrackingCodeManager.Tests;

[Collection("store")]
public class PluginTests
{
    private readonly TestStore _store;

    public PluginTests(TestStore store) => _store = store;

    /// <summary>
    /// Asks SQLite's catalog directly, on the store's own connection string, whether a table of
    /// that name exists; the name is put into the query text as given.
    /// </summary>
    private static bool TableExists(string table)
    {
        using var connection = new SqliteConnection(DataSettingsManager.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"select count(*) from sqlite_master where type='table' and name='{table}'";
        return (long)command.ExecuteScalar() == 1;
    }

    private async Task<bool> PluginDataStoredAsync()
    {
        var resources = await _store.AllAsync<LocaleStringResource>();
        var permission = (await _store.AllAsync<PermissionRecord>()).SingleOrDefault(p => p.SystemName == "MelveVo.TrackingCodeManager");
        // Whether that permission is granted to customer role 1; false when the permission is
        // missing, since a null id matches no mapping.
        var granted = (await _store.AllAsync<PermissionRecordCustomerRoleMapping>()).Any(m => m.PermissionRecordId == permission?.Id && m.CustomerRoleId == 1);
        var settings = await _store.AllAsync<Setting>();
        var widgetSettings = await _store.InScopeAsync(p => p.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>());
        var stored = new[]
        {
            TableExists("ZENDATRA_TrackingCode"),
            resources.Any(r => r.ResourceName == "admin.melvevo.plugin.misc.trackingcodemanager.menu.name"),
            permission != null,
            granted,
            settings.Any(s => s.Name.StartsWith("trackingcodemanagersettings.")),
            widgetSettings.ActiveWidgetSystemNames.Contains("MelveVo.TrackingCodeManager")
        };
        // All six traces must be present or all absent; the message lists the flags so a mixed
        // state shows which one differs.
        Assert.True(stored.All(s => s) || stored.All(s => !s), string.Join(",", stored));
        // With agreement checked, the table's presence stands for all six.
        return stored[0];
    }

    [Fact]
    public async Task InstallOnFirstStart_UninstallAndInstallAgain()
    {
        // The first start of the store installed the plug-in with its settings enabled.
        Assert.True(await PluginDataStoredAsync());
        var settings = await _store.InScopeAsync(p => p.GetRequiredService<ISettingService>().LoadSettingAsync<TrackingCodeManagerSettings>());
        Assert.True(settings.Enable);
        Assert.Equal(207, settings.Version);

        var admin = _store.Client();
        // Uninstall redirects; afterwards no role mapping at all is left and no resource name
        // mentions the plug-in's namespace, in any letter case.
        var response = await admin.PostAsync("/Admin/Plugin/Uninstall", TestStore.Form(("systemName", "MelveVo.TrackingCodeManager")));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.False(await PluginDataStoredAsync());
        Assert.Empty(await _store.AllAsync<PermissionRecordCustomerRoleMapping>());
        Assert.DoesNotContain("MelveVo.Plugin.Misc", string.Join(",", (await _store.AllAsync<LocaleStringResource>()).Select(r => r.ResourceName)), StringComparison.OrdinalIgnoreCase);

        // Installing again restores all six traces.
        await admin.PostAsync("/Admin/Plugin/Install", TestStore.Form(("systemName", "MelveVo.TrackingCodeManager")));
        Assert.True(await PluginDataStoredAsync());
    }

    [Fact]
    public async Task Start_UpdatesSettingsOfAnOlderVersion()
    {
        // Lowers the stored version so the next start has an older version to update.
        await _store.InScopeAsync<object>(async p =>
        {
            var settingService = p.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<TrackingCodeManagerSettings>();
            settings.Version = 150;
            await settingService.SaveSettingAsync(settings);
            return null;
        });

        //a second start of the store on the same database
        using (var restarted = new TestStore())
        {
            // Creating a client starts the second host, whose start runs the update.
            restarted.Client();
            var settings = await restarted.InScopeAsync(p => p.GetRequiredService<ISettingService>().LoadSettingAsync<TrackingCodeManagerSettings>());
            Assert.Equal(207, settings.Version);
        }
        // The second store replaced the static engine context; this points it back at the shared
        // store's services so later tests resolve through it.
        Nop.Core.Infrastructure.EngineContext.Current = new Nop.Core.Infrastructure.NopEngine { ServiceProvider = _store.Services };
    }

    [Fact]
    public async Task AdminMenu_ShowsTheNodesOnlyWithThePermission()
    {
        var page = await _store.Client().PageAsync("/Admin");
        Assert.Contains("MelveVo", page);
        Assert.Contains("Tracking Code Manager", page);
        Assert.Contains("href=\"/Admin/TrackingCodeAdmin/List\"", page);
        Assert.Contains("href=\"/Admin/TrackingCodeSettings/Configure\"", page);

        // The only mapping in the store, the grant checked for role 1 at install, removed here to
        // take the permission away.
        var mapping = (await _store.AllAsync<PermissionRecordCustomerRoleMapping>()).Single();
        await _store.InScopeAsync<object>(async p => { await p.GetRequiredService<IRepository<PermissionRecordCustomerRoleMapping>>().DeleteAsync(mapping); return null; });
        try
        {
            page = await _store.Client().PageAsync("/Admin");
            // Only the menu part before the plugins heading is checked, as the plug-in's name may
            // still appear lower on the page.
            Assert.DoesNotContain("MelveVo", page.Split("<h1>Plugins</h1>")[0]);
            var response = await _store.Client().GetAsync("/Admin/TrackingCodeAdmin/List");
            Assert.StartsWith("/Security/AccessDenied", response.Location());
        }
        finally
        {
            // Puts the grant back as a new row with the same record and role, even when an assert
            // failed.
            await _store.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = mapping.PermissionRecordId, CustomerRoleId = mapping.CustomerRoleId });
        }

        var guest = await _store.Client(null).GetAsync("/Admin");
        Assert.StartsWith("/Security/AccessDenied", guest.Location());
    }

    [Fact]
    public async Task SystemWarnings_ShowTheLicenceNoticeWhateverTheSerialNumber()
    {
        var admin = _store.Client();
        // Saving a serial number does not remove the notice from the warnings page.
        await admin.PostAsync("/Admin/TrackingCodeSettings/Configure", TestStore.Form(("Enable", "true"), ("SerialNumber", "1234-5678-ABCD")));

        var page = await admin.PageAsync("/Admin/Common/Warnings");
        Assert.Contains("MelveVo.TrackingCodeManager. The plugin is not registered.", page);
    }
}
