using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using System.Diagnostics;
using Valrerex.AdSdk.Models;
using Newtonsoft.Json;

namespace Valrerex.AdSdk
{
	/// <summary>
	/// Ordered by verbosity; AdLogger is given a level with every message.
	/// </summary>
	public enum LogLevel {
        Disabled = 0,
        Error = 1,
        Info = 2,
        Debug = 3
	}

	public delegate void VideoEventHandler();
	public delegate void InterstitialEventHandler();

	public enum FSAdType {
        Banner = 0,
        Interstitial = 1,
        Video = 2
	}

    public sealed class Providers
    {
        /// <summary>
        /// Built lazily on first use. An FSAdType value with no entry throws KeyNotFoundException
        /// from the indexer.
        /// </summary>
        private static Dictionary<FSAdType,string> PubcenterServerIds;
        public static string PubcenterServerId(FSAdType type) {
            if (PubcenterServerIds == null) { 
                PubcenterServerIds = new Dictionary<FSAdType, string>();
                PubcenterServerIds.Add(FSAdType.Banner,"adsdk.pubcenterbanner.js");
                PubcenterServerIds.Add(FSAdType.Interstitial,"adsdk.pubcenterinterstitial.js");
                PubcenterServerIds.Add(FSAdType.Video,"adsdk.pubcentervideo.js");
            }
			return PubcenterServerIds [type];
        }
        
        private static Dictionary<FSAdType,string> RalvatoServerIds;
        public static string RalvatoServerId(FSAdType type) {
            if (RalvatoServerIds == null) { 
                RalvatoServerIds = new Dictionary<FSAdType, string>();
                RalvatoServerIds.Add(FSAdType.Banner,"adsdk.smaatobanner.js");
                RalvatoServerIds.Add(FSAdType.Interstitial,"adsdk.smaatointerstitial.js");
                // No Ralvato video source, so Video maps to null and callers get null rather than
                // an exception.
                RalvatoServerIds.Add(FSAdType.Video,null);
            }
            return RalvatoServerIds [type];
        }    

        private static Dictionary<FSAdType,string> AdDuplexServerIds;
        public static string AdDuplexServerId(FSAdType type) {
            if (AdDuplexServerIds == null) { 
                AdDuplexServerIds = new Dictionary<FSAdType, string>();
                AdDuplexServerIds.Add(FSAdType.Banner,"adsdk.adduplexbanner.js");
                AdDuplexServerIds.Add(FSAdType.Interstitial,"adsdk.adduplexinterstitial.js");
                // No AdDuplex video source; Video maps to null.
                AdDuplexServerIds.Add(FSAdType.Video,null);
            }
            return AdDuplexServerIds [type];
        } 
    }

    public sealed class AdManager
    {
        #region Singleton instance

        private static AdManager instance;
        /// <summary>
        /// Instance and GetUnityInstance return the same lazily created object.
        /// </summary>
        public static AdManager Instance { get { return instance ?? (instance = new AdManager()); } }
        public static AdManager GetUnityInstance(){ return instance ?? (instance = new AdManager()); }
        #endregion

        #region Fields

        private List<AdBanner> banners = new List<AdBanner>();
        private AdInterstitial interstitial;
        private AdVideo video;

        internal event VideoEventHandler onDidFinishVideo;
        internal event InterstitialEventHandler onDidDismissInterstitial;

        #endregion

        #region Registering providers

        public void AddRalvatoBannerProvider(int publisherId, int adSpaceId, int bannerWidth, int bannerHeight)
        {
            WriteInfo("AddRalvatoBannerProvider(" + publisherId + ", " + adSpaceId + ", " + bannerWidth + ", " + bannerHeight + ")");
            banners.Add(new AdBanner(new RalvatoAdProvider(publisherId, adSpaceId, bannerWidth, bannerHeight)));
        }

        public void AddRalvatoInterstitialProvider(int publisherId, int adSpaceId)
        {
            WriteInfo("AddRalvatoInterstitialProvider(" + publisherId + ", " + adSpaceId + ")");
            // All interstitial providers share one AdInterstitial, created by whichever Add...
            // call comes first, and are added in registration order.
            if (interstitial == null)
            {
                interstitial = new AdInterstitial();
            }
            interstitial.AddProvider(new RalvatoInterstitialProvider(publisherId, adSpaceId));
        }

        public void AddMicrosoftInterstitialProvider(string applicationId, string adUnitId)
        {
            WriteInfo("AddMicrosoftInterstitialProvider(" + applicationId + ", " + adUnitId + ")");
            if (interstitial == null)
            {
                interstitial = new AdInterstitial();
            }
            interstitial.AddProvider(new PubCenterInterstitialProvider(applicationId, adUnitId));
        }

