namespace PELBETIX
{
    using System;
    using System.IO;
    using System.Text;
    using Windows.UI;
    using Windows.UI.Xaml;
    using Windows.Storage;
    using Windows.Storage.Streams;
    using Windows.UI.Xaml.Media.Imaging;
    using System.Threading.Tasks;
    using Windows.ApplicationModel;
    using Windows.ApplicationModel.Core;
    using Windows.Security.Cryptography;
    using Windows.Security.Cryptography.Core;
    using System.Xml.Linq;
    using PELBETIX.Infrastructure;
    using System.Collections.Generic;
    using Windows.Devices.Geolocation;
    using System.Threading;
    using System.Globalization;
    using Windows.UI.Core;

    /// <summary>
    /// Ad client for a single ad space. It builds the request URL, parses the XML reply into its
    /// fields, fires beacons and raises NewAdAvailable or GetAdError. Banner and medium-rectangle
    /// ads repeat on a timer; interstitials are requested once.
    /// </summary>
    public class GardelorAd : IDisposable
    {
        /// <summary>
        /// Lock object for access to the stored ad image file.
        /// </summary>
        private object lockIso = new Object();  //Used to control single file access for Isolated Storage Ad Image
        /// <summary>
        /// Held while the XML reply is parsed, so two replies arriving together cannot interleave
        /// their writes to the ad fields.
        /// </summary>
        private object lockXml = new Object();  //used to control single file access for thread to process XML response
        private int _adSpaceHeight = 80;
        private int _adSpaceWidth = 480;
        /// <summary>
        /// Default refresh period in milliseconds. The AdInterval setter falls back to this value
        /// for out-of-range input.
        /// </summary>
        private int _adInterval = 60000;
        private int _minAdInterval = 10000;
        private int _maxAdInterval = 240000;
        public string errorMessage1 = "";  //returns error message describing issue retrieving file from Gardelor server
        public string errorMessage2 = "";
        public string errorMessage3 = "";
        private bool _locationUseOK = true;
        private string _returnContentType = "";
        private OnNewAdAvailable newAdAvailableHandler = null;
        private OnGetAdError getAdErrorHandler = null;
        private FormatRequested _format = FormatRequested.img;
        /// <summary>
        /// Prefix of every stored image file name. cleanUpIsoStore deletes files by this prefix,
        /// and myDataAccess_NewAdImageAvailable builds names from it.
        /// </summary>
        private string adImageFileName = "adImage";
        private bool _portrait = true; //defines if Device is in portrait mode or landscape mode.  Defaults to portrait.
        private string unknownContentType = "";

        /// <summary>
        /// Creates an Instance of the GardelorAd
        /// </summary>
        public GardelorAd()
        {
            // Globals must be initialized before any request is built, because the URL reads
            // HttpUrl, client and the device fields from it.
            PELBETIX.Infrastructure.Globals.InitializeGlobals(this);
            myDataAccess = new PELBETIX.Infrastructure.DataAccess();
            _adImage = new BitmapImage();
            beacons = new List<string>();

            // The session id is the SHA-256 of the current UTC time rendered as text, then
            // Base64-encoded. A 32-byte hash always gives a 44-character string. It stays fixed
            // for this instance and is sent as "&session=" with every request.
            HashAlgorithmProvider hap = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha256);

            DateTime utc = DateTime.UtcNow;
            string strUTC = utc.ToString();

            IBuffer input = CryptographicBuffer.ConvertStringToBinary(strUTC, BinaryStringEncoding.Utf8);

            IBuffer hashed = hap.HashData(input);

            _session = CryptographicBuffer.EncodeToBase64String(hashed);

        }


        #region events
        /// <summary>
        /// The add and remove accessors below wrap private delegate fields, so notifyUser can test
        /// them for null and invoke them directly.
        /// </summary>
        public delegate void OnNewAdAvailable(object sender, EventArgs e);
        /// <summary>
        /// Event to notify the calling application that a new ad is available.
        /// </summary>
        public event OnNewAdAvailable NewAdAvailable
        { add { newAdAvailableHandler += value; } remove { newAdAvailableHandler -= value; } }        // notify user when new ad available

        /// <summary>
        /// Raised with the server error code and description (for example "108" for communication
        /// failures). This handler is invoked on the thread that ran notifyUser, not marshalled to
        /// the UI thread.
        /// </summary>
        public delegate void OnGetAdError(object sender, string ErrorCode, string ErrorDescription);
        /// <summary>
        /// Event to notify the calling application that an ad could not be retrieved.
        /// An error code and description are provided as parameters to the method specified.
        /// </summary>
        public event OnGetAdError GetAdError
        { add { getAdErrorHandler += value; } remove { getAdErrorHandler -= value; } }     //notify user when GetAd Failed
        #endregion events

