/*
 * Drives the plug-in's admin pages over HTTP as the administrator and checks both the responses
 * and the stored data. All tests run against one shared store, so a test resets the tracking codes
 * it depends on and puts back settings that would change other tests' pages. Redirects are not
 * followed, so the tests read where the store sends them from the Location header. A guest client
 * shows that protected pages send strangers to the access-denied page, and token-protected forms
 * are posted through PostFormOfPageAsync, which first loads the page holding the form.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.TrackingCodeManager;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Logging;
using Nop.Services.Configuration;
using Xunit;

namespace TrackingCodeManager.Tests;

/// <summary>
/// Joins the shared store fixture, so this class runs on the same host and database as the other
/// test classes, one test at a time.
/// </summary>
[Collection("store")]
public class AdminTests
{
    private readonly TestStore _store;
    private readonly HttpClient _admin;

    public AdminTests(TestStore store)
    {
        _store = store;
        // A client that sends the administrator's customer cookie with each request.
        _admin = store.Client();
    }

    /// <summary>
    /// Reads the codes straight from the repository, not through the admin pages, so asserts see
    /// what was really stored.
    /// </summary>
    private Task<IList<TrackingCode>> CodesAsync() => _store.AllAsync<TrackingCode>();

    [Fact]
    public async Task Settings_LoadAndSave_DeniedToAGuest()
    {
        // Saving answers with the configure page itself rather than a redirect, carrying the
        // success message, the registration notice and the saved serial number in its inputs.
        var response = await _admin.PostAsync("/Admin/TrackingCodeSettings/Configure", TestStore.Form(
            ("Enable", "true"), ("showDebugInfo", "false"), ("SerialNumber", "SERIAL-42"), ("EstimateDeliveryDateOffset", "3")));
        var page = await response.Content.ReadAsStringAsync();
        Assert.Contains("The settings have been updated successfully.", page);
        Assert.Contains("The plugin is not registered.", page);
        Assert.Contains("value=\"SERIAL-42\"", page);
        // Loaded in a fresh scope, so the values come from storage; after a save the version reads
        // 207.
        var settings = await _store.InScopeAsync(p => p.GetRequiredService<ISettingService>().LoadSettingAsync<TrackingCodeManagerSettings>());
        Assert.Equal(("SERIAL-42", 3, 207), (settings.SerialNumber, settings.EstimateDeliveryDateOffset, settings.Version));

        page = await _admin.PageAsync("/Admin/TrackingCodeSettings/Configure");
        Assert.Contains("http://127.0.0.1:5080/", page);

        // A client without a customer cookie is a guest and is redirected instead of being served
        // the page.
        var guest = await _store.Client(null).GetAsync("/Admin/TrackingCodeSettings/Configure");
        Assert.StartsWith("/Security/AccessDenied", guest.Location());
    }

    [Fact]
    public async Task LogFile_WrittenWithDebugInfo_DownloadedAndCleared()
    {
        // Debug info must be on for the store page request below to write to the log file.
        await _admin.PostAsync("/Admin/TrackingCodeSettings/Configure", TestStore.Form(("Enable", "true"), ("showDebugInfo", "true")));
        await _store.ResetCodesAsync(new TrackingCode { Name = "Custom", Published = true, TrackingScriptBeforeEndHead = "<script>log()</script>", IncludeInPages = "9999" });
        // Rendering the home page runs the view component for the head zone, which logs its widget
        // zone, controller and action.
        await _store.Client().PageAsync("/");

        var response = await _admin.GetAsync("/Admin/TrackingCodeSettings/GetLogFile");
        Assert.Equal("application/octet-stream", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("TrackingCodeViewComponent. widgetZone=head_html_tag, controller=Home, action=Index", await response.Content.ReadAsStringAsync());

        // Clearing needs the configure page's token; it redirects back to configure, and once the
        // log is gone, asking for it redirects there too instead of sending a file.
        response = await _admin.PostFormOfPageAsync("/Admin/TrackingCodeSettings/Configure", "/Admin/TrackingCodeSettings/ClearLogFile");
        Assert.Equal("/Admin/TrackingCodeSettings/Configure", response.Location());
        response = await _admin.GetAsync("/Admin/TrackingCodeSettings/GetLogFile");
        Assert.Equal("/Admin/TrackingCodeSettings/Configure", response.Location());

        // Turns debug info off again so later tests in the shared store write no log.
        await _admin.PostAsync("/Admin/TrackingCodeSettings/Configure", TestStore.Form(("Enable", "true"), ("showDebugInfo", "false")));
    }

    [Fact]
    public async Task SampleData_CreatedFromTheTemplates_ThenCleared()
    {
        // Starts from no codes, so the samples are the only rows and ordering by Id gives their
        // order of creation.
        await _store.ResetCodesAsync();
        var response = await _admin.GetAsync("/Admin/TrackingCodeSettings/CreateSampleData");
        Assert.Equal("/Admin/TrackingCodeAdmin/List", response.Location());

        var codes = (await CodesAsync()).OrderBy(c => c.Id).ToList();
        Assert.Equal(new[] { "Facebook Pixel", "Google Dynamic Remarketing", "Google Tag Manager", "Google Analytics" }, codes.Select(c => c.Name));
        // Samples are created unpublished, so none shows on a store page until published.
        Assert.All(codes, c => Assert.False(c.Published));
        Assert.Equal(new[] { "00000000", "00000000", "GTM-XXXX", "00000000" }, codes.Select(c => c.MerchantId));
        Assert.Equal("1,2,3,4,10,16,11,12,13,15,14,30,17,18", codes[1].IncludeInPages);
        Assert.Contains("%TEMPLATE_DYNAMIC_CODE%", codes[0].TrackingScriptBeforeEndHead);
        Assert.Contains("<noscript>", codes[2].TrackingScriptAfterStartBody);

        //only the page's own form clears them: no link, nor a form of another site without the page's token
        await _admin.GetAsync("/Admin/TrackingCodeSettings/ClearData");
        await _admin.PostAsync("/Admin/TrackingCodeSettings/ClearData", TestStore.Form());
        Assert.Equal(4, (await CodesAsync()).Count);
        // With the token and cookie taken from the configure page, the post deletes every code and
        // redirects to the list.
        response = await _admin.PostFormOfPageAsync("/Admin/TrackingCodeSettings/Configure", "/Admin/TrackingCodeSettings/ClearData");
        Assert.Equal("/Admin/TrackingCodeAdmin/List", response.Location());
        Assert.Empty(await CodesAsync());
    }

    [Fact]
    public async Task List_AnswersTheGridWithAllCodes()
    {
        await _store.ResetCodesAsync(
            new TrackingCode { Name = "Published", Published = true, TypeTag = TypeTag.FacebookPixel },
            new TrackingCode { Name = "Hidden", Published = false, StoreId = 2 });

        Assert.Contains("/Admin/TrackingCodeAdmin/Create", await _admin.PageAsync("/Admin/TrackingCodeAdmin/List"));

        // The grid posts paging fields; the answer is JSON with the total count, the draw number
        // echoed back as a string, and one row per code.
        var response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/List", TestStore.Form(("start", "0"), ("length", "15"), ("draw", "3")));
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(2, json.RootElement.GetProperty("recordsTotal").GetInt32());
        Assert.Equal("3", json.RootElement.GetProperty("draw").GetString());
        var rows = json.RootElement.GetProperty("data").EnumerateArray().ToList();
        // Both codes are listed, the unpublished one and the one of store 2 included, so the grid
        // filters neither by publication nor by store.
        Assert.Equal(new[] { "Published", "Hidden" }, rows.Select(r => r.GetProperty("name").GetString()));
        Assert.Equal("FacebookPixel", rows[0].GetProperty("typeTagName").GetString());

        var guest = await _store.Client(null).PostAsync("/Admin/TrackingCodeAdmin/List", TestStore.Form());
        Assert.StartsWith("/Security/AccessDenied", guest.Location());
    }

    [Fact]
    public async Task Create_FromATemplate_NameRequired_MissingTemplateReported()
    {
        await _store.ResetCodesAsync();
        Assert.Contains("GoogleTagManagerConversionTracking", await _admin.PageAsync("/Admin/TrackingCodeAdmin/Create"));

        // An empty name fails validation and the form comes back with the message.
        var response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/Create", TestStore.Form(("Name", ""), ("TypeTag", "2"), ("MerchantId", "GTM-1"), ("StoreId", "0")));
        Assert.Contains("Name is required.", await response.Content.ReadAsStringAsync());

        // A type whose template file can't be read reports the file name in the page,
        // HTML-encoded, and creates nothing.
        response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/Create", TestStore.Form(("Name", "Bizrate"), ("TypeTag", "10"), ("StoreId", "0")));
        Assert.Contains("Can&#x27;t read template from the file &#x27;Bizrate.js&#x27;.", await response.Content.ReadAsStringAsync());
        Assert.Empty(await CodesAsync());

        // Each pair is a template type and the script position where its template puts the dynamic
        // code marker.
        foreach (var (typeTag, position) in new (TypeTag, Func<TrackingCode, string>)[]
        {
            (TypeTag.GoogleTagManager, c => c.TrackingScriptBeforeEndHead),
            (TypeTag.GoogleDynamicRemarketingOld, c => c.TrackingScriptAfterStartBody),
            (TypeTag.TwitterPixel, c => c.TrackingScriptBeforeEndBody),
            (TypeTag.CriteoOneTag, c => c.TrackingScriptBeforeEndHead),
        })
        {
            response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/Create", TestStore.Form(("Name", typeTag.ToString()), ("TypeTag", ((int)typeTag).ToString()), ("MerchantId", "M-1"), ("StoreId", "0")));
            // The newest code has the highest Id, so it is the one just created.
            var code = (await CodesAsync()).OrderBy(c => c.Id).Last();
            // A successful create redirects to the new code's edit page; the code starts
            // unpublished under the posted name.
            Assert.Equal($"/Admin/TrackingCodeAdmin/Edit/{code.Id}", response.Location());
            Assert.Equal((typeTag, false, typeTag.ToString()), (code.TypeTag, code.Published, code.Name));
            Assert.Contains("%TEMPLATE_DYNAMIC_CODE%", position(code));
        }
        var gtm = (await CodesAsync()).Single(c => c.TypeTag == TypeTag.GoogleTagManager);
        // The merchant id placeholder stays in the stored script; it is not filled in at creation.
        Assert.Contains("ns.html?id=%MerchantId%", gtm.TrackingScriptAfterStartBody);
        Assert.Contains((await _store.AllAsync<ActivityLog>()).Select(a => a.SystemKeyword), k => k == "MelveVo.TrackingCodeManager.Add");
    }

    [Fact]
    public async Task Edit_SavesFieldsAndPages_ResetsFixedPages_RefusesALongName()
    {
        await _store.ResetCodesAsync(
            new TrackingCode { Name = "Custom", TypeTag = TypeTag.Custom, IncludeInPages = "" },
            new TrackingCode { Name = "Pixel", TypeTag = TypeTag.FacebookPixel, IncludeInPages = "9999" });
        var custom = (await CodesAsync()).Single(c => c.Name == "Custom");
        var pixel = (await CodesAsync()).Single(c => c.Name == "Pixel");

        Assert.Contains("value=\"Custom\"", await _admin.PageAsync($"/Admin/TrackingCodeAdmin/Edit/{custom.Id}"));

        // Repeated SelectedPageTypeIds fields post several pages; save-continue returns to the
        // edit page.
        var response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/Edit", TestStore.Form(("Id", custom.Id.ToString()), ("Name", "Renamed"),
            ("MerchantId", "M-9"), ("Published", "true"), ("SelectedPageTypeIds", "1"), ("SelectedPageTypeIds", "14"), ("ProductKeyId", "1"),
            ("TrackingScriptBeforeEndBody", "<script>x()</script>"), ("Controller", "Catalog"), ("save-continue", "")));
        Assert.Equal($"/Admin/TrackingCodeAdmin/Edit/{custom.Id}", response.Location());
        custom = (await CodesAsync()).Single(c => c.Id == custom.Id);
        // The page ids are stored joined by commas, and product key id 1 is stored as
        // ProductKey.Sku.
        Assert.Equal(("Renamed", "M-9", true, "1,14", ProductKey.Sku, "Catalog"), (custom.Name, custom.MerchantId, custom.Published, custom.IncludeInPages, custom.ProductKey, custom.Controller));

        // Plain save returns to the list; for the pixel code the posted page selection is dropped
        // and its stored page list stays as it was.
        response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/Edit", TestStore.Form(("Id", pixel.Id.ToString()), ("Name", "Pixel"), ("SelectedPageTypeIds", "1"), ("save", "")));
        Assert.Equal("/Admin/TrackingCodeAdmin/List", response.Location());
        Assert.Equal("9999", (await CodesAsync()).Single(c => c.Id == pixel.Id).IncludeInPages);

        // A 101-character name is refused with the length message, and the stored name is
        // unchanged.
        response = await _admin.PostAsync("/Admin/TrackingCodeAdmin/Edit", TestStore.Form(("Id", pixel.Id.ToString()), ("Name", new string('x', 101))));
        Assert.Contains("You entered 101 characters", await response.Content.ReadAsStringAsync());
        Assert.Equal("Pixel", (await CodesAsync()).Single(c => c.Id == pixel.Id).Name);
    }

    [Fact]
    public async Task Delete_RemovesTheCode()
    {
        await _store.ResetCodesAsync(new TrackingCode { Name = "Doomed" });
        var code = (await CodesAsync()).Single();

        // The guest's delete is redirected to access denied and the code stays.
        var guest = await _store.Client(null).PostAsync($"/Admin/TrackingCodeAdmin/Delete/{code.Id}", TestStore.Form());
        Assert.StartsWith("/Security/AccessDenied", guest.Location());
        Assert.Single(await CodesAsync());

        // The admin's plain POST, with no token, deletes the code and redirects to the list.
        var response = await _admin.PostAsync($"/Admin/TrackingCodeAdmin/Delete/{code.Id}", TestStore.Form());
        Assert.Equal("/Admin/TrackingCodeAdmin/List", response.Location());
        Assert.Empty(await CodesAsync());
    }
}
