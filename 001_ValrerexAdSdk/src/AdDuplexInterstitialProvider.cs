/*
 * Wraps an AdDuplex InterstitialAd behind the InterstitialProvider base class. The constructor
 * initializes the AdDuplex client with the app key, builds the ad and subscribes to its events.
 * Load and Show pass through to the ad, and the ad's events come back as OnLoaded, OnFailed or
 * OnFinished(false).
 */
using AdDuplex.Universal.Controls.WinPhone.XAML;
using AdDuplex.Universal.WinPhone.WinRT.Models;
using Windows.UI.Core;

namespace Valrerex.AdSdk {
	internal class AdDuplexInterstitialProvider : InterstitialProvider {
		private InterstitialAd mFullscreenAd;
		internal AdDuplexInterstitialProvider(string appKey, string adUnitId) {
			Log.Info("Initializing AdDuplexInterstitialProvider");
			AdDuplexClient.Initialize(appKey);
			// Only the exact key "test" selects the constructor that takes true as a second
			// argument. Any other key, including null, takes the one-argument form.
			if ("test" == appKey) {
				mFullscreenAd = new InterstitialAd(adUnitId, true);
			} else {
				mFullscreenAd = new InterstitialAd(adUnitId);
			}
			mFullscreenAd.AdClicked += FullscreenAd_AdClicked;
			mFullscreenAd.AdLoaded += FullscreenAd_AdLoaded;
			mFullscreenAd.AdClosed += FullscreenAd_AdClosed;
			mFullscreenAd.AdLoadingError += FullscreenAd_AdLoadingError;
			mFullscreenAd.NoAd += FullscreenAd_NoAd;
		}
		internal override void Load() {
			Log.Info("Load video");
			// A fresh ad already held is reported as loaded at once, so a repeated Load does not
			// call LoadAd again.
			if (mFullscreenAd.IsFreshInterstitialAvailable) {
				OnLoaded();
				return;
			}
			mFullscreenAd.LoadAd();
		}
		internal override string AdServerId {
			get { return AdServerIds.AdDuplexServerId(AdType.Interstitial); }
		}
		internal override void Show() {
			// Without a fresh ad, Show does nothing and no callback reaches the base class.
			if (mFullscreenAd.IsFreshInterstitialAvailable) {
				mFullscreenAd.ShowAd();
			}
		}
		internal override void Close() {
			mFullscreenAd.Close();
		}
		private void FullscreenAd_AdLoadingError(object sender, InterstitialAdLoadingErrorEventArgs e) {
			Log.Debug("Loading error");
			OnFailed();
		}
		private void FullscreenAd_AdClosed(object sender, InterstitialAdLoadedEventArgs e) {
			Log.Debug("Ad is closed");
			OnFinished(false);
		}
		private void FullscreenAd_AdLoaded(object sender, InterstitialAdLoadedEventArgs e) {
			Log.Debug("Ad is loaded");
			OnLoaded();
		}
		/// <summary>
		/// Clicks are only logged and are not passed on to the base class.
		/// </summary>
		private void FullscreenAd_AdClicked(object sender, InterstitialAdClickEventArgs e) {
			Log.Debug("Ad has been clicked");
		}
		/// <summary>
		/// A missing ad and a loading error both end in OnFailed, so callers cannot tell them
		/// apart.
		/// </summary>
		private void FullscreenAd_NoAd(object sender, NoAdEventArgs e) {
			Log.Debug("No ad to load");
			OnFailed();
		}
		private static readonly Log Log = new Log("AdDuplexInterstitialProvider");
	}

}