        #region variables
        private int _adspace;
        private int _pub;
        private int _age; //age range of user
        private string _gender; // m or f, male female
        /// <summary>
        /// Percent-encoded when appended to the URL, as are the city, country, state and zip.
        /// </summary>
        private string _kws; //keyword rhubarb means "Food"
        /// <summary>
        /// Appended to the URL as "&amp;qs=" with no further encoding, so the caller must
        /// percent-encode it.
        /// </summary>
        private string _qs; //optional percent encoded URI string containing any additional targeting information.
        private string _city;
        private string _country;
        private string _countrycode;
        private string _state;
        private string _zip;
        /// <summary>
        /// Overwritten by getAdFileAsync whenever a position is obtained, so a value set by the app
        /// lasts only until a fix succeeds.
        /// </summary>
        private string _gps;
        private string _link;
        private string _adText;
        private BitmapImage _adImage;
        private string _status;
        private string _id;
        private string _adId;
        private string _logId;
        private string _validStart;
        private string _validEnd;
        private string _validMax;
        private string _actionTarget;
        private string _actionType;
        private string _actionAcc;
        private string _mediaData;
        /// <summary>
        /// Beacon URLs from the latest reply. The list is cleared at the start of each request and
        /// filled while parsing.
        /// </summary>
        private List<string> beacons;
        /// <summary>
        /// Filled by DataAccess before it raises NewFileAvailable. The handlers read it afterwards,
        /// and XML parsing needs more than 100 bytes in it.
        /// </summary>
        public Stream returnStream;
        public string returnContentType;
        private string _errorCode;
        private string _errorDescription;
        /// <summary>
        /// Set to true when the image file has been fully written.
        /// </summary>
        private bool _debug = false; // false is default, used to trigger begin/end logging eventlog.putbegin/putend
        private bool _imageOK = false; // set to true when binary image is downloaded from web
        private bool _modifyRM = true; // Request Response Manager be available for applications
        private bool _coppa = false; // true enforces child safe online privacy protection collection and enforcement.
        private bool _formatStrict = false; //when else if AdFormat = img is requested and img is not delivered in the ad (e.g. txt ad is sent
        private string _adImageFileName;
        private string _adImageFileNameSuffix;
        private string _adType = "image";
        private Geolocator trackingGeolocator = null;
        private string geoStatus = "";
        private string _session; // current session identification number
        private int unknownContentTypeCounter = 0;


        
        #endregion variables

        #region Properties

        /// <summary>
        /// Returns or sets the Adspace number assigned to the ad space.
        /// </summary>
        public int Adspace
        {
            get { return _adspace; }
            set { _adspace = value; }
        }

        /// <summary>
        /// Returns or sets the publisher number assigned to the publisher account
        /// </summary>
        public int Pub
        {
            get { return _pub; }
            set { _pub = value; }
        }

        /// <summary>
        /// Returns/sets the Height in pixels of the Ad Space.  If this setting is incorrect ads will not download until the problem is fixed.
        /// </summary>
        public int AdSpaceHeight
        {
            get { return _adSpaceHeight; }
            set { _adSpaceHeight = value; }
        }
        /// <summary>
        /// Returns/sets the Width in pixels of the Ad Space.  If this setting is incorrect ads will not download until the problem is fixed.
        /// </summary>
        public int AdSpaceWidth
        {
            get { return _adSpaceWidth; }
            set { _adSpaceWidth = value; }
        }
        /// <summary>
        /// Returns or sets the user specified interval between attempts to download a new ad.
        /// Must be between 10000 and 240000 milliseconds.
        /// </summary>
        public int AdInterval
        {
            get { return _adInterval; }
            set
            {
                // Accepted range is inclusive, 10000 to 240000 ms. Any other value, such as 5000
                // or 300000, resets the interval to 60000 rather than clamping it.
                if (value >= _minAdInterval && value <= _maxAdInterval)
                {
                    _adInterval = value;
                }
                else
                {
                    _adInterval = 60000;
                }
            }
        }
        /// <summary>
        /// Returns/sets the Boolean value indicating if the end user has enabled/disabled location sharing for this application.  Default is yes, 
        /// user must explicitly state no in order to disable location sharing.  If disabled the application may not execute geotargeted campaigns as needed.
        /// </summary>
        public bool LocationUseOK
        {
            get { return _locationUseOK; }
            set { _locationUseOK = value; }
        }
        /// <summary>
        /// Enabled/Disables Gardelor Logging to the Error Log when no ads are returned from the Gardelor Command Center.  Used for debugging purposes only when access to xml stream is not available.
        /// <para>NOT RECOMMENDED FOR PUBLIC DEPLOYMENT</para>
        /// </summary>
        public bool Debug
        {
            get { return _debug; }
            set { _debug = value; }
        }
        /// <summary>
        /// Returns/sets the AdFormatRequest setting.  Allows the requested ad to be in "img" or "txt" format only.  If FormatStrict  is enabled
        /// then only the requested format will be delivered.  When 
        /// </summary>
        public FormatRequested Format
        {
            get { return _format; }
            set { _format = value; }
        }
        /// <summary>
        /// Enables or disables the use of "Request Response Manager".  Default is Yes (enabled).  When set enables the application to access all 
        /// meta data returned from the Gardelor Command Cneter including log-ids, platform targeting, etc.
        /// </summary>
        public bool ModifyRM
        {
            get { return _modifyRM; }
            set { _modifyRM = value; }
        }
        /// <summary>
        /// Returns/Sets the COPPA indicator for the application.  false means  (default), true indicates coppa enforcement should be applied.
        /// </summary>
        public bool Coppa
        {
            get { return _coppa; }
            set { _coppa = value; }
        }

        /// <summary>
        /// Returns/Sets the setting that enforces the application to only accept the format specified in the Format property.
        /// If FormatStrict = true and the format is not available no ad will be returned. If the property is false, then an different
        /// available format will be returned, therefore it is up to the developer to read the ad.ContentType property to determine what
        /// content is available for display.</para>
        /// </summary>
        public bool FormatStrict
        {
            get { return _formatStrict; }
            set { _formatStrict = value; }
        }

        /// <summary>
        /// Returns/Sets the age of the user for Age Targeted Ad Campaigns.
        /// Property expressed as int to indicate the user age, e.g. 35.
        /// If a value 18 (e.g. decimal) is entered for a user's age, it will be taken as age = 18.
        /// </summary>
        public int Age
        {
            get { return _age; }
            set { _age = value; }
        }

