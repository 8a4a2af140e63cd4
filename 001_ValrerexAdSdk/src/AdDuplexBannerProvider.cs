/*
 * Wraps an AdDuplex AdControl as one BannerProvider in the rotation that BannerManager runs. The
 * manager calls the base class's Create, Refresh, Show, Pause, Resume and Close, and these reach
 * the On* overrides here. The overrides build the control once, size it, add it to or remove it
 * from the shared banner container and switch its Visibility. The control's AdLoaded, NoAd,
 * AdLoadingError and AdClick events become the base class's OnLoaded, OnFailed and OnClicked,
 * which report back to the manager. The control object outlives a close, so a later create reuses
 * it instead of building a new one.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{

    using global::AdDuplex.Universal.Controls.WinPhone.XAML;
    using global::AdDuplex.Universal.WinPhone.WinRT.Models;



    /// <summary>
    /// Fixed banner sizes. Each name gives width and then height in pixels, and SetSize turns them
    /// into the control's Width and Height.
    /// </summary>
    public enum AdDuplexBannerSize
    {
        AdDuplexBannerSize_160_600,
        AdDuplexBannerSize_250_125,
        AdDuplexBannerSize_250_250,
        AdDuplexBannerSize_292_60,
        AdDuplexBannerSize_300_250,
        AdDuplexBannerSize_500_130,
        AdDuplexBannerSize_728_90
    }

    internal partial class AdDuplexBannerProvider : BannerProvider
    {
        /// <summary>
        /// Set by the first OnCreate and kept for the life of the provider. IsVisible handles null,
        /// but OnShow, OnPause and OnResume use it directly, so they must follow an OnCreate.
        /// </summary>
        private AdControl mAdController;
        private string mAdUnitId;
        private string mAppKey;
        private AdDuplexBannerSize mSize;

        /// <summary>
        /// Only stores the settings. No control exists until OnCreate.
        /// </summary>
        internal AdDuplexBannerProvider(string appKey, string adUnitId, AdDuplexBannerSize bannerSize)
        {
            Log.Info("Constructor");
            this.mAppKey = appKey;
            this.mAdUnitId = adUnitId;
            this.mSize = bannerSize;
        }


        private static readonly Log Log = new Log("AdDuplexBannerProvider");


        /// <summary>
        /// Maps the enum to pixels; for example, AdDuplexBannerSize_300_250 gives 300 by 250. A
        /// value outside the enum, such as one cast from an int, falls back to 292 by 60. It writes
        /// to mAdController, so it is only called once the control exists.
        /// </summary>
        private void SetSize(AdDuplexBannerSize size)
        {
            double w = 292;
            double h = 60;

            switch (size)
            {
                case AdDuplexBannerSize.AdDuplexBannerSize_160_600:
                    w = 160;
                    h = 600;
                    break;
                case AdDuplexBannerSize.AdDuplexBannerSize_250_125:
                    w = 250;
                    h = 125;
                    break;
                case AdDuplexBannerSize.AdDuplexBannerSize_250_250:
                    w = 250;
                    h = 250;
                    break;
                case AdDuplexBannerSize.AdDuplexBannerSize_292_60:
                    w = 292;
                    h = 60;
                    break;
                case AdDuplexBannerSize.AdDuplexBannerSize_300_250:
                    w = 300;
                    h = 250;
                    break;
                case AdDuplexBannerSize.AdDuplexBannerSize_500_130:
                    w = 500;
                    h = 130;
                    break;
                case AdDuplexBannerSize.AdDuplexBannerSize_728_90:
                    w = 728;
                    h = 90;
                    break;
                default:
                    w = 292;
                    h = 60;
                    break;
            }
            mAdController.Width = w;
            mAdController.Height = h;

        }
        /// <summary>
        /// The id the manager works with: SortProviders matches the configured order against it,
        /// and clicks and impressions are recorded under it.
        /// </summary>
        internal override string AdServerId
        {
            get { return AdServerIds.AdDuplexServerId(AdType.Banner); }
        }

        internal override bool IsVisible()
        {
            if (mAdController == null)
            {
                return false;
            }
            return mAdController.Visibility == Visibility.Visible;
        }

        protected override void OnCreate()
        {
            if (mAdController == null)
            {
                // On the first create, this builds the control, applies the ids and size, hooks
                // its events and adds it. The manager hears of success only when AdLoaded fires.
                mAdController = new AdControl();
                mAdController.AdUnitId = mAdUnitId;
                mAdController.AppKey = mAppKey;
                SetSize(mSize);

                mAdController.AdLoaded += new EventHandler<AdLoadedEventArgs>(AdController_AdLoaded);
                mAdController.AdLoadingError += new EventHandler<AdLoadingErrorEventArgs>(AdController_AdLoadingError);
                mAdController.AdClick += new EventHandler<AdClickEventArgs>(AdController_AdClick);
                mAdController.NoAd += new EventHandler<NoAdEventArgs>(AdController_NoAd);
                // The control refreshes itself every BannerRefreshInterval, as the manager does, so
                // OnRefresh only does the bookkeeping.
                mAdController.RefreshInterval = BannerManager.BannerRefreshInterval;
                AddControl(mAdController);
                mAdController.Visibility = Visibility.Visible;
            }
            else
            {
                // Later creates reuse the kept control and call OnLoaded at once. The manager then
                // shows it and records an impression without waiting for a new AdLoaded.
                SetSize(mSize);
                mAdController.Visibility = Visibility.Visible;
                AddControl(mAdController);
                OnLoaded();
            }
        }

        /// <summary>
        /// Does not ask the control for a new ad. It only counts a showing and restarts the
        /// visible-time clock, so the base CanRefresh limit of 2 still ends this provider's turn.
        /// For example, after one Show and this call the count is 2, and the next manager tick
        /// moves on.
        /// </summary>
        protected override void OnRefresh()
        {
            Log.Info("AdDuplex has internal refreshInterval. It will be used");
            mTimesShown += 1;
            mStartedShowing = DateTime.Now;
        }

        protected override void OnShow()
        {
            if (mAdController.Visibility != Visibility.Visible)
            {
                mAdController.Visibility = Visibility.Visible;
            }
        }

        protected override void OnPause()
        {
            mAdController.Visibility = Visibility.Collapsed;
        }

        protected override void OnResume()
        {
            mAdController.Visibility = Visibility.Visible;
        }

        protected override void OnClose()
        {
            // The control is kept: the next OnCreate adds it again.
            RemoveControl(mAdController);
        }


        /// <summary>
        /// NoAd and AdLoadingError both become OnFailed. The manager then closes this provider for
        /// the current turn and schedules the next one after a short delay.
        /// </summary>
        private void AdController_NoAd(object sender, NoAdEventArgs e)
        {
            Log.Info("AdController_NoAd");
            OnFailed();
        }

        /// <summary>
        /// Forwards the click to the manager, which records it under AdServerId.
        /// </summary>
        private void AdController_AdClick(object sender, AdClickEventArgs e)
        {
            Log.Info("AdController_AdClick");
            OnClicked();
        }

        private void AdController_AdLoadingError(object sender, AdLoadingErrorEventArgs e)
        {
            Log.Info("AdController_AdLoadingError");
            Log.Error(e.Error.ToString());
            OnFailed();
        }

        private void AdController_AdLoaded(object sender, AdLoadedEventArgs e)
        {
            Log.Info("AdController_AdLoaded");
            OnLoaded();
        }



    }
}