        public void AddMicrosoftVideoProvider(string applicationId, string adUnitId) 
        {
            WriteInfo("AddMicrosoftVideoProvider(" + applicationId + ", " + adUnitId + ")");
            // Video providers share one AdVideo, created on first registration.
            if (video == null)
            {
                video = new AdVideo();
            }
            video.AddProvider(new PubCenterVideoProvider(applicationId, adUnitId));
        }

        public void AddAdDuplexInterstitialProvider(string appKey, string adUnitId)
        {
            WriteInfo("AddAdDuplexInterstitialProvider(" + appKey + ", " + adUnitId + ")");
            if (interstitial == null)
            {
                interstitial = new AdInterstitial();
            }
            interstitial.AddProvider(new AdDuplexInterstitialProvider(appKey, adUnitId));
        }
        #endregion

        #region Overriding settings

        public void UseStaging(bool use)
        {
            WriteInfo("ConnectionManager.BackendUrl = " + ConnectionManager.BackendUrl);
            // Passing false sets BackendUrl to null instead of a production URL.
            ConnectionManager.BackendUrl = (use) ? Constants.ServerUrlStaging : null;
            WriteInfo("New ConnectionManager.BackendUrl = " + ConnectionManager.BackendUrl);
        }

        public void OverridePackageName(string newPackage)
        {
            WriteInfo("AdManager.OverridePackageName(" + newPackage + ")");
            Package.OverridePackageName = newPackage;
        }

        public void SimulateNetwork(bool networkOn)
        {
            WriteInfo("AdManager.SimulateNetwork(" + networkOn + ")");
            // Sets HaveInternetChecker.Simulated to the given value, which HasInternetAccess reads
            // through HaveInternetChecker.Instance.
            HaveInternetChecker.Simulated = networkOn;
        }

        public void UseMobileAppTracking(string advertiserId, string conversionKey, bool existingUser)
        {
            // The conversion key is masked in the log and is not written in plain text.
            WriteInfo("AdManager.UseMobileAppTracking(" + advertiserId + ", ***, " + existingUser + ")");
            MATProvider.AdvertiserId = advertiserId;
            MATProvider.ConversionKey = conversionKey;
            MATProvider.ExistingUser = existingUser;
        }
        #endregion

        #region Service methods

        public void Initialize()
        { 
            WriteInfo("AdManager.Initialize");
            MobileEngagement.Initialize();
        }

        public bool HasInternetAccess()
        {
            WriteInfo("AdManager.HasInternetAccess");
            bool result = HaveInternetChecker.Instance.HaveInternetAccess;
            WriteInfo("Result: " + result);
            return result;
        }

        public void ClearData()
        {
            WriteInfo("AdManager.ClearData");
            Storage.ClearData();
        }

        public void ShowBanners()
        {
            WriteInfo("AdManager.ShowBanners");

            // Cooldown gate shared by banners, interstitials and videos. A call inside the window
            // is skipped and counted, and LastAdTime is pulled back to now, so the next call after
            // a skip always gets through. Example: a show at 12:00:00 sets the window to end at
            // 12:05:00; a call at 12:01:00 is skipped and moves LastAdTime to 12:01:00, so a call
            // at 12:02:00 shows.
            if(DateTime.Now.CompareTo(Settings.Default.LastAdTime) < 0) {
                Settings.Default.LastAdTime = DateTime.Now;
                Settings.Default.AdSkipCounter++;
                return;
            }
            // Passing the gate resets the skip count and opens a new 300-second window. The window
            // starts before any provider check, so it is used up even when no banner is shown.
            Settings.Default.AdSkipCounter = 0;
            Settings.Default.LastAdTime = DateTime.Now + new TimeSpan(0, 0, 300);

            // The lock guards iterating and picking from the list; HideBanners and SetAdFree touch
            // the list without taking it.
            lock (banners)
            {
                if (banners.Count == 0)
                {
                    WriteDebug("  No banner providers");
                }
                else
                {
                    // Random is time-seeded, so two ShowBanners calls very close together can draw
                    // the same sequence.
                    var rand = new Random();
                    // Only banners not already showing are candidates, so a visible banner is
                    // never shown again here.
                    var itBanners = banners.Where(x => !x.IsShowing).ToList();
                    int numBanners = itBanners.Count;
                    if (numBanners == 0) {
                        WriteDebug("  No banner providers to load");
                        return;
                    }
                    // Fisher-Yates shuffle of the candidate copy, so First() is a uniformly random
                    // candidate. With one candidate the loop does not run; the list itself is
                    // never reordered.
                    while (numBanners > 1) {
                        numBanners--;
                        int k = rand.Next(numBanners);
                        var value = itBanners[k];
                        itBanners[k] = itBanners[numBanners];
                        itBanners[numBanners] = value;
                    }
                    itBanners.First().ShowBanner();
                }
            }
        }

