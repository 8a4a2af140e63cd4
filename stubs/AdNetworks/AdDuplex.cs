// Stand-in for the AdDuplex SDK for Windows Phone 8.1 (AdDuplex.Universal.Controls.WinPhone.XAML
// and the event args of AdDuplex.Universal.WinPhone.WinRT.Models). No ad service is asked: an ad
// unit id gets an ad, an empty one gets NoAd. A shown interstitial stays until the user presses
// back or the app closes it.
using System;
using AdNetworks;
using AdDuplex.Universal.WinPhone.WinRT.Models;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml.Controls;

// Loading errors other than no ad, and clicks on a full-screen ad, have no cause here.
#pragma warning disable CS0067

namespace AdDuplex.Universal.WinPhone.WinRT.Models
{
    public sealed class AdLoadedEventArgs : EventArgs
    {
    }

    public sealed class AdLoadingErrorEventArgs : EventArgs
    {
        internal AdLoadingErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
    }

    public sealed class AdClickEventArgs : EventArgs
    {
    }

    public sealed class NoAdEventArgs : EventArgs
    {
    }

    public sealed class InterstitialAdLoadedEventArgs : EventArgs
    {
    }

    public sealed class InterstitialAdLoadingErrorEventArgs : EventArgs
    {
    }

    public sealed class InterstitialAdClickEventArgs : EventArgs
    {
    }
}

namespace AdDuplex.Universal.Controls.WinPhone.XAML
{
    public static class AdDuplexClient
    {
        /// <summary>
        /// Empty in this stub; the real client registers the app key with the AdDuplex service.
        /// </summary>
        public static void Initialize(string appKey)
        {
        }
    }

    /// <summary>A banner: it asks for its ad when it first joins the window; a tap clicks it.</summary>
    public sealed class AdControl : Control
    {
        private bool mAsked;

        public AdControl()
        {
            Loaded += (sender, e) =>
            {
                if (mAsked)
                {
                    return;
                }
                mAsked = true;
                bool hasAd = !string.IsNullOrEmpty(AdUnitId);
                // This stub answers once, on first Loaded, and RefreshInterval is never used; the
                // real control rotates ads on an interval.
                UiThread.Raise(() =>
                {
                    if (hasAd)
                    {
                        AdLoaded?.Invoke(this, new AdLoadedEventArgs());
                    }
                    else
                    {
                        NoAd?.Invoke(this, new NoAdEventArgs());
                    }
                });
            };
            Tapped += (sender, e) => AdClick?.Invoke(this, new AdClickEventArgs());
        }

        public string AppKey { get; set; }

        public string AdUnitId { get; set; }

        public int RefreshInterval { get; set; }

        public event EventHandler<AdLoadedEventArgs> AdLoaded;

        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;

        public event EventHandler<AdClickEventArgs> AdClick;

        public event EventHandler<NoAdEventArgs> NoAd;
    }

    public sealed class InterstitialAd
    {
        private readonly string mAdUnitId;
        private bool mShown;

        public InterstitialAd(string adUnitId)
        {
            mAdUnitId = adUnitId;
        }

        /// <summary>
        /// testMode is ignored here, whereas the real SDK serves test ads when it is set.
        /// </summary>
        public InterstitialAd(string adUnitId, bool testMode)
            : this(adUnitId)
        {
        }

        public bool IsFreshInterstitialAvailable { get; private set; }

        public event EventHandler<InterstitialAdClickEventArgs> AdClicked;

        public event EventHandler<InterstitialAdLoadedEventArgs> AdLoaded;

        public event EventHandler<InterstitialAdLoadedEventArgs> AdClosed;

        public event EventHandler<InterstitialAdLoadingErrorEventArgs> AdLoadingError;

        public event EventHandler<NoAdEventArgs> NoAd;

        public void LoadAd()
        {
            bool hasAd = !string.IsNullOrEmpty(mAdUnitId);
            UiThread.Raise(() =>
            {
                if (hasAd)
                {
                    IsFreshInterstitialAvailable = true;
                    AdLoaded?.Invoke(this, new InterstitialAdLoadedEventArgs());
                }
                else
                {
                    NoAd?.Invoke(this, new NoAdEventArgs());
                }
            });
        }

        public void ShowAd()
        {
            IsFreshInterstitialAvailable = false;
            mShown = true;
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        public void Close()
        {
            if (!mShown)
            {
                return;
            }
            mShown = false;
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            AdClosed?.Invoke(this, new InterstitialAdLoadedEventArgs());
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            e.Handled = true;
            Close();
        }
    }
}
