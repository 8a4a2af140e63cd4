// Stand-in for the Microsoft Advertising SDK for Windows Phone 8.1 (Microsoft.Advertising.WinRT.UI
// and Microsoft.Advertising.ErrorCode): the banner AdControl and the full-screen InterstitialAd.
// No ad service is asked: an ad unit id gets an ad, an empty one gets NoAdAvailable. A shown video
// plays to its end by itself (Completed) unless the user presses back (Cancelled).
using System;
using AdNetworks;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Microsoft.Advertising
{
    public enum ErrorCode
    {
        Unknown = 0,
        NoAdAvailable = 1,
        RefreshNotAllowed = 7
    }
}

namespace Microsoft.Advertising.WinRT.UI
{
    using Microsoft.Advertising;

    public enum AdType
    {
        Display = 0,
        Video = 1
    }

    public enum InterstitialAdState
    {
        NotReady = 0,
        Ready = 1,
        Shown = 2,
        Closed = 3
    }

    public sealed class AdErrorEventArgs : EventArgs
    {
        internal AdErrorEventArgs(ErrorCode errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public ErrorCode ErrorCode { get; }

        public string ErrorMessage { get; }
    }

    /// <summary>A banner: Refresh asks for an ad for AdUnitId; a tap engages the ad.</summary>
    public sealed class AdControl : Control
    {
        public AdControl()
        {
            Tapped += (sender, e) =>
            {
                SetEngaged(true);
                SetEngaged(false);
            };
        }

        public string ApplicationId { get; set; }

        public string AdUnitId { get; set; }

        public string CountryOrRegion { get; set; }

        /// <summary>
        /// In this stub the value is only stored and nothing refreshes by itself, unlike the SDK's
        /// AdControl, which refreshes the banner on its own while auto refresh is on.
        /// </summary>
        public bool IsAutoRefreshEnabled { get; set; }

        public bool IsEngaged { get; private set; }

        public event EventHandler<RoutedEventArgs> AdRefreshed;

        public event EventHandler<RoutedEventArgs> IsEngagedChanged;

        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public void Refresh()
        {
            bool hasAd = !string.IsNullOrEmpty(AdUnitId);
            UiThread.Raise(() =>
            {
                if (hasAd)
                {
                    AdRefreshed?.Invoke(this, new RoutedEventArgs());
                }
                else
                {
                    ErrorOccurred?.Invoke(this, new AdErrorEventArgs(ErrorCode.NoAdAvailable, "No ad available for an empty ad unit."));
                }
            });
        }

        private void SetEngaged(bool engaged)
        {
            IsEngaged = engaged;
            IsEngagedChanged?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>A full-screen ad: RequestAd gets it Ready, Show plays it for VideoLength.</summary>
    public sealed class InterstitialAd
    {
        /// <summary>How long a shown ad plays before it completes.</summary>
        public static readonly TimeSpan VideoLength = TimeSpan.FromSeconds(2);

        private int mPlayback;

        public InterstitialAdState State { get; private set; }

        public string CountryOrRegion { get; set; }

        public event EventHandler<object> AdReady;

        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public event EventHandler<object> Completed;

        public event EventHandler<object> Cancelled;

        /// <summary>
        /// Here adType and applicationId are ignored, and only whether adUnitId is empty decides
        /// between AdReady and NoAdAvailable, whereas the SDK sends them to its ad service.
        /// </summary>
        public void RequestAd(AdType adType, string applicationId, string adUnitId)
        {
            State = InterstitialAdState.NotReady;
            bool hasAd = !string.IsNullOrEmpty(adUnitId);
            UiThread.Raise(() =>
            {
                if (hasAd)
                {
                    State = InterstitialAdState.Ready;
                    AdReady?.Invoke(this, null);
                }
                else
                {
                    ErrorOccurred?.Invoke(this, new AdErrorEventArgs(ErrorCode.NoAdAvailable, "No ad available for an empty ad unit."));
                }
            });
        }

        public void Show()
        {
            if (State != InterstitialAdState.Ready)
            {
                return;
            }
            State = InterstitialAdState.Shown;
            int playback = ++mPlayback;
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            UiThread.RaiseAfter(VideoLength, () =>
            {
                if (playback == mPlayback && State == InterstitialAdState.Shown)
                {
                    End();
                    Completed?.Invoke(this, null);
                }
            });
        }

        public void Close()
        {
            if (State == InterstitialAdState.Shown)
            {
                End();
            }
        }

        private void End()
        {
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            mPlayback++;
            State = InterstitialAdState.Closed;
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            e.Handled = true;
            End();
            Cancelled?.Invoke(this, null);
        }
    }
}
