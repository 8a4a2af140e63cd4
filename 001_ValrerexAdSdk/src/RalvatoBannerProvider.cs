using PELBETIX;
using System;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace Valrerex.AdSdk {

	/// <summary>
	/// Banner from Ralvato; the viewer exists only between OnCreate and OnClose, starts collapsed
	/// and is shown only by OnShow or OnResume.
	/// </summary>
	internal class RalvatoBannerProvider : BannerProvider {
		private int mPublisherId;
		private int mAdSpaceId;
		private int mWidth;
		private int mHeight;
		private GardelorAdViewer mAdViewer;
		internal RalvatoBannerProvider(int publisherId, int adSpaceId, int width, int height) {
			mPublisherId = publisherId;
			mAdSpaceId = adSpaceId;
			mWidth = width;
			mHeight = height;
		}
		internal override string AdServerId {
			get { return AdServerIds.RalvatoServerId(AdType.Banner); }
		}
		/// <summary>
		/// Reports false before OnCreate and after OnClose, when there is no viewer.
		/// </summary>
		internal override bool IsVisible() {
			if (null == mAdViewer) {
				return false;
			}
			return mAdViewer.Visibility == Visibility.Visible;
		}
		protected override void OnCreate() {
			mAdViewer = new GardelorAdViewer {
				Pub = mPublisherId,
				Adspace = mAdSpaceId,
				PopupAd = false,
				// The viewer's longest interval (it takes 10000 to 240000 ms, else 60000), so that
				// only the manager's refresh asks for the next ad while the provider is shown.
				AdInterval = 240000,
				Visibility = Visibility.Collapsed,
				Width = mWidth,
				Height = mHeight
			};
			mAdViewer.NewAdAvailable += AdViewer_NewAdAvailable;
			mAdViewer.AdClick += AdViewer_AdClick;
			mAdViewer.AdError += AdViewer_AdError;
			AddControl(mAdViewer);
			mAdViewer.StartAds();
		}
		/// <summary>
		/// OnRefresh, OnShow, OnPause and OnResume need a live viewer; called before OnCreate or
		/// after OnClose they hit a null viewer.
		/// </summary>
		protected override void OnRefresh() {
			// The viewer adds a handler on each StartAds, so it is stopped first.
			mAdViewer.StopAds();
			mAdViewer.StartAds();
		}
		protected override void OnShow() {
			mAdViewer.Visibility = Visibility.Visible;
		}
		protected override void OnPause() {
			mAdViewer.Visibility = Visibility.Collapsed;
		}
		protected override void OnResume() {
			mAdViewer.Visibility = Visibility.Visible;
		}
		protected override void OnClose() {
			// A second close, or a close before OnCreate, returns here.
			if (null == mAdViewer) {
				return;
			}
			mAdViewer.StopAds();
			mAdViewer.NewAdAvailable -= AdViewer_NewAdAvailable;
			mAdViewer.AdClick -= AdViewer_AdClick;
			mAdViewer.AdError -= AdViewer_AdError;
			RemoveControl(mAdViewer);
			mAdViewer = null;
		}
		private void AdViewer_NewAdAvailable(object sender, EventArgs e) {
			Log.Debug("NewAdAvailable");
			OnLoaded();
		}
		private void AdViewer_AdClick(object sender, EventArgs e) {
			Log.Debug("AdClick");
			OnClicked();
		}
		private void AdViewer_AdError(object sender, string ErrorCode, string ErrorDescription) {
			Log.Error("AdError, code={0}, description={1}", ErrorCode, ErrorDescription);
			OnFailed();
		}
		private static readonly Log Log = new Log("RalvatoBannerProvider");
	}

}
