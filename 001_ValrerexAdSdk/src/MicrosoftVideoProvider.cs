/*
 * Adapts an InterstitialAd to the VideoProvider base and keeps a video preloaded. The constructor
 * requests the first video immediately, and completion, cancellation and Close each request the
 * next one, so a Ready ad is usually waiting for Show. IsVideoAvailable and IsVideoPlaybackOngoing
 * just read the ad's state. When bDiscardAfterLoad is set, a newly ready ad is closed instead of
 * reported. Errors only call OnFailed and request nothing, so after a failure a new video comes
 * only through Load.
 */
using System;
using System.Globalization;
using Microsoft.Advertising.WinRT.UI;
using MsAdType = Microsoft.Advertising.WinRT.UI.AdType;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// Wrapper class for Microsoft Advertising InterstitialAd.
    /// </summary>
    internal class MicrosoftVideoProvider : VideoProvider
    {
        private static readonly Log Log = new Log("MicrosoftVideoProvider");

        private InterstitialAd mFullscreenAd;

        private string mApplicationId;
        private string mAdUnitId;

        internal MicrosoftVideoProvider(string appId, string adUnitId)
        {
            Log.Info("Initializing MicrosoftVideoProvider");

            mFullscreenAd = new InterstitialAd();
            
            mFullscreenAd.AdReady += FullscreenAd_AdReady;
            mFullscreenAd.ErrorOccurred += FullscreenAd_ErrorOccurred;

            mFullscreenAd.Completed += FullscreenAd_Completed;
            mFullscreenAd.Cancelled += FullscreenAd_Cancelled;

            mFullscreenAd.CountryOrRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName;

            mApplicationId = appId;
            mAdUnitId = adUnitId;
            
            // The request made here lets IsVideoAvailable turn true before the caller ever calls
            // Load.
            mFullscreenAd.RequestAd(MsAdType.Video, mApplicationId, mAdUnitId); 
        }

        internal override void Load()
        {
            Log.Info("Load video with values {0} {1}", mApplicationId, mAdUnitId);

            Log.Info("Current state {0}", mFullscreenAd.State.ToString());

            // If the preloaded video is already Ready, Load only reports it and sends no new
            // request.
            if (mFullscreenAd.State == InterstitialAdState.Ready)
            {
                OnLoaded();

                return;
            }
            
            mFullscreenAd.RequestAd(MsAdType.Video, mApplicationId, mAdUnitId);
        }

        internal override String AdServerId
        {
            get
            {
                return AdServerIds.PubcenterServerId(AdType.Video);
            }
        }

        internal override bool IsVideoAvailable()
        {
            // True only in the Ready state; while loading, showing or after an error it reports
            // false.
            return mFullscreenAd.State == InterstitialAdState.Ready;
        }

        internal override bool IsVideoPlaybackOngoing()
        {
            return (mFullscreenAd != null && mFullscreenAd.State == InterstitialAdState.Shown);
        }

        internal override void Show()
        {
            if (mFullscreenAd.State == InterstitialAdState.Ready)
            {
                mFullscreenAd.Show();
            }
        }

        internal override void Close()
        {
            if (mFullscreenAd.State == InterstitialAdState.Shown)
            {
                // Close acts only while the video is on screen; in any other state the call does
                // nothing.
                mFullscreenAd.Close(); 

                // A fresh video is requested right after closing so the next Show can find one
                // Ready.
                mFullscreenAd.RequestAd(MsAdType.Video, mApplicationId, mAdUnitId); 
            }
        }

        private void FullscreenAd_AdReady(object sender, Object e)
        {
            Log.Info("Ad is ready to be shown");
            if (!bDiscardAfterLoad)
            {
                OnLoaded();
                bDiscardAfterLoad = false;
            }
            else
            {
                // In the discard case the ready ad is closed and OnLoaded is not called.
                mFullscreenAd.Close();
            }
        }

        private void FullscreenAd_Completed(object sender, Object e)
        {
            Log.Info("Ad has been shown");
            OnFinished(false);
            // The next video is requested after the finish is reported, keeping one preloaded for
            // the following Show.
            mFullscreenAd.RequestAd(MsAdType.Video, mApplicationId, mAdUnitId); 
        }

        private void FullscreenAd_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            Log.Info("Error occured while trying to load or show the video ad");
            OnFailed();
        }

        private void FullscreenAd_Cancelled(object sender, Object e)
        {
            Log.Info("Video ad was cancelled");
            OnFinished(true);
            // Cancellation also triggers the next request, matching the completed path.
            mFullscreenAd.RequestAd(MsAdType.Video, mApplicationId, mAdUnitId); 
        }
    }
}
