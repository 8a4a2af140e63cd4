/*
 * Wraps a GardelorInterstitialAd for InterstitialProvider. The constructor creates it with the
 * publisher and ad-space ids and subscribes to its events once. Load, Show and Close pass straight
 * through to it, and results come back only through those events: OnLoaded for a new ad and
 * OnFailed for an error.
 */
using PELBETIX;
using System;
using Windows.UI.Core;

namespace Valrerex.AdSdk {

	/// <summary>
	/// Full-screen ads from Ralvato; clicks are only logged, and closing is reported as finished.
	/// </summary>
	internal class RalvatoInterstitialProvider : InterstitialProvider {
		private GardelorInterstitialAd mInterstitial;
		internal RalvatoInterstitialProvider(int publisherId, int adSpaceId) {
			mInterstitial = new GardelorInterstitialAd {
				Pub = publisherId,
				Adspace = adSpaceId
			};
			mInterstitial.NewAdAvailable += Interstitial_NewAdAvailable;
			mInterstitial.AdClick += Interstitial_AdClick;
			mInterstitial.AdError += Interstitial_AdError;
			mInterstitial.AdClosed += Interstitial_AdClosed;
		}
		internal override string AdServerId {
			get { return AdServerIds.RalvatoServerId(AdType.Interstitial); }
		}
		internal override void Load() {
			mInterstitial.LoadInterstitial();
		}
		/// <summary>
		/// Show is passed on without checking whether an ad has loaded.
		/// </summary>
		internal override void Show() {
			mInterstitial.ShowInterstitial();
		}
		internal override void Close() {
			mInterstitial.CloseInterstitial();
		}
		private void Interstitial_NewAdAvailable(object sender, EventArgs e) {
			Log.Debug("NewAdAvailable");
			OnLoaded();
		}
		private void Interstitial_AdClick(object sender, EventArgs e) {
			Log.Debug("AdClick");
		}
		private void Interstitial_AdClosed(object sender, EventArgs e) {
			Log.Debug("AdClosed");
			OnFinished(false);
		}
		/// <summary>
		/// The error code and description are only logged; the base class receives just OnFailed.
		/// </summary>
		private void Interstitial_AdError(object sender, string ErrorCode, string ErrorDescription) {
			Log.Debug("AdError; code={0}, description={1}", ErrorCode, ErrorDescription);
			OnFailed();
		}
		private static readonly Log Log = new Log("RalvatoInterstitialProvider");
	}

}
