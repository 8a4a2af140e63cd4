/*
 * Holds the bookkeeping that every banner provider shares and the calls between a provider and
 * BannerManager. The manager calls Create, Refresh, Show, Pause, Resume and Close. Each of these
 * logs, updates the show count or visible time, and then calls the matching abstract On* hook that
 * a subclass implements. Subclasses report back through OnLoaded, OnFailed and OnClicked and place
 * their control with AddControl and RemoveControl. All of these need SetManager to have run first.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
namespace Valrerex.AdSdk
{
    internal abstract class BannerProvider
    {
        /// <summary>
        /// The show count at which CanRefresh returns false and the manager moves on to the next
        /// provider.
        /// </summary>
        private const int ShowLimit = 2;
        private BannerManager mManager;
        /// <summary>
        /// Counts Show calls since the last Create. Subclasses may also raise it, as the AdDuplex
        /// provider's OnRefresh does.
        /// </summary>
        protected volatile int mTimesShown;
        protected DateTime mStartedShowing;
        /// <summary>
        /// Milliseconds visible in the current slot, summed over pauses. Show resets it to 0.
        /// </summary>
        protected volatile int mTimeShown;

        static readonly Log Log = new Log("BannerProvider");

        internal abstract string AdServerId { get; }

        protected abstract void OnCreate();
        protected abstract void OnRefresh();
        protected abstract void OnShow();
        protected abstract void OnPause();
        protected abstract void OnResume();
        protected abstract void OnClose();

        internal abstract bool IsVisible();

        internal void SetManager(BannerManager manager)
        {
            this.mManager = manager;

            mTimeShown = 0;
            mTimesShown = 0;
            mStartedShowing = DateTime.Now;
        }

        internal void Create()
        {
            Log.Debug("({0}) Create", AdServerId);

            mTimesShown = 0;
            OnCreate();
        }

        internal void Refresh()
        {
            Log.Debug("({0}) Refresh", AdServerId);

            OnRefresh();
        }

        internal bool CanRefresh()
        {
            Log.Debug("({0}) CanRefresh {1} {2}", AdServerId, mTimesShown, (mTimesShown < ShowLimit));
            return mTimesShown < ShowLimit;
        }
        internal void Show()
        {
            Log.Debug("({0}) Show. TimesShown: {1}", AdServerId, mTimesShown);

            mTimesShown++;
            mTimeShown = 0;
            mStartedShowing = DateTime.Now;
            OnShow();
        }

        internal void Pause()
        {
            Log.Debug("({0}) Pause", AdServerId);

            // Adds the time since the last Show or Resume. For example, if 20000 ms have passed
            // before pausing, the manager waits the remaining 40000 ms after a Resume.
            mTimeShown += (int)(DateTime.Now - mStartedShowing).TotalMilliseconds;
            Log.Debug("Was visible: {0}ms", mTimeShown);
            OnPause();
        }
        internal int GetTimeShown()
        {
            return mTimeShown;
        }

        internal void Resume()
        {
            Log.Debug("({0}) Resume", AdServerId);
            mStartedShowing = DateTime.Now;
            OnResume();
        }

        internal void Close()
        {
            Log.Debug("({0}) Close", AdServerId);
            OnClose();
        }

        protected void AddControl(Control control)
        {
            // Every banner sits at the bottom centre of the full-window container.
            control.VerticalAlignment = VerticalAlignment.Bottom;
            control.HorizontalAlignment = HorizontalAlignment.Center;
            mManager.AddBanner(control);
        }

        protected void RemoveControl(Control control)
        {
            mManager.RemoveBanner(control);
        }

        protected void OnClicked()
        {
            mManager.OnBannerClicked(this);
        }

        protected void OnLoaded()
        {
            mManager.OnBannerLoaded(this);
        }

        protected void OnFailed()
        {
            mManager.OnBannerFailed(this);
        }
    }
}
