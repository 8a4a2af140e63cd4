/*
 * Rotates banner ads from an ordered list of providers inside one full-window Grid, driven by a
 * DispatcherTimer. Callers add providers, fix their order with SortProviders, and then drive a
 * four-value state through ShowBanners, HideBanners, NetworkOff and NetworkOn; only the ShowAds
 * state starts or advances banners. Each provider is created and kept while its CanRefresh allows,
 * then closed, and the next index is created. Providers call back through OnBannerLoaded,
 * OnBannerFailed and OnBannerClicked. All provider, container and timer work is queued to the UI
 * dispatcher through RunInUiThread, so the manager's fields change before that work runs; this is
 * why queued lambdas hold the provider in a local.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;

namespace Valrerex.AdSdk
{
    internal class BannerManager
    {
        private static readonly Log Log = new Log("BannerManager");

        /// <summary>
        /// ShowAds means banners are wanted and the network is up. HideAds means they are not
        /// wanted. NetworkOffWithAds means they are wanted but the device is offline, so NetworkOn
        /// restarts them. NetworkOff means offline and not wanted.
        /// </summary>
        private enum State
        {
            ShowAds = 0,
            HideAds = 1,
            NetworkOffWithAds = 2,
            NetworkOff = 3
        };
        private State mState;

        private AdManager mManager;

        /// <summary>
        /// Every provider passed to AddProvider. Only those named in SortProviders take part in the
        /// rotation.
        /// </summary>
        private List<BannerProvider> mConfiguredProviders;
        /// <summary>
        /// The rotation order. mCurrentIndex points into it and wraps to 0 past the end.
        /// </summary>
        private List<BannerProvider> mSortedProviders;

        private BannerProvider mCurrentProvider;
        private int mCurrentIndex;
        /// <summary>
        /// Failures in a row since the last successful load or Reset. Compared with the provider
        /// count to decide when to wait BannerErrorInterval.
        /// </summary>
        private int mFailedProviders;

        /// <summary>
        /// Milliseconds between ticks (60 s). The AdDuplex control also gets it as its own refresh
        /// interval, and StartBanners uses it as the full visible time when resuming.
        /// </summary>
        internal const int BannerRefreshInterval = 60000;
        /// <summary>
        /// Wait in milliseconds after more failures in a row than there are providers.
        /// </summary>
        private const int BannerErrorInterval = 60000;

        private Grid mBannerContainer;
        private DispatcherTimer mBannerTimer;

        /// <summary>
        /// Once SetAdFree sets this, ShowBanners and StartBanners return without showing anything.
        /// </summary>
        private bool mAdFree = false;

        CoreDispatcher mDispatcher;

        public BannerManager(AdManager manager)
        {
            mConfiguredProviders = new List<BannerProvider>();
            mSortedProviders = new List<BannerProvider>();
            mState = State.HideAds;
            this.mManager = manager;

            // The container starts at the window size, and SizeChanged resizes it later.
            var grid = new Grid();
            grid.Width = Window.Current.Bounds.Width;
            grid.Height = Window.Current.Bounds.Height;
            mBannerContainer = grid;

            Utils.CreatePopup(mBannerContainer);

            // The tick handler is hooked once here. TimerScheduleNext sets the interval each time.
            mBannerTimer = new DispatcherTimer();
            mBannerTimer.Tick += BannerTimer_Tick;

            Window window = Window.Current;
            if (window == null)
            {
                throw new InvalidOperationException("Initialize must be called from the UI thread.");
            }

            // Captured once; RunInUiThread queues all UI and timer work through it.
            mDispatcher = window.Dispatcher;
        }

        internal void AddProvider(BannerProvider provider)
        {
            // A duplicate AdServerId is logged, but the provider is still added, so SortProviders
            // would place both in the rotation.
            if (mConfiguredProviders.Any((p) => p.AdServerId == provider.AdServerId))
            {
                Log.Error("Banner provider has already been added to manager");
            }
            // The provider must have its manager set before it can add controls or report events.
            provider.SetManager(this);
            mConfiguredProviders.Add(provider);
        }

        /// <summary>
        /// Builds the rotation in the order of providerIds. Ids with no configured provider are
        /// skipped, an id listed twice adds its provider twice, and an empty array leaves
        /// HasProviders false. For example, ids [B, A] with A and B configured gives the rotation
        /// B, A.
        /// </summary>
        internal void SortProviders(string[] providerIds)
        {
            mSortedProviders.Clear();
            foreach (string id in providerIds)
            {
                foreach (BannerProvider provider in mConfiguredProviders)
                {
                    if (id == provider.AdServerId)
                    {
                        mSortedProviders.Add(provider);
                    }
                }
            }
        }

        internal bool HasProviders
        {
            get { return mSortedProviders.Count > 0; }
        }

        /// <summary>
        /// StopBanners closes the current banner and clears the container. Reset then finds nothing
        /// left to close and only zeroes the counters.
        /// </summary>
        internal void SetAdFree()
        {
            mAdFree = true;

            StopBanners();
            Reset();
        }

        /// <summary>
        /// Closes the current provider on the UI thread and clears the container, then returns to
        /// index 0 in HideAds with no failures counted. The field is nulled at once while the close
        /// runs later, so the lambda uses a local copy.
        /// </summary>
        internal void Reset()
        {
            if (mCurrentProvider != null)
            {
                BannerProvider provider = mCurrentProvider;
                RunInUiThread((v) =>
                {
                    provider.Close();
                    mBannerContainer.Children.Clear();
                });

                mCurrentProvider = null;
            }
            mFailedProviders = 0;
            mCurrentIndex = 0;
            mState = State.HideAds;
        }


        /**
         * Called from manager to signal that banners are to be displayed.
         */
        internal void ShowBanners()
        {
            if (mAdFree)
            {
                Log.Info("AdFree mode is on. Do not show banners");
                return;
            }
            // Offline, so this only records that banners are wanted. StopBanners runs first
            // because its Reset sets HideAds, which would otherwise overwrite the new state.
            if (mState == State.NetworkOff)
            {
                StopBanners();
                mState = State.NetworkOffWithAds;
            }
            else if (mState == State.HideAds)
            {
                // The state must be ShowAds before StartBanners, which does nothing in any other
                // state. In ShowAds or NetworkOffWithAds this call changes nothing.
                mState = State.ShowAds;
                StartBanners();
            }
        }
        /**
         * Called from manager to signal that there are no active screens containing banners.
         */
        internal void HideBanners()
        {
            // Offline with banners wanted: dropping the wish means NetworkOn will not restart
            // them.
            if (mState == State.NetworkOffWithAds)
            {
                StopBanners();
                mState = State.NetworkOff;
            }
            // Hidden while offline with no wish for banners, the state stays NetworkOff.
            else if (mState != State.NetworkOff)
            {
                // Pauses instead of stopping, so the provider stays current and StartBanners can
                // resume it with its remaining time.
                PauseBanners();
                mState = State.HideAds;
            }
        }

        /**
         * Called when network status change is detected. No network.
         */
        internal void NetworkOff()
        {
            // Read before StopBanners, whose Reset sets HideAds. Only ShowAds keeps the wish for
            // banners; any other prior state, NetworkOffWithAds included, leads to NetworkOff.
            State prev = mState;
            StopBanners();
            if (prev == State.ShowAds)
            {
                mState = State.NetworkOffWithAds;
            }
            else
            {
                mState = State.NetworkOff;
            }
        }

        /**
         * Called when network status change is detected. Network connection restored.
         */
        internal void NetworkOn()
        {
            // Restarts only if banners were wanted while offline. Otherwise everything is stopped
            // and left in HideAds.
            if (mState == State.NetworkOffWithAds)
            {
                mState = State.ShowAds;
                StartBanners();
            }
            else
            {
                mState = State.HideAds;
                StopBanners();
            }
        }

        internal void StartBanners()
        {
            Log.Info("StartBanners");
            // An empty rotation forces HideAds, so the manager stays idle until SortProviders
            // fills the list.
            if (mSortedProviders.Count == 0)
            {
                Log.Info("No configured banners. Nothing to show");
                mState = State.HideAds;
                return;
            }
            if (mAdFree)
            {
                Log.Info("AdFree mode is on. Do not show banners");
                StopBanners();
                return;
            }
            // Callers set ShowAds before calling; in any other state this only logs.
            if (mState == State.ShowAds)
            {
                if (mCurrentProvider == null)
                {
                    // Nothing showing at the moment -> show an ad.
                    CreateBanner();
                }
                else
                {
                    Log.Info("Resuming banner {0}.", mCurrentProvider.AdServerId);

                    // Are we resuming an ad? A stop or a failure before the queued work runs
                    // clears or replaces the current provider; then there is nothing to resume.
                    BannerProvider provider = mCurrentProvider;
                    RunInUiThread((v) =>
                    {
                        if (provider != mCurrentProvider) { return; }
                        provider.Resume();
                        // Continues the paused slot with what is left of the interval; for
                        // example, 60000 - 45000 ms shown gives a 15000 ms delay. More than 60000
                        // ms shown gives a negative delay, which TimerScheduleNext raises to 0.
                        int delay = BannerRefreshInterval - provider.GetTimeShown();
                        TimerScheduleNext(delay);
                    });

                }
            }
        }

        /// <summary>
        /// Closes the current provider, clears the container and stops the timer. Reset then zeroes
        /// the index and failure count and sets HideAds, so callers that want another state set it
        /// afterwards.
        /// </summary>
        public void StopBanners()
        {
            if (mCurrentProvider != null)
            {
                BannerProvider provider = mCurrentProvider;
                RunInUiThread((v) =>
                {
                    provider.Close();
                    mBannerContainer.Children.Clear();
                });

                mCurrentProvider = null;
                TimerStop();
            }
            Reset();
        }

        /// <summary>
        /// Leaves mCurrentProvider and the state unchanged and stops the timer. The provider adds
        /// the time it has been visible so far to its total.
        /// </summary>
        internal void PauseBanners()
        {
            Log.Info("Pausing banners.");
            try
            {
                if (mCurrentProvider != null)
                {
                    // Runs later on the UI thread, so this try only catches errors from queuing
                    // the work, not from Pause itself. The provider is held in a local because a
                    // stop may clear mCurrentProvider before the queued work runs.
                    BannerProvider provider = mCurrentProvider;
                    RunInUiThread((v) => { provider.Pause(); });
                    TimerStop();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error when pausing banners: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The work for each timer tick. It refreshes the current provider while its CanRefresh
        /// allows, and otherwise closes it and creates the next one in order.
        /// </summary>
        private void ShowNextBanner()
        {
            if (mSortedProviders.Count == 0)
            {
                Log.Info("No configured banners. Nothing to show");
                mState = State.HideAds;
                return;
            }
            if (mState == State.ShowAds)
            {
                if (mCurrentProvider != null)
                {
                    BannerProvider provider = mCurrentProvider;
                    RunInUiThread((v) =>
                    {
                        // A stop before this runs has already closed the provider.
                        if (provider != mCurrentProvider) { return; }
                        if (mCurrentProvider.CanRefresh())
                        {
                            Log.Info("Refreshing banner ({0}).", mCurrentProvider.AdServerId);
                            mCurrentProvider.Refresh();
                            TimerScheduleNext(BannerRefreshInterval);
                        }
                        else
                        {
                            // we have refreshed a certain providers banner. Now show next in line.
                            mCurrentProvider.Close();
                            // Wraps the index; for example, with 3 providers, index 2 becomes 3
                            // and goes back to 0.
                            if (++mCurrentIndex >= mSortedProviders.Count)
                            {
                                mCurrentIndex = 0;
                            }
                            CreateBanner();
                        }
                    });
                }
                else
                {
                    // No current provider, as after a failure: move straight to the next index and
                    // create it.
                    if (++mCurrentIndex >= mSortedProviders.Count)
                    {
                        mCurrentIndex = 0;
                    }
                    CreateBanner();
                }
            }
        }

        /// <summary>
        /// Makes mSortedProviders[mCurrentIndex] current and queues its Create. The timer is armed
        /// now, so the rotation advances after 60 s even if no load or failure is reported.
        /// OnBannerLoaded restarts the timer from the moment of the load.
        /// </summary>
        private void CreateBanner()
        {
            if (mSortedProviders.Count == 0)
            {
                Log.Info("No configured banners. Nothing to show");
                mState = State.HideAds;
                return;
            }
            // Handles an index left past the end, for example by MoveNext or by a shorter rotation
            // after SortProviders.
            if (mCurrentIndex >= mSortedProviders.Count)
            {
                mCurrentIndex = 0;
            }
            mCurrentProvider = mSortedProviders[mCurrentIndex];
            BannerProvider provider = mCurrentProvider;
            RunInUiThread((v) => { provider.Create(); });
            Log.Info("Created banner {0}.", mCurrentProvider.AdServerId);
            TimerScheduleNext(BannerRefreshInterval);
        }

        /// <summary>
        /// Negative delays become 0. Stopping before setting Interval starts the countdown afresh
        /// instead of continuing the old one.
        /// </summary>
        private void TimerScheduleNext(int timeDelay = BannerRefreshInterval)
        {
            if (timeDelay < 0) { timeDelay = 0; }

            Log.Info("Next banner in {0}ms.", timeDelay);
            RunInUiThread((v) =>
            {
                mBannerTimer.Stop();
                mBannerTimer.Interval = TimeSpan.FromMilliseconds(timeDelay);
                mBannerTimer.Start();
            });
        }
        private void TimerStop()
        {
            RunInUiThread((v) => { mBannerTimer.Stop(); });
        }
        private void TimerStart()
        {
            RunInUiThread((v) => { mBannerTimer.Start(); });
        }


        /// <summary>
        /// Clears first, so the container holds at most this one banner.
        /// </summary>
        internal void AddBanner(Control control)
        {
            RunInUiThread((v) =>
            {
                mBannerContainer.Children.Clear();
                mBannerContainer.Children.Add(control);
            });
        }
        /// <summary>
        /// Clearing after the removal leaves the container empty either way.
        /// </summary>
        internal void RemoveBanner(Control control)
        {
            RunInUiThread((v) =>
            {
                mBannerContainer.Children.Remove(control);
                mBannerContainer.Children.Clear();
            });
        }

        /// <summary>
        /// Ends the current provider's turn early. It closes the provider, stops the timer and
        /// drops ShowAds to HideAds. It advances the index even when nothing is current;
        /// CreateBanner wraps an index past the end.
        /// </summary>
        internal void MoveNext()
        {
            if (mCurrentProvider != null)
            {
                BannerProvider provider = mCurrentProvider;
                RunInUiThread((v) =>
                {
                    provider.Close();
                });
                mCurrentProvider = null;

                TimerStop();
                if (mState == State.ShowAds)
                {
                    mState = State.HideAds;
                }
            }
            mCurrentIndex++;
        }

        internal void OnBannerClicked(BannerProvider provider)
        {
            mManager.RecordClick(AdType.Banner, provider.AdServerId);
        }

        internal void OnBannerLoaded(BannerProvider provider)
        {
            Log.Info("Banners loaded");
            // Acts only on a load from the current provider while in ShowAds. The banner is shown,
            // the failure count is cleared, an impression is recorded and the next tick is set 60
            // s from now.
            if (mState == State.ShowAds)
            {
                if (mCurrentProvider == provider)
                {
                    Log.Info("Banner loaded: {0}", provider.AdServerId);
                    mFailedProviders = 0;
                    provider.Show();
                    mManager.RecordImpression(AdType.Banner, provider.AdServerId);
                    TimerScheduleNext(BannerRefreshInterval);
                }
                else
                {
                    Log.Info("Banner loaded but it is not current active banner. discard");
                }
            }
            else
            {
                Log.Error("Banner has been loaded while state is HideAds.");
            }
        }

        internal void OnBannerFailed(BannerProvider provider)
        {
            // A failure closes the current provider and schedules the next try. Only failures in a
            // row are counted, because a load resets the count.
            if (mState == State.ShowAds)
            {
                if (mCurrentProvider == provider)
                {
                    Log.Debug("Banner failed.");
                    provider.Close();
                    mCurrentProvider = null;

                    // Waits for a while once failures exceed the provider count; for example, with
                    // 3 providers this happens on the 4th failure in a row. After the 60 s wait,
                    // ShowNextBanner finds no current provider and moves from index 0 to 1 before
                    // creating.
                    if (++mFailedProviders > mSortedProviders.Count)
                    {
                        // tried them all, go idle; Reset sets HideAds, so ShowAds is set back for the retry below.
                        Reset();
                        mState = State.ShowAds;

                        Log.Info("All banners failed; waiting for a bit.");
                        TimerScheduleNext(BannerErrorInterval);
                    }
                    else
                    {
                        // Try next immediately.
                        TimerScheduleNext(3000);
                    }
                }
                else
                {
                    Log.Error("Banner failed while not active.");
                }
            }
            else
            {
                Log.Error("Banner failed while banners disabled.");
            }
        }

        /// <summary>
        /// A DispatcherTimer repeats until stopped, so it is stopped first. Whichever path runs
        /// next sets the next interval.
        /// </summary>
        private void BannerTimer_Tick(object sender, object e)
        {
            TimerStop();
            ShowNextBanner();
        }

        /******************************
         * Supporting functions.
         */
        
        internal void SetLogLevel(LogLevel level)
        {
            // Sets the level as a static on the Log class, so it applies to every Log instance,
            // not just this manager's.
            Valrerex.AdSdk.Log.LogLevel = level;
        }

        
        /// <summary>
        /// Resizes the full-window container to the given size.
        /// </summary>
        public void SizeChanged(double width, double height)
        {
          if (mBannerContainer != null)
          {
            mBannerContainer.Width = width;
            mBannerContainer.Height = height;
          }
        }


        /// <summary>
        /// Queues the handler to run when the UI dispatcher is idle and returns without waiting, so
        /// code after a call runs first. The try only catches errors raised while queuing, not
        /// errors inside the handler. With no dispatcher, nothing runs.
        /// </summary>
        private void RunInUiThread(IdleDispatchedHandler handler)
        {
            if (mDispatcher != null)
            {
                try
                {
                    mDispatcher.RunIdleAsync(handler);
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
        }      
    }
}
