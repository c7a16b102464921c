/*
 * Listens for nopCommerce model-prepared events and records, for the current request, which
 * storefront models and product lists were built, so that later code can read them from
 * HttpContext.Items. Single-model events for a fixed set of page models store the model under one
 * Items key. Category, manufacturer, vendor, tag and search pages, and a reflected JCarouselModel
 * product grid, also merge their product overviews into a per-request ProductImpression list under
 * a second key. List events of product overviews feed that same list, and every path returns an
 * already-completed task.
 */
using MelveVo.Plugin.Misc.TrackingCodeManager.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Catalog;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.TrackingCodeManager
{
    public class ModelPreparedEventConsumer : IConsumer<ModelPreparedEvent<BaseNopModel>>, IConsumer<ModelPreparedEvent<IEnumerable<BaseNopModel>>>
    {
        #region Fields

        private readonly IHttpContextAccessor _httpContextAccessor;

        #endregion

        #region Constructor

        public ModelPreparedEventConsumer(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Merges products into the request's impression list, skipping any Id already present, so
        /// a product shown both as featured and in the grid is recorded once. For example, a list
        /// holding Ids 5 and 7 with input 7 and 9 becomes 5, 7, 9.
        /// </summary>
        private void AddToProductImpressions(IList<ProductOverviewModel> products)
        {
            // Empty input returns before HttpContext.Items is read or written.
            if (!products.Any())
                return;

            var productImpressions = new List<ProductImpression>();
            // Reuses the list already stored for this request and changes it in place; if the key
            // is missing or holds another type, a new list starts instead.
            if (_httpContextAccessor.HttpContext.Items.ContainsKey(TrackingCodeDefaults.HttpContextProducts))
            {
                if (_httpContextAccessor.HttpContext.Items[TrackingCodeDefaults.HttpContextProducts] != null && _httpContextAccessor.HttpContext.Items[TrackingCodeDefaults.HttpContextProducts] is List<ProductImpression>)
                {
                    productImpressions = (List<ProductImpression>)_httpContextAccessor.HttpContext.Items[TrackingCodeDefaults.HttpContextProducts];
                }
            }

            foreach (var p in products)
            {
                // Checks against the whole accumulated list, including entries added earlier in
                // this same loop.
                if (!productImpressions.Any(a => a.Id == p.Id))
                {
                    // Url takes the SeName slug, and Price stays null when the product has no
                    // price model.
                    productImpressions.Add(new ProductImpression()
                    {
                        Id = p.Id,
                        Name = p.Name,
                        Price = p.ProductPrice?.PriceValue,
                        Url = p.SeName,
                        ImageUrl = p.DefaultPictureModel.ImageUrl
                    });
                }
            }

            // Writing back is needed when a new list was created; for a reused list it stores the
            // same instance again.
            _httpContextAccessor.HttpContext.Items[TrackingCodeDefaults.HttpContextProducts] = productImpressions;
        }

        #endregion

        #region Functions

        public Task HandleEventAsync(ModelPreparedEvent<BaseNopModel> eventMessage)
        {
            var model = eventMessage.Model;
            if (model == null)
                return Task.CompletedTask;

            if (model is ProductDetailsModel
                || model is CategoryModel
                || model is ProductsByTagModel
                || model is ManufacturerModel
                || model is VendorModel
                || model is Nop.Web.Models.Checkout.CheckoutCompletedModel
                || model is Nop.Web.Models.Order.OrderDetailsModel
                || model is SearchModel
                )
            {
                // Stored before the type branches, so every listed model type is kept, and a later
                // qualifying model in the same request replaces it.
                _httpContextAccessor.HttpContext.Items[TrackingCodeDefaults.HttpContextID] = model;
                if (model is CategoryModel)
                {
                    // Featured products are merged before the grid, so they keep the earlier
                    // positions in the impression list.
                    AddToProductImpressions(((CategoryModel)model).FeaturedProducts);
                    AddToProductImpressions(((CategoryModel)model).CatalogProductsModel.Products);
                    return Task.CompletedTask;
                }
                if (model is ManufacturerModel)
                {
                    AddToProductImpressions(((ManufacturerModel)model).FeaturedProducts);
                    AddToProductImpressions(((ManufacturerModel)model).CatalogProductsModel.Products);
                    return Task.CompletedTask;
                }
                if (model is VendorModel)
                {
                    AddToProductImpressions(((VendorModel)model).CatalogProductsModel.Products);
                    return Task.CompletedTask;
                }
                if (model is ProductsByTagModel)
                {
                    AddToProductImpressions(((ProductsByTagModel)model).CatalogProductsModel.Products);
                    return Task.CompletedTask;
                }
                if (model is SearchModel)
                {
                    AddToProductImpressions(((SearchModel)model).CatalogProductsModel.Products);
                    return Task.CompletedTask;
                }
                // Product details, checkout-completed and order-details models reach here and are
                // only stored, adding no impressions.
                return Task.CompletedTask;
            }
            else if (model.GetType().Name == "JCarouselModel")
            {
                IList<ProductOverviewModel> products = new List<ProductOverviewModel>();
                try
                {
                    // Only carousels whose data source is "product-grid" are read. Any reflection
                    // or cast failure is swallowed by the empty catch, and products collected
                    // before the failure are still merged below.
                    if ((string)model.GetType().GetProperty("DataSourceTypeClass").GetValue(model, null) == "product-grid")
                    {
                        var items = model.GetType().GetProperty("Items").GetValue(model, null);
                        if (items == null)
                        {
                            return Task.CompletedTask;
                        }

                        foreach (var item in items as IList)
                        {
                            var p = (ProductOverviewModel)item.GetType().GetProperty("ProductOverviewModel").GetValue(item, null);
                            // Skips null overviews and those with Id 0.
                            if (p != null && p.Id != 0)
                            {
                                products.Add(p);
                            }
                        }
                    }
                }
                catch
                {
                }

                if (products.Any())
                {
                    AddToProductImpressions(products);
                }

                return Task.CompletedTask;
            }

            return Task.CompletedTask;
        }

        public Task HandleEventAsync(ModelPreparedEvent<IEnumerable<BaseNopModel>> eventMessage)
        {
            var model = eventMessage.Model;
            if (model == null)
                return Task.CompletedTask;

            //related products
            if (model is IEnumerable<ProductOverviewModel>)
            {
                AddToProductImpressions((IList<ProductOverviewModel>)model);
                return Task.CompletedTask;
            }
            return Task.CompletedTask;
        }

        #endregion

    }
}
