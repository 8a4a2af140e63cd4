/*
 * Runs one shared ad coordinator that a game sets up, initializes from the UI thread and then
 * drives with load, show and hide calls for banner, interstitial and video ads. Setup calls
 * register providers with the banner, interstitial and video managers and must come before
 * Initialize. Initialize hooks window, network and app lifecycle events, counts the launch, orders
 * the providers by a stored comma-separated priority list and, when online, posts a startup
 * request. The server's reply can replace those priority lists and the remote settings, and both
 * are persisted in a local settings container so the next launch starts from them. Most ad calls
 * go through QueueMessage, which dispatches at once to a handler on the calling thread, and the
 * managers report back through the internal On* methods that raise the public events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Windows.ApplicationModel;
using Windows.Networking.Connectivity;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.System;
using Windows.System.UserProfile;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Valrerex.AdSdk.Json;
using Newtonsoft.Json;


namespace Valrerex.AdSdk
{
	/// <summary>
	/// Ordered by verbosity; Log is given a level with every message.
	/// </summary>
	public enum LogLevel {
        Disabled = 0,
        Error = 1,
        Info = 2,
        Debug = 3
	}

	/// <summary>
	/// Parameterless, so a handler learns only which event fired, not which provider or ad caused
	/// it.
	/// </summary>
	public delegate void VideoEventHandler();
	public delegate void InterstitialEventHandler();

	public enum AdType {
        Banner = 0,
        Interstitial = 1,
        Video = 2
	}

    /// <summary>
    /// Maps each ad type to a provider's server id, with one lookup per provider. Each lookup fills
    /// its own static table on its first call and answers from that table afterwards; a null result
    /// means that provider has no source for that type.
    /// </summary>
    public sealed class Providers
    {
        /// <summary>
        /// Built lazily on first use. An AdType value with no entry throws KeyNotFoundException
        /// from the indexer.
        /// </summary>
        private static Dictionary<AdType,string> PubcenterServerIds;
        /// <summary>
        /// All three types have a non-null id here, so unlike the Ralvato and AdDuplex lookups this
        /// one never returns null.
        /// </summary>
        public static string PubcenterServerId(AdType type) {
            if (PubcenterServerIds == null) { 
                PubcenterServerIds = new Dictionary<AdType, string>();
                PubcenterServerIds.Add(AdType.Banner,"adsdk.pubcenterbanner.js");
                PubcenterServerIds.Add(AdType.Interstitial,"adsdk.pubcenterinterstitial.js");
                PubcenterServerIds.Add(AdType.Video,"adsdk.pubcentervideo.js");
            }
			return PubcenterServerIds [type];
        }
        
        private static Dictionary<AdType,string> RalvatoServerIds;
        public static string RalvatoServerId(AdType type) {
            if (RalvatoServerIds == null) { 
                RalvatoServerIds = new Dictionary<AdType, string>();
                RalvatoServerIds.Add(AdType.Banner,"adsdk.smaatobanner.js");
                RalvatoServerIds.Add(AdType.Interstitial,"adsdk.smaatointerstitial.js");
                // No Ralvato video source, so Video maps to null and callers get null rather than
                // an exception.
                RalvatoServerIds.Add(AdType.Video,null);
            }
            return RalvatoServerIds [type];
        }    

        private static Dictionary<AdType,string> AdDuplexServerIds;
        public static string AdDuplexServerId(AdType type) {
            if (AdDuplexServerIds == null) { 
                AdDuplexServerIds = new Dictionary<AdType, string>();
                AdDuplexServerIds.Add(AdType.Banner,"adsdk.adduplexbanner.js");
                AdDuplexServerIds.Add(AdType.Interstitial,"adsdk.adduplexinterstitial.js");
                // As with Ralvato, Video maps to null, so asking for an AdDuplex video id gives
                // null rather than throwing.
                AdDuplexServerIds.Add(AdType.Video,null);
            }
            return AdDuplexServerIds [type];
        } 
    }

    /// <summary>
    /// Declares no members; AdManager implements it and the Static attribute below names its static
    /// counterpart.
    /// </summary>
    internal interface IAdManagerClass
    {
    }

    internal interface IAdManagerStatic
    {
    }

    /// <summary>
    /// Only one instance exists per process: the constructor is private, and the instance is
    /// reached through Instance or GetUnityInstance. Setup methods guard with AssertNotInitialized
    /// and ad methods with AssertInitialized, and both test mState.
    /// </summary>
    [Version(33619968u)]
    [Static(typeof(IAdManagerStatic), 33619968u)]
    public sealed class AdManager : IAdManagerClass
    {
        #region Private Constants

        /// <summary>
        /// Every persisted value below lives in this one container, so ClearData wipes all of them
        /// together.
        /// </summary>
        private const string ContainerName = "Valrerex.AdSdk";

        private const string StartCountKey = "StartCount";
        private const string CurrentVersionStartCountKey = "CurrentVersionStartCount";
        private const string CurrentVersionKey = "CurrentVersion";
        /// <summary>
        /// Each of these keys holds a comma-separated list of provider ids. Initialize seeds an
        /// empty one from the matching default, and a startup response that carries a list
        /// overwrites it.
        /// </summary>
        private const string ProviderPriorityKey_Banner = "ProviderPriority_BAN";
        private const string ProviderPriorityKey_Interstitial = "ProviderPriority_INT";
        private const string ProviderPriorityKey_Video = "ProviderPriority_VID";

        /// <summary>
        /// Holds the remote settings as a composite value of string pairs, rewritten as a whole by
        /// each startup response that carries settings.
        /// </summary>
        private const string SettingsKey = "Settings";
        /// <summary>
        /// Once HandleAdFree sets it, it stays true; Initialize reads it to start in the AdFree
        /// state.
        /// </summary>
        private const string AdFreeKey = "AdFree";
        
        /// <summary>
        /// Measured from the last processed startup response; a resume that comes later than this
        /// resets all three managers.
        /// </summary>
        private const int ProviderResetTime = 300000;       // 5 minutes
        /// <summary>
        /// Measured from the last suspend; a resume after a longer gap sends a new startup request.
        /// For example, 90 minutes away gives 5,400,000 ms, which is over the limit.
        /// </summary>
        private const int PriorityReloadTime = 3600000;     // 1 hour
        private const int SdkVersion = 2;

        /// <summary>
        /// ServerUrl picks one of these from mUseStaging, and the request path is appended straight
        /// after, so the trailing slash is needed.
        /// </summary>
        private const string StagingServerUrl = "http://ads-staging.example:3000/";
        private const string ProductionServerUrl = "http://ads.example:3000/";

        /// <summary>
        /// Sent as the platform field of the startup request.
        /// </summary>
        internal const string Platform = "wphone";
        #endregion

        #region Private Fields

        private static readonly Log Log = new Log("AdManager");
        /// <summary>
        /// The static initializer builds this, so the constructor, and with it the local settings
        /// container, has run before Instance can return.
        /// </summary>
        private static readonly AdManager sInstance = new AdManager();

        /// <summary>
        /// Empty means the startup request uses the package's own identity name;
        /// OverridePackageName replaces it.
        /// </summary>
        private string PreDefinedPackageName = "";

        /// <summary>
        /// Starts as NotInitialized. Initialize moves it to AdFree, NoAds or NetworkOffNoAds, and
        /// HandleAdFree moves it to AdFree. The assert helpers only tell NotInitialized apart from
        /// everything else.
        /// </summary>
        private State mState = State.NotInitialized;
        private ApplicationDataContainer mDataContainer;
        /// <summary>
        /// Banner clicks and impressions are recorded here, and the cached data is sent on
        /// Initialize and on resume when online.
        /// </summary>
        private StatisticsRecorder mBannerStatistics;

        /// <summary>
        /// Last known connectivity. It is written by the network status handler, which may run off
        /// the UI thread, and on resume, so volatile keeps each read current.
        /// </summary>
        private volatile bool mHasInternet;
        private CoreDispatcher mDispatcher;

        private InterstitialManager mInterstitialManager;
        private VideoManager mVideoManager;
        private BannerManager mBannerManager;
        private CrossPromotionManager mPromotionManager;

        /// <summary>
        /// Remote settings by name. It starts empty, is filled from the stored copy in the
        /// constructor, and is replaced by each startup response that carries settings; the
        /// Get*Setting methods read only this in-memory copy.
        /// </summary>
        private Dictionary<string, string> mSettings = new Dictionary<string, string>();

        /// <summary>
        /// Comma-joined fallback order, used only when no banner priority is stored yet. These
        /// field initializers run before the constructor body, and SetDefaultPriority can replace
        /// the value before Initialize reads it.
        /// </summary>
        private string mDefaultBannerProviderPriority = String.Join(",", new [] 
        { 
            // Provider priority list for Banner
            AdServerIds.PubcenterServerId(AdType.Banner),
            AdServerIds.RalvatoServerId(AdType.Banner),
            AdServerIds.AdDuplexServerId(AdType.Banner) 
        });
        /// <summary>
        /// Built like the banner default but in a different order, with the Ralvato id first.
        /// </summary>
        private string mDefaultInterstitialProviderPriority = String.Join(",", new [] 
        { 
            // Provider priority list for Interstitial
            AdServerIds.RalvatoServerId(AdType.Interstitial),
            AdServerIds.PubcenterServerId(AdType.Interstitial),
            AdServerIds.AdDuplexServerId(AdType.Interstitial),
        });
        /// <summary>
        /// A single id, so the video list names one provider until the server or SetDefaultPriority
        /// supplies more.
        /// </summary>
        private string mDefaultVideoProviderPriority = AdServerIds.PubcenterServerId(AdType.Video);

        /// <summary>
        /// Fixed once Initialize has run, because UseStaging asserts the state; ServerUrl reads it.
        /// </summary>
        private bool mUseStaging;

        private MobileAppTracking.MobileAppTracker mMobileAppTracker;
        /// <summary>
        /// UseMobileAppTracking stores these and Initialize acts on them; the tracker is created
        /// only when an advertiser id is set.
        /// </summary>
        private string mMatAdvertiserId;
        private string mMatConversionKey;
        private bool mMatExistingUser;

        /// <summary>
        /// Set when a startup response is processed. If none has been, it keeps its default value,
        /// so the resume check always exceeds the reset time.
        /// </summary>
        private DateTime mStartupTime;
        /// <summary>
        /// Set on suspend and compared on resume against PriorityReloadTime.
        /// </summary>
        private DateTime mSuspendTime;

        /// <summary>
        /// Runs once for the singleton. Each manager gets this instance so it can call back into
        /// it. The container is then opened and the stored settings are copied into mSettings.
        /// </summary>
        private AdManager()
        {
            mInterstitialManager = new InterstitialManager(this);
            mVideoManager = new VideoManager(this);
            mBannerManager = new BannerManager(this);

            // The Always disposition opens the existing container or creates it, so stored
            // counters, priorities and settings carry over between launches.
            mDataContainer = ApplicationData.Current.LocalSettings.CreateContainer(ContainerName, ApplicationDataCreateDisposition.Always);
            mPromotionManager = new CrossPromotionManager(this, mDataContainer);

            // Load settings
            var settings = GetContainerValue<Windows.Storage.ApplicationDataCompositeValue>(SettingsKey);
            if (settings != null)
            {
                foreach (var setting in settings)
                {
                    // Each stored value is cast to string, which holds for what
                    // ProcessStartupResponse writes, since mSettings only holds strings.
                    mSettings[setting.Key] = (string)setting.Value;
                }
            }

            mBannerStatistics = new StatisticsRecorder(this, mDataContainer);
        }

        #endregion
        #region Private Properties
        /// <summary>
        /// Every typed property below goes through this pair, so each read and write goes straight
        /// to the local settings container with nothing cached in fields.
        /// </summary>
        internal T GetContainerValue<T>(string key)
        {
            return mDataContainer.GetValue<T>(key);
        }

        internal void SetContainerValue<T>(string key, T value)
        {
            mDataContainer.Values[key] = value;
        }

        /// <summary>
        /// Counts total launches, resumes included, because IncreaseStartupCounters also runs on
        /// resume.
        /// </summary>
        private int StartCount
        {
            get { return GetContainerValue<int>(StartCountKey); }
            set { SetContainerValue(StartCountKey, value); }
        }

        /// <summary>
        /// Counts launches since CurrentVersion last changed.
        /// </summary>
        private int CurrentVersionStartCount
        {
            get { return GetContainerValue<int>(CurrentVersionStartCountKey); }
            set { SetContainerValue(CurrentVersionStartCountKey, value); }
        }

        private string CurrentVersion
        {
            get { return GetContainerValue<string>(CurrentVersionKey); }
            set { SetContainerValue(CurrentVersionKey, value); }
        }

        /// <summary>
        /// A null value means no list is stored yet, and Initialize replaces it with the default
        /// before SortProviders splits it.
        /// </summary>
        private string BannerProviderPriority
        {
            get { return GetContainerValue<string>(ProviderPriorityKey_Banner); }
            set { SetContainerValue(ProviderPriorityKey_Banner, value); }
        }

        private string InterstitialProviderPriority
        {
            get { return GetContainerValue<string>(ProviderPriorityKey_Interstitial); }
            set { SetContainerValue(ProviderPriorityKey_Interstitial, value); }
        }

        private string VideoProviderPriority
        {
            get { return GetContainerValue<string>(ProviderPriorityKey_Video); }
            set { SetContainerValue(ProviderPriorityKey_Video, value); }
        }

        private bool AdFree
        {
            get { return GetContainerValue<bool>(AdFreeKey); }
            set { SetContainerValue(AdFreeKey, value); }
        }

        #endregion

        #region Public Methods

        public static AdManager Instance
        {
            get { return sInstance; }
        }

        // The only reason this exists is because of Unity bugs which cause a crash when
        // the static method in Instance -property is called
        public static AdManager GetUnityInstance()
        {
            return sInstance;
        }

        /// <summary>
        /// Clears stored settings from the device. Can only be called before initialize.
        /// </summary>
        public void ClearData()
        {
            AssertNotInitialized();
            // Removes every value in the container, including the counters, priorities, stored
            // settings and the AdFree flag. The mSettings copy already loaded by the constructor
            // stays in memory.
            mDataContainer.Values.Clear();
        }

        /// <summary>
        /// Sets the default priority for the given ad type.
        /// </summary>
        public void SetDefaultPriority(AdType type, params string[] list)
        {
            // Takes effect only if no priority for this type is stored yet, because Initialize
            // uses the default only for a null stored list. There is no state guard, so a call
            // after Initialize changes nothing in use.
            Log.Info("Setting new default list for {0} size {1}", type.ToString(), list.Length);
            String value = String.Join(",", list);
            // An empty join is ignored, so an empty array or a single empty id keeps the old
            // default. For example, {"a",""} joins to "a," and is kept, while {""} joins to "" and
            // is dropped. An AdType outside the three cases falls through the switch with no
            // effect.
            if (value == "")
            {
                return;
            }
            switch (type) {
                case AdType.Banner:
                    mDefaultBannerProviderPriority = value;
                    break;
                case AdType.Interstitial:
                    mDefaultInterstitialProviderPriority = value;
                    break;
                case AdType.Video:
                    mDefaultVideoProviderPriority = value;
                    break;
            }
        }

        /// <summary>
        /// Adds a Microsoft provider with the given parameters.
        /// </summary>
        public void AddMicrosoftBannerProvider(string applicationId, string adUnitId,
            MicrosoftBannerSize size)
        {
            // Registration closes once Initialize runs, because Initialize sorts the registered
            // providers by the priority list only at that point.
            AssertNotInitialized();
            var provider = new MicrosoftBannerProvider(applicationId, adUnitId, size);

            mBannerManager.AddProvider(provider);
        }

        /// <summary>
        /// Adds an AdDuplex provider with the given parameters.
        /// </summary>
        public void AddAdDuplexBannerProvider(string appKey, string adUnitId, 
            AdDuplexBannerSize size)
        {
            AssertNotInitialized();
            var provider = new AdDuplexBannerProvider(appKey, adUnitId, size);

            mBannerManager.AddProvider(provider);
        }

        /// <summary>
        /// Adds a Ralvato provider with the given parameters.
        /// </summary>
        public void AddRalvatoBannerProvider(Int32 publisherId, Int32 adSpaceId, 
            Int32 bannerWidth, Int32 bannerHeight)
        {
            AssertNotInitialized();
            var provider = new RalvatoBannerProvider(publisherId, adSpaceId, 
                bannerWidth, bannerHeight);

            mBannerManager.AddProvider(provider);
        }

        public void AddRalvatoInterstitialProvider(
            Int32 publisherId, Int32 adSpaceId) 
        {
            AssertNotInitialized();
            var provider = new RalvatoInterstitialProvider(publisherId, adSpaceId);

            mInterstitialManager.AddProvider(provider);
        }

        /// <summary>
        /// Adds an AdDuplex provider with the given parameters.
        /// </summary>
        public void AddAdDuplexInterstitialProvider(
            string appKey, string adUnitId)
        {
            AssertNotInitialized();
            var provider = new AdDuplexInterstitialProvider(appKey, adUnitId);
            
            mInterstitialManager.AddProvider(provider);
        }

        /// <summary>
        /// Adds a Microsoft provider with the given parameters.
        /// </summary>
        public void AddMicrosoftInterstitialProvider(
            string applicationId, string adUnitId)
        {
            AssertNotInitialized();
            var provider = new MicrosoftInterstitialProvider(
                applicationId, adUnitId);

            mInterstitialManager.AddProvider(provider);
        }

        /// <summary>
        /// Adds a Microsoft video provider with the given parameters.
        /// </summary>
        public void AddMicrosoftVideoProvider(
            string applicationId, string adUnitId)
        {
            AssertNotInitialized();
            var provider = new MicrosoftVideoProvider(
                applicationId, adUnitId);

            mVideoManager.AddProvider(provider);
        }

        /// <summary>
        /// Sets whether AdSdk uses staging settings or not.
        /// </summary>
        public void UseStaging(bool use)
        {
            AssertNotInitialized();
            mUseStaging = use;
        }

        /// <summary>
        /// Overrides package name which will be used in Startup request.
        /// </summary>
        public void OverridePackageName(String newPackage)
        {
            // There is no state check, but the name is read only when a startup request is built,
            // so a later call affects the requests sent after it, such as one on a long resume.
            PreDefinedPackageName = newPackage;
        }

        /// <summary>
        /// Sets &amp; initializes the Mobile App Tracking (MAT) service. Can only be called before
        /// Initialize. null params cause ArgumentNullException, and no change is made.
        /// </summary>
        /// <param name="advertiserId">MAT-provided unique identifier</param>
        /// <param name="conversionKey">MAT-provided unique identifier</param>
        /// <param name="existingUser">Whether the user existed before installing the game or not</param>
        public void UseMobileAppTracking(string advertiserId, string conversionKey, bool existingUser)
        {
            // Both null checks run before anything is assigned, so a throwing call leaves the
            // earlier values. The tracker itself is created later, in Initialize.
            AssertNotInitialized();
            if (advertiserId == null)
            {
                throw new ArgumentNullException("advertiserId");
            }
            if (conversionKey == null)
            {
                throw new ArgumentNullException("conversionKey");
            }

            mMatAdvertiserId = advertiserId;
            mMatConversionKey = conversionKey;
            mMatExistingUser = existingUser;
        }

        /// <summary>
        /// Sets the log level for the AdSdk.
        /// </summary>
        public void SetLogLevel(LogLevel level)
        {
            // IsDefined rejects casts of other integers, for example (LogLevel)4. The level is
            // then passed to all three managers as well as this class's log.
            if (!Enum.IsDefined(typeof(LogLevel), level))
            {
                throw new ArgumentOutOfRangeException("level");
            }
            Log.LogLevel = level;
            mBannerManager.SetLogLevel(level);
            mInterstitialManager.SetLogLevel(level);
            mVideoManager.SetLogLevel(level);
        }

        /// <summary>
        /// Initializes the AdSdk. Should be called as soon as possible.
        /// </summary>
        public void Initialize()
        {
            Log.Info("Initializing AdManager.");
            // A second call throws, and so does a call from a thread with no current window, since
            // Window.Current is null there.
            if (mState != State.NotInitialized)
            {
                throw new InvalidOperationException("Initialize called twice.");
            }

            var window = Window.Current;
            if (window == null)
            {
                throw new InvalidOperationException(
                    "Initialize must be called from the UI thread.");
            }

            mDispatcher = window.Dispatcher;
            // Window size changes are forwarded to promotions and banners from here on.
            window.SizeChanged += Window_SizeChanged;

            // Only UseMobileAppTracking sets this, and it also requires the conversion key, so
            // both are present here.
            if (mMatAdvertiserId != null)
            {
                mMobileAppTracker = new MobileAppTracking.MobileAppTracker(mMatAdvertiserId, mMatConversionKey);
                mMobileAppTracker.ExistingUser = mMatExistingUser;
                mMobileAppTracker.MeasureSession();

            }

            // Counting comes before the request, so the counts sent include this launch.
            IncreaseStartupCounters();

            
            // Filling null lists with the defaults must come before SortProviders, which splits
            // each list and would fail on null.
            if (BannerProviderPriority == null)
            {
                BannerProviderPriority = mDefaultBannerProviderPriority;
            }
            if (InterstitialProviderPriority == null)
            {
                InterstitialProviderPriority = mDefaultInterstitialProviderPriority;
            }
            if (VideoProviderPriority == null)
            {
                VideoProviderPriority = mDefaultVideoProviderPriority;
            }

            SortProviders();

            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
            mHasInternet = this.HasInternetAccess();

            var application = Application.Current;
            application.Resuming += Application_Resuming;
            application.Suspending += Application_Suspending;

            // A stored AdFree flag wins over connectivity; otherwise the state only records
            // whether the network was up. For example, AdFree false and offline gives
            // NetworkOffNoAds.
            mState = AdFree ? State.AdFree : (mHasInternet ? State.NoAds : State.NetworkOffNoAds);

            // An offline start sends nothing. A later resume with internet sends the cached
            // statistics, but sends a startup request only after a suspend of over an hour.
            // SendStartupRequest returns before its reply arrives.
            if (mHasInternet)
            {
                mBannerStatistics.SendCached();
                SendStartupRequest();
            }

        }

        /// <summary>
        /// If setting exists and is integer, returns its value. 
        /// If not, or could't be parsed, returns default value.
        /// </summary>
        public int GetIntSetting(String name, int defaultValue)
        {
            // Values come from the last startup response or the stored copy. "42" gives 42. Parse
            // failures such as "abc", or "99999999999" which is beyond Int32, are logged and
            // return defaultValue, and so does a missing name.
            AssertInitialized();

            string value;
            if (mSettings.TryGetValue(name, out value))
            {
                try {
                    return Int32.Parse(value);
                } catch (Exception e) {
                    Log.Error("Couldn't parse setting \"{0}\"=\"{1}\" as integer: {2}", name, value, e.Message);
                }
            } else
            {
                Log.Error("Couldn't find setting \"{0}\".", name);
            }
            return defaultValue;
        }

        /// <summary>
        /// If setting exists, returns its value. 
        /// If not, returns default value.
        /// </summary>
        public String GetStringSetting(String name, String defaultValue)
        {
            // Nothing is converted, so any stored string, including an empty one, is returned as
            // it is.
            AssertInitialized();

            string value;
            if (mSettings.TryGetValue(name, out value))
            {
                return value;
            }
            else
            {
                Log.Error("Couldn't find setting {0}.", name);
            }
            return defaultValue;
        }


        /// <summary>
        /// Disables all ads until the next application start.
        /// </summary>
        public void SetAdFree()
        {
            // Runs at once on the calling thread. HandleAdFree persists the flag, so the next
            // Initialize also starts in the AdFree state.
            QueueMessage(Message.AdFree);
        }

        /// <summary>
        /// Shows banner ads.
        /// </summary>
        public void ShowBanners()
        {
            // Checked before AssertInitialized, so an ad-free instance returns quietly instead of
            // throwing.
            if (mState == State.AdFree)
            {
                Log.Info("This is adFree version. No ads to be shown");
                return;
            }

            AssertInitialized();
            
            // Missing providers are only logged; the banner manager is still asked to show.
            if (!mBannerManager.HasProviders)
            {
                Log.Error("No banner provides configured");
            }
            mBannerManager.ShowBanners();
        }

        /// <summary>
        /// Hides banner ads until ShowBanners is called or the next application start.
        /// </summary>
        public void HideBanners()
        {
            AssertInitialized();
            mBannerManager.HideBanners();
        }

        /// <summary>
        /// Loads an interstitial ad.
        /// </summary>
        public void LoadInterstitial()
        {
            AssertInitialized();

            // With no providers the call returns after logging and raises no InterstitialFailed,
            // unlike LoadAndPlayVideo, which raises VideoFailed.
            if (!mInterstitialManager.HasProviders)
            {
                Log.Error("LoadInterstitial called, but no configured providers in priority list.");
                return;
            }

            QueueMessage(Message.LoadInterstitial);
        }

        /// <summary>
        /// Shows the previously loaded interstitial ad.
        /// </summary>
        public void ShowInterstitial()
        {
            AssertInitialized();

            if (!mInterstitialManager.HasProviders)
            {
                Log.Error("ShowInterstitial called, but no configured providers in priority list.");
                return;
            }
            
            QueueMessage(Message.ShowInterstitial);
        }

        /// <summary>
        /// Returns if there is at least one video ad available for display. 
        /// </summary>
        public bool CanDisplayVideoAds()
        {
            // Not guarded by AssertInitialized, so it can be asked before Initialize and answers
            // straight from the video manager.
            if (mVideoManager == null)
            {
                return false;
            }
            return mVideoManager.VideoAdsAvailable();
        }

        /// <summary>
        /// Returns if the video ad is currently being displayed.
        /// </summary>
        public bool IsDisplayingVideoAds()
        {
            if (mVideoManager == null)
            {
                return false;
            }
            return mVideoManager.IsVideoPlaybackOngoing();
        }

        /// <summary>
        /// Loads a video ad.
        /// </summary>
        public void LoadVideo()
        {
            AssertInitialized();
            if (!mVideoManager.HasProviders)
            {
                Log.Error("LoadVideo called, but no configured providers in priority list.");
                return;
            }

            // QueueMessage reads this bool as parameters[0]; false means load without playing.
            QueueMessage(Message.LoadVideo, false);
        }

        public void LoadAndPlayVideo()
        {
            AssertInitialized();

            if (!mVideoManager.HasProviders)
            {
                // Raises VideoFailed right away, so a caller waiting for playback still gets an
                // outcome when no providers exist.
                OnVideoFailed();
                Log.Error("LoadVideo called, but no configured providers in priority list.");
                return;
            }

            QueueMessage(Message.LoadVideo, true);
        }

        /// <summary>
        /// Shows the previously loaded video ad.
        /// </summary>
        public void ShowVideo()
        {
            AssertInitialized();

            if (!mVideoManager.HasProviders)
            {
                Log.Error("Show Video called, but no configured providers in priority list.");
                return;
            }


            QueueMessage(Message.ShowVideo);
        }

        /// <summary>
        /// An event for when an interstitial ad has finished loading and is ready to be displayed.
        /// </summary>
        public event InterstitialEventHandler InterstitialLoaded;

        /// <summary>
        /// An event for when an interstitial ad has finished displaying and the user has returned to the game.
        /// </summary>
        public event InterstitialEventHandler InterstitialFinished;

        /// <summary>
        /// An event for when the user cancels loading of an interstitial ad.
        /// </summary>
        public event InterstitialEventHandler InterstitialCancelled;

        /// <summary>
        /// An event for when an interstitial ad fails to load.
        /// </summary>
        public event InterstitialEventHandler InterstitialFailed;

        /// <summary>
        /// An event for when a video ad has finished loading and is ready to be displayed.
        /// </summary>
        public event VideoEventHandler VideoLoaded;

        /// <summary>
        /// An event for when a video ad has finished displaying and the user has returned to the game.
        /// </summary>
        public event VideoEventHandler VideoFinished;

        /// <summary>
        /// An event for when the user cancels loading of a video ad.
        /// </summary>
        public event VideoEventHandler VideoCancelled;

        /// <summary>
        /// An event for when a video ad fails to load.
        /// </summary>
        public event VideoEventHandler VideoFailed;

        #endregion

        #region Internal Methods

        /// <summary>
        /// Fixed once Initialize has run, since UseStaging can only change before it.
        /// </summary>
        public string ServerUrl
        {
            get { return mUseStaging ? StagingServerUrl : ProductionServerUrl; }
        }

        internal string GetLocale()
        {
            // Gives the home region from the user's globalization preferences, not a language tag.
            return GlobalizationPreferences.HomeGeographicRegion;
        }

        internal string GetAdvertisingId()
        {
            return Windows.System.UserProfile.AdvertisingManager.AdvertisingId;
        }
        
        /// <summary>
        /// Each On* method invokes its event directly on the calling thread and does nothing when
        /// there are no subscribers.
        /// </summary>
        internal void OnInterstitialLoaded()
        {
            if (InterstitialLoaded != null)
            {
                InterstitialLoaded();
            }
        }

        internal void OnInterstitialFinished()
        {
            if (InterstitialFinished != null)
            {
                InterstitialFinished();
            }
        }

        internal void OnInterstitialCancelled()
        {
            if (InterstitialCancelled != null)
            {
                InterstitialCancelled();
            }
        }

        internal void OnInterstitialFailed()
        {
            if (InterstitialFailed != null)
            {
                InterstitialFailed();
            }
        }

        internal void OnVideoLoaded()
        {
            if (VideoLoaded != null)
            {
                VideoLoaded();
            }
        }

        internal void OnVideoFinished()
        {
            if (VideoFinished != null)
            {
                VideoFinished();
            }
        }

        internal void OnVideoCancelled()
        {
            if (VideoCancelled != null)
            {
                VideoCancelled();
            }
        }

        internal void OnVideoFailed()
        {
            if (VideoFailed != null)
            {
                VideoFailed();
            }
        }

        internal void RecordClick(AdType type, String adServerId)
        {
            // Only banners are counted; clicks on interstitial or video ads are ignored here.
            if (type == AdType.Banner)
            {
                mBannerStatistics.RecordClick(adServerId);
            }
        }

        internal void RecordImpression(AdType type, String adServerId)
        {
            // As with clicks, only banner impressions reach the statistics recorder.
            if (type == AdType.Banner)
            {
                mBannerStatistics.RecordImpression(adServerId);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Nothing is queued despite the name: each message runs its handler at once on the calling
        /// thread. Only LoadVideo reads a parameter, a bool at index 0. A message with no case here
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private void QueueMessage(Message message, params object[] parameters)
        {
            Log.Debug("Handling message {0}", message.ToString());

            switch (message)
            {
                case Message.AdFree:
                    HandleAdFree();
                    break;
                case Message.NetworkOff:
                    HandleNetworkOff();
                    break;
                case Message.NetworkOn:
                    HandleNetworkOn();
                    break;
                case Message.LoadInterstitial:
                    HandleLoadInterstitial();
                    break;
                case Message.ShowInterstitial:
                    HandleShowInterstitial();
                    break;
                case Message.HideInterstitial:
                    HandleHideInterstitial();
                    break;
                case Message.LoadVideo:
                    HandleLoadVideo((bool)parameters[0]);
                    break;
                case Message.ShowVideo:
                    HandleShowVideo();
                    break;
                case Message.HideVideo:
                    HandleHideVideo();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("message");
            }
        }

        #region Message Handling

        private void HandleAdFree()
        {
            // The check makes repeat calls do nothing, so the flag is written and the banners told
            // only once.
            if (mState != State.AdFree)
            {
                mState = State.AdFree;
                AdFree = true;
                mBannerManager.SetAdFree();
            }
        }

        private void HandleNetworkOff()
        {
            mBannerManager.NetworkOff();
        }

        private void HandleNetworkOn()
        {
            mBannerManager.NetworkOn();
        }

        private void HandleLoadInterstitial()
        {
            mInterstitialManager.Load();
        }

        private void HandleShowInterstitial()
        {
            mInterstitialManager.Show();
        }

        private void HandleHideInterstitial()
        {
            mInterstitialManager.Hide();
        }

        private void HandleLoadVideo(bool playAfterLoad)
        {
            mVideoManager.Load(playAfterLoad);
        }

        private void HandleShowVideo()
        {
            mVideoManager.Show();
        }

        private void HandleHideVideo()
        {
            mVideoManager.Hide();
        }

        #endregion

        #region Validation

        /// <summary>
        /// CallerMemberName fills in the public method's name; for example, ClearData produces
        /// "ClearData must be called before Initialize().".
        /// </summary>
        private void AssertNotInitialized([CallerMemberName] string function = "")
        {
            if (mState != State.NotInitialized)
            {
                throw new InvalidOperationException(
                    function + " must be called before Initialize().");
            }
        }

        private void AssertInitialized([CallerMemberName] string function = "")
        {
            // Any state other than NotInitialized passes, AdFree included.
            if (mState == State.NotInitialized)
            {
                throw new InvalidOperationException("You must call Initialize() before "
                                                    + function + "().");
            }
        }

        #endregion

        #region Startup Request

        /// <summary>
        /// Increases counters which keep track of how many times the application has been
        /// launched, and resets per-version launch count if in a new version.
        /// </summary>
        private void IncreaseStartupCounters()
        {
            var version = GetVersionString(Package.Current.Id.Version);
            if (version != CurrentVersion)
            {
                CurrentVersion = version;
                CurrentVersionStartCount = 0;
            }

            StartCount += 1;
            CurrentVersionStartCount += 1;
        }

        private string GetVersionString(PackageVersion version)
        {
            // Produces Major.Minor.Build.Revision, the same form as the stored CurrentVersion it
            // is compared with.
            return string.Format("{0}.{1}.{2}.{3}",
                                 version.Major, version.Minor,
                                 version.Build, version.Revision);
        }

        #region Communication

        /// <summary>
        /// Sends a startup request to the server, and handles the response if any.
        /// </summary>
        private async void SendStartupRequest()
        {
            // This is async void, so Initialize and resume carry on before the reply arrives, and
            // ProcessStartupResponse runs later. A null reply is treated as failure and only
            // logged, which leaves the stored priorities and settings as they were.
            Log.Info("Sending startup request.");
            var request = CreateStartUpRequest();
            var response =
                await Utils.HttpPostAsync<StartupRequest, StartupResponse>(ServerUrl + "api/startup_request", request);
            if (response != null)
            {
                ProcessStartupResponse(response);
            }
            else
            {
                Log.Error("Startup request failed.");
            }
        }

        #region Serializable Objects

        private StartupRequest CreateStartUpRequest()
        {
            var processor = NativeMethods.GetProcessorArchitecture();
            string packageName = Package.Current.Id.Name;
            // A name set by OverridePackageName replaces the package identity name.
            if (PreDefinedPackageName != "")
            {
                packageName = PreDefinedPackageName;
            }
            var deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            
            // The counters are read after IncreaseStartupCounters has run, so they include the
            // current launch or resume.
            return new StartupRequest
            {
                data =
                    new StartupRequest.Data
                    {
                        package_name = packageName,
                        locale = GetLocale(),
                        version = 1,
                        sdkversion = SdkVersion,
                        platform = Platform,
                        startCount = StartCount,
                        currentversionstartcount = CurrentVersionStartCount,
                        device = deviceInformation.SystemProductName,
                        cpu = processor.ToString(),
                        device_type = GetDeviceType()
                    }
            };
        }

        #endregion

        private string GetDeviceType()
        {
            return "phone";
        }

        #endregion

        #region Processing Data

        /// <summary>
        /// Sorts the view providers, using the fresh list from an startup response as priority.
        /// </summary>
        private void SortProviders()
        {
            // Each list is split on commas with no trimming, so ids must match exactly. For
            // example, "a,b" gives "a" and "b", while "a, b" gives "a" and " b".
            Log.Info("Sorting providers.");
            var bannerProviders = BannerProviderPriority.Split(',');
            mBannerManager.SortProviders(bannerProviders);

            var interstitialProviders = InterstitialProviderPriority.Split(',');
            mInterstitialManager.SortProviders(interstitialProviders);

            var videoProviders = VideoProviderPriority.Split(',');
            mVideoManager.SortProviders(videoProviders);
        }

        private void ProcessStartupResponse(StartupResponse response)
        {
            Log.Info("Processing startup response.");
            // Marks when the priorities were last refreshed; Application_Resuming resets the
            // managers once this is more than five minutes old.
            mStartupTime = DateTime.Now;

            bool changed = false;
            // Each list is replaced only when the reply carries it, and one re-sort runs after all
            // three, only if any list changed.
            if (response.application != null && response.application.providers != null)
            {
                BannerProviderPriority = response.application.providers;
                changed = true;
            }
            if (response.application != null && response.application.providers_int != null)
            {
                InterstitialProviderPriority = response.application.providers_int;
                changed = true;
            }
            if (response.application != null && response.application.providers_vid != null)
            {
                VideoProviderPriority = response.application.providers_vid;
                changed = true;
            }
            if (changed)
            {
                SortProviders();
            }

            if (response.settings != null)
            {
                // Takes the first pair from each non-empty group and drops the rest; ToDictionary
                // throws ArgumentException if two groups start with the same key. The whole map is
                // replaced, so a name missing from the reply is gone.
                mSettings =
                    response.settings.Where(s => s.Count() > 0).Select(s => s.First()).ToDictionary(s => s.Key, s => s.Value);

                // Persisted so the constructor can reload the settings on the next launch.
                var settings = new Windows.Storage.ApplicationDataCompositeValue();
                foreach (var setting in mSettings)
                {
                    settings[setting.Key] = setting.Value;
                }
                SetContainerValue(SettingsKey, settings);
            }

            // Runs for every processed reply, after the priorities and settings, and is followed
            // by showing the startup promotion.
            mPromotionManager.AddPromotionList(response.promotions);
            mPromotionManager.ShowPromotion(PromotionPlacement.ON_STARTUP);
        }
        #endregion

        #endregion

        #endregion

        #region Platform Specific

        public bool HasInternetAccess()
        {
            var internetConnectionProfile = NetworkInformation.GetInternetConnectionProfile();
            // Only full InternetAccess counts; a missing profile, a local-only connection or a
            // constrained connection all give false.
            return internetConnectionProfile != null && internetConnectionProfile
                .GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }

        public void SkipAd(AdType type)
        {
            // Any type other than Banner or Interstitial, including an undefined value, advances
            // the video manager.
            if (type == AdType.Banner)
            {
                mBannerManager.MoveNext();
            }
            else if (type == AdType.Interstitial)
            {
                mInterstitialManager.MoveNext();
            }
            else
            {
                mVideoManager.MoveNext();
            }
        }

        public bool IsCrossPromotionOpen()
        {
            if(mPromotionManager.IsCrossPromotionOpen())
            {
	            Log.Debug("Cross promotion view is open");
                return true;
            }
            Log.Debug("Cross promotion view is closed");
            return false;
        }

	    public void ShowCrosspromotion(int placement)
        {
            // The placement arrives as an int, and undefined values are ignored without a log.
            if(!Enum.IsDefined(typeof(PromotionPlacement), placement))
            {
                return;
            }
            if (mPromotionManager != null)
            {
                mPromotionManager.ShowPromotion((PromotionPlacement)placement);
            }
        }

        private void CheckInternetStatus()
        {
            bool hasInternet = HasInternetAccess();
            // Only a real change sends NetworkOn or NetworkOff, so repeated events with the same
            // status do nothing.
            if (hasInternet != mHasInternet)
            {
                mHasInternet = hasInternet;
                Log.Info("Network status changed to {0}.", mHasInternet ? "on" : "off");
                QueueMessage(hasInternet ? Message.NetworkOn : Message.NetworkOff);
            }
        }

        /// <summary>
        /// Simulates "turning on/off" the network. For use only in Unity-editor.
        /// </summary>
        public void SimulateNetwork(bool networkOn)
        {
            // Bypasses mHasInternet, so the next real status check still compares against the old
            // value.
            QueueMessage(networkOn ? Message.NetworkOn : Message.NetworkOff);
        }

        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            CheckInternetStatus();
        }

        private void Application_Suspending(object sender, SuspendingEventArgs e)
        {
            // Closes any open promotion and pauses the banners, then records the time that the
            // reload check uses on resume.
            Log.Info("Application suspending.");
            // Close the open cross-promotion view (if any)
            mPromotionManager.ClosePromotion();
            // Stop banner animation
            mBannerManager.PauseBanners();
            
            mSuspendTime = DateTime.Now;
        }

        private void Application_Resuming(object sender, Object e)
        {
            Log.Info("Application resuming.");
            // A resume counts as a launch for both counters.
            IncreaseStartupCounters();

            var now = DateTime.Now;
            // Example: a startup reply processed 10 minutes ago gives 600,000 ms, which is over
            // the 300,000 limit, so all three managers are reset.
            if ((now - mStartupTime).TotalMilliseconds > ProviderResetTime)
            {
                mBannerManager.Reset();
                mInterstitialManager.Reset();
                mVideoManager.Reset();
            }

            // Connectivity is refreshed first because everything after this depends on
            // mHasInternet.
            CheckInternetStatus();
            if (mHasInternet)
            {
                Log.Info("Application resuming - Send cached data");
                mBannerStatistics.SendCached();
                Log.Info("Application resuming - Show startup promotion");
                mPromotionManager.ShowPromotion(PromotionPlacement.ON_STARTUP);
                if ((now - mSuspendTime).TotalMilliseconds > PriorityReloadTime)
                {
                    Log.Info("Application resuming - Send startup request");
                    SendStartupRequest();
                }
            }
            Log.Info("Application resuming - Start banners");
            // Banners restart whether or not the network is up.
            mBannerManager.StartBanners();
        }

        private void Window_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            double width = e.Size.Width;
            double height = e.Size.Height;
            mPromotionManager.SizeChanged(width, height);
            mBannerManager.SizeChanged(width, height);
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Set by Initialize and HandleAdFree, and read by the assert helpers and ShowBanners.
        /// </summary>
        private enum State
        {
            NotInitialized,
            NoAds,
            ShowAds,
            NetworkOffNoAds,
            NetworkOffWithAds,
            AdFree
        }

        private enum Message
        {
            AdFree,
            ShowNextBanner,
            NetworkOff,
            NetworkOn,
            LoadInterstitial,
            ShowInterstitial,
            HideInterstitial,
            LoadVideo,
            ShowVideo,
            HideVideo
        }

        #endregion
    }
}