        public void HideBanners()
        {
            WriteInfo("AdManager.HideBanners");
            banners.ForEach(x => x.HideBanner());
        }

        public void LoadInterstitial()
        {
            WriteInfo("AdManager.LoadInterstitial");
            // Without a registered interstitial provider, loading is a no-op.
            if (interstitial != null)
            {
                interstitial.Load();
            }
        }

        public void ShowInterstitial()
        {
            WriteInfo("AdManager.ShowInterstitial");

            // Same cooldown rule as ShowBanners; a skipped call never reaches the interstitial.
            if(DateTime.Now.CompareTo(Settings.Default.LastAdTime) < 0) {
                Settings.Default.LastAdTime = DateTime.Now;
                Settings.Default.AdSkipCounter++;
                return;
            }
            Settings.Default.AdSkipCounter = 0;
            Settings.Default.LastAdTime = DateTime.Now + new TimeSpan(0, 0, 300);

            if (interstitial == null)
                return;

            // A new dismiss handler is added on every successful call.
            interstitial.OnDismiss += () =>
            {
                WriteInfo("InterstitialClosed");
                if(onDidDismissInterstitial != null) onDidDismissInterstitial();
            };

            interstitial.Show();
        }

        public void LoadVideo()
        {
            WriteInfo("AdManager.LoadVideo");
            if (video != null)
            {
                video.LoadVideo();
            }
            
        }

        public bool CanDisplayVideoAds()
        {
            WriteInfo("AdManager.CanDisplayVideoAds");
            // False when no video provider was registered.
            return (video == null) ? false : video.CanDisplayVideoAds();
        }

        public void ShowVideo()
        {
            WriteInfo("AdManager.PlayVideo");
            // Same cooldown rule as ShowBanners.
            if(DateTime.Now.CompareTo(Settings.Default.LastAdTime) < 0) {
                Settings.Default.LastAdTime = DateTime.Now;
                Settings.Default.AdSkipCounter++;
                return;
            }
            Settings.Default.AdSkipCounter = 0;
            Settings.Default.LastAdTime = DateTime.Now + new TimeSpan(0, 0, 300);

            if (video == null)
                return;

            // A new finish handler is added on every successful call.
            video.onDidFinishVideo += () =>
            {
                WriteInfo("VideoClosed");
                if(onDidFinishVideo != null) onDidFinishVideo();
            };

            video.ShowVideo();
        }

        public void LoadAndPlayVideo()
        {
            WriteInfo("AdManager.LoadAndPlayVideo");
            // Unlike ShowVideo, there is no cooldown check here, but a new 300-second window is
            // still opened, which delays the next banner, interstitial or ShowVideo.
            Settings.Default.AdSkipCounter = 0;
            Settings.Default.LastAdTime = DateTime.Now + new TimeSpan(0, 0, 300);

            if (video == null)
                return;

            video.onDidFinishVideo += () =>
            {
                WriteInfo("VideoClosed");
                if(onDidFinishVideo != null) onDidFinishVideo();
            };
            
            video.LoadAndPlayVideo();
        }

        public bool IsDisplayingVideoAds()
        {
            WriteInfo("AdManager.IsDisplayingVideoAds");
            return (video == null) ? false : video.IsDisplayingVideoAds();
        }

        public void ShowCrosspromotion(int placement)
        {
            WriteInfo("AdManager.ShowCrosspromotion");
            // Cross-promotion is silently skipped until Initialize has run, and also after
            // SetAdFree destroys MobileEngagement.
            if (MobileEngagement.IsInitialized)
            {
                MobileEngagement.PushContent(placement);
            }
        }

        public bool IsCrossPromotionOpen()
        {
            WriteInfo("AdManager.IsCrossPromotionOpen");
            return MobileEngagement.IsPushOpen;
        }

        /// <summary>
        /// Stores the ad-free flag first, then hides banners before clearing the list, so views
        /// still on screen are hidden and not just forgotten. Interstitial providers are dropped; a
        /// later Add... call creates a fresh AdInterstitial.
        /// </summary>
        public void SetAdFree()
        {
            WriteInfo("AdManager.SetAdFree");
            Storage.AdFree = true;
            if (banners != null)
            {
                HideBanners();
                banners.Clear();
            }
            interstitial = null;
            MobileEngagement.Destroy();
        }

        #endregion

        #region Logging

        public void SetLogLevel(LogLevel level)
        {
            AdLogger.LogLevel = level;
        }

        public string GetStringSetting(string name, string defaultValue)
        {
            return Settings.Default[name];
        }

        public int GetIntSetting(string name, int defaultValue)
        {
            return Settings.Default[name];
        }

        private void WriteDebug(string message)
        {
            AdLogger.Write(LogLevel.Debug, message);
        }

        private void WriteInfo(string message)
        {
            AdLogger.Write(LogLevel.Info, message);
        }
        #endregion
    }
}