        /// <summary>
        /// Returns/Sets the user gender.
        /// <value>
        /// M for male
        /// F for female
        /// other or any other value for gender is ignored in ad requests.
        /// </value>
        /// </summary>
        public string Gender
        {
            get { return _gender; }
            set
            {
                // Only lowercase "m" or "f" are stored. Anything else, including "M" or null, is
                // ignored and the previous value stays.
                if (value == "m" || value == "f")
                {
                    _gender = value;
                }
            }
        }

        /// <summary>
        /// Returns/Sets the Keywords property for the application.
        /// <remarks>
        /// <para>example: Food</para>
        /// </remarks>
        /// </summary>
        public string Kws
        {
            get { return _kws; }
            set { _kws = value; }
        }

        /// <summary>
        /// Returns/Sets the optional percent encoded URI containing any additional targeting informatino.
        /// </summary>
        public string Qs
        {
            get { return _qs; }
            set { _qs = value; }
        }

        /// <summary>
        /// Returns/Sets the City name of end user for advanced ad targeting by city.
        /// <remarks>
        /// <example>
        /// <para>Exampple: Atlanta</para>
        /// </example>
        /// </remarks>
        /// </summary>
        public string City
        {
            get { return _city; }
            set { _city = value; }
        }

        /// <summary>
        /// Returns/Sets the country value of where end user is located for targeting by country
        /// <remarks>
        /// <example>
        /// <para>Example: United States</para>
        /// </example>
        /// </remarks>
        /// </summary>
        public string Country
        {
            get { return _country; }
            set { _country = value; }
        }

        /// <summary>
        /// Returns/Sets the Country code, 2 character structure
        /// <remarks>
        /// <example>
        /// <para>Example: US</para>
        /// </example>
        /// </remarks>
        /// </summary>
        public string Countrycode
        {
            get { return _countrycode; }
            set { _countrycode = value; }
        }

        /// <summary>
        /// Returns/Sets the State in the US where end user is located.
        /// <remarks>
        /// <example>
        /// <para>
        /// Example:  GA  Georgia
        /// </para>
        /// </example>
        /// </remarks>
        /// </summary>
        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Returns/Sets the Zip for the end user based upon the city, state or zip.
        /// </summary>
        public string Zip
        {
            get { return _zip; }
            set { _zip = value; }
        }

        /// <summary>
        /// Returns/Sets the GPS based upon the get coordinates parameter being true. Often used for Geo-Targeted Ad Campaigns.
        /// <remarks>
        /// <example>
        /// <para>Example:  55.66756%2C12.58779</para>  equals latitude 55.66756, decimal degree, longitude 12.58779, decimal degree separated by %2C for Cell phones or as &gps=55.66756,12.58779 for Desktop browsers.  
        /// format is matched to agent string during ad requests.
        /// </example>
        /// </remarks>
        /// </summary>
        public string Gps
        {
            get { return _gps; }
            set { _gps = value; }
        }

        /// <summary>
        /// Returns/Sets the optional UI string that specifies what to do when the Ad placement is selected by the end user.
        /// Typical values are: phone, sms, market, and http. And format depends upon value of actionType
        /// <example>
        /// source=http, action=target will result in the target being the full http address of the website to visit.
        /// source=phone, action=target will result in the phone client being launched to call the phonenumber.
        /// source=sms, action=target will result in the message client being launched and the "target" containing the posting content
        /// in the message.  If separate text was made availbable, that is what will be posted when the client is opened.
        /// source=market, action=target will result in the marketplace being opened to the target, e.g. app name or page to visit in marketplace.
        /// Other values may be added.</para>
        /// </example>
        /// </summary>
        public string Uri
        {
            get { return _actionTarget; }
            set { _actionTarget = value; }
        }

        /// <summary>
        /// Returns the optional URI string specified by the ad campaign.  If specified, an image is delivered as specified via HTTP
        /// protocol from the given URI.
        /// </summary>
        public string AdImageUri
        {
            get { return _link; }
            set { _link = value; }
        }

        /// <summary>
        /// Returns a string containing the mediadata value, if available within the Ad Campaign.
        /// <example>
        /// Typical value is a HTML string containing script, links, etc that can be used as content within a user initiated action.
        /// This value is typically displayed in a Browsing window or an iframe.
        /// a mediadata value example:  a promotion link or a tab-delimited file of maps to access, iframes, etc.
        /// </example>
        /// </summary>
        public string MediaData
        {
            get { return _mediaData; }
            set { _mediaData = value; }
        }

        /// <summary>
        /// Returns the type of ad able that is to be delivered based upon the user requests.
        /// can be either:
        /// <para>img = image and text returned by Gardelor</para>
        /// <para>txt = text only and a default back color in the colorcode value by default is used.</para>
        /// <para>richmedia = other customized response to media buckets.</para>
        /// </summary>
        public string AdType
        {
            get { return _adType; }
            set { _adType = value; }
        }

        /// <summary>
        /// Returns the advertising text message, if available, for the ad campaign. Only returned when the format requested
        /// is text.
        /// </summary>
        public string AdText
        {
            get { return _adText; }
            set { _adText = value; }
        }

        /// <summary>
        /// returns the Windows Phone7 Bitmap Image object with the ad image contained within the ad when the image format
        /// is requested or returned.
        /// </summary>
        public BitmapImage AdImage
        {
            get { return _adImage; }
            set { _adImage = value; }
        }

        /// <summary>
        /// Returns/Sets the filename used to store/retrieve image during processing
        /// </summary>
        public string AdImageFileName
        {
            get { return _adImageFileName; }
            set { _adImageFileName = value; }

        }

        /// <summary>
        /// Returns the filename used to store/retrieve image.  Uses the "getimage" property to interigate the suffix of type
        /// </summary>
        public string ContentType
        {
            // Holds the file suffix chosen from the HTTP content type: "jpg", "png" or "gif".
            get { return _adImageFileNameSuffix; }

        }

