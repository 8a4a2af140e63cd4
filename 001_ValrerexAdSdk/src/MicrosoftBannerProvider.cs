/*
 * Wraps a Microsoft Advertising AdControl as a BannerProvider in BannerManager's rotation. Each
 * create builds a fresh control sized from SizeMap with auto refresh off, adds it to the banner
 * container and requests an ad. Later ads come only when the manager calls Refresh. AdRefreshed,
 * IsEngagedChanged and ErrorOccurred become the base class's OnLoaded, OnClicked and OnFailed. A
 * close unhooks these events, removes the control and drops it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Microsoft.Advertising.WinRT.UI;
using Microsoft.Advertising;

namespace Valrerex.AdSdk
{
    public enum MicrosoftBannerSize
    {
        _300x50,
        _320x50,
        _480x80,
        _640x100
    }

    internal partial class MicrosoftBannerProvider : BannerProvider
    {
        static readonly Log Log = new Log("MicrosoftBannerProvider");

        /*
         * Map banner sizes to RIV dimensions.
         */
        private static readonly Dictionary<MicrosoftBannerSize, Size> SizeMap =
            new Dictionary<MicrosoftBannerSize, Size> {
            { MicrosoftBannerSize._300x50, new Size(300, 50) },
            { MicrosoftBannerSize._320x50, new Size(320, 50) },
            { MicrosoftBannerSize._480x80, new Size(480, 80) },
            { MicrosoftBannerSize._640x100, new Size(640, 100) }
          };

        private string mApplicationId;
        private string mBannerId;
        private AdControl mAdControl;
        private MicrosoftBannerSize mSize;


        /**
         * Constructor.
         *
         * @param applicationId application ID
         * @param adUnitId the banner ID
         * @param size banner size
         */
        internal MicrosoftBannerProvider(string applicationId, string adUnitId, MicrosoftBannerSize size)
        {
            // Rejects null ids and undefined sizes here, before any control is built.
            if (applicationId == null)
            {
                throw new ArgumentNullException("applicationId");
            }
            if (adUnitId == null)
            {
                throw new ArgumentNullException("bannerId");
            }
            if (!Enum.IsDefined(typeof(MicrosoftBannerSize), size))
            {
                throw new ArgumentOutOfRangeException("size");
            }

            mApplicationId = applicationId;
            mBannerId = adUnitId;
            mSize = size;




        }

        internal override string AdServerId
        {
            get { return AdServerIds.PubcenterServerId(AdType.Banner); }
        }

        internal override bool IsVisible()
        {
            if (mAdControl == null)
            {
                return false;
            }
            return mAdControl.Visibility == Visibility.Visible;
        }

        protected override void OnCreate()
        {
            Size size = SizeMap[mSize];
            // With auto refresh off, only OnCreate and OnRefresh request a new ad, so each
            // AdRefreshed answers one of those requests.
            mAdControl = new AdControl()
            {
                AdUnitId = mBannerId,
                ApplicationId = mApplicationId,
                Width = size.Width,
                Height = size.Height,
                CountryOrRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName,
                IsAutoRefreshEnabled = false
            };

            mAdControl.AdRefreshed += AdControl_AdRefreshed;
            mAdControl.IsEngagedChanged += AdControl_IsEngagedChanged;
            mAdControl.ErrorOccurred += AdControl_ErrorOccurred;

            AddControl(mAdControl);
            // The first request. Its AdRefreshed leads to OnLoaded, where the manager shows the
            // banner.
            mAdControl.Refresh();
        }

        protected override void OnRefresh()
        {
            mAdControl.Refresh();
        }

        protected override void OnShow()
        {
            mAdControl.Visibility = Visibility.Visible;
        }

        protected override void OnPause()
        {
            mAdControl.Visibility = Visibility.Collapsed;
        }

        protected override void OnResume()
        {
            mAdControl.Visibility = Visibility.Visible;
        }

        protected override void OnClose()
        {
            // Nothing to close when no control exists, so a second Close returns early.
            if (mAdControl == null)
            {
                return;
            }
            mAdControl.AdRefreshed -= AdControl_AdRefreshed;
            mAdControl.IsEngagedChanged -= AdControl_IsEngagedChanged;
            mAdControl.ErrorOccurred -= AdControl_ErrorOccurred;
            RemoveControl(mAdControl);
            // Nulled so the next OnCreate builds a new control. OnRefresh, OnShow, OnPause and
            // OnResume need a control to exist.
            mAdControl = null;
        }

        private void AdControl_AdRefreshed(object sender, RoutedEventArgs e)
        {
            Log.Debug("AdRefreshed");
            OnLoaded();
        }

        private void AdControl_IsEngagedChanged(object sender, RoutedEventArgs e)
        {
            Log.Debug("IsEngagedChanged");
            // Only the change to engaged counts as a click; the change back is ignored.
            if (mAdControl.IsEngaged)
            {
                OnClicked();
            }
        }

        private void AdControl_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            Log.Error("ErrorOccured; error={0}, code={1}",
                e.ErrorMessage, e.ErrorCode.ToString());

            // RefreshNotAllowed leaves the earlier ad in place and is not reported as a failure,
            // so the manager keeps this provider and its scheduled tick.
            if (e.ErrorCode == ErrorCode.RefreshNotAllowed)
            {
                Log.Info("Microsoft refreshNotAllowed-error: Show anyway since we still have old ad");
            }
            else
            {
                OnFailed();
            }


        }


    }
}
