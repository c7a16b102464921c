namespace MelveVo.Plugin.Misc.TrackingCodeManager.Extensions
{
    public static class TypeTagExtensions
    {
        /// <summary>
        /// return the page code of the pages involved
        /// </summary>
        /// <param name="typeTag">Tag type</param>
        /// <returns>Comma-separated page codes</returns>
        public static string GetSupportedPages(this TypeTag typeTag)
        {
            var ints = new List<int>();

            switch (typeTag)
            {
                case TypeTag.GoogleAdsConversionTracking:
                    ints = new List<int>
                    {
                        15, 11, 14
                    };
                    break;

                case TypeTag.GoogleAdsEnhancedConversion:
                    ints = new List<int>
                    {
                        14
                    };
                    break;

                case TypeTag.GoogleTagManagerConversionTracking:
                    ints = new List<int>
                    {
                        14
                    };
                    break;

                case TypeTag.GoogleAdsTag:
                    ints = new List<int>
                    {
                        1, 2, 3, 4, 10, 11, 14
                    };
                    break;

                case TypeTag.GoogleDynamicRemarketingOld:
                case TypeTag.GoogleDynamicRemarketing:
                    ints = new List<int>
                    {
                        1, 2, 3, 4, 10, 16, 11, 12, 13, 15, 14, 30, 17, 18
                    };
                    break;

                case TypeTag.FacebookPixel:
                case TypeTag.GoogleTagManager:
                case TypeTag.GoogleAnalytics:
                case TypeTag.GoogleUniversalAnalytics:
                case TypeTag.Skroutz:
                case TypeTag.TwitterPixel:
                    ints = new List<int>
                    {
                        9999
                    };
                    break;

                case TypeTag.CriteoOneTag:
                    ints = new List<int>
                    {
                        16, 2, 3, 4, 14, 10, 1, 11
                    };
                    break;
                case TypeTag.Linkwise:
                    ints = new List<int>
                    {
                        16, 2, 3, 4, 14, 10, 1, 11, 15
                    };
                    break;

                default:
                    ints = new List<int>
                    {
                        14
                    };
                    break;
            }

            return string.Join(",", ints.ToArray());
        }
    }
}