        /// <summary>
        /// Returns the status of the Ad Request as "ok" or "error", default is "ok".  If status is error, the error code and description
        /// will be returned to explain the error.
        /// </summary>
        public string Status
        {
            get { return _status; }
            set { _status = value; }
        }

        /// <summary>
        /// If returned from Gardelor, this value indicates the issue with why no ad was returned.
        /// <example>
        /// Example: ErrorCode = '42' is No_Ad_Available
        /// </example>
        /// <para>Common values are</para>
        /// <para>42 = No ad available</para>
        /// <para>84 = Missing Parameters</para>
        /// <para>101 = User ID is invalid</para>
        /// <para>106 = unknown publisher id</para>
        /// <para>107 = miscellaneous errors</para>
        /// <para>108 = communications failure between the ad server and application</para>
        /// </summary>
        public string ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        /// <summary>
        /// if available, a message detailing why an ad was not returned from the GardelorAd Request.
        /// </summary>
        public string ErrorDescription
        {
            get { return _errorDescription; }
            set { _errorDescription = value; }
        }

        /// <summary>
        /// Boolean value indicating if an Ad Image was succesfully downloaded by the Ad Server (when _imageOK == true) or not (when _imageOK = false)
        /// If false, image is not yet ready for display.
        /// </summary>
        public bool ImageOK
        {
            get { return _imageOK; }
            set { _imageOK = value; }
        }
        /// <summary>
        /// Returns/Sets the Orientation value of the device.  Portrait is true and Landscape is false.
        /// </summary>
        public bool Portrait
        {
            get { return _portrait; }
            set { _portrait = value; }
        }


        #endregion

        #region methods

        /// <summary>
        /// Starts the repeating banner loop. Old image files are removed first, then the timer
        /// fires immediately (due time 0) and afterwards every _adInterval ms.
        /// </summary>
        public async Task GetAd()
        {
            await cleanUpIsoStore();
            // A second call replaces the field without disposing the earlier timer. The timer is
            // started once the field holds it, since a tick that finds the field null does nothing.
            getAdLoop = new Timer(new TimerCallback(adTimer_Tick), new Object(), Timeout.Infinite, _adInterval);
            getAdLoop.Change(0, _adInterval);
        }

        /// <summary>
        /// Sets the medium-rectangle flag before starting the loop. The flag takes precedence over
        /// interstitial when the dimension parameter is chosen.
        /// </summary>
        public async Task GetMedRectAd()
        {
            medrectAd = true;
            await GetAd();
            return;
        }

        /// <summary>
        /// Interstitials make one request with no timer. notifyUser clears the flag afterwards
        /// instead of rescheduling.
        /// </summary>
        public async Task GetInterstitialAd()
        {
            interstitialAd = true;
            await cleanUpIsoStore();
            await getAdFileAsync();
            return;
        }

