/*
 * Carries the id, name, optional price, page URL and image URL describing one product impression.
 */
namespace MelveVo.Plugin.Misc.TrackingCodeManager.Domain
{
    public class ProductImpression
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal? Price { get; set; }
        public string Url { get; set; }
        public string ImageUrl { get; set; }
    }
}
