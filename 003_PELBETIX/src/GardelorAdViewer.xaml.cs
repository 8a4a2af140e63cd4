/*
 * A user control that shows ads fetched by a GardelorAd instance and opens a click-through page in
 * a popup when the ad is tapped. Each configuration property keeps its value in a backing field,
 * and many also pass changes straight to the GardelorAd once it exists. StartAds copies every
 * setting over, subscribes to NewAdAvailable and calls GetAd. gardelorAd_NewAdAvailable then picks
 * a display surface, raises this control's events and may start a pop-up animation whose timer
 * later runs the lower animation on the UI thread. Window visibility changes stop and restart ads
 * through the _status string, and the back button closes an open click-through popup.
 */
using System;
using System.Threading;
using Windows.Phone.UI.Input;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Documents;
using Windows.UI.Xaml.Input;

namespace PELBETIX
{
    public sealed partial class GardelorAdViewer : UserControl
    {
        #region Public members

        public delegate void OnAdAvailable(object sender, EventArgs e);
        /// <summary>
        /// Handlers receive the error code and description strings taken from GardelorAd.ErrorCode
        /// and ErrorDescription.
        /// </summary>
        public delegate void OnAdError(object sender, string ErrorCode, string ErrorDescription);
        public delegate void OnAdClick(object sender, EventArgs e);
        /// <summary>
        /// Raised from gardelorAd_NewAdAvailable after a successful fetch, passing on the EventArgs
        /// that GardelorAd supplied.
        /// </summary>
        public event OnAdAvailable NewAdAvailable;
        public event OnAdError AdError;
        /// <summary>
        /// Raised on every tap of an ad surface, before the click-through check, so it fires even
        /// when there is no URI to open.
        /// </summary>
        public event OnAdClick AdClick;

        /// <summary>
        /// Created on the first click-through and reused after that; HardwareButtons_BackPressed
        /// checks it to decide whether to consume the back press.
        /// </summary>
        public Popup adClickPopup;
       

        #endregion

        #region Private members

        /// <summary>
        /// Stays null until StartAds first runs, so property setters called before that only store
        /// their value in the backing field.
        /// </summary>
        private GardelorAd gardelorAd;
        AdViewer adViewer;
        /// <summary>
        /// An empty string means there is nothing to open: showClickThruAd opens a popup only when
        /// this is non-empty. It is set from each successful ad and cleared on error and when the
        /// popup closes.
        /// </summary>
        private String adClickThruUri = "";
        private String adPixelHeight = "";
        private String adPixelWidth = "";
        private String _background = "Theme";
        private bool _locationUseOK = true;
        private GardelorAd.FormatRequested _format = GardelorAd.FormatRequested.img;
        private int _popupAdDuration = 10000; // 10 seconds
        #endregion

        public GardelorAdViewer()
        {
           InitializeComponent();

        }

        /// <summary>
        /// Fills in defaults for values the host never set: 50 high, 320 wide and a 60000 ms
        /// interval. It also subscribes the back button and window visibility handlers, which
        /// Unloaded removes again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_adSpaceHeight == 0) { _adSpaceHeight = 50; };
            if (_adSpaceWidth == 0) { _adSpaceWidth = 320; };
            if (_adInterval == 0) { _adInterval = 60000; };

            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            Windows.UI.Xaml.Window.Current.VisibilityChanged += Current_VisibilityChanged;
        }