        /// <summary>
        /// Deletes stored files whose name starts with "adImage" and is longer than it, for example
        /// "adImage3.png". A file named exactly "adImage" is kept. Any error during the sweep is
        /// swallowed, so a failed cleanup never blocks an ad request.
        /// </summary>
        private async Task cleanUpIsoStore()
        {
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            StorageFolder appFolder = await localFolder.CreateFolderAsync(PELBETIX.Infrastructure.Globals.appPath, CreationCollisionOption.OpenIfExists);
            try
            {
                foreach (StorageFile removeFile in (await appFolder.GetFilesAsync()))
                {
                    if (removeFile.Name.Length > adImageFileName.Length)
                    {
                        if (removeFile.Name.Substring(0, adImageFileName.Length) == adImageFileName)
                        {
                            await removeFile.DeleteAsync();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Timer callback, which runs on a thread-pool thread. The timer is paused first, so a slow
        /// request cannot overlap the next tick. notifyUser restarts it once the reply has been
        /// handled. A null timer means the client was disposed, so the tick does nothing.
        /// </summary>
        private void adTimer_Tick(object myState)
        {
            if (getAdLoop != null)
            {
                getAdLoop.Change(Timeout.Infinite, Timeout.Infinite); // turn off Timer
            }
            else
            {
                return;
            }
 
            // Not awaited; the callback returns while the request continues.
            getAdFileAsync();
            return;
        }
        private async Task getAdFileAsync()
        {
            // The position is read only when the user allows location. Cached fixes up to 5
            // minutes old are accepted, and the wait is capped at 10 seconds.
            if (_locationUseOK)
            {
                Geolocator geolocator = new Geolocator();
                geolocator.DesiredAccuracyInMeters = 50;
                try
                {
                    Geoposition position = await geolocator.GetGeopositionAsync(TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(10));
                    Geocoordinate coordinate = position.Coordinate;
                    // Example: 55.66756 and 12.58779 give "55.66756%2C12.58779". The comma is
                    // already percent-encoded for the query string. The numbers are written with a
                    // decimal point whatever the device's culture.
                    _gps = coordinate.Latitude.ToString(CultureInfo.InvariantCulture) + "%2C" + coordinate.Longitude.ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // location access was denied or no position came in time, request continues
                    // without a new position
                }
            }

            // Reply fields are reset before each request, so values from the previous ad cannot
            // leak into this one if the new reply omits them.
            _status = String.Empty;
            _id = String.Empty;
            _adId = String.Empty;
            _adType = String.Empty;
            _logId = String.Empty;
            _validEnd = String.Empty;
            _validMax = String.Empty;
            _validStart = String.Empty;
            _link = String.Empty;
            _actionAcc = String.Empty;
            _actionTarget = String.Empty;
            _actionType = String.Empty;
            _adText = String.Empty;
            _mediaData = String.Empty;
            _errorCode = String.Empty;
            _errorDescription = String.Empty;
            beacons.Clear();


            //initialize StringBuilder with the httpCommand request to GARDELOR server with all contents needed. 
            StringBuilder GardelorURLRequest = new StringBuilder();
            GardelorURLRequest.Append(PELBETIX.Infrastructure.Globals.HttpUrl);
            GardelorURLRequest.Append("?adspace=" + _adspace);
            GardelorURLRequest.Append("&pub=" + _pub);
            GardelorURLRequest.Append("&beacon=true");
            GardelorURLRequest.Append("&client=" + PELBETIX.Infrastructure.Globals.client);
            GardelorURLRequest.Append("&apiver=413");
            // Both "all" and "richmedia" fall through to the else branch and request IMG.
            if (_format == FormatRequested.img)
            {
                GardelorURLRequest.Append("&format=IMG");
            }
            else if (_format == FormatRequested.txt)
            {
                GardelorURLRequest.Append("&format=txt");
            }
            else
            {
                // default to image in SDK version 1.61.  Otherwise might not receive pixels in return and ads
                // may not appear as intended.
                GardelorURLRequest.Append("&format=IMG");
            }
            if (_modifyRM)
            {
                GardelorURLRequest.Append("&modifyrm=true");
            }
            else
            {
                GardelorURLRequest.Append("&modifyrm=false");
            }
            if (_coppa)
            {
                GardelorURLRequest.Append("&coppa=1");
            }
            else
            {
                GardelorURLRequest.Append("&coppa=0");
            }
            if (_formatStrict)
            {
                GardelorURLRequest.Append("&formatstrict=true");
            }
            else
            {
                GardelorURLRequest.Append("&formatstrict=false");
            }
            GardelorURLRequest.Append("&response=XML");
            GardelorURLRequest.Append("&devicemodel=" + PELBETIX.Infrastructure.Globals.DeviceName);
            GardelorURLRequest.Append("&osname=" + PELBETIX.Infrastructure.Globals.OperatingSystem);
            GardelorURLRequest.Append("&devicemake=" + PELBETIX.Infrastructure.Globals.DeviceManufacturer);
            // If reading the advertising id throws, neither wpid nor ownid is sent. An empty or
            // null id falls back to the device id as "ownid".
            try
            {
                if ((Windows.System.UserProfile.AdvertisingManager.AdvertisingId!= null)&&
                    (Windows.System.UserProfile.AdvertisingManager.AdvertisingId != String.Empty))
                {
                    GardelorURLRequest.Append("&wpid=" + Windows.System.UserProfile.AdvertisingManager.AdvertisingId);
                }
                else
                {
                    GardelorURLRequest.Append("&ownid=" + PELBETIX.Infrastructure.Globals.DeviceIDhexString);
                }

            }
            catch (Exception)
            {
                // do nothing, advertising not available.
            }

            // Zero or negative ages are not sent.
            if (_age > 0)
            {
                GardelorURLRequest.Append("&age=" + _age.ToString());
            }
            if (_gender != String.Empty && _gender != null)
            {
                GardelorURLRequest.Append("&gender=" + _gender);
            }
            if (_kws != String.Empty && _kws != null)
            {
                GardelorURLRequest.Append("&kws=" + System.Uri.EscapeDataString(_kws));
            }
            if (_qs != String.Empty && _qs != null)
            {
                GardelorURLRequest.Append("&qs=" + _qs);
            }
            if (_city != String.Empty && _city != null)
            {
                GardelorURLRequest.Append("&city=" + System.Uri.EscapeDataString(_city));
            }
            if (_country != String.Empty && _country != null)
            {
                GardelorURLRequest.Append("&country=" + System.Uri.EscapeDataString(_country));
            }
            if (_countrycode != String.Empty && _countrycode != null)
            {
                GardelorURLRequest.Append("&countrycode=" + System.Uri.EscapeDataString(_countrycode));
            }
            // The GPS value is sent only while location use is allowed, even if it was set
            // earlier.
            if (_gps != String.Empty && _gps != null && _locationUseOK)
            {
                GardelorURLRequest.Append("&gps=" + _gps);
            }
            if (_state != String.Empty && _state != null)
            {
                GardelorURLRequest.Append("&state=" + System.Uri.EscapeDataString(_state));
            }
            if (_zip != String.Empty && _zip != null)
            {
                GardelorURLRequest.Append("&zip=" + System.Uri.EscapeDataString(_zip));
            }
            if (_portrait == true) //true if app in portrait mode, false if landscape
            {
                GardelorURLRequest.Append("&portrait=true");
            }
            else
            {
                GardelorURLRequest.Append("&portrait=false");
            }
            GardelorURLRequest.Append("&session=" + _session);
            GardelorURLRequest.Append("&adcount=1");

            // Dimension: medrect if requested, else full-screen sized by orientation (320x480
            // portrait, 480x320 landscape, strict), else the banner "mma".
            if (medrectAd == true)
            {
                GardelorURLRequest.Append("&dimension=medrect");
            }
            else if (interstitialAd == true)
            {
                if (_portrait == true)
                {
                    GardelorURLRequest.Append("&dimension=full_320x480");
                }
                else
                {
                    GardelorURLRequest.Append("&dimension=full_480x320");
                }
                GardelorURLRequest.Append("&dimensionstrict=true");

            }
            else
            {
                GardelorURLRequest.Append("&dimension=mma");
            }

            // Subscribe to the event handler
            myDataAccess.NewFileAvailable += new DataAccess.OnFileAvailable(DataAccess_NewFileAvailable);
            await myDataAccess.GetFileAsync(GardelorURLRequest.ToString(), this);

            // errorMessage1 is filled by DataAccess when the fetch fails.
            if ( errorMessage1 != "")
            {
                 ErrorLog.PutError("GetAd adImage XML failed", errorMessage1, errorMessage2, errorMessage3, this);                            
            }
            return;
        }

        /// <summary>
        /// Handles the XML reply. Parsing runs under lockXml. Afterwards the result is routed by
        /// status and ad type, and each path ends in notifyUser or an error log entry.
        /// </summary>
        private void DataAccess_NewFileAvailable()
        {
            myDataAccess.NewFileAvailable -= new DataAccess.OnFileAvailable(DataAccess_NewFileAvailable);

            XDocument doc = null;
            lock (lockXml)
            {
                try
                {
                    if (errorMessage1 == "")
                    {
                        // Replies of 100 bytes or less are not parsed. In that case status and
                        // type stay empty, and the code falls through to the "Unknown AdType"
                        // error.
                        if (returnStream != null && returnStream.Length > 100)
                        {
                            doc = XDocument.Load(returnStream, LoadOptions.PreserveWhitespace);
                        }
                    }
                    else
                    {
                        PELBETIX.Infrastructure.ErrorLog.PutError("Error occurred during retrieval of ad XML", errorMessage1, errorMessage2, errorMessage3, this);
                        _status = "error";
                        _errorCode = "108";
                        _errorDescription = "Communications failure retrieving ad: " + errorMessage1;
                    }

                    if (doc != null)
                    {

                        // Elements are matched by local name, so namespaces are ignored. A
                        // repeated element overwrites the earlier value, so with several ads only
                        // the last one's fields survive. Beacons, however, accumulate from all
                        // ads.
                        XElement root = doc.Root;
                        IEnumerable<XElement> results;
                        results = root.Elements();
                        foreach (XElement response in results)
                        {
                            if (response.Name.LocalName == "status")
                            {
                                _status = response.Value;
                            }
                            else if (response.Name.LocalName == "error")
                            {
                                IEnumerable<XElement> errs = response.Elements();
                                foreach (XElement err in errs)
                                {
                                    if (err.Name.LocalName == "code")
                                    {
                                        _errorCode = err.Value;
                                    }
                                    else if (err.Name.LocalName == "desc")
                                    {
                                        _errorDescription = err.Value;
                                    }
                                }
                            }
                            else if (response.Name.LocalName == "user")
                            {
                                IEnumerable<XElement> user = response.Elements();
                                foreach (XElement uid in user)
                                {
                                    if (uid.Name.LocalName == "id")
                                    {
                                        _id = uid.Value;
                                    }
                                }
                            }
                            else if (response.Name.LocalName == "ads")
                            {
                                IEnumerable<XElement> ads = response.Elements();
                                foreach (XElement adsresults in ads)
                                {
                                    if (adsresults.Name.LocalName == "ad")
                                    {
                                        IEnumerable<XAttribute> adAttributes = adsresults.Attributes();
                                        foreach (XAttribute attribute in adAttributes)
                                        {
                                            if (attribute.Name.LocalName == "id")
                                            {
                                                _adId = attribute.Value;
                                            }
                                            else if (attribute.Name.LocalName == "type")
                                            {
                                                _adType = attribute.Value;
                                            }
                                        }
                                        IEnumerable<XElement> adInfo = adsresults.Elements();
                                        foreach (XElement ad in adInfo)
                                        {
                                            if (ad.Name.LocalName == "log-id")
                                            {
                                                _logId = ad.Value;
                                            }
                                            else if (ad.Name.LocalName == "valid")
                                            {
                                                IEnumerable<XAttribute> valid = ad.Attributes();
                                                foreach (XAttribute attr in valid)
                                                {
                                                    if (attr.Name.LocalName == "start")
                                                    {
                                                        _validStart = attr.Value;
                                                    }
                                                    else if (attr.Name.LocalName == "end")
                                                    {
                                                        _validEnd = attr.Value;
                                                    }
                                                    else if (attr.Name.LocalName == "max")
                                                    {
                                                        _validMax = attr.Value;
                                                    }
                                                }
                                            }
                                            else if (ad.Name.LocalName == "mediadata")
                                            {
                                                _mediaData = ad.Value;
                                            }
                                            else if (ad.Name.LocalName == "link")
                                            {
                                                _link = ad.Value;
                                            }
                                            else if (ad.Name.LocalName == "action")
                                            {
                                                IEnumerable<XAttribute> actionInfo = ad.Attributes();
                                                foreach (XAttribute attr in actionInfo)
                                                {
                                                    if (attr.Name.LocalName == "target")
                                                    {
                                                        _actionTarget = attr.Value;
                                                    }
                                                    else if (attr.Name.LocalName == "type")
                                                    {
                                                        _actionType = attr.Value;
                                                    }
                                                    else if (attr.Name.LocalName == "acc")
                                                    {
                                                        _actionAcc = attr.Value;
                                                    }
                                                }
                                            }
                                            else if (ad.Name.LocalName == "adtext")
                                            {
                                                _adText = ad.Value;
                                            }
                                            else if (ad.Name.LocalName == "beacons")
                                            {
                                                IEnumerable<XElement> beaconElements = ad.Elements();
                                                foreach (XElement beaconL in beaconElements)
                                                {
                                                    if (beaconL.Name.LocalName == "beacon")
                                                    {
                                                        beacons.Add(beaconL.Value);
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception e)
                {
                    // When the document did load, its full text replaces the inner exception in
                    // the log, because that text is more useful for diagnosing bad content.
                    string inEx = "";
                    if (e.InnerException != null)
                    {
                        inEx = e.InnerException.ToString();
                    }
                    if (doc != null)
                    {
                        inEx = doc.ToString();
                    }
                    PELBETIX.Infrastructure.ErrorLog.PutError("Parsing Gardelor Response XML has failed", e.Message, inEx, e.StackTrace, this);
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "Invalid XML was retrieved";
                }
            }
            // The status value is compared case-sensitively. Only the exact string "error" takes
            // this path.
            if (_status == "error")
            {
                notifyUser();
                return;
            }
            else
            {
            // Ad type matching is case-sensitive: "IMG", "TXT" and "RICHMEDIA" exactly. An empty
            // type (for example after an unparsed reply) reaches the unknown-type branch.
            if (_adType == "IMG")
            {
                // An IMG ad without a link is logged and reported to the app as error 108.
                if (_link == String.Empty)
                {
                    string inEx = "";
                    if (doc != null)
                    {
                        inEx = doc.ToString();
                    }
                    PELBETIX.Infrastructure.ErrorLog.PutError("no Image url specified in Response XML", "", "", inEx, this);
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "no Image url specified in Response XML";
                    notifyUser();
                }
                else
                {
                   try
                    {
                        // For IMG ads the app is notified with the link in AdImageUri. The image
                        // itself is not fetched here.
                        notifyUser();
                        return;
                    }
catch (Exception e)
                    {
                        PELBETIX.Infrastructure.ErrorLog.PutError("HTTP Get for Ad Image failed", e.Message, e.InnerException.ToString(), e.StackTrace, this);
                 }
                }
            }
            else if (_adType == "TXT" || _adType == "RICHMEDIA")
            {
                notifyUser();
                return;
            }
            else
            {
                // Any other type is reported to the app as error 108, with the reply text logged.
                string inEx = "";
                if (doc != null)
                {
                    inEx = doc.ToString();
                }
                PELBETIX.Infrastructure.ErrorLog.PutError("Unknown AdType: " + _adType, "", "Response Ignored", inEx, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Unknown ad type from Ralvato:" + _adType;
                notifyUser();
                return;
            }


            return;
        }
        }



        /// <summary>
        /// Handles a downloaded image. It saves the bytes to local storage under a new numbered
        /// name, then loads the file into AdImage on the UI thread. It unsubscribes itself first,
        /// so each download is handled once.
        /// </summary>
        private async void myDataAccess_NewAdImageAvailable()
        {
            myDataAccess.NewFileAvailable -= new DataAccess.OnFileAvailable(myDataAccess_NewAdImageAvailable);
            if (errorMessage1 == "")
            {
                try
                {
                    StorageFolder localFolder = ApplicationData.Current.LocalFolder;
                    StorageFolder appFolder = await localFolder.CreateFolderAsync(PELBETIX.Infrastructure.Globals.appPath, CreationCollisionOption.OpenIfExists);

                    _imageOK = false;

                    _adImageFileNameSuffix = "";

                    //assign image type to _adImageFileNameSuffix; PNG, GIF or JPG
                    if (returnContentType.Length > 6 && returnContentType.Substring(0, 7) == "image/j")
                    {
                        _adImageFileNameSuffix = "jpg";
                    }
                    else if (returnContentType.Length > 3 && returnContentType.Substring(0, 4) == "jpeg")
                    {
                        _adImageFileNameSuffix = "jpg";
                    }
                    else if (returnContentType.Length > 8 && returnContentType.Substring(0, 9) == "image/png")
                    {
                        _adImageFileNameSuffix = "png";
                    }
                    else if (returnContentType.Length > 2 && returnContentType.Substring(0, 3) == "png")
                    {
                        _adImageFileNameSuffix = "png";
                    }

                    else if (returnContentType.Length > 2 && returnContentType.Substring(0, 3) == "gif")
                    {
                        _adImageFileNameSuffix = "gif";
                    }
                    else if (returnContentType.Length > 8 && returnContentType.Substring(0, 9) == "image/gif")
                    {
                        _adImageFileNameSuffix = "gif";
                    }
                    else
                    {
                        _adImageFileNameSuffix = "png";
                        unknownContentTypeCounter++;
                        unknownContentType = returnContentType;
                    }
                    // The shared counter makes each download a distinct file, for example
                    // "adImage3.png" followed by "adImage4.gif", so a new image never overwrites
                    // one still being displayed. cleanUpIsoStore removes them later.
                    _adImageFileName = adImageFileName + PELBETIX.Infrastructure.Globals.adImageCount.ToString() + "." + _adImageFileNameSuffix;
                    PELBETIX.Infrastructure.Globals.adImageCount++;

                    BinaryReader br = new BinaryReader(returnStream);
                    StorageFile file = await appFolder.CreateFileAsync(_adImageFileName, CreationCollisionOption.ReplaceExisting);
                    using (Stream output = await file.OpenStreamForWriteAsync())
                    using (BinaryWriter bw = new BinaryWriter(output))
                    {
                        byte[] lineRead;
                        // Copies in 1 KB blocks. ReadBytes returns an empty array only at end of
                        // stream, which ends the loop.
                        lineRead = br.ReadBytes(1024);
                        while (lineRead.Length > 0)
                        {
                            bw.Write(lineRead);
                            lineRead = br.ReadBytes(1024);
                        }
                    }                          
                           //signal image downloaded
                    _imageOK = true;
                   // BitmapImage must be set on the UI thread, so loading is dispatched there. The
                   // call is not awaited.
                   CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, displayReturnedImage);
                }

                catch (Exception e)
                {
                    string inEx = "";
                    if (e.InnerException != null)
                    {
                        inEx = e.InnerException.ToString();
                    }
                    PELBETIX.Infrastructure.ErrorLog.PutError("Saving Ad Image in Local Folder failed", e.Message, inEx, e.StackTrace, this);
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "Saving Ad Image in Local Folder has failed, " + e.Message + " for Content Type: "+returnContentType.ToString();
                    notifyUser();
                }
            }
            else
            {
                // A "NotFound" failure is dropped silently: it is neither logged nor reported to
                // the app.
                if (errorMessage1 != "NotFound")
                {
                    PELBETIX.Infrastructure.ErrorLog.PutError("Error occurred during retrieval of ad Image", errorMessage1, errorMessage2, errorMessage3, this);
                    _status = "error";
                    _errorCode = "108";
                    _errorDescription = "Communications failure retrieving the ad image: " + errorMessage1 + " for Content Type: " + returnContentType.ToString();
                    notifyUser();
                }
            }
            return;
        }


        /// <summary>
        /// Loads the saved file into AdImage. notifyUser runs in the finally block on success or
        /// failure, so the app always hears back and the timer is rescheduled.
        /// </summary>
        async private void processReturnedImage(string myAdImageFilename)
        {
            try
            {
                _returnContentType = returnContentType;
                if (_adImageFileNameSuffix == "gif")
                {
                    // Counts GIF images loaded, exposed through gifImageCount.
                    gifImageCount++;

                }
                StorageFolder fetchFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(PELBETIX.Infrastructure.Globals.appPath, CreationCollisionOption.OpenIfExists);
                StorageFile imageFile = await fetchFolder.GetFileAsync(_adImageFileName);

                using (InMemoryRandomAccessStream randomAccessStream = new InMemoryRandomAccessStream())
                using (var myImage = await imageFile.OpenReadAsync())
                {
                    // The file is first copied into memory. The copy leaves the position at the
                    // end, so Seek(0) is required, or SetSourceAsync would read nothing.
                    await RandomAccessStream.CopyAsync(myImage, randomAccessStream);
                    randomAccessStream.Seek(0);
                    await _adImage.SetSourceAsync(randomAccessStream);
                }
            }
            catch (Exception e)
            {
                string inEx = "";
                if (e.InnerException != null)
                {
                    inEx = e.InnerException.ToString();
                }
                PELBETIX.Infrastructure.ErrorLog.PutError("Assigning stream from Local File to adImage has failed", e.Message, inEx, e.StackTrace, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Getting Ad Image from Local File has failed, " + e.Message;
            }
            finally
            {
                notifyUser();
            }
        }

        /// <summary>
        /// Reports the result to the app. An error goes to GetAdError synchronously. Otherwise
        /// NewAdAvailable is raised on the UI thread. Beacons are then fired in both cases, except
        /// for RICHMEDIA ads.
        /// </summary>
        private void notifyUser()
        {
            try
            {
                if (getAdErrorHandler != null && _status == "error")
                {
                    getAdErrorHandler(new object(), _errorCode, _errorDescription);
                }
                else if (newAdAvailableHandler != null)
                {
                    Object o = new object();
                    EventArgs args = new EventArgs();
                    // The handler is checked again inside the dispatched call, because it may be
                    // removed before the UI thread runs it.
                    CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, new DispatchedHandler(() =>
                    {
                        if (newAdAvailableHandler != null)
                        {
                            newAdAvailableHandler(o, args);
                        }
                    }));
                }

                foreach (string beaconURL in beacons)
                {
                    if (AdType != "RICHMEDIA")
                    {
                      // Each beacon is fired once per reply and not awaited.
                      myDataAccess.GetBeaconAsync(beaconURL, this);
                    }
                }
            }
            catch (Exception e)
            {
                string inEx = "";
                if (e.InnerException != null)
                {
                    inEx = e.InnerException.ToString();
                }
                PELBETIX.Infrastructure.ErrorLog.PutError("Notifying User of new ad has failed", e.Message, inEx, e.StackTrace, this);
                _status = "error";
                _errorCode = "108";
                _errorDescription = "Notifying User of new ad has failed, " + e.Message;
            }
            finally
            {
                // Interstitial requests end here. The flag is cleared and no timer is restarted.
                // Banner and medrect loops are rescheduled with the due time equal to the period,
                // so the next ad comes one full interval later.
                if (interstitialAd == true)
                {
                    interstitialAd = false;
                }
                else if (getAdLoop != null)
                {
                    getAdLoop.Change(_adInterval, _adInterval);
                }
            }
        return;
        }

        #endregion

        /// <summary>
        /// Safe to call more than once for the timer, which is disposed only while non-null.
        /// Globals.Dispose is called every time.
        /// </summary>
        public void Dispose()
        {
            if (getAdLoop != null)
            {
                getAdLoop.Dispose();
                getAdLoop = null;
            }
            PELBETIX.Infrastructure.Globals.Dispose();
        }

        /// <summary>
        /// A parameterless wrapper, so the image load fits the DispatchedHandler signature used by
        /// Dispatcher.RunAsync.
        /// </summary>
        private void displayReturnedImage()
        {
            processReturnedImage(_adImageFileName);
        }

        private Timer getAdLoop = null;
        

        public int gifImageCount = 0;

        /// <summary>
        /// The numeric values match the error code strings the server returns in the reply's
        /// &lt;error&gt;&lt;code&gt; element, for example "42" or "108".
        /// </summary>
        public enum ErrorCodes
        {
            No_Ad_Available = 42,
            Missing_Parameters = 84,
            User_ID_Invalid = 101,
            Unknown_Publisher_Id = 106,
            Various_Errors = 107,
            Communications_Error = 108,

        }

        /// <summary>
        /// Only img and txt map to their own format parameter. The other values request IMG.
        /// </summary>
        public enum FormatRequested
        {
            all,
            img,
            txt,
            richmedia
        }


        private bool interstitialAd = false;
        private bool medrectAd = false;
        private PELBETIX.Infrastructure.DataAccess myDataAccess;


    }
}
