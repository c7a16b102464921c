/*
 * Hosts the store in-process through WebApplicationFactory, on a data folder made fresh for each
 * test run, and gives the tests clients and data helpers. One TestStore is shared by every class
 * in the store collection, and the assembly runs tests one at a time, so helpers such as
 * ResetCodesAsync set up state instead of relying on isolation. Data helpers open a DI scope per
 * call; clients follow no redirects and keep no cookies.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrackingCodeManager.Tests;

/// <summary>The stand-in store started on a database of its own, as the README's start command starts it</summary>
public class TestStore : WebApplicationFactory<Program>
{
    /// <summary>
    /// Unique per run and fixed for the process, so a second TestStore opens the same database.
    /// </summary>
    public static readonly string AppDataPath = Path.Combine(Path.GetTempPath(), "tcm-tests-" + Guid.NewGuid().ToString("N"));

    static TestStore()
    {
        // Set in the static constructor so the value is in place before any host reads it.
        Environment.SetEnvironmentVariable("AppDataPath", AppDataPath);
    }

    public const int ADMIN_ID = 1;

    /// <summary>A client as the customer of that id; without one, a new guest at each request</summary>
    public HttpClient Client(int? customerId = ADMIN_ID)
    {
        // Redirects are not followed, so tests can read Location; cookies are not kept, so
        // identity comes only from the header below.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = false });
        if (customerId.HasValue)
            client.DefaultRequestHeaders.Add("Cookie", $"Nop.customer={customerId}");
        return client;
    }

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // Each call gets its own scope, disposed when the action completes.
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task<IList<T>> AllAsync<T>() where T : BaseEntity =>
        InScopeAsync(p => p.GetRequiredService<IRepository<T>>().GetAllAsync());

    public Task<T> InsertAsync<T>(T entity) where T : BaseEntity =>
        InScopeAsync(async p => { await p.GetRequiredService<IRepository<T>>().InsertAsync(entity); return entity; });

    /// <summary>Leaves only these tracking codes (through the plug-in's service, as the admin pages do)</summary>
    public Task ResetCodesAsync(params TrackingCode[] codes) =>
        InScopeAsync<object>(async p =>
        {
            // Deletes every code, hidden ones too, before inserting, so the given codes are all
            // that remain.
            var service = p.GetRequiredService<ITrackingCodeService>();
            foreach (var code in await service.GetAllTrackingCodesAsync(showHidden: true))
                await service.DeleteTrackingCodeAsync(code);
            foreach (var code in codes)
                await service.InsertTrackingCodeAsync(code);
            return null;
        });

    /// <summary>
    /// Keeps order and repeated keys, so one field can carry several values.
    /// </summary>
    public static FormUrlEncodedContent Form(params (string, string)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
}

[CollectionDefinition("store")]
public class StoreCollection : ICollectionFixture<TestStore>
{
}

public static class HttpExtensions
{
    public static async Task<string> PageAsync(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // Fails the test on anything but 200, redirects included.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Posts a form of that page with its request verification token and cookie, as the browser does</summary>
    public static async Task<HttpResponseMessage> PostFormOfPageAsync(this HttpClient client, string pageUrl, string actionUrl)
    {
        var page = await client.GetAsync(pageUrl);
        // Reads the token from the page's hidden input.
        var token = Regex.Match(await page.Content.ReadAsStringAsync(), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var request = new HttpRequestMessage(HttpMethod.Post, actionUrl) { Content = TestStore.Form(("__RequestVerificationToken", token)) };
        // Sends the client's customer cookie together with the cookies the page set, each cut to
        // name=value; GetValues throws if either header is missing, so the client needs a customer
        // id and the page must set a cookie.
        var cookies = client.DefaultRequestHeaders.GetValues("Cookie").Concat(page.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
        request.Headers.Add("Cookie", string.Join("; ", cookies));
        return await client.SendAsync(request);
    }

    /// <summary>
    /// Null when the response has no Location header.
    /// </summary>
    public static string Location(this HttpResponseMessage response) => response.Headers.Location?.OriginalString;
}
