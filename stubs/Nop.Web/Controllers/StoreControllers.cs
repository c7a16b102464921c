// Stand-in for nopCommerce's public store pages: each builds its nopCommerce model from the database, publishes
// ModelPreparedEvent and renders the layout whose widget zones show the active widget plug-ins.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Infrastructure;
using Nop.Web.Models.Catalog;
using Nop.Web.Models.Checkout;
using Nop.Web.Models.Order;

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : Controller
    {
        protected IEventPublisher EventPublisher => HttpContext.RequestServices.GetRequiredService<IEventPublisher>();

        protected IRepository<T> Repository<T>() where T : BaseEntity => HttpContext.RequestServices.GetRequiredService<IRepository<T>>();

        /// <summary>Publishes the page's model prepared event, then renders the page</summary>
        protected async Task<IActionResult> PageAsync(string title, BaseNopModel model = null, string view = "Page")
        {
            if (model != null)
                await EventPublisher.PublishAsync(new ModelPreparedEvent<BaseNopModel>(model));
            ViewBag.Title = title;
            return View(view, model);
        }

        /// <summary>
        /// Prices are the product's raw price as "0.00" text, and URLs are controller paths built
        /// from the id. nopCommerce converts and formats prices for the working currency and builds
        /// URLs from each entity's search engine name.
        /// </summary>
        protected async Task<List<ProductOverviewModel>> PrepareProductOverviewModelsAsync(IEnumerable<int> productIds)
        {
            var ids = productIds.ToList();
            return (await Repository<Product>().GetAllAsync(q => q.Where(p => ids.Contains(p.Id) && p.Published && !p.Deleted).OrderBy(p => p.Id)))
                .Select(p => new ProductOverviewModel
                {
                    Id = p.Id,
                    Name = p.Name,
                    SeName = $"Product/ProductDetails/{p.Id}",
                    Sku = p.Sku,
                    ProductPrice = new ProductOverviewModel.ProductPriceModel { PriceValue = p.Price, Price = p.Price.ToString("0.00") },
                    DefaultPictureModel = new() { ImageUrl = $"/images/thumbs/{p.Id}.jpeg", Title = p.Name }
                }).ToList();
        }

        protected async Task<List<CategoryModel>> PrepareCategoryBreadcrumbAsync(int categoryId)
        {
            var breadcrumb = new List<CategoryModel>();
            var category = await Repository<Category>().GetByIdAsync(categoryId);
            while (category != null && breadcrumb.All(c => c.Id != category.Id))
            {
                breadcrumb.Insert(0, new CategoryModel { Id = category.Id, Name = category.Name, SeName = $"Catalog/Category/{category.Id}" });
                category = await Repository<Category>().GetByIdAsync(category.ParentCategoryId);
            }
            return breadcrumb;
        }
    }

    public class HomeController : BasePublicController
    {
        public Task<IActionResult> Index() => PageAsync("Home page");
    }

    public class ProductController : BasePublicController
    {
        public async Task<IActionResult> ProductDetails(int id)
        {
            var product = await Repository<Product>().GetByIdAsync(id);
            // Unpublished products are hidden from everyone here, while nopCommerce lets customers
            // with admin panel and product management rights preview them.
            if (product == null || product.Deleted || !product.Published)
                return NotFound();

            var workContext = HttpContext.RequestServices.GetRequiredService<IWorkContext>();
            var categoryIds = (await Repository<ProductCategory>().GetAllAsync(q => q.Where(pc => pc.ProductId == id).OrderBy(pc => pc.DisplayOrder))).Select(pc => pc.CategoryId).ToList();
            var manufacturerIds = (await Repository<ProductManufacturer>().GetAllAsync(q => q.Where(pm => pm.ProductId == id))).Select(pm => pm.ManufacturerId).ToList();
            var model = new ProductDetailsModel
            {
                Id = product.Id,
                Name = product.Name,
                SeName = $"Product/ProductDetails/{product.Id}",
                Sku = product.Sku,
                ProductPrice = new ProductDetailsModel.ProductPriceModel
                {
                    CurrencyCode = (await workContext.GetWorkingCurrencyAsync()).CurrencyCode,
                    PriceValue = product.Price,
                    Price = product.Price.ToString("0.00")
                },
                PictureModels = { new() { ImageUrl = $"/images/thumbs/{product.Id}.jpeg", FullSizeImageUrl = $"/images/{product.Id}.jpeg", Title = product.Name } },
                ProductManufacturers = (await Repository<Manufacturer>().GetAllAsync(q => q.Where(m => manufacturerIds.Contains(m.Id))))
                    .Select(m => new ManufacturerBriefInfoModel { Id = m.Id, Name = m.Name, SeName = $"Catalog/Manufacturer/{m.Id}" }).ToList()
            };
            if (categoryIds.Any())
                model.Breadcrumb.CategoryBreadcrumb = (await PrepareCategoryBreadcrumbAsync(categoryIds[0]))
                    .Select(c => new CategorySimpleModel { Id = c.Id, Name = c.Name, SeName = c.SeName }).ToList();
            // One placeholder attribute named Attributes stands for any attribute combinations,
            // whereas nopCommerce builds one model for each attribute mapped to the product.
            if ((await Repository<ProductAttributeCombination>().GetAllAsync(q => q.Where(c => c.ProductId == id))).Any())
                model.ProductAttributes.Add(new ProductDetailsModel.ProductAttributeModel { Name = "Attributes" });

            //related products: the other products of its first category
            var relatedIds = (await Repository<ProductCategory>().GetAllAsync(q => q.Where(pc => categoryIds.Take(1).Contains(pc.CategoryId) && pc.ProductId != id))).Select(pc => pc.ProductId);
            // nopCommerce takes related products from the product's own related-products list, not
            // from a shared category.
            IEnumerable<BaseNopModel> related = await PrepareProductOverviewModelsAsync(relatedIds);
            await EventPublisher.PublishAsync(new ModelPreparedEvent<IEnumerable<BaseNopModel>>(related));

            return await PageAsync(product.Name, model);
        }
    }

    public class CatalogController : BasePublicController
    {
        public async Task<IActionResult> Category(int id)
        {
            var category = await Repository<Category>().GetByIdAsync(id);
            if (category == null)
                return NotFound();
            var productIds = (await Repository<ProductCategory>().GetAllAsync(q => q.Where(pc => pc.CategoryId == id).OrderBy(pc => pc.DisplayOrder))).Select(pc => pc.ProductId);
            var model = new CategoryModel
            {
                Id = category.Id,
                Name = category.Name,
                SeName = $"Catalog/Category/{category.Id}",
                DisplayCategoryBreadcrumb = true,
                CategoryBreadcrumb = await PrepareCategoryBreadcrumbAsync(id),
                CatalogProductsModel = { Products = await PrepareProductOverviewModelsAsync(productIds) }
            };
            return await PageAsync(category.Name, model);
        }

        public async Task<IActionResult> Manufacturer(int id)
        {
            var manufacturer = await Repository<Manufacturer>().GetByIdAsync(id);
            if (manufacturer == null)
                return NotFound();
            var productIds = (await Repository<ProductManufacturer>().GetAllAsync(q => q.Where(pm => pm.ManufacturerId == id))).Select(pm => pm.ProductId);
            var model = new ManufacturerModel
            {
                Id = manufacturer.Id,
                Name = manufacturer.Name,
                SeName = $"Catalog/Manufacturer/{manufacturer.Id}",
                CatalogProductsModel = { Products = await PrepareProductOverviewModelsAsync(productIds) }
            };
            return await PageAsync(manufacturer.Name, model);
        }

        public async Task<IActionResult> Vendor(int id)
        {
            var vendor = await Repository<Nop.Core.Domain.Vendors.Vendor>().GetByIdAsync(id);
            if (vendor == null)
                return NotFound();
            var productIds = (await Repository<Product>().GetAllAsync(q => q.Where(p => p.VendorId == id))).Select(p => p.Id);
            var model = new VendorModel
            {
                Id = vendor.Id,
                Name = vendor.Name,
                SeName = $"Catalog/Vendor/{vendor.Id}",
                CatalogProductsModel = { Products = await PrepareProductOverviewModelsAsync(productIds) }
            };
            return await PageAsync(vendor.Name, model);
        }

        public async Task<IActionResult> ProductsByTag(int id)
        {
            var tag = await Repository<ProductTag>().GetByIdAsync(id);
            if (tag == null)
                return NotFound();
            var productIds = (await Repository<ProductProductTagMapping>().GetAllAsync(q => q.Where(m => m.ProductTagId == id))).Select(m => m.ProductId);
            var model = new ProductsByTagModel
            {
                Id = tag.Id,
                TagName = tag.Name,
                TagSeName = $"Catalog/ProductsByTag/{tag.Id}",
                CatalogProductsModel = { Products = await PrepareProductOverviewModelsAsync(productIds) }
            };
            return await PageAsync(tag.Name, model);
        }

        public async Task<IActionResult> Search(string q)
        {
            var productIds = string.IsNullOrWhiteSpace(q)
                ? new List<int>()
                : (await Repository<Product>().GetAllAsync(query => query.Where(p => p.Name.Contains(q)))).Select(p => p.Id).ToList();
            var model = new SearchModel { q = q, CatalogProductsModel = { Products = await PrepareProductOverviewModelsAsync(productIds) } };
            return await PageAsync("Search", model);
        }
    }

    public class ShoppingCartController : BasePublicController
    {
        public Task<IActionResult> Cart() => PageAsync("Shopping cart");

        public Task<IActionResult> Wishlist() => PageAsync("Wishlist");
    }

    public class CheckoutController : BasePublicController
    {
        public Task<IActionResult> Index() => PageAsync("Checkout");
        public Task<IActionResult> BillingAddress() => PageAsync("Billing address");
        public Task<IActionResult> ShippingAddress() => PageAsync("Shipping address");
        public Task<IActionResult> ShippingMethod() => PageAsync("Shipping method");
        public Task<IActionResult> PaymentMethod() => PageAsync("Payment method");
        public Task<IActionResult> PaymentInfo() => PageAsync("Payment info");
        public Task<IActionResult> Confirm() => PageAsync("Confirm order");
        public Task<IActionResult> OnePageCheckout() => PageAsync("Checkout", view: "OnePageCheckout");

        /// <summary>The order just placed: the given one of the current customer, else the customer's last one</summary>
        public async Task<IActionResult> Completed(int? id)
        {
            var customer = await HttpContext.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            var order = (await Repository<Order>().GetAllAsync(q => q.Where(o => o.CustomerId == customer.Id && (id == null || o.Id == id)).OrderByDescending(o => o.Id))).FirstOrDefault();
            if (order == null)
                return RedirectToAction("Index", "Home");
            return await PageAsync("Thank you", new CheckoutCompletedModel { OrderId = order.Id, CustomOrderNumber = order.CustomOrderNumber });
        }
    }

    public class OrderController : BasePublicController
    {
        public async Task<IActionResult> Details(int id)
        {
            var customer = await HttpContext.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            var order = await Repository<Order>().GetByIdAsync(id);
            // A deleted order is still shown to its owner, and another customer's order gives
            // NotFound. nopCommerce refuses deleted orders too and answers with a Challenge.
            if (order == null || order.CustomerId != customer.Id)
                return NotFound();
            return await PageAsync($"Order #{order.CustomOrderNumber}", new OrderDetailsModel { Id = order.Id, CustomOrderNumber = order.CustomOrderNumber });
        }
    }

    public class CustomerController : BasePublicController
    {
        public Task<IActionResult> RegisterResult() => PageAsync("Your registration completed");

        /// <summary>Sign-in stand-in: no password, the customer of the e-mail becomes the current one</summary>
        public Task<IActionResult> Login() => PageAsync("Log in", view: "Login");

        [HttpPost]
        public async Task<IActionResult> Login(string email)
        {
            var customer = (await Repository<Customer>().GetAllAsync(q => q.Where(c => c.Email == email && c.Active))).FirstOrDefault();
            if (customer == null)
                return await PageAsync("Log in", view: "Login");
            Response.Cookies.Append(WebWorkContext.CUSTOMER_COOKIE, customer.Id.ToString(), new CookieOptions { HttpOnly = true });
            // Sends the signed-in customer to the admin area, whereas nopCommerce returns to a
            // local return URL or else to the home page.
            return Redirect("~/Admin");
        }
    }

    public class SecurityController : BasePublicController
    {
        /// <summary>
        /// pageUrl is ignored here; nopCommerce writes it to its log together with the customer who
        /// was refused.
        /// </summary>
        public Task<IActionResult> AccessDenied(string pageUrl) => PageAsync("Access denied");
    }
}
