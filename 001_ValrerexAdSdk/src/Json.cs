using System;
using System.Collections.Generic;

namespace Valrerex.AdSdk.Json
{
    /// <summary>
    /// Sent to api/startup_request when the app starts.
    /// </summary>
    public class StartupRequest
    {
        public Data data;

        public class Data
        {
            public string package_name;
            public string locale;
            public int version;
            public int sdkversion;
            public string platform;
            public int startCount;
            public int currentversionstartcount;
            public string device;
            public string cpu;
            public string device_type;
        }
    }

    /// <summary>
    /// The reply to a startup request: provider priority lists (comma-separated ids), settings
    /// (a list of one-entry maps) and promotions.
    /// </summary>
    public class StartupResponse
    {
        public Application application;
        public List<Dictionary<string, string>> settings;
        public List<Promotion> promotions;

        public class Application
        {
            public string providers;
            public string providers_int;
            public string providers_vid;
        }
    }

    public class Promotion
    {
        public Guid guid;
        public int promo_placement;
        public int position;
        public int reshow;
        public string html;
        public Uri click_url;
    }

    /// <summary>
    /// Sent to api/incr_promo_impressions and api/incr_promo_clicks.
    /// </summary>
    public class PromotionRequest
    {
        public Data data;

        public class Data
        {
            public string package_name;
            public string platform;
            public string locale;
            public Guid guid;
            public string aid;
        }
    }

    /// <summary>
    /// Sent to api/stats.
    /// </summary>
    public class StatisticsRequest
    {
        public BannerStatistics data;

        public StatisticsRequest(BannerStatistics statistics)
        {
            data = statistics;
        }
    }

    /// <summary>
    /// Banner counts per provider id since the last report.
    /// </summary>
    public class BannerStatistics
    {
        public string platform;
        public int timestamp;
        public string locale;
        public Dictionary<string, int> impressions;
        public Dictionary<string, int> clicks;
        public Dictionary<string, int> requests;
    }
}
