using MelveVo.Plugin.Misc.TrackingCodeManager;
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using MelveVo.Plugin.Misc.TrackingCodeManager.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace TrackingCodeManager.Tests;

[Collection("store")]
public class StorePageTests : IAsyncLifetime
{
    private static int _productId;
    private static int _categoryId;
    private readonly TestStore _store;
    private readonly HttpClient _admin;

    public StorePageTests(TestStore store)
    {
        _store = store;
        _admin = store.Client();
    }

    public async Task InitializeAsync()
    {
        await _store.ResetCodesAsync();
        if (_productId != 0)
            return;
        var shirt = await _store.InsertAsync(new Product { Name = "Blue shirt", Sku = "SKU-1", Price = 10.5m, Published = true });
        var hat = await _store.InsertAsync(new Product { Name = "Red hat", Sku = "SKU-2", Price = 20m, Published = true });
        var category = await _store.InsertAsync(new Category { Name = "Clothes" });
        await _store.InsertAsync(new ProductCategory { ProductId = shirt.Id, CategoryId = category.Id });
        await _store.InsertAsync(new ProductCategory { ProductId = hat.Id, CategoryId = category.Id, DisplayOrder = 1 });
        await _store.InsertAsync(new ShoppingCartItem { StoreId = 1, ShoppingCartType = ShoppingCartType.ShoppingCart, CustomerId = TestStore.ADMIN_ID, ProductId = shirt.Id, Quantity = 2, CreatedOnUtc = DateTime.UtcNow });
        (_productId, _categoryId) = (shirt.Id, category.Id);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>A published code created from its template on the admin page</summary>
    private async Task<TrackingCode> CreatePublishedAsync(TypeTag typeTag, string merchantId)
    {
        await _admin.PostAsync("/Admin/TrackingCodeAdmin/Create", TestStore.Form(("Name", typeTag.ToString()), ("TypeTag", ((int)typeTag).ToString()), ("MerchantId", merchantId), ("StoreId", "0")));
        return await _store.InScopeAsync(async p =>
        {
            var service = p.GetRequiredService<ITrackingCodeService>();
            var code = (await service.GetAllTrackingCodesAsync(showHidden: true)).Single(c => c.TypeTag == typeTag);
            code.Published = true;
            await service.UpdateTrackingCodeAsync(code);
            return code;
        });
    }

    private Task SaveTaxRateAsync(decimal rate) =>
        _store.InScopeAsync<object>(async p =>
        {
            await p.GetRequiredService<ISettingService>().SaveSettingAsync(new TaxSettings { DefaultTaxRate = rate });
            return null;
        });

    [Fact]
    public async Task StorePages_WriteEachCodeWithTheEventsOfThePage()
    {
        await CreatePublishedAsync(TypeTag.FacebookPixel, "FB-1");
        await CreatePublishedAsync(TypeTag.GoogleTagManager, "GTM-1");
        await CreatePublishedAsync(TypeTag.GoogleDynamicRemarketing, "AW-2");
        await CreatePublishedAsync(TypeTag.CriteoOneTag, "3333");
        await CreatePublishedAsync(TypeTag.Linkwise, "LW-4");
        await CreatePublishedAsync(TypeTag.TwitterPixel, "TW-5");
        await CreatePublishedAsync(TypeTag.GoogleAdsTag, "AW-6");

        var page = await _admin.PageAsync($"/Product/ProductDetails/{_productId}");
        foreach (var expected in new[] { "fbq('init', 'FB-1')", "fbq('track', 'ViewContent'", "'PageType':'ProductPage'", "id=GTM-1", "gtag('config', 'AW-2')",
            "gtag('event', 'view_item'", "account: 3333", $"{{ event: \"viewItem\", item: \"{_productId}\" }}", "lw(\"viewItem\")", "twq('init','TW-5')",
            "twq('track', 'ViewContent'", "gtag('event', 'ads_view_item'" })
            Assert.Contains(expected, page);
        Assert.DoesNotContain("%TEMPLATE_DYNAMIC_CODE%", page);
        Assert.DoesNotContain("%MerchantId%", page);

        page = await _admin.PageAsync("/ShoppingCart/Cart");
        foreach (var expected in new[] { "fbq('track', 'AddToCart'", "'PageType':'Cart'", "gtag('event', 'add_to_cart'", "event: \"viewBasket\"", "lw(\"viewCart\")", "twq('track', 'AddToCart'" })
            Assert.Contains(expected, page);

        page = await _admin.PageAsync("/Catalog/Search?q=shirt");
        foreach (var expected in new[] { "fbq('track', 'Search'", "search_string: 'shirt'", "gtag('event', 'view_search_results'", "event: \"viewList\"" })
            Assert.Contains(expected, page);
        Assert.Contains(@"search_string: 'O\\\'Neil\nhat'", await _admin.PageAsync("/Catalog/Search?q=" + Uri.EscapeDataString(@"O\'Neil" + "\nhat")));

        //Criteo reports the cart item's price with tax, as the code doesn't exclude it
        await SaveTaxRateAsync(10);
        try
        {
            Assert.Contains("price: 11.55,  quantity: 2", await _admin.PageAsync("/ShoppingCart/Cart"));
        }
        finally
        {
            await SaveTaxRateAsync(0);
        }
    }

    [Fact]
    public async Task CustomCode_OnlyOnItsControllerAndAction_WithItsPlaceholdersFilled()
    {
        await _store.ResetCodesAsync(new TrackingCode
        {
            Name = "Custom", Published = true, IncludeInPages = "", Controller = "catalog", Action = "Search",
            TrackingScriptBeforeEndBody = "<script>custom('%PageType%','%Currency%','%CustomerEmail%','%AllCustomerRoles%')</script>"
        });

        Assert.Contains("custom('search','USD','admin@yourStore.com','Administrators,Registered')", await _admin.PageAsync("/Catalog/Search?q=hat"));
        Assert.DoesNotContain("custom(", await _admin.PageAsync($"/Catalog/Category/{_categoryId}"));
        Assert.DoesNotContain("custom(", await _admin.PageAsync("/"));
    }

    [Fact]
    public async Task UnpublishedOtherStoreAndDisabled_ShowNowhere()
    {
        await _store.ResetCodesAsync(
            new TrackingCode { Name = "Unpublished", Published = false, IncludeInPages = "9999", TrackingScriptBeforeEndHead = "<script>unpublished()</script>" },
            new TrackingCode { Name = "Other store", Published = true, StoreId = 2, IncludeInPages = "9999", TrackingScriptBeforeEndHead = "<script>otherStore()</script>" },
            new TrackingCode { Name = "This store", Published = true, StoreId = 1, IncludeInPages = "9999", TrackingScriptBeforeEndHead = "<script>thisStore()</script>" });

        var page = await _admin.PageAsync("/");
        Assert.Contains("thisStore()", page);
        Assert.DoesNotContain("unpublished()", page);
        Assert.DoesNotContain("otherStore()", page);

        await _admin.PostAsync("/Admin/TrackingCodeSettings/Configure", TestStore.Form(("Enable", "false")));
        try
        {
            Assert.DoesNotContain("thisStore()", await _admin.PageAsync("/"));
        }
        finally
        {
            await _admin.PostAsync("/Admin/TrackingCodeSettings/Configure", TestStore.Form(("Enable", "true")));
        }
    }

    [Fact]
    public async Task OrderCompleted_ConversionWrittenOnce()
    {
        var conversion = await CreatePublishedAsync(TypeTag.GoogleAdsConversionTracking, "AW-7/label");
        await CreatePublishedAsync(TypeTag.Linkwise, "LW-4");
        await CreatePublishedAsync(TypeTag.GoogleUniversalAnalytics, "UA-1");
        var combination = await _store.InsertAsync(new ProductAttributeCombination { ProductId = _productId, AttributesXml = "<Attributes><Size>L</Size></Attributes>", Sku = "SKU-1-L" });
        var address = await _store.InsertAsync(new Address { Email = "buyer@example.com" });
        var order = await _store.InsertAsync(new Order { CustomOrderNumber = "N-1", StoreId = 1, CustomerId = TestStore.ADMIN_ID, BillingAddressId = address.Id, CustomerCurrencyCode = "EUR", CurrencyRate = 2,
            OrderTotal = 30, OrderTax = 3, OrderShippingInclTax = 6, OrderShippingExclTax = 5, CreatedOnUtc = DateTime.UtcNow });
        await _store.InsertAsync(new OrderItem { OrderId = order.Id, ProductId = _productId, Quantity = 2, UnitPriceInclTax = 10.5m, UnitPriceExclTax = 10.5m, AttributesXml = combination.AttributesXml });
        //the conversion leaves out the shipping with its tax, as the code includes tax
        var storeUrl = await _store.InScopeAsync(async p =>
        {
            conversion.ExcludeShippingFee = true;
            await p.GetRequiredService<ITrackingCodeService>().UpdateTrackingCodeAsync(conversion);
            return await SetStoreUrlAsync(p, "https://shop.example.com/");
        });

        string page;
        try
        {
            page = await _admin.PageAsync($"/Checkout/Completed/{order.Id}");
        }
        finally
        {
            await _store.InScopeAsync(p => SetStoreUrlAsync(p, storeUrl));
        }
        Assert.Contains("gtag('config', 'AW-7')", page);
        Assert.Contains("gtag('event', 'conversion'", page);
        Assert.Contains("'send_to': 'AW-7/label'", page);
        Assert.Contains("'value': 48.00", page);
        Assert.Contains("'currency': 'EUR'", page);
        Assert.Contains($"lw(\"addItem\", {{ id:\"{_productId}_{combination.Id}\"", page);
        Assert.Contains($"itemid[1]={_productId}_{combination.Id}&amp;", page);
        Assert.Contains("'affiliation': 'shop.example.com'", page);

        page = await _admin.PageAsync($"/Checkout/Completed/{order.Id}");
        Assert.DoesNotContain("'conversion'", page);
    }

    /// <summary>Sets the store's URL and returns the one it had</summary>
    private static async Task<string> SetStoreUrlAsync(IServiceProvider provider, string url)
    {
        var stores = provider.GetRequiredService<IRepository<Store>>();
        var store = await stores.GetByIdAsync(1);
        (url, store.Url) = (store.Url, url);
        await stores.UpdateAsync(store);
        return url;
    }

    [Fact]
    public async Task CategoryPage_ListsItsProductsAsFacebookImpressions()
    {
        var pixel = await CreatePublishedAsync(TypeTag.FacebookPixel, "FB-1");
        await _store.InScopeAsync<object>(async p =>
        {
            pixel.ProductKey = ProductKey.Sku;
            await p.GetRequiredService<ITrackingCodeService>().UpdateTrackingCodeAsync(pixel);
            return null;
        });

        var page = await _admin.PageAsync($"/Catalog/Category/{_categoryId}");
        Assert.Contains("fbq('trackCustom', 'ViewCategory'", page);
        Assert.Contains("content_ids: ['SKU-1','SKU-2']", page);
        var impressions = page[page.IndexOf("FaceBookProductImpressions = [")..];
        Assert.Contains("'productkey': 'SKU-1'", impressions);
        Assert.Contains("'name': 'Red hat'", impressions);
        Assert.Contains("'price': '20.00'", impressions);
    }

    [Fact]
    public async Task EditedCode_ShowsChangedOnTheNextPage()
    {
        await _store.ResetCodesAsync(new TrackingCode { Name = "Custom", Published = true, IncludeInPages = "9999", TrackingScriptBeforeEndHead = "<script>before()</script>" });
        Assert.Contains("before()", await _admin.PageAsync("/"));
        var code = (await _store.AllAsync<TrackingCode>()).Single();

        await _admin.PostAsync("/Admin/TrackingCodeAdmin/Edit", TestStore.Form(("Id", code.Id.ToString()), ("Name", "Custom"), ("Published", "true"),
            ("SelectedPageTypeIds", "9999"), ("TrackingScriptBeforeEndHead", "<script>after()</script>")));

        var page = await _admin.PageAsync("/");
        Assert.Contains("after()", page);
        Assert.DoesNotContain("before()", page);
    }

    [Fact]
    public async Task OnePageCheckout_WritesEachStepsCodeIntoItsZone()
    {
        await _store.ResetCodesAsync(
            new TrackingCode { Name = "Shipping method", Published = true, IncludeInPages = ((int)PageType.CheckoutShippingMethod).ToString(), TrackingScriptAfterStartBody = "<script>shippingMethod('%PageType%')</script>" },
            new TrackingCode { Name = "Checkout", Published = true, IncludeInPages = ((int)PageType.CheckoutBillingAddress).ToString(), TrackingScriptBeforeEndBody = "<script>checkout('%PageType%')</script>" });

        var page = await _admin.PageAsync("/Checkout/OnePageCheckout");
        var steps = page.Split("<div class=\"step\">");
        Assert.Contains("shippingMethod('checkoutshippingmethod')", steps[2]);
        Assert.Single(page.Split("shippingMethod(").Skip(1));
        Assert.Contains("checkout('initiatecheckout')", page);
        Assert.DoesNotContain("checkout(", await _admin.PageAsync("/ShoppingCart/Cart"));
    }
}
