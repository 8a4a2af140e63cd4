/*
 * Requests an interstitial ad through one GardelorAd object, builds an AdViewer for the reply and
 * hosts it in a full-screen popup. When the ad is tapped, it opens a second popup with a web
 * viewer. Targeting properties are kept in local fields, pushed to the request object when set,
 * and copied again on each LoadInterstitial. Control runs from LoadInterstitial to the request's
 * NewAdAvailable callback, which either raises AdError or preloads the viewer and raises
 * NewAdAvailable. ShowInterstitial must come after that callback, because it uses the viewer and
 * the orientation recorded at load. Every way of closing, whether the close button, the back key
 * or the click popup, ends in CloseInterstitial, which resets rotation and raises AdClosed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Phone.UI;
using Windows.Phone.UI.Input;
using Windows.ApplicationModel;
using System;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.Graphics.Display;
using Windows.UI;
using Windows.Storage;
using System.Diagnostics;
using System.Threading;
using PELBETIX.Infrastructure;
using System.Xml.Linq;

namespace PELBETIX
{
    /// <summary>
    /// Wraps a single GardelorAd request object and shows its result as a full-screen popup. The
    /// popup opens as soon as the ad arrives, but its content stays collapsed until
    /// ShowInterstitial. Hosts learn the outcome through NewAdAvailable, AdError, AdClick and
    /// AdClosed.
    /// </summary>
    public class GardelorInterstitialAd
    {
        /// <summary>
        /// Signatures of the four public events. The error event passes the code and description
        /// read from the request object instead of an EventArgs.
        /// </summary>
        public delegate void OnAdAvailable(Object sender, EventArgs e);
        public delegate void OnAdError(Object sender, String ErrorCode, String ErrorDescription);
        public delegate void OnAdClick(Object sender, EventArgs e);
        public delegate void OnAdClosed(Object sender, EventArgs e);

        /// <summary>
        /// Backing field for NewAdAvailable. The class reads it directly to raise the event, so
        /// each raise checks for null first, which covers the case of no subscribers.
        /// </summary>
        OnAdAvailable newAdAvailableHandler;
        public event OnAdAvailable NewAdAvailable
        {
            // Lock-free add: it combines the new handler with a snapshot of the field and swaps
            // the result in with CompareExchange only if the field still holds that snapshot. If
            // another thread changed the field in between, the returned value differs from the
            // snapshot and the loop retries with it. Delegates are immutable, so a failed attempt
            // leaves nothing half-done.
            add
            {
                OnAdAvailable handler = newAdAvailableHandler;
                OnAdAvailable compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdAvailable newHandler = (OnAdAvailable)Delegate.Combine(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdAvailable>(ref newAdAvailableHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
            // Uses the same compare-and-swap retry as add, but with Delegate.Remove. Removing a
            // handler that was never added leaves the list unchanged, and removing the last one
            // sets the field to null.
            remove
            {
                OnAdAvailable handler = newAdAvailableHandler;
                OnAdAvailable compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdAvailable newHandler = (OnAdAvailable)Delegate.Remove(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdAvailable>(ref newAdAvailableHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
        }

        /// <summary>
        /// Uses the same lock-free accessors as NewAdAvailable. Raised from
        /// gardelorAd_NewAdAvailable when the request reports the status "error".
        /// </summary>
        OnAdError adErrorHandler;
        public event OnAdError AdError
        {
            add
            {
                OnAdError handler = adErrorHandler;
                OnAdError compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdError newHandler = (OnAdError)Delegate.Combine(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdError>(ref adErrorHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
            remove
            {
                OnAdError handler = adErrorHandler;
                OnAdError compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdError newHandler = (OnAdError)Delegate.Remove(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdError>(ref adErrorHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
        }

        /// <summary>
        /// Uses the same lock-free accessors. Raised at the start of showClickThruAd, before any
        /// click page opens, and also when the ad has no target Uri.
        /// </summary>
        OnAdClick adClickHandler;
        public event OnAdClick AdClick
        {
            add
            {
                OnAdClick handler = adClickHandler;
                OnAdClick compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdClick newHandler = (OnAdClick)Delegate.Combine(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdClick>(ref adClickHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
            remove
            {
                OnAdClick handler = adClickHandler;
                OnAdClick compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdClick newHandler = (OnAdClick)Delegate.Remove(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdClick>(ref adClickHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
        }

        /// <summary>
        /// Uses the same lock-free accessors. Raised by every call to CloseInterstitial.
        /// </summary>
        OnAdClosed adClosedHandler;
        public event OnAdClosed AdClosed
        {
            add
            {
                OnAdClosed handler = adClosedHandler;
                OnAdClosed compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdClosed newHandler = (OnAdClosed)Delegate.Combine(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdClosed>(ref adClosedHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
            remove
            {
                OnAdClosed handler = adClosedHandler;
                OnAdClosed compareHandler;
                do
                {
                    compareHandler = handler;
                    OnAdClosed newHandler = (OnAdClosed)Delegate.Remove(compareHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnAdClosed>(ref adClosedHandler, newHandler, compareHandler);
                }
                while (handler != compareHandler);
            }
        }

        /// <summary>
        /// Created once in the constructor and reused for every ad; PreloadInterstitial replaces
        /// its Child each time. The back-key handlers check its IsOpen.
        /// </summary>
        public Popup interstitialAdPopup;
        /// <summary>
        /// Created on the first click-through and reused afterwards, so its Closed handler is
        /// attached only once.
        /// </summary>
        public Popup adClickPopup;
        /// <summary>
        /// Viewer for the current ad, replaced on each preload. ShowInterstitial only changes its
        /// Visibility.
        /// </summary>
        AdViewer adViewer;
        /// <summary>
        /// A fresh viewer is built on each click-through and pointed at the ad's target Uri.
        /// </summary>
        AdViewer adViewerClickAd;

        /// <summary>
        /// Null until the first LoadInterstitial, then reused for every later load. This is why the
        /// property setters check it before forwarding.
        /// </summary>
        GardelorAd gardelorAd;

        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private int _adInterval;

        private int _adspace;
        /// <summary>
        /// The setters forward to gardelorAd only once it exists. Until then the value is only
        /// stored, and LoadInterstitial copies it across.
        /// </summary>
        public int Adspace
        {
            get { return _adspace; }
            set
            {
                _adspace = value;
                if (gardelorAd != null)
                    gardelorAd.Adspace = _adspace;
            }
        }

        private int _pub;
        public int Pub
        {
            get { return _pub; }
            set
            {
                _pub = value;
                if (gardelorAd != null)
                    gardelorAd.Pub = _pub;
            }
        }

        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set
            {
                _adSpaceHeight = value;
                if (gardelorAd != null)
                    gardelorAd.AdSpaceHeight = _adSpaceHeight;
            }
        }

        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set
            {
                _adSpaceWidth = value;
                if (gardelorAd != null)
                    gardelorAd.AdSpaceWidth = _adSpaceWidth;
            }
        }

        private int _age;
        public int Age
        {
            get { return _age; }
            set
            {
                _age = value;
                if (gardelorAd != null)
                    gardelorAd.Age = _age;
            }
        }

        private string _gender;
        /// <summary>
        /// Only the exact strings "m" and "f" are accepted. Any other value, including null or "M",
        /// is ignored and the previous value stays, so once set the gender cannot be cleared.
        /// </summary>
        public string Gender
        {
            get { return _gender; }
            set
            {
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (gardelorAd != null)
                        gardelorAd.Gender = _gender;
                }
            }
        }

        private string _kws;
        public string Kws
        {
            get { return _kws; }
            set
            {
                _kws = value;
                if (gardelorAd != null)
                    gardelorAd.Kws = _kws;
            }
        }

        private string _qs;
        public string Qs
        {
            get { return _qs; }
            set
            {
                _qs = value;
                if (gardelorAd != null)
                    gardelorAd.Qs = _qs;
            }
        }

        private string _city;
        public string City
        {
            get { return _city; }
            set
            {
                _city = value;
                if (gardelorAd != null)
                    gardelorAd.City = _city;
            }
        }

        private string _country;
        public string Country
        {
            get { return _country; }
            set
            {
                _country = value;
                if (gardelorAd != null)
                    gardelorAd.Country = _country;
            }
        }

        private string _countrycode;
        public string Countrycode
        {
            get { return _countrycode; }
            set
            {
                _countrycode = value;
                if (gardelorAd != null)
                    gardelorAd.Countrycode = _countrycode;
            }
        }

        private string _state;
        public string State
        {
            get { return _state; }
            set
            {
                _state = value;
                if (gardelorAd != null)
                    gardelorAd.State = _state;
            }
        }

        private string _zip;
        public string Zip
        {
            get { return _zip; }
            set
            {
                _zip = value;
                if (gardelorAd != null)
                    gardelorAd.Zip = _zip;
            }
        }

        private string _gps;
        public string Gps
        {
            get { return _gps; }
            set
            {
                _gps = value;
                if (gardelorAd != null)
                    gardelorAd.Gps = _gps;
            }
        }

        /// <summary>
        /// Defaults to true. This flag and the others below are not forwarded when set; they reach
        /// gardelorAd only at the next LoadInterstitial.
        /// </summary>
        private bool _locationUseOK = true;
        public bool LocationUseOK
        {
            get { return _locationUseOK; }
            set
            {
                _locationUseOK = value;
            }
        }

        private bool _debug;
        public bool Debug
        {
            get { return _debug; }
            set
            {
                _debug = value;
            }
        }

        /// <summary>
        /// Defaults to image ads.
        /// </summary>
        private GardelorAd.FormatRequested _format = GardelorAd.FormatRequested.img;
        public GardelorAd.FormatRequested Format
        {
            get
            {
                return _format;
            }
            set
            {
                _format = value;
            }
        }

        private bool _modifyRM;
        public bool ModifyRM
        {
            get { return _modifyRM; }
            set
            {
                _modifyRM = value;
            }
        }

        private bool _coppa;
        public bool Coppa
        {
            get { return _coppa; }
            set
            {
                _coppa = value;
            }
        }

        private bool _formatStrict;
        public bool FormatStrict
        {
            get { return _formatStrict; }
            set
            {
                _formatStrict = value;
            }
        }

        private bool _showErrors;
        public bool ShowErrors
        {
            get { return _showErrors; }
            set
            {
                _showErrors = value;
            }
        }

        private Brush _background;
        public Brush Background
        {
            // With no brush set, this falls back to the theme's PhoneBackgroundBrush resource,
            // looked up again on every read. Setting null restores the fallback. The as cast
            // yields null if that resource is not a Brush.
            get
            {
                if (_background != null)
                {
                    return _background;
                }
                else
                {
                    return Application.Current.Resources["PhoneBackgroundBrush"] as Brush;
                }
            }
            set
            {
                _background = value;
            }
        }

        private bool _isRequestInProgress;
        /// <summary>
        /// Set true when a request is sent and false when its callback arrives. LoadInterstitial
        /// checks it so that a second request is not sent while one is pending.
        /// </summary>
        public bool isRequestInProgress
        {
            get
            {
                return _isRequestInProgress;
            }
            set
            {
                _isRequestInProgress = value;
            }
        }

        public int adCounter;

        private object showAdLock = new object();

        /// <summary>
        /// Subscribes to the static hardware back-button event for the object's whole life. Dispose
        /// is the only place that unsubscribes.
        /// </summary>
        public GardelorInterstitialAd()
        {
            this.interstitialAdPopup = new Popup();
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        /// <summary>
        /// Copies every stored setting onto the request object, records the screen orientation and
        /// sends a request unless one is already pending. It can be called again and again: the
        /// request object, its subscription and the pending flag are all reused.
        /// </summary>
        public void LoadInterstitial()
        {
            if (gardelorAd == null)
            {
                gardelorAd = new GardelorAd();
            }

            // Removed first, so a call while a request is in progress does not add a second one.
            gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
            gardelorAd.NewAdAvailable += new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);

            // Numbers and flags are copied unconditionally, so a zero or false here overwrites
            // whatever the request object held.
            gardelorAd.Adspace = this._adspace;
            gardelorAd.Pub = this._pub;
            gardelorAd.AdSpaceHeight = this._adSpaceHeight;
            gardelorAd.AdSpaceWidth = this._adSpaceWidth;
            gardelorAd.AdInterval = this._adInterval;
            gardelorAd.Debug = this._debug;
            gardelorAd.LocationUseOK = this._locationUseOK;
            gardelorAd.Format = this._format;
            gardelorAd.ModifyRM = this._modifyRM;
            gardelorAd.Coppa = this._coppa;
            gardelorAd.FormatStrict = this._formatStrict;

            // An age of 0 and null strings mean "not set". Skipping them leaves whatever
            // gardelorAd already holds from an earlier load.
            if (this._age != 0)
            {
                gardelorAd.Age = this._age;
            }

            if (this._city != null)
            {
                gardelorAd.City = this._city;
            }

            if (this._country != null)
            {
                gardelorAd.Country = this._country;
            }

            if (this._countrycode != null)
            {
                gardelorAd.Countrycode = this._countrycode;
            }

            if (this._gender != null)
            {
                gardelorAd.Gender = this._gender;
            }

            if (this._gps != null)
            {
                gardelorAd.Gps = this._gps;
            }

            if (this._kws != null)
            {
                gardelorAd.Kws = this._kws;
            }

            if (this._qs != null)
            {
                gardelorAd.Qs = this._qs;
            }

            if (this._state != null)
            {
                gardelorAd.State = this._state;
            }

            if (this._zip != null)
            {
                gardelorAd.Zip = this._zip;
            }

            // Orientation comes from the shape of the current window: taller than wide means
            // portrait, so a square window counts as landscape. For example, bounds of 480 by 800
            // give h 800 > w 480, so Portrait is true.
            Rect rect = Window.Current.Bounds;
            Double h = rect.Height;
            Double w = rect.Width;
            if (h > w)
            {
                gardelorAd.Portrait = true;
            }
            else
            {
                gardelorAd.Portrait = false;
            }
            // While a request is pending, only the settings and orientation above are updated and
            // no new request goes out; the pending request's callback delivers the ad.
            if (!this.isRequestInProgress)
            {
                gardelorAd.GetInterstitialAd();
                this.isRequestInProgress = true;
            }
        }

        /// <summary>
        /// Locks rotation to the orientation recorded at load time, so the ad appears in the shape
        /// it was requested for. It then makes visible the viewer that PreloadInterstitial placed
        /// in the popup. It needs a completed load first; before that, gardelorAd or adViewer is
        /// null.
        /// </summary>
        public void ShowInterstitial()
        {
            if (gardelorAd.Portrait)
            {
                DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
            }
            else
            {
                DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
            }
            this.adViewer.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Chooses the viewer for the reply. An error shows its description and code as text, and a
        /// "TXT" ad shows its text. A "RICHMEDIA" ad gets no viewer and triggers a new load, and
        /// any other type is treated as an image at AdImageUri.
        /// </summary>
        private void PreloadInterstitial()
        {
            if (gardelorAd.Status == "error")
            {
                // The error text is the description, then " == error code: ", then the code. For
                // example, the description "No fill" with code "1" gives "No fill == error code:
                // 1".
                adViewer = new AdViewer(false, false, true, true, string.Empty, null, gardelorAd.ErrorDescription + " == error code: " + gardelorAd.ErrorCode, Background);
            }
            else
            {
                if (gardelorAd.AdType == "TXT")
                {
                    adViewer = new AdViewer(false, false, true, true, string.Empty, null, gardelorAd.AdText, Background);
                }
                else
                {
                    if (gardelorAd.AdType == "RICHMEDIA")
                    {
                        // The callback has already cleared the pending flag, so this sends a fresh
                        // request. The return skips the handler wiring and popup opening below, so
                        // any earlier viewer stays in the popup as it was.
                        LoadInterstitial();
                        return;
                    }
                    else
                    {
                        adViewer = new AdViewer(false, true, false, true, gardelorAd.AdImageUri, null, string.Empty, Background);
                    }
                }
            }
            // Handlers are attached to each new viewer. The previous viewer drops out of the popup
            // when Child is replaced.
            adViewer.ButtonCloseTap += new AdViewer.OnButtonCloseTap(buttonCloseAd_Tap);
            adViewer.ImageAdImageTap += new AdViewer.OnImageAdImageTap(imageInterstitialAdImage_Tap);
            adViewer.TextBlockMessageTap += new AdViewer.OnTextBlockMessageTap(adViewer_TextBlockMessageTap);
            interstitialAdPopup.Child = adViewer;
            interstitialAdPopup.IsOpen = true;
            this.adViewer.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }

        /// <summary>
        /// Ignores a press that something else has already handled. Otherwise it closes the
        /// click-through popup if it is open; that popup's Closed handler then closes the
        /// interstitial too. The second check closes an interstitial that has no click page over
        /// it. Handled is set in both cases, so the page underneath does not also navigate back.
        /// </summary>
        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            if (!e.Handled)
            {
                if ((this.adClickPopup != null) && (this.adClickPopup.IsOpen))
                {
                    e.Handled = true;
                    this.adClickPopup.IsOpen = false;
                }

                if ((this.interstitialAdPopup != null) && (this.interstitialAdPopup.IsOpen))
                {
                    e.Handled = true;
                    CloseInterstitial();
                }
            }
        }

        /// <summary>
        /// Image taps and text taps lead to the same click-through.
        /// </summary>
        private void imageInterstitialAdImage_Tap(object sender, TappedRoutedEventArgs e)
        {
            showClickThruAd();
        }

        void adViewer_TextBlockMessageTap(object sender, TappedRoutedEventArgs e)
        {
            showClickThruAd();
        }

        /// <summary>
        /// Raises AdClick first, then opens the ad's target in a web viewer inside a second popup.
        /// The interstitial stays open underneath until that page finishes loading.
        /// </summary>
        private void showClickThruAd()
        {
            if (adClickHandler != null)
            {
                adClickHandler.Invoke(this, new EventArgs());
            }

            // An empty Uri means there is no target; adClickPopup_Closed also clears it, so a
            // second tap on the same ad only raises AdClick.
            if (gardelorAd.Uri != string.Empty)
            {
                adViewerClickAd = new AdViewer(true, false, false, false, gardelorAd.Uri, null, string.Empty, Background);
                adViewerClickAd.NavigationCompleted += new AdViewer.OnNavigationCompleted(adViewerClickAd_NavigationCompleted);

                // Rotation is locked the same way as in ShowInterstitial, so the page opens in the
                // shape the ad was requested for.
                if (gardelorAd.Portrait)
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                }
                else
                {
                    DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                }

                if (adClickPopup == null)
                {
                    adClickPopup = new Popup();
                    adClickPopup.Closed += adClickPopup_Closed;
                }

                adClickPopup.IsOpen = true;
                adClickPopup.Child = adViewerClickAd;
            }
        }

        /// <summary>
        /// Closes the interstitial underneath once the click page has loaded. It does this directly
        /// rather than through CloseInterstitial, so AdClosed is not raised here; that happens when
        /// the click popup closes.
        /// </summary>
        void adViewerClickAd_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs args)
        {
            interstitialAdPopup.IsOpen = false;
        }

        /// <summary>
        /// Runs whenever the click popup closes, whether by the back key or otherwise. Clearing Uri
        /// stops the same ad from opening the page again. CloseInterstitial then resets rotation
        /// and raises AdClosed, even if navigation has already closed the interstitial.
        /// </summary>
        void adClickPopup_Closed(object sender, object e)
        {
            if (adClickPopup != null)
            {
                adClickPopup.IsOpen = false;
            }
            gardelorAd.Uri = string.Empty;
            CloseInterstitial();
        }

        private void buttonCloseAd_Tap(object sender, TappedRoutedEventArgs e)
        {
            CloseInterstitial();
        }

        /// <summary>
        /// Hosts may call this too. Setting rotation preferences to None removes the lock set at
        /// show or click time. AdClosed is raised on every call, even when the popup was already
        /// closed.
        /// </summary>
        public void CloseInterstitial()
        {
            DisplayInformation.AutoRotationPreferences = DisplayOrientations.None;
            interstitialAdPopup.IsOpen = false;

            if (adClosedHandler != null)
            {
                adClosedHandler.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Detaches from the request object and disposes it, removes the click popup's Closed
        /// handler if that popup was created, and removes the static back-button handler.
        /// </summary>
        public void Dispose()
        {
            if (gardelorAd != null)
            {
                gardelorAd.NewAdAvailable -= gardelorAd_NewAdAvailable;
                gardelorAd.Dispose();
            }
            if (adClickPopup != null)
            {
                adClickPopup.Closed -= adClickPopup_Closed;
            }
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
        }

        /// <summary>
        /// Cancels the back navigation while the interstitial is open and closes the ad instead.
        /// </summary>
        void page_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (this.interstitialAdPopup.IsOpen)
            {
                e.Cancel = true;
                CloseInterstitial();
            }
        }

        /// <summary>
        /// Callback for the request sent by LoadInterstitial. It removes itself and clears the
        /// pending flag first, so a later LoadInterstitial can subscribe and request again. An
        /// error status raises AdError. Otherwise a viewer is built only when NewAdAvailable has
        /// subscribers; without one, ShowInterstitial has no viewer to show.
        /// </summary>
        void gardelorAd_NewAdAvailable(object sender, EventArgs e)
        {
            gardelorAd.NewAdAvailable -= gardelorAd_NewAdAvailable;
            isRequestInProgress = false;
            try
            {
                if (gardelorAd.Status == "error")
                {
                    if (adErrorHandler != null)
                    {
                        adErrorHandler.Invoke(this, gardelorAd.ErrorCode, gardelorAd.ErrorDescription);
                    }
                }
                else
                {
                    if (newAdAvailableHandler != null)
                    {
                        // Preloading has to finish before subscribers are told, so a subscriber
                        // that calls ShowInterstitial straight away finds the viewer in place. A
                        // rich media ad builds no viewer and asks again, so they are told then.
                        string adType = gardelorAd.AdType;
                        PreloadInterstitial();
                        if (adType != "RICHMEDIA")
                        {
                            newAdAvailableHandler.Invoke(this, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from preloading or from subscribers is logged together with the
                // request object and swallowed here. By then the pending flag is already cleared,
                // so a new load can still be started.
                ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", gardelorAd);
            }

        }
    }
}
