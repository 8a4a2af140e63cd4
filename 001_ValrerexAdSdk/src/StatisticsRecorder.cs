/*
 * Counts banner impressions, clicks and requests per provider name in three persisted application
 * data containers, so counts survive restarts until sent. SendCached turns all counts into one
 * statistics request, posts it to the ad server and clears the containers. Reset runs as soon as
 * HttpPost returns, and HttpPost starts the post without awaiting it.
 */
using System.Linq;
using System.Net.Http;
using Valrerex.AdSdk.Json;
using Newtonsoft.Json;
using Windows.Storage;

namespace Valrerex.AdSdk
{
    internal class StatisticsRecorder
    {
        private static readonly Log Log = new Log("StatisticsRecorder");

        private AdManager mAdManager;

        private ApplicationDataContainer mImpressions;
        private ApplicationDataContainer mClicks;
        private ApplicationDataContainer mRequests;

        internal StatisticsRecorder(AdManager adManager, ApplicationDataContainer container)
        {
            mAdManager = adManager;

            // Always opens an existing container or creates it, so counts stored earlier are kept
            // and added to.
            mImpressions = container.CreateContainer("BannerImpressions", ApplicationDataCreateDisposition.Always);
            mClicks = container.CreateContainer("BannerClicks", ApplicationDataCreateDisposition.Always);
            mRequests = container.CreateContainer("BannerRequests", ApplicationDataCreateDisposition.Always);
        }

        internal void RecordImpression(string provider)
        {
            // Read-then-write increment: a stored 4 for a provider becomes 5.
            var impressions = mImpressions.GetValue<int>(provider);
            mImpressions.Values[provider] = impressions + 1;
        }

        internal void RecordClick(string provider)
        {
            var clicks = mClicks.GetValue<int>(provider);
            mClicks.Values[provider] = clicks + 1;
        }

        internal void RecordRequest(string provider)
        {
            var requests = mRequests.GetValue<int>(provider);
            mRequests.Values[provider] = requests + 1;
        }

        internal void SendCached()
        {
            // Nothing is posted when all three containers are empty.
            if (!mImpressions.Values.Any() &&
                !mClicks.Values.Any() &&
                !mRequests.Values.Any())
            {
                return;
            }

            Log.Info("Sending cached banner statistics.");

            var request = CreateRequest();

            // The path is appended directly, so ServerUrl must end with a slash to form a valid
            // URL.
            Utils.HttpPost(mAdManager.ServerUrl + "api/stats", request);

            Reset();
        }

        private void Reset()
        {
            Log.Info("Resetting values from containers.");
            mImpressions.Values.Clear();
            mClicks.Values.Clear();
            mRequests.Values.Clear();
        }

        private StatisticsRequest CreateRequest()
        {
            // The int cast matches what the Record methods store; each provider name becomes one
            // dictionary entry.
            var impressions = mImpressions.Values.ToDictionary(p => p.Key, p => (int)p.Value);
            var clicks = mClicks.Values.ToDictionary(p => p.Key, p => (int)p.Value);
            var requests = mRequests.Values.ToDictionary(p => p.Key, p => (int)p.Value);

            // The timestamp is seconds since the Unix epoch and the locale comes from the ad
            // manager.
            return new StatisticsRequest(new BannerStatistics
                {
                    platform = "wphone",
                    timestamp = Utils.GetUnixTime(),
                    locale = mAdManager.GetLocale(),
                    impressions = impressions,
                    clicks = clicks,
                    requests = requests,
                });
        }
    }
}
