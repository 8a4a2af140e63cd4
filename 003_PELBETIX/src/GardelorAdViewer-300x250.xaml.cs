/*
 * Shows one 300x250 ad panel. It keeps targeting settings, passes them to a GardelorAd instance
 * and renders each ad that instance reports. StartAds copies the settings and asks for the first
 * ad, and every NewAdAvailable callback then does one of four things: shows an error, loads an
 * image ad into the WebView as generated HTML, asks again for a rich media ad, or shows text. A
 * shown ad can slide in through the popupAd storyboard, and a one-shot Timer starts lowerAd after
 * PopupAdDuration. A tap raises AdClick, opens the click-through URI in an AdViewer popup, locks
 * rotation and disposes the service; closing the popup undoes this and calls GetAd. Window
 * visibility changes stop and restart ads through the Status strings "started" and "stopped".
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Display;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Media;
using Windows.Phone.UI.Input;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using System.Threading;
using PELBETIX.Infrastructure;

// The User Control item template is documented at http://go.microsoft.com/fwlink/?LinkId=234236

namespace PELBETIX
{
    public sealed partial class GardelorAdViewer_300x250 : UserControl
    {
        /// <summary>
        /// Raised inside the display lock for each non-error ad except rich media, before the ad is
        /// rendered.
        /// </summary>
        public delegate void OnAdAvailable(object sender, EventArgs e);
        public event OnAdAvailable NewAdAvailable;

        /// <summary>
        /// Raised with the service's code and description whenever its Status is "error", whether
        /// or not ShowErrors is set.
        /// </summary>
        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);
        public event OnAdError AdError;

        /// <summary>
        /// Raised on every tap path before the popup opens, even when there is no click-through URI
        /// to show.
        /// </summary>
        public delegate void OnAdClick(object sender, EventArgs e);
        public event OnAdClick AdClick;

        /// <summary>
        /// Null until the first StartAds, so setters called before then only store their value
        /// locally. Once created it is reused and never replaced.
        /// </summary>
        private GardelorAd gardelorAd;
        /// <summary>
        /// Created on the first click-through and then reused; HardwareButtons_BackPressed closes
        /// it.
        /// </summary>
        public Popup adClickPopup;
        private AdViewer adViewer;
        /// <summary>
        /// Holds the timer from the most recent showAd; its tick parks it with Timeout.Infinite.
        /// </summary>
        private Timer animationTimer;

        /// <summary>
        /// Ad panel for a 300x250 area. Targeting values set here are stored locally and copied
        /// into the GardelorAd service when StartAds runs. New ads arrive through
        /// gardelorAd_NewAdAvailable. A tap opens the advertiser's page in a popup and pauses the
        /// service until that popup closes.
        /// </summary>
        public GardelorAdViewer_300x250()
        {
            this.InitializeComponent();
        }

        #region "Properties"

        /// <summary>
        /// Defaults to true. Unlike the targeting setters, this value and the flags below reach the
        /// service only when StartAds copies them.
        /// </summary>
        private Boolean _locationUseOK = true;

        private int _adspace;
        private int _pub;
        private int _adSpaceHeight;
        private int _adSpaceWidth;
        private int _age;
        private string _gender;
        private string _kws;
        private string _qs;
        private string _city;
        private string _country;
        private string _countrycode;
        private string _state;
        private string _zip;
        private string _gps;
        private int _adInterval;
        private GardelorAd.FormatRequested _format = GardelorAd.FormatRequested.img;
        private bool _showErrors;
        private bool _debug;
        private bool _modifyRM;
        private bool _coppa;
        private bool _formatStrict;
        private bool _popupAd;
        private int _popupAdDuration = 10000;   // 10 seconds default
        
        private string _background = "Theme";

        /// <summary>
        /// Stays "" until StartAds or StopAds runs, and Current_VisibilityChanged acts only on
        /// "started" or "stopped", so visibility changes do nothing before the first StartAds.
        /// </summary>
        private string _status = "";

        /// <summary>
        /// These public fields are refreshed by gardelorAd_NewAdAvailable. adCounter counts every
        /// callback, errors included.
        /// </summary>
        public string contentType;
        public double imageHeight;
        public double imageWidth;
        public string displayControl;
        public int adCounter;

        /// <summary>
        /// Setters of this kind forward to the service once it exists, so a change made after
        /// StartAds applies without a restart.
        /// </summary>
        public int Adspace  // the Adspace ID
        {
            get { return _adspace; }
            set
            {
                _adspace = value;
                if (gardelorAd != null) gardelorAd.Adspace = _adspace;
            }
        }

        public int Pub  // Publisher ID
        {
            get { return _pub; }
            set 
            { 
                _pub = value;
                if (gardelorAd != null) gardelorAd.Pub = _pub;
            }
        }

        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set 
            { 
                _adSpaceHeight = value;
                if (gardelorAd != null) gardelorAd.AdSpaceHeight = _adSpaceHeight;
            }
        }

        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set 
            { 
                _adSpaceWidth = value;
                if (gardelorAd != null) gardelorAd.AdSpaceWidth = _adSpaceWidth;
            }
        }

        public int AdInterval
        {
            get { return _adInterval; }
            set
            {
                // Values outside the range are not clamped; they reset to 60000. So 5000 becomes
                // 60000 rather than 10000, 30000 is kept and 300000 becomes 60000.
                if (value >= 10000 && value <= 240000)
                {
                    _adInterval = value;
                }
                else
                {
                    _adInterval = 60000;
                }
                if (gardelorAd != null) gardelorAd.AdInterval = _adInterval;
            }
        }

        public Boolean LocationUseOK
        {
            get { return _locationUseOK; }
            set { _locationUseOK = value; }
        }

        /// <summary>
        /// Debug, Format, ModifyRM, Coppa and FormatStrict only store their value, so a change
        /// reaches the service at the next StartAds.
        /// </summary>
        public Boolean Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }
        public GardelorAd.FormatRequested Format
        {
            get { return _format; }
            set { _format = value; }
        }
        

        public Boolean ModifyRM
        {
            get { return _modifyRM; }
            set { _modifyRM = value; }
        }

        public Boolean Coppa
        {
            get { return _coppa; }
            set { _coppa = value; }
        }

        public Boolean FormatStrict
        {
            get { return _formatStrict; }
            set { _formatStrict = value; }
        }

        public int Age
        {
            get { return _age; }
            set
            {
                _age = value;
                if (gardelorAd != null) gardelorAd.Age = _age;
            }
        }

        public string Gender
        {
            get { return _gender; }
            set
            {
                // Anything other than exactly "m" or "f" is ignored, including null, "M" and
                // "male". The previous value stays in place and is not pushed to gardelorAd.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (gardelorAd != null) gardelorAd.Gender = _gender;
                }
            }
        }

        public string Kws
        {
            get { return _kws; }
            set 
            { 
                _kws = value;
                if (gardelorAd != null) gardelorAd.Kws = _kws;
            }
        }

        public string Qs
        {
            get { return _qs; }
            set
            {
                _qs = value;
                if (gardelorAd != null) gardelorAd.Qs = _qs;
            }
        }

        public string City
        {
            get { return _city; }
            set
            {
                _city = value;
                if (gardelorAd != null) gardelorAd.City = _city;
            }
        }

        public string Country
        {
            get { return _country; }
            set
            {
                _country = value;
                if (gardelorAd != null) gardelorAd.Country = _country;
            }
        }

        public string Countrycode
        {
            get { return _countrycode; }
            set
            {
                _countrycode = value;
                if (gardelorAd != null) gardelorAd.Countrycode = _countrycode;
            }
        }

        public string State
        {
            get { return _state; }
            set
            {
                _state = value;
                if (gardelorAd != null) gardelorAd.State = _state;
            }
        }

        public string Zip
        {
            get { return _zip; }
            set
            {
                _zip = value;
                if (gardelorAd != null) gardelorAd.Zip = _zip;
            }
        }

        public string Gps
        {
            get { return _gps; }
            set
            {
                _gps = value;
                if (gardelorAd != null) gardelorAd.Gps = _gps;
            }
        }

        public string BackgroundColor
        {
            get { return _background; }
            set { _background = value; }
        }

        public Boolean ShowErrors
        {
            get { return _showErrors; }
            set { _showErrors = value; }
        }

        public Boolean PopupAd
        {
            get { return _popupAd; }
            set { _popupAd = value; }
        }

        public int PopupAdDuration
        {
            get { return _popupAdDuration; }
            set 
            { 
                _popupAdDuration = value;
                // Raises the value to a minimum only; 3000 becomes 10000 and 25000 is kept. The
                // value is the Timer due time in milliseconds.
                if (_popupAdDuration < 10000)
                {
                    _popupAdDuration = 10000;   // this value cannot be less than 10s;
                }
            }
        }

        /// <summary>
        /// The setter is public, and Status decides what Current_VisibilityChanged does, so an
        /// outside write changes whether ads stop and restart.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }
        #endregion


        #region "Methods"
        /// <summary>
        /// The order matters. The handler is attached before GetMedRectAd so the first ad is
        /// received, and every setting is copied before the request goes out.
        /// </summary>
        public void StartAds()
        {
            _status = "started";
            
            if (gardelorAd == null)
            {
                gardelorAd = new GardelorAd();
            }
            gardelorAd.NewAdAvailable += new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
            // Set to 100 on every call, which overwrites any value from AdSpaceHeight or from
            // ActualHeight in UserControl_Loaded.
            _adSpaceHeight = 100;

            // A width of zero falls back to 480, and an interval of zero falls back to 60000.
            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = 480;
            }

            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

            // Numeric and flag values are sent without a check; only age and the strings below are
            // filtered.
            gardelorAd.Adspace = _adspace;
            gardelorAd.Pub = _pub;
            gardelorAd.AdSpaceHeight = _adSpaceHeight;
            gardelorAd.AdSpaceWidth = _adSpaceWidth;
            gardelorAd.AdInterval = _adInterval;
            gardelorAd.Debug = _debug;
            gardelorAd.LocationUseOK = _locationUseOK;
            gardelorAd.Format = _format;
            gardelorAd.ModifyRM = _modifyRM;
            gardelorAd.Coppa = _coppa;
            gardelorAd.FormatStrict = _formatStrict;

            // A zero age and null strings are not sent. A reused GardelorAd therefore keeps whatever
            // value it was given earlier for those fields.
            if (_age != 0)
            {
                gardelorAd.Age = _age;
            }
            if (_city != null)
            {
                gardelorAd.City = _city;
            }
            if (_country != null)
            {
                gardelorAd.Country = _country;
            }
            if (_countrycode != null)
            {
                gardelorAd.Countrycode = _countrycode;
            }
            if (_gender != null)
            {
                gardelorAd.Gender = _gender;
            }
            if (_gps != null)
            {
                gardelorAd.Gps = _gps;
            }
            if (_kws != null)
            {
                gardelorAd.Kws = _kws;
            }
            if (_qs != null)
            {
                gardelorAd.Qs = _qs;
            }
            if (_state != null)
            {
                gardelorAd.State = _state;
            }
            if (_zip != null)
            {
                gardelorAd.Zip = _zip;
            }

            // Only starts the request; the result comes back through gardelorAd_NewAdAvailable.
            gardelorAd.GetMedRectAd();
        }

        public void StopAds()
        {
            // Marks the control "stopped" so that Current_VisibilityChanged calls StartAds again
            // when the window becomes visible.
            _status = "stopped";
            if (gardelorAd != null)
            {
                gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
            }

            // Only the image element is collapsed, so the WebView or text panel keep showing their
            // last content.
            imageAdImage.Visibility = Visibility.Collapsed;

            // clean-up
            Dispose();
        }

        /// <summary>
        /// The gardelorAd reference is kept after disposing it, and StartAds reuses that same instance
        /// rather than creating a new one.
        /// </summary>
        public void Dispose()
        {
            if (gardelorAd != null)
            {
                gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
                gardelorAd.Dispose();
            }
        }
        #endregion



        /// <summary>
        /// Serializes writing the click-through URI and switching which element is visible.
        /// </summary>
        private object showAdLock = new object();
        /// <summary>
        /// Empty means there is no click-through. It is cleared on an error and after the popup
        /// closes, and showClickThruAd compares it with string.Empty.
        /// </summary>
        private string adClickThruUri = "";
        private string adPixelHeight = "";
        private string adPixelWidth = "";


        #region "Events" 

        /// <summary>
        /// Runs for each ad the service reports. It counts the callback, handles the error case, or
        /// records the ad's metadata and renders it according to AdType.
        /// </summary>
        private void gardelorAd_NewAdAvailable(object sender, EventArgs e)
        {
            try
            {
                adCounter++;

                if (gardelorAd.Status == "error")
                {
                    if (AdError != null)
                    {
                        AdError(this, gardelorAd.ErrorCode, gardelorAd.ErrorDescription);
                    }

                    // Cleared so that a tap on the error text or on a stale ad opens nothing.
                    this.adClickThruUri = "";

                    // With ShowErrors off, an error leaves the previous ad on screen.
                    if (_showErrors) // Display an Error
                    {
                        this.textBlockText.Inlines.Clear();

                        Run runCode = new Run();   // for an error
                        Run runDes = new Run();   // for an error
                        // The error panel shows two lines, "Error Code: X" and then the
                        // description beneath it.
                        runCode.Text = "Error Code: " + gardelorAd.ErrorCode + Environment.NewLine;
                        runDes.Text = gardelorAd.ErrorDescription;

                        this.imageAdImage.Visibility = Visibility.Collapsed;
                        this.textPanel.Background = this.Background;
                        this.textPanel.Visibility = Visibility.Visible;
                        this.webView.Visibility = Visibility.Collapsed;

                        this.textBlockText.Inlines.Add(runCode);
                        this.textBlockText.Inlines.Add(runDes);
                    }
                }

                else // we are good go
                {
                    contentType = gardelorAd.ContentType;
                    // A null content type is stored as "Unknown", so readers of contentType never
                    // see null.
                    if (contentType == null) contentType = "Unknown";
                    displayControl = gardelorAd.AdType;


                    // AdImage is read for every non-error ad, text ads included. Any exception it
                    // throws falls to the catch below, and the ad is not shown.
                    imageHeight = gardelorAd.AdImage.PixelHeight;
                    imageWidth = gardelorAd.AdImage.PixelWidth;

                    lock (showAdLock)
                    {
                        // Assigned before the AdType branch, so even a rich media ad replaces the
                        // previous click-through target.
                        this.adClickThruUri = gardelorAd.Uri;

                        // A rich media ad is not shown (it is asked for again below), so it is not
                        // announced.
                        if (NewAdAvailable != null && gardelorAd.AdType != "RICHMEDIA")
                        {
                            this.NewAdAvailable(this, e);
                        }
                        
                        #region IMAGE
                        // The image ad is drawn by the WebView from inline HTML with zeroed
                        // margins and hidden overflow; the image URI is HTML-encoded before being
                        // put into the src attribute. imageAdImage stays collapsed.
                        if (gardelorAd.AdType == "IMG") // IMAGE
                        {
                            this.webView.NavigateToString(
                                "<html>" +
                                    "<head>" +
                                        "<META name=\"" + "viewport" + "\" content=\"width=100% height=100%\" \"user-scalable=no\"/>" +
                                        "<style type=\"text/css\"> * {" +
                                        "   margin: 0px;" +
                                        "   padding: 0px; overflow:hidden;}" +
                                        "</style>" +
                                    "</head>" +
                                    "<body>" +
                                        "<div id='ImageAd' " + "style=\"" + "max-width:100%; max-height:100%" + "\"" + ">" +
                                            "<img src='" + WebUtility.HtmlEncode(gardelorAd.AdImageUri) + " '" + "width=" + "100%'" + " />" +
                                        "</div>" +
                                    "</body>" +
                                "</html>");

                            this.textPanel.Background = this.Background;
                            this.textPanel.Visibility = Visibility.Collapsed;
                            this.imageAdImage.Visibility = Visibility.Collapsed;
                            this.webView.Visibility = Visibility.Visible;

                            showAd();
                        }
                        #endregion

                        #region RICHMEDIA
                        else if (gardelorAd.AdType == "RICHMEDIA") // RICHMEDIA
                        {
                            // now clean-up the main ad service
                            gardelorAd.Dispose();

                            // and go back for our media communication channel
                            gardelorAd.GetMedRectAd();
                        }
                        #endregion

                        #region TEXT
                        else // Text Ad
                        {
                            // A text ad uses textPanel, and the WebView and image element are
                            // hidden.
                            this.imageAdImage.Visibility = Visibility.Collapsed;
                            this.textPanel.Background = this.Background;    // back to original background color
                            this.textPanel.Visibility = Visibility.Visible;
                            this.webView.Visibility = Visibility.Collapsed;

                            // Clears the inlines left by an earlier error display, then shows the
                            // ad text in their place.
                            this.textBlockText.Inlines.Clear(); // remove any errors
                            this.textBlockText.Text = gardelorAd.AdText;
                            
                            showAd();
                        }
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and swallowed, so the exception never reaches the
                // service that raised the event.
                ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", gardelorAd);
            }
        }

        /// <summary>
        /// Animates only when PopupAd is true; otherwise the ad stays where the layout put it.
        /// </summary>
        private void showAd()
        {
            if (this.PopupAd == true)
            {
                this.popupAd.Begin();

                object objState = new object();
                TimerCallback timercallback = new TimerCallback(animationTimer_Tick);
                // One-shot timer with period 0. With the default 10000 due time, lowerAd starts
                // about 10 seconds after popupAd.
                animationTimer = new Timer(timercallback, objState, _popupAdDuration, 0);
            }
        }

        /// <summary>
        /// The Timer calls back on a thread-pool thread, so the storyboard has to be dispatched to
        /// the main view's UI thread.
        /// </summary>
        private void animationTimer_Tick(Object myState)
        {
            // Put any method which needs to be executed on UI thread below.
            try
            {
                Windows.UI.Core.CoreDispatcher dispatcher;

                dispatcher = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher;


                // RunAsync is not awaited, so the timer is parked right away, possibly before
                // lowerAd starts.
                dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                  {
                      this.lowerAd.Begin();
                  });
                this.animationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                ErrorLog.PutError("Failure while lower ad", ex.Message, ex.StackTrace, "", gardelorAd);
            }
            
        }

        # region "ERROR events"
        /// <summary>
        /// Replaces the failed image with a message, and only when ShowErrors is set.
        /// </summary>
        private void imageAdImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (this.ShowErrors)
            {
                this.imageAdImage.Visibility = Visibility.Collapsed;
                this.textPanel.Background = this.Background;
                this.textPanel.Visibility = Visibility.Visible;
                this.textBlockText.Text = "Ad Image Open Failed";
                this.webView.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        /// <summary>
        /// Each tap handler hides the element that was tapped, then opens the click-through.
        /// </summary>
        private void imageAdImage_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            this.imageAdImage.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        private void textBlockText_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            this.textPanel.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        /// <summary>
        /// Display a modal popup of the ClickThru content, and halt all access
        /// to the gardelorAd service
        /// </summary>
        private void showClickThruAd()
        {
            try
            {

                if (AdClick != null)
                {
                    this.AdClick(this, new EventArgs());
                }

                // With an empty URI only AdClick fires, and the tapped element stays hidden until
                // the next ad arrives.
                if (adClickThruUri != string.Empty)
                {
                    this.adViewer = new AdViewer(true, false, false, false, adClickThruUri, null, string.Empty, this.Background);

                    Rect bounds = Window.Current.Bounds;
                    double HardwareScreenHeight = bounds.Height;
                    double HardwareScreenWidth = bounds.Width;

                    // Locks rotation to the current shape. A 400x640 window becomes Portrait; a
                    // square or wider window becomes Landscape.
                    if (HardwareScreenHeight > HardwareScreenWidth)
                    {
                        DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
                    }
                    else
                    {
                        DisplayInformation.AutoRotationPreferences = DisplayOrientations.Landscape;
                    }

                    if (adClickPopup == null)
                    {
                        this.adClickPopup = new Popup();
                    }
                    this.adClickPopup.Child = this.adViewer;
                    this.adClickPopup.IsOpen = true;
                    // Attached on each open and detached in popup_Closed, so one open adds exactly
                    // one handler.
                    this.adClickPopup.Closed += popup_Closed;
                    
                    // Requests pause while the popup is open; popup_Closed resumes them with
                    // GetAd.
                    gardelorAd.Dispose();

                    this.progressSpinner.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.PutError("Failure while displaying clicked ad", ex.Message, ex.StackTrace, "", gardelorAd);
            }
        }
        /// <summary>
        /// Undoes showClickThruAd: detaches itself, hides the spinner, releases the rotation lock,
        /// clears the URI and asks for a new ad. It also runs when the back button closes the
        /// popup.
        /// </summary>
        private void popup_Closed(object sender, object e)
        {
            if (this.adClickPopup != null)
            {
                this.adClickPopup.IsOpen = false;
            }
            
            this.adClickPopup.Closed -= popup_Closed; 
            this.progressSpinner.Visibility = Visibility.Collapsed;
            DisplayInformation.AutoRotationPreferences = DisplayOrientations.None;
            this.adClickThruUri = string.Empty;
            // Resumes with GetAd, not with the GetMedRectAd that StartAds uses.
            gardelorAd.GetAd();
        }

        /// <summary>
        /// When the app loses focus, stop the ad calls.
        /// When the app gains focus, resume the ad calls.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Current_VisibilityChanged(object sender, Windows.UI.Core.VisibilityChangedEventArgs e)
        {
            // Restarts only from "stopped" and stops only from "started", so repeated events of
            // the same kind have no effect.
            if (e.Visible)
            {
                if (this.Status == "stopped")
                {
                    StartAds();
                }
            }
            else
            {
                if (this.Status == "started")
                {
                    StopAds();
                }
            }
        }
        #endregion

        #region "Menu/Peek Gestures-for-Mobile"

        private void rectangleForGestures_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            this.webView.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        /// <summary>
        /// Fills a zero height or width from the rendered size. StartAds later sets the height to
        /// 100 in any case.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_adSpaceHeight == 0)
            {
                _adSpaceHeight = (int)this.ActualHeight;
            }

            if (_adSpaceWidth == 0)
            {
                _adSpaceWidth = (int)this.ActualWidth;
            }

            if (_adInterval == 0)
            {
                _adInterval = 60000;
            }

            //manage the hardware back button on WP8.1, to close the add viewer popup if it is opened
            Windows.Phone.UI.Input.HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            // Unloaded removes this with a new delegate for the same method; that works because
            // delegates with the same target and method compare equal.
            Window.Current.VisibilityChanged += new WindowVisibilityChangedEventHandler(Current_VisibilityChanged);
        }

        private void userControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Windows.Phone.UI.Input.HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            Window.Current.VisibilityChanged -= new WindowVisibilityChangedEventHandler(Current_VisibilityChanged);
        }

        /// <summary>
        /// Listener for the WP8.1 hardware back button. When pressed, 
        /// the listener will close the ad Clickthru popup if it is opened.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void HardwareButtons_BackPressed(object sender, Windows.Phone.UI.Input.BackPressedEventArgs e)
        {
            //if the ad click through popup is opened, we need to close it when the WP8.1 hardware back button is pressed
            if (this.adClickPopup != null && adClickPopup.IsOpen)
            {
                adClickPopup.IsOpen = false;
                // Marking the press handled stops the back button from also navigating away, so it
                // only closes the popup.
                if (e.Handled == false)
                    e.Handled = true;
            }
        }
        #endregion
    }
}
