// Stand-in for nopCommerce's public store models (Nop.Web.Models.*): the properties that the TrackingCodeManager
// plug-in reads and the stand-in store fills from its database.
using Nop.Web.Framework.Models;

namespace Nop.Web.Models.Media
{
    public partial record PictureModel : BaseNopModel
    {
        public string ImageUrl { get; set; }
        public string FullSizeImageUrl { get; set; }
        public string Title { get; set; }
    }
}

namespace Nop.Web.Models.Catalog
{
    using Nop.Web.Models.Media;

    public partial record ProductOverviewModel : BaseNopEntityModel
    {
        /// <summary>
        /// Only these properties exist here; nopCommerce's model also carries more, such as
        /// ShortDescription.
        /// </summary>
        public string Name { get; set; }
        public string SeName { get; set; }
        public string Sku { get; set; }
        public ProductPriceModel ProductPrice { get; set; } = new();
        public PictureModel DefaultPictureModel { get; set; } = new();

        public partial record ProductPriceModel : BaseNopModel
        {
            public string Price { get; set; }
            public decimal? PriceValue { get; set; }
        }
    }

    public partial record CatalogProductsModel : BaseNopModel
    {
        public IList<ProductOverviewModel> Products { get; set; } = new List<ProductOverviewModel>();
    }

    public partial record CategorySimpleModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string SeName { get; set; }
    }

    public partial record ManufacturerBriefInfoModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string SeName { get; set; }
    }

    public partial record ProductDetailsModel : BaseNopEntityModel
    {
        /// <summary>
        /// Only these properties exist here; nopCommerce's model also carries more, such as
        /// ShortDescription and FullDescription.
        /// </summary>
        public string Name { get; set; }
        public string SeName { get; set; }
        public string Sku { get; set; }
        public ProductPriceModel ProductPrice { get; set; } = new();
        public ProductBreadcrumbModel Breadcrumb { get; set; } = new();
        public IList<PictureModel> PictureModels { get; set; } = new List<PictureModel>();
        public IList<ProductAttributeModel> ProductAttributes { get; set; } = new List<ProductAttributeModel>();
        public IList<ManufacturerBriefInfoModel> ProductManufacturers { get; set; } = new List<ManufacturerBriefInfoModel>();
        public IList<ProductDetailsModel> AssociatedProducts { get; set; } = new List<ProductDetailsModel>();

        public partial record ProductPriceModel : BaseNopModel
        {
            public string CurrencyCode { get; set; }
            public string Price { get; set; }
            public decimal PriceValue { get; set; }
        }

        public partial record ProductBreadcrumbModel : BaseNopModel
        {
            public IList<CategorySimpleModel> CategoryBreadcrumb { get; set; } = new List<CategorySimpleModel>();
        }

        public partial record ProductAttributeModel : BaseNopEntityModel
        {
            public string Name { get; set; }
        }
    }

    public partial record CategoryModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string SeName { get; set; }
        public bool DisplayCategoryBreadcrumb { get; set; }
        public IList<CategoryModel> CategoryBreadcrumb { get; set; } = new List<CategoryModel>();
        public IList<ProductOverviewModel> FeaturedProducts { get; set; } = new List<ProductOverviewModel>();
        public CatalogProductsModel CatalogProductsModel { get; set; } = new();
    }

    public partial record ManufacturerModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string SeName { get; set; }
        public IList<ProductOverviewModel> FeaturedProducts { get; set; } = new List<ProductOverviewModel>();
        public CatalogProductsModel CatalogProductsModel { get; set; } = new();
    }

    public partial record VendorModel : BaseNopEntityModel
    {
        public string Name { get; set; }
        public string SeName { get; set; }
        public CatalogProductsModel CatalogProductsModel { get; set; } = new();
    }

    public partial record ProductsByTagModel : BaseNopEntityModel
    {
        public string TagName { get; set; }
        public string TagSeName { get; set; }
        public CatalogProductsModel CatalogProductsModel { get; set; } = new();
    }

    public partial record SearchModel : BaseNopModel
    {
        public string q { get; set; }
        public CatalogProductsModel CatalogProductsModel { get; set; } = new();
    }
}

namespace Nop.Web.Models.Checkout
{
    public partial record CheckoutCompletedModel : BaseNopModel
    {
        public int OrderId { get; set; }
        public string CustomOrderNumber { get; set; }
    }
}

namespace Nop.Web.Models.Order
{
    public partial record OrderDetailsModel : BaseNopEntityModel
    {
        public string CustomOrderNumber { get; set; }
    }
}
