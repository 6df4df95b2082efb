// Stand-in for the P1License licence library. It has no licence server and no licence store, so
// it always refuses: no feature is ever available and none has an expiry date. No key, switch,
// date or setting changes that.
using System;
using System.Collections.Generic;
using System.Linq;

namespace P1License
{
    public static class LicenseManager
    {
        public enum ProductId
        {
            iXAdvanced
        }

        public enum Feature
        {
            iX_Advanced
        }

        private static ProductId? _product;
        private static List<Feature> _features = new List<Feature>();

        public static void Setup(ProductId productId, List<Feature> features)
        {
            _product = productId;
            _features = features.ToList();
            Logger.Current?.LogDebug($"Licence setup for {productId}: {string.Join(", ", _features)}");
        }

        /// <summary>
        /// Looks for licences again; this stand-in has nowhere to find one.
        /// </summary>
        public static void ReInitialize()
        {
            Logger.Current?.LogWarning($"No licence found for {_product?.ToString() ?? "unknown product"}");
        }

        public static bool IsFeatureAvailable(Feature feature)
        {
            Logger.Current?.LogDebug($"Feature {feature} is not licensed");
            return false;
        }

        /// <summary>
        /// A readable summary of the licence state.
        /// </summary>
        public static string ReadData()
        {
            return $"Product: {_product?.ToString() ?? "not set up"}; requested features: {string.Join(", ", _features)}; licensed features: none";
        }

        public static DateTime? GetFeatureExpirationDate(Feature feature)
        {
            return null;
        }
    }
}
