/*
 * Adapts an InterstitialAd to the InterstitialProvider base by turning the ad's events into
 * OnLoaded, OnFailed and OnFinished calls. The constructor only wires handlers and stores the ids;
 * no ad is requested until Load runs. Load reports an already-ready ad at once or requests a video
 * ad. Show and Close act only when the ad is in the matching state and otherwise do nothing.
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
    internal class MicrosoftInterstitialProvider : InterstitialProvider
    {
        private static readonly Log Log = new Log("MicrosoftInterstitialProvider");

        private InterstitialAd mFullscreenAd;

        private string mApplicationId;
        private string mAdUnitId;

        internal MicrosoftInterstitialProvider(string appId, string adUnitId)
        {
            Log.Info("Initializing MicrosoftInterstitialProvider");

            mFullscreenAd = new InterstitialAd();

            mFullscreenAd.AdReady += FullscreenAd_AdReady;
            mFullscreenAd.ErrorOccurred += FullscreenAd_ErrorOccurred;

            mFullscreenAd.Completed += FullscreenAd_Completed;
            mFullscreenAd.Cancelled += FullscreenAd_Cancelled;

            // Targeting uses the device's current region as a two-letter code.
            mFullscreenAd.CountryOrRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName;

            mApplicationId = appId;
            mAdUnitId = adUnitId;
        }

        internal override void Load()
        {
            Log.Info("Load video with values {0} {1}", mApplicationId, mAdUnitId);

            Log.Info("Current state {0}", mFullscreenAd.State.ToString());

            // A ready ad is reported straight away instead of requested again, so repeated Load
            // calls still raise the loaded notification.
            if (mFullscreenAd.State == InterstitialAdState.Ready)
            {
                OnLoaded();

                return;
            }

            // The ready or failed result arrives later through FullscreenAd_AdReady or
            // FullscreenAd_ErrorOccurred.
            mFullscreenAd.RequestAd(MsAdType.Video, mApplicationId, mAdUnitId);
        }

        internal override String AdServerId
        {
            get
            {
                return AdServerIds.PubcenterServerId(AdType.Interstitial);
            }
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
                mFullscreenAd.Close();
            }
        }

        private void FullscreenAd_AdReady(object sender, Object e)
        {
            Log.Info("Ad is ready to be shown");
            // When the base flag bDiscardAfterLoad is set, the ready event is swallowed; the ad
            // stays Ready, so a later Load reports it through the state check.
            if (!bDiscardAfterLoad)
            {
                OnLoaded();
                bDiscardAfterLoad = false;
            }
        }

        private void FullscreenAd_Completed(object sender, Object e)
        {
            Log.Info("Ad has been shown");
            // False marks a normal finish; the cancel handler passes true for the same callback.
            OnFinished(false);
        }

        private void FullscreenAd_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            Log.Info("Error occured while trying to load or show the video ad");
            // Failures while loading and while showing both end up in the same OnFailed callback.
            OnFailed();
        }

        private void FullscreenAd_Cancelled(object sender, Object e)
        {
            Log.Info("Video ad was cancelled");
            OnFinished(true);
        }
    }
}