        /// <summary>
        /// _status decides what happens here. "stopped" restarts ads when the window becomes
        /// visible, and "started" stops them when it is hidden. The initial empty status matches
        /// neither, so ads that were never started do not start just because the window is shown.
        /// </summary>
        private void Current_VisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            if (e.Visible)
            {
                if (_status == "stopped")
                {
                    StartAds();
                }
            }
            else if (_status == "started")
            {
                StopAds();
            }
        }

        /// <summary>
        /// Removes the subscriptions made in Loaded, so the static HardwareButtons event and the
        /// window no longer call into an unloaded control.
        /// </summary>
        private void userControl_Unloaded(object sender, RoutedEventArgs e)
        {
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            Windows.UI.Xaml.Window.Current.VisibilityChanged -= Current_VisibilityChanged;
        }

        /// <summary>
        /// Consumes the back press only while the click-through popup is open. Otherwise the press
        /// is left alone for the app's own navigation.
        /// </summary>
        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            if (adClickPopup != null && adClickPopup.IsOpen)
            {
                adClickPopup.IsOpen = false;
                if (!e.Handled)
                {
                    e.Handled = true;
                }
            }
        }

        #region Ad Control Properties

        private int _adspace;
        /// <summary>
        /// Each forwarding setter stores the value and, if the GardelorAd already exists, passes it
        /// on at once. A change while ads are running therefore reaches the next request without
        /// another StartAds call.
        /// </summary>
        public int Adspace
        {
            get { return _adspace; }
            set { 
                _adspace = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Adspace = _adspace;
                }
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
                {
                    gardelorAd.Pub = _pub;
                }
            }
        }


        private int _adSpaceHeight;
        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set
            {
                _adSpaceHeight = value;
                if (gardelorAd != null)
                {
                    gardelorAd.AdSpaceHeight = _adSpaceHeight;
                }
            }
        }

        private int _adSpaceWidth;
        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set
            {
                _adSpaceWidth = value;
                if (gardelorAd != null)
                {
                    gardelorAd.AdSpaceWidth = _adSpaceWidth;
                }
            }
        }

        private int _adInterval;
        public int AdInterval
        {
            get { return _adInterval; }
            // Accepts 10000 to 240000 ms inclusive. Any other value falls back to 60000: 5000
            // becomes 60000, and so does 300000.
            set
            {   if (value >= 10000 && value <= 240000)
                {
                    _adInterval = value;
                }
                else
                {
                    _adInterval = 60000;
                }
                if (gardelorAd != null)
                {
                    gardelorAd.AdInterval = _adInterval;
                }
            }
        }
        /// <summary>
        /// This setter and those of Debug, Format, ModifyRM, Coppa and FormatStrict only store the
        /// value. The GardelorAd receives them only when StartAds copies them across.
        /// </summary>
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
        public GardelorAd.FormatRequested Format
        {
            get { return _format; }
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

        private int _age;
        public int Age
        {
            get { return _age; }
            set
            {
                _age = value;
                if (gardelorAd != null)
                {
                    gardelorAd.Age = _age;
                }
            }
        }

        private string _gender;
        public string Gender
        {
            get { return _gender; }
            set
            {
                // Only "m" or "f" is kept. Any other value, null included, is ignored and the
                // earlier gender stays in place.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                    if (gardelorAd != null)
                    {
                        gardelorAd.Gender = _gender;
                    }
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
                {
                    gardelorAd.Kws = _kws;
                }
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
                {
                    gardelorAd.Qs = _qs;
                }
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
                {
                    gardelorAd.City = _city;
                }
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
                {
                    gardelorAd.Country = _country;
                }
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
                {
                    gardelorAd.Countrycode = _countrycode;
                }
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
                {
                    gardelorAd.State = _state;
                }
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
                {
                    gardelorAd.Zip = _zip;
                }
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
                {
                    gardelorAd.Gps = _gps;
                }
            }
        }

        public string BackgroundColor
        {
            get { return _background; }
            set
            {
                _background = value;
            }
        }

        /// <summary>
        /// When true, error codes and descriptions and image-load failures are shown in the text
        /// panel in place of the ad.
        /// </summary>
        private bool _showErrors;
        public bool ShowErrors
        {
            get { return _showErrors; }
            set
            {
                _showErrors = value;
            }
        }

        /// <summary>
        /// When true, showAd plays the popupAd storyboard and arms the timer that lowers the ad
        /// later.
        /// </summary>
        private bool _popupAd;
        public bool PopupAd
        {
            get { return _popupAd; }
            set
            {
                _popupAd = value;

            }
        }

        public int PopupAdDuration
        {
            get { return _popupAdDuration; }
            // There is a floor but no ceiling. 3000 becomes 10000, while 60000 is kept as given.
            set
            {
                _popupAdDuration = value;
                if(_popupAdDuration < 10000)
                {
                    _popupAdDuration = 10000; //10 seconds minimum
                }
            }
        }
        /// <summary>
        /// StartAds sets "started" and StopAds sets "stopped". The public setter lets the host
        /// overwrite the value, which changes how Current_VisibilityChanged reacts.
        /// </summary>
        private string _status = "";
        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
            }
        }

        #endregion

        #region Ad Control Methods
        
        /// <summary>
        /// Creates the GardelorAd only once and reuses it on later calls. It then copies every
        /// setting across and calls GetAd last, so the first request already uses the full
        /// configuration.
        /// </summary>
        public void StartAds()
        {
            _status = "started";
            if (gardelorAd == null)
            {
                gardelorAd = new GardelorAd();
            }
            //Set Event Handlers
            gardelorAd.NewAdAvailable += new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
                                  

            // Defaults are applied again here because StartAds may be called before the Loaded
            // event has filled them in.
            if (_adSpaceHeight == 0) { _adSpaceHeight = 50; };
            if (_adSpaceWidth == 0) { _adSpaceWidth = 320;};
            if (_adInterval == 0) { _adInterval = 60000; };
           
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
            // An age of 0 and null strings count as unset and are not passed on, so in those cases
            // GardelorAd keeps whatever values it already holds.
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
            gardelorAd.GetAd();
        }

        /// <summary>
        /// Hides the image and disposes the GardelorAd through Dispose. The field itself is not
        /// cleared, so a later StartAds reconfigures the same instance and calls GetAd on it.
        /// </summary>
        public void StopAds()
        {
            _status = "stopped";
            if (gardelorAd != null)
            {
                // A newly built delegate can remove the earlier subscription because delegate
                // equality compares the target object and method.
                gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
            }
            imageAdImage.Visibility = Visibility.Collapsed;
            this.Dispose();
        }

        /// <summary>
        /// Does nothing when StartAds has never run. Otherwise it detaches the ad handler and
        /// disposes the GardelorAd.
        /// </summary>
        public void Dispose()
        {
            if (gardelorAd != null)
            {
                gardelorAd.NewAdAvailable -= new GardelorAd.OnNewAdAvailable(gardelorAd_NewAdAvailable);
                gardelorAd.Dispose();
            }

        }

        /// <summary>
        /// These public fields describe the most recent successful ad. adCounter goes up on every
        /// callback, errors included.
        /// </summary>
        public string contentType;
        public double imageHeight;
        public double imageWidth;
        public string displayControl;
        public int adCounter;

        /// <summary>
        /// Called by GardelorAd after each fetch. On error it raises AdError and may show the
        /// details. On success it records the ad's metadata and then shows it in the web view for
        /// IMG, asks for another ad for RICHMEDIA, or shows it in the text panel for every other
        /// type.
        /// </summary>
        private void gardelorAd_NewAdAvailable(object sender, EventArgs e)
        {           
            try
            {
                adCounter++;
                
                if (gardelorAd.Status == "error")    // Error occurred getting ad
                {
                    if (AdError != null)   //Raise Ad Error Event
                    {
                        AdError(this, gardelorAd.ErrorCode, gardelorAd.ErrorDescription);

                    }
                    // Clearing the URI means a tap after a failed fetch does not open the previous
                    // ad's page.
                    adClickThruUri = "";
                    if (_showErrors)  // If ShowErrors is True then display error
                    {               
                        // Inlines are rebuilt as two runs so the code and the description appear
                        // on separate lines.
                        textBlockText.Inlines.Clear();
                        Run runCode = new Run();                              
                        runCode.Text = "Error Code: " + gardelorAd.ErrorCode + System.Environment.NewLine;
                        Run runDes = new Run();
                        runDes.Text = gardelorAd.ErrorDescription;
                        textBlockText.Inlines.Add(runCode);
                        textBlockText.Inlines.Add(runDes);
                        imageAdImage.Visibility = Visibility.Collapsed;
                        textPanel.Visibility = Visibility.Visible;
                        textPanel.Background = this.Background;
                        webView.Visibility = Visibility.Collapsed;
                    }
                }
                else  // Successful Ad
                {
                    // A null content type is stored as "Unknown" so readers of contentType never
                    // see null.
                    contentType = gardelorAd.ContentType;
                    if (contentType == null)
                    {
                        contentType = "Unknown";
                    }
                    displayControl = gardelorAd.AdType;
                    imageHeight = gardelorAd.AdImage.PixelHeight;
                    imageWidth = gardelorAd.AdImage.PixelWidth;
                    // The URI, the event and the display changes are made while holding
                    // showAdLock, so two callbacks cannot interleave these steps.
                    lock (showAdLock)
                    {

                        adClickThruUri = gardelorAd.Uri;

                        // A rich media ad is not shown (it is asked for again below), so it is not
                        // announced.
                        if (NewAdAvailable != null && gardelorAd.AdType != "RICHMEDIA")    //Raise New Ad Event
                        {
                            NewAdAvailable(this, e);
                        }
                        if (gardelorAd.AdType == "IMG") // image
                        {
                                // Wraps the HTML-encoded image URI in a small page whose styles
                                // remove margins, padding and overflow, so the image fills the web
                                // view without scrollbars. The web view is then made the only
                                // visible surface.
                                webView.NavigateToString("<html><head><META name=\"viewport\" content=\"width=100% height=100%\" \"user-scalable=no\"/><style type=\"text/css\"> * {   margin: 0px;   padding: 0px; overflow:hidden;}</style></head><body><div id='ImageAd' style=\"max-width:100%; max-height:100%\"><img src='" + System.Net.WebUtility.HtmlEncode(gardelorAd.AdImageUri) + " 'width=100%' /></div></body></html>");
                                textPanel.Background = this.Background;
                                textPanel.Visibility = Visibility.Collapsed;
                                imageAdImage.Visibility = Visibility.Collapsed;
                                webView.Visibility = Visibility.Visible;                                                       

                            showAd();
                        }
                        else if (gardelorAd.AdType == "RICHMEDIA")
                        {
                            // Nothing on screen changes here, so the previously displayed ad stays
                            // visible while the new request is made.
                            gardelorAd.Dispose();
                            gardelorAd.GetAd();
                            
                        }
                        else // TEXT, DEFAULT, TRACKING PIXEL
                        {
                            // Inlines are cleared before Text is set so error runs left over from
                            // an earlier failure do not stay next to the ad text.
                            imageAdImage.Visibility = Visibility.Collapsed;
                            textPanel.Background = this.Background;
                            textPanel.Visibility = Visibility.Visible;
                            webView.Visibility = Visibility.Collapsed;
                            textBlockText.Inlines.Clear();
                            textBlockText.Text = gardelorAd.AdText;
                            showAd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged together with the GardelorAd instance and not rethrown, so
                // a failed display does not escape the event callback.
                PELBETIX.Infrastructure.ErrorLog.PutError("Failure while displaying ad", ex.Message, ex.StackTrace, "", gardelorAd);
            }
        }

        /// <summary>
        /// Does nothing unless PopupAd is set. Otherwise it starts the pop-up storyboard and a
        /// one-shot timer that later triggers the lower animation.
        /// </summary>
        private void showAd()
        {

            if (this.PopupAd)
            {
                this.popupAd.Begin();
                //Start timer for how long the ad is up before animating out
                object myState = new object();
                TimerCallback tcb = animationTimer_Tick;
                // Passing 0 as the period makes the timer fire once after _popupAdDuration ms, for
                // example 10000. Each shown ad replaces the field with a new timer.
                animationTimer = new System.Threading.Timer(tcb, myState, this._popupAdDuration, 0);

            }

        }

        /// <summary>
        /// The timer callback runs on a thread-pool thread, so the storyboard is dispatched to the
        /// UI thread. The returned operation is discarded, which means it is not awaited.
        /// </summary>
        private void animationTimer_Tick(object myState)
        {
            try
            {
                var ignore = Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    Windows.UI.Core.CoreDispatcherPriority.Normal,
                    () =>
                    {
                        lowerAd.Begin();
                    });
                // Change(Timeout.Infinite, Timeout.Infinite) disables the timer so the lower
                // animation runs at most once per shown ad.
                animationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception e)
            {
                PELBETIX.Infrastructure.ErrorLog.PutError("Failure while lower ad", e.Message, e.StackTrace, "", gardelorAd);
            }
        }


        /// <summary>
        /// Reacts only when ShowErrors is set. Otherwise a failed image load leaves the display
        /// unchanged.
        /// </summary>
        private void imageAdImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            if (this.ShowErrors)
            {
                imageAdImage.Visibility = Visibility.Collapsed;
                textPanel.Background = this.Background;
                textPanel.Visibility = Visibility.Visible;
                textBlockText.Text = "Ad Image Open Failed";
                webView.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each tap handler hides its own surface before opening the click-through, so the tapped
        /// ad is not left visible behind the popup.
        /// </summary>
        private void imageAdImage_Tapped(object sender, TappedRoutedEventArgs e)
        {
            imageAdImage.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }

        private void textBlockText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            textPanel.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }


        /// <summary>
        /// Raises AdClick, then does nothing more when no URI is known. Otherwise it hosts an
        /// AdViewer for the URI with this control's background in a popup, locks rotation to the
        /// current shape, disposes the GardelorAd and shows the spinner. popup_Closed undoes these
        /// steps.
        /// </summary>
        private void showClickThruAd()
        {

            if (AdClick != null)
            {
                AdClick(this, new EventArgs()); //Raise an AdClick event
            }

            if (adClickThruUri != string.Empty)
            {

                adViewer = new AdViewer(true, false, false, false, adClickThruUri, null, string.Empty, this.Background);

                Windows.Foundation.Rect bounds = Windows.UI.Xaml.Window.Current.Bounds;
                double height = bounds.Height;
                double width = bounds.Width;
                // Uses the window bounds: 480 wide by 800 high locks Portrait, 800 by 480 locks
                // Landscape, and equal sides fall to Landscape.
                if (height > width)
                {
                    // MUST BE PORTRAIT
                    Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Portrait;
                }
                else
                {
                    Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Landscape;
                }
                

                if (adClickPopup == null)
                {
                    adClickPopup = new Popup();
                }

                adClickPopup.Child = adViewer;
                adClickPopup.IsOpen = true;
                // Closed is subscribed on each opening and removed in popup_Closed, so each
                // opening carries one subscription.
                adClickPopup.Closed += popup_Closed;
                
                gardelorAd.Dispose();  //Since the adViewer has the webView the app it can can be unloaded with the adViewer
                this.progressSpinner.Visibility = Visibility.Visible;

            }

        }

        /// <summary>
        /// Hides the popup and removes the Closed handler, clears the rotation lock back to None,
        /// hides the spinner, and shows the image again. It then calls GetAd to ask for a fresh ad.
        /// </summary>
        private void popup_Closed(object sender, object e)
        {
            if (adClickPopup != null)
            {
                adClickPopup.IsOpen = false;
            }

            adClickPopup.Closed -= popup_Closed;
            this.progressSpinner.Visibility = Visibility.Collapsed;
            Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.None;
            // Until the next successful ad arrives, a tap raises AdClick but opens no popup.
            adClickThruUri = string.Empty;
            imageAdImage.Visibility = Visibility.Visible;
            gardelorAd.GetAd();
            
        }

        private void rectangleForGestures_Tapped(object sender, TappedRoutedEventArgs e)
        {
            webView.Visibility = Visibility.Collapsed;
            showClickThruAd();
        }
        #endregion

        /// <summary>
        /// Taken by gardelorAd_NewAdAvailable around the display update.
        /// </summary>
        private Object showAdLock = new Object();
        /// <summary>
        /// Replaced in each showAd call and disabled after its single tick, so the lower animation
        /// runs once for each shown ad.
        /// </summary>
        private System.Threading.Timer animationTimer;

   }
}
