/*
 * Drives loading and showing of interstitial ads across several providers, falling through to the
 * next provider when one fails. Providers are registered once per type with AddProvider.
 * SortProviders then orders them by matching a server-supplied id list against each provider's
 * AdServerId, which has to happen before Load or HasProviders read mSortedProviders. A state
 * machine (Ready, Loading, Loaded, Showing) guards the calls. Providers report back through
 * OnLoaded, OnFailed and OnFinished, which forward results to AdManager. Show and provider closing
 * are queued on the UI dispatcher at idle priority, while Load calls the provider directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation.Metadata;
using Windows.System;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Foundation;

namespace Valrerex.AdSdk
{
    internal class InterstitialManager
    {
        static private readonly Log Log = new Log("InterstitialManager");

        enum State
        {
            Ready, Loading, Loaded, Showing
        };

        private State mState;
        private AdManager mAdManager;
        private InterstitialProvider mCurrentProvider;
        /// <summary>
        /// The index into mSortedProviders of the provider to try next; Load and OnFailed wrap it
        /// back to zero.
        /// </summary>
        private int mCurrentIndex;
        private List<InterstitialProvider> mSortedProviders;
        /// <summary>
        /// Counts consecutive failures since the last successful load or Reset.
        /// </summary>
        private int mFailedProviders;
        private List<InterstitialProvider> mConfiguredProviders = new List<InterstitialProvider>();

        private CoreDispatcher mDispatcher;

        internal InterstitialManager(AdManager adManager)
        {
            mAdManager = adManager;
            mState = State.Ready;
            // The dispatcher is captured once here; RunInUiThread posts all later UI work to it.
            mDispatcher = Window.Current.Dispatcher;
        }

        internal void AddProvider(InterstitialProvider provider)
        {
            // Providers are compared by runtime type, so a second instance of the same class is
            // rejected even if configured differently.
            if (mConfiguredProviders.Any(p => p.GetType() == provider.GetType()))
            {
                throw new InvalidOperationException("Same interstitial provider added twice.");
            }
            provider.SetManager(this);
            mConfiguredProviders.Add(provider);
        }

        internal bool HasProviders
        {
            get
            {
                return mSortedProviders.Count > 0;
            }
        }

        internal void Reset()
        {
            mFailedProviders = mCurrentIndex = 0;
        }

        internal void SortProviders(string[] providerIds)
        {
            Log.Info("Sorting Interstitial providers with id count of {0}", providerIds.Length);
            mSortedProviders =
                providerIds.Join(mConfiguredProviders, id => id, provider => provider.AdServerId, (id, provider) => provider).ToList();
            Reset();
        }

        internal void Load()
        {
            // An ad that is already loaded is reported again without being reloaded.
            if (mState == State.Loaded)
            {
                mAdManager.OnInterstitialLoaded();
                return;
            }

            if (mState == State.Loading)
            {
                throw new InvalidOperationException("Still loading previous interstitial.");
            }

            Log.Info("Loading interstitial.");
            if (mCurrentProvider == null)
            {
                // The index can run past the end after MoveNext or a shorter re-sort, so it wraps
                // here.
                if (mCurrentIndex >= mSortedProviders.Count)
                {
                    mCurrentIndex = 0;
                }
                mCurrentProvider = mSortedProviders[mCurrentIndex];
            }

            mState = State.Loading;
            // Don't lock with runinui thread to allow parallel ad loads
            mCurrentProvider.Load();
        }

        internal void Show()
        {
            if (mState != State.Loaded)
            {
                throw new InvalidOperationException("No interstitial loaded.");
            }

            Log.Info("Showing interstitial {0}.", mCurrentProvider.AdServerId);
            mState = State.Showing;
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
                InterstitialProvider provider = mCurrentProvider;
                RunInUiThread((IdleDispatchedHandlerArgs v) =>
                {
                    provider.Close();
                });
                mCurrentProvider = null;
            }

            if (mState == State.Loading)
            {
                // A load in progress is not cancelled; the provider is told to discard its result
                // instead.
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
                InterstitialProvider provider = mCurrentProvider;
                RunInUiThread((IdleDispatchedHandlerArgs v) =>
                {
                    provider.Close();
                });
                mCurrentProvider = null;
            }

            mState = State.Ready;
            // The index advances without wrapping here; Load wraps it when it runs past the end.
            mCurrentIndex++;
        }

        internal void OnLoaded(InterstitialProvider provider)
        {
            Log.Info("Interstitial {0} loaded.", provider.AdServerId);
            // A success clears the failure count, so the next failure streak starts from zero.
            mFailedProviders = 0;
            mState = State.Loaded;
            mAdManager.OnInterstitialLoaded();
        }

        internal void OnFinished(InterstitialProvider provider, bool cancelled)
        {
            Log.Info("Interstitial {0} has been finished..", provider.AdServerId);
            mState = State.Ready;
            if (!cancelled)
            {
                mAdManager.OnInterstitialFinished();
                return;
            }
            mAdManager.OnInterstitialCancelled();
        }

        internal void OnFailed(InterstitialProvider provider)
        {
            Log.Info("Interstitial {0} failed.", provider.AdServerId);
            mCurrentProvider = null;
            mState = State.Ready;
            mCurrentIndex++;
            if (mCurrentIndex >= mSortedProviders.Count)
            {
                mCurrentIndex = 0;
            }

            mFailedProviders++;
            // With two providers A and B: A fails (count 1), then B fails (count 2), then A fails
            // again (count 3 > 2). So the first provider is tried twice before AdManager hears of
            // the failure.
            if (mFailedProviders > mSortedProviders.Count)
            {
                Log.Error("All providers failed; couldn't load interstitial.");
                Reset();
                mAdManager.OnInterstitialFailed();
                return;
            }

            // The next provider is loaded at once; its own callbacks continue the chain.
            Load();
        }

        internal void SetLogLevel(LogLevel level)
        {
            // This sets the level for all Log instances, not just this manager's.
            Valrerex.AdSdk.Log.LogLevel = level;
        }

        private void RunInUiThread(IdleDispatchedHandler handler)
        {
            if (mDispatcher == null)
                return;

            try
            {
                // The work is queued, not awaited; only exceptions thrown while queuing are caught
                // and logged here.
                mDispatcher.RunIdleAsync(handler);
            }
            catch(Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
    }
}
