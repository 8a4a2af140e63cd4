/*
 * Runs one video ad at a time through a list of providers in the order the ad server gives.
 * SortProviders picks and orders the configured providers by server id. Load asks the provider at
 * mCurrentIndex, and the provider answers through OnLoaded, OnFailed or OnFinished. Those
 * callbacks move State through Ready, Loading, Loaded and Showing and report the outcome to
 * AdManager. After a failure the next provider is tried, until failures outnumber the providers.
 * Show, Hide and MoveNext queue provider calls on the UI dispatcher captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// Loads and shows video ads by trying providers in server order, moving to the next on
    /// failure and giving up after every one has failed.
    /// </summary>
    internal class VideoManager
    {
        static private readonly Log Log = new Log("VideoManager");

        enum State
        {
            Ready, Loading, Loaded, Showing
        };

        private State mState;
        private AdManager mAdManager;
        /// <summary>
        /// Once set, it is kept across loads: Load reads mCurrentIndex only while this is null, so
        /// a provider that finished or is merely loaded is asked again.
        /// </summary>
        private VideoProvider mCurrentProvider;
        /// <summary>
        /// May pass the end of mSortedProviders after MoveNext; Load wraps it back to 0.
        /// </summary>
        private int mCurrentIndex;
        private List<VideoProvider> mSortedProviders = new List<VideoProvider>();
        /// <summary>
        /// Failures since the last successful load; OnLoaded and Reset set it back to 0.
        /// </summary>
        private int mFailedProviders;
        private bool mPlayAfterLoad;
        private List<VideoProvider> mConfiguredProviders = new List<VideoProvider>();

        private CoreDispatcher mDispatcher;

        internal VideoManager(AdManager adManager)
        {
            mAdManager = adManager;
            mState = State.Ready;
            // Taken from the current window here, so the constructor must run where Window.Current
            // has a window.
            mDispatcher = Window.Current.Dispatcher;
        }

        internal void AddProvider(VideoProvider provider)
        {
            // Duplicates are judged by runtime type, not by AdServerId, so two instances of one
            // provider class are refused even with different settings.
            if (mConfiguredProviders.Any(p => p.GetType() == provider.GetType()))
            {
                throw new InvalidOperationException("Same video provider added twice.");
            }
            // Each provider reports back to this manager through the VideoProvider callbacks.
            provider.SetManager(this);
            mConfiguredProviders.Add(provider);
        }

        internal bool HasProviders
        {
            // False until SortProviders has matched at least one configured provider.
            get { return mSortedProviders.Count > 0; }
        }

        internal void Reset()
        {
            mFailedProviders = mCurrentIndex = 0;
        }

        internal void SortProviders(string[] providerIds)
        {
            Log.Info("Sorting video providers with id count of {0}", providerIds.Length);
            // Join keeps the order of providerIds and drops ids with no configured provider and
            // providers the server did not list. For example, ids b, x, a with providers a and b
            // configured give [b, a]; an id listed twice yields its provider twice.
            mSortedProviders =
                providerIds.Join(mConfiguredProviders, id => id, provider => provider.AdServerId, (id, provider) => provider).ToList();
            Reset();
        }

        internal bool VideoAdsAvailable()
        {
            return mSortedProviders.Any(p => p.IsVideoAvailable());
        }

        internal bool IsVideoPlaybackOngoing()
        {
            return mCurrentProvider != null && mCurrentProvider.IsVideoPlaybackOngoing();
        }

        /// <summary>
        /// With playAfterLoad the video is shown as soon as it has loaded.
        /// </summary>
        internal void Load(bool playAfterLoad)
        {
            if (mState == State.Loading)
            {
                throw new InvalidOperationException("Still loading previous video.");
            }

            Log.Info("Loading video.");
            mPlayAfterLoad = playAfterLoad;
            // Load needs HasProviders: with an empty list the index wraps to 0 and indexing it
            // throws.
            if (mCurrentProvider == null)
            {
                if (mCurrentIndex >= mSortedProviders.Count)
                {
                    mCurrentIndex = 0;
                }
                mCurrentProvider = mSortedProviders[mCurrentIndex];
            }

            mState = State.Loading;
            // A provider whose video is already there reports it loaded at once.
            mCurrentProvider.Load();
        }

        internal void Show()
        {
            if (mState != State.Loaded)
            {
                throw new InvalidOperationException("No video loaded.");
            }

            Log.Info("Showing video {0}.", mCurrentProvider.AdServerId);
            mState = State.Showing;
            // State is set before the show is queued, so Hide or MoveNext called before the queued
            // work runs already see Showing.
            RunInUiThread((IdleDispatchedHandlerArgs v) =>
            {
                mCurrentProvider.Show();
            });
        }

        internal void Hide()
        {
            if (mCurrentProvider != null && mState == State.Showing)
            {
                // Cleared now, not in the queued work, so a Load made before that work runs
                // does not reuse a provider that is then taken away.
                VideoProvider provider = mCurrentProvider;
                RunInUiThread((IdleDispatchedHandlerArgs v) =>
                {
                    provider.Close();
                });
                mCurrentProvider = null;
            }

            // While loading, mCurrentProvider is still set, and the provider is told to drop the
            // video when it arrives.
            if (mState == State.Loading)
            {
                mCurrentProvider.DiscardAfterLoad();
            }

            mState = State.Ready;
        }

        internal void MoveNext()
        {
            if (mCurrentProvider != null && mState == State.Showing)
            {
                // Cleared now, not in the queued work, so a Load made before that work runs
                // does not reuse a provider that is then taken away.
                VideoProvider provider = mCurrentProvider;
                RunInUiThread((IdleDispatchedHandlerArgs v) =>
                {
                    provider.Close();
                });
                mCurrentProvider = null;
            }

            mState = State.Ready;
            // Only takes effect on a later Load when mCurrentProvider is null, which is the case
            // only if the video was Showing here.
            mCurrentIndex++;
        }

        internal void OnLoaded(VideoProvider provider)
        {
            Log.Info("Video {0} loaded.", provider.AdServerId);
            // A provider may fetch its next video unasked; that one is shown from this provider.
            mCurrentProvider = provider;
            mFailedProviders = 0;
            mState = State.Loaded;
            mAdManager.OnVideoLoaded();
            if (mPlayAfterLoad)
            {
                // The flag is cleared before Show so that a video the provider later loads unasked
                // is not shown automatically.
                mPlayAfterLoad = false;
                Show();
            }
        }

        internal void OnFinished(VideoProvider provider, bool cancelled)
        {
            Log.Info("Video {0} has been finished.", provider.AdServerId);
            // mCurrentProvider is kept, so the next Load asks the same provider again.
            mState = State.Ready;
            if (!cancelled)
            {
                mAdManager.OnVideoFinished();
                return;
            }
            mAdManager.OnVideoCancelled();
        }

        internal void OnFailed(VideoProvider provider)
        {
            Log.Info("Video {0} failed.", provider.AdServerId);
            mCurrentProvider = null;
            mState = State.Ready;
            mCurrentIndex++;
            // Wraps, so the search goes round the list from wherever it started.
            if (mCurrentIndex >= mSortedProviders.Count)
            {
                mCurrentIndex = 0;
            }

            mFailedProviders++;
            // Gives up after one failure more than the provider count. With two providers starting
            // at 0: A fails (1), B fails (2), A fails again (3 > 2), so the first provider is
            // tried twice.
            if (mFailedProviders > mSortedProviders.Count)
            {
                Log.Error("All providers failed; couldn't load video.");
                Reset();
                mPlayAfterLoad = false;
                mAdManager.OnVideoFailed();
                return;
            }

            // Recursive: a provider that fails synchronously inside Load re-enters here, at most
            // count + 1 deep.
            Load(mPlayAfterLoad);
        }

        internal void SetLogLevel(LogLevel level)
        {
            // Fully qualified because the static field named Log hides the class; this sets the
            // level shared by every Log instance.
            Valrerex.AdSdk.Log.LogLevel = level;
        }

        private void RunInUiThread(IdleDispatchedHandler handler)
        {
            if (mDispatcher == null)
                return;

            try
            {
                // The returned operation is not awaited, so the catch sees only errors raised
                // while queuing, not those thrown by the handler.
                mDispatcher.RunIdleAsync(handler);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
    }
}
