/*
 * Runs the GARDELOR ad controls end to end on the UI thread against the ad server that Host routes
 * to through the HTTP proxy, and checks what is shown, which events fire and what each request
 * carries. Most tests build their controls inside Host.Ui and count NewAdAvailable or AdError
 * through a SemaphoreSlim. They then await that count with Host.Within, so a missing event fails
 * by timeout instead of hanging. Requests are checked through StandInAdServer.Received via
 * LastQuery, or through a Host.Reply that answers with a fixed body and records request paths
 * until disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AdServer;
using PELBETIX;
using Windows.Devices.Geolocation;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
using Xunit;

/// <summary>
/// xUnit makes a new instance for each test, so the constructor and Dispose run around every single
/// test.
/// </summary>
public class PelbetixTests : IDisposable
{
    /// <summary>
    /// Each viewer is added to this grid so that it sits in the window's visual tree while it loads
    /// and shows ads.
    /// </summary>
    private readonly Grid page = new Grid();

    public PelbetixTests()
    {
        // Resets the proxy for each test, so a Reply or a failing proxy left by an earlier test
        // cannot reroute this one.
        Host.UseAdServer();
        // Wait blocks the test thread until the dispatcher has actually placed the grid in the
        // window.
        Host.Ui(() => Window.Current.Content = page).Wait();
    }

    public void Dispose()
    {
        Host.Ui(() => Window.Current.Content = null).Wait();
    }

    /// <summary>
    /// The trailing "&amp;" in the prefix keeps adspaces that share leading digits apart: for 31
    /// the prefix "adspace=31&amp;" does not match "adspace=310&amp;…". Last throws if no matching
    /// request was received, which fails the test.
    /// </summary>
    private static string LastQuery(int adspace)
    {
        return StandInAdServer.Received.Last(r => r.Path == "/oapi/reqAd.jsp" && r.Query.StartsWith("adspace=" + adspace + "&")).Query;
    }

    /// <summary>
    /// The test's settings run before the event hook and StartAds, so Adspace, Format or AdInterval
    /// already apply to the first request. Each NewAdAvailable adds one to the semaphore.
    /// </summary>
    private async Task<GardelorAdViewer> StartViewer(SemaphoreSlim ads, Action<GardelorAdViewer> configure)
    {
        GardelorAdViewer viewer = null;
        await Host.Ui(() =>
        {
            viewer = new GardelorAdViewer { Pub = 1 };
            configure(viewer);
            viewer.NewAdAvailable += (s, e) => ads.Release();
            page.Children.Add(viewer);
            viewer.StartAds();
        });
        return viewer;
    }

    [Fact]
    public async Task BannerShowsAnImageAdAndTheNextOneAfterAdInterval()
    {
        // Starts at zero, so each WaitAsync completes only after one more ad has been announced.
        var ads = new SemaphoreSlim(0);
        var viewer = await StartViewer(ads, v => { v.Adspace = 301; v.AdInterval = 10000; });

        await Host.Within(ads.WaitAsync());
        var webView = (WebView)viewer.FindName("webView");
        Assert.Equal(Visibility.Visible, await Host.Read(() => webView.Visibility));
        // The image tag must carry this adspace and the mma dimension that a plain banner asks
        // for.
        Assert.Contains("<img src='http://adserver.example/images/301-mma.png", await Host.Read(() => webView.Html));

        // AdInterval is 10000 ms, so the next ad is due about 10 s after the first one; the 20 s
        // limit leaves margin for that.
        await Host.Within(ads.WaitAsync(), 20);
        await Host.Ui(() => viewer.StopAds());
    }

    [Fact]
    public async Task TextFormatShowsTheAdText()
    {
        var ads = new SemaphoreSlim(0);
        var viewer = await StartViewer(ads, v => { v.Adspace = 302; v.Format = GardelorAd.FormatRequested.txt; });

        await Host.Within(ads.WaitAsync());
        await Host.Ui(() =>
        {
            // The pattern allows any ad number but requires the adspace and the banner dimension
            // (mma).
            Assert.Matches("^Text ad \\d+ for adspace 302 \\(mma\\)$", ((TextBlock)viewer.FindName("textBlockText")).Text);
            Assert.Equal(Visibility.Visible, ((Grid)viewer.FindName("textPanel")).Visibility);
            Assert.Equal(Visibility.Collapsed, ((WebView)viewer.FindName("webView")).Visibility);
            viewer.StopAds();
        });
    }

    [Fact]
    public async Task TapOpensTheAdvertisersPageAndBackClosesItAndResumesAds()
    {
        var ads = new SemaphoreSlim(0);
        int clicks = 0;
        var viewer = await StartViewer(ads, v => { v.Adspace = 303; v.AdClick += (s, e) => clicks++; });
        await Host.Within(ads.WaitAsync());

        // The tap and the checks run in separate dispatcher calls, and the checks come only after
        // the tap has been handled.
        await Host.Ui(() => ((Rectangle)viewer.FindName("rectangleForGestures")).Tap());
        await Host.Ui(() =>
        {
            Assert.Equal(1, clicks);
            Assert.True(viewer.adClickPopup.IsOpen);
            var clickPage = (WebView)((AdViewer)viewer.adClickPopup.Child).FindName("webView");
            // The click page is opened in a second AdViewer held by adClickPopup, and it loads the
            // ad's click URL for adspace 303.
            Assert.Equal("http://adserver.example/click/303?dimension=mma", clickPage.Source.ToString());

            // Back must report itself handled and must close the click popup.
            Assert.True(HardwareButtons.PressBack());
            Assert.False(viewer.adClickPopup.IsOpen);
        });

        // Ads must resume after the popup closes: a further NewAdAvailable has to arrive.
        await Host.Within(ads.WaitAsync());
        await Host.Ui(() => viewer.StopAds());
    }

    [Fact]
    public async Task HidingTheWindowStopsAdsAndShowingItStartsThemAgain()
    {
        var ads = new SemaphoreSlim(0);
        var viewer = await StartViewer(ads, v => v.Adspace = 315);
        GardelorAdViewer idle = null;
        // This viewer is placed on the page but never started, so window visibility changes must
        // not start it.
        await Host.Ui(() => page.Children.Add(idle = new GardelorAdViewer { Pub = 1, Adspace = 316 }));
        await Host.Within(ads.WaitAsync());

        // Hiding the window must stop the started viewer's ads.
        await Host.Ui(() => Window.Current.SetVisible(false));
        Assert.Equal("stopped", viewer.Status);
        await Host.Ui(() => Window.Current.SetVisible(true));
        Assert.Equal("started", viewer.Status);
        // A viewer the app never started stays idle.
        Assert.NotEqual("started", idle.Status);
        await Host.Within(ads.WaitAsync());
        await Host.Ui(() => viewer.StopAds());
    }

    [Fact]
    public async Task MediumRectangleAsksForMedrect()
    {
        var ads = new SemaphoreSlim(0);
        GardelorAdViewer_300x250 viewer = null;
        await Host.Ui(() =>
        {
            viewer = new GardelorAdViewer_300x250 { Pub = 1, Adspace = 304 };
            viewer.NewAdAvailable += (s, e) => ads.Release();
            page.Children.Add(viewer);
            viewer.StartAds();
        });

        await Host.Within(ads.WaitAsync());
        Assert.Contains("&dimension=medrect", LastQuery(304));
        Assert.Contains("304-medrect.png", await Host.Read(() => ((WebView)viewer.FindName("webView")).Html));

        // One ad is one NewAdAvailable, an image ad as well as a text ad.
        await Task.Delay(500);
        Assert.Equal(0, ads.CurrentCount);
        // The format is changed between StopAds and StartAds, so the next request asks for a text
        // ad.
        await Host.Ui(() => { viewer.StopAds(); viewer.Format = GardelorAd.FormatRequested.txt; viewer.StartAds(); });
        await Host.Within(ads.WaitAsync());
        await Task.Delay(500);
        Assert.Equal(0, ads.CurrentCount);
        await Host.Ui(() => viewer.StopAds());
    }

    [Fact]
    public async Task UnknownPublisherGivesAdErrorAndShowErrorsShowsIt()
    {
        var errors = new SemaphoreSlim(0);
        string code = null;
        var viewer = await StartViewer(new SemaphoreSlim(0), v =>
        {
            v.Pub = 0;
            v.Adspace = 305;
            v.ShowErrors = true;
            // The handler stores the code before it releases the semaphore, so the code is set
            // once the wait returns.
            v.AdError += (s, c, d) => { code = c; errors.Release(); };
        });

        await Host.Within(errors.WaitAsync());
        Assert.Equal("106", code);
        await Host.Ui(() =>
        {
            // With ShowErrors on, the error code and its description appear in the text block on
            // two lines.
            Assert.Equal("Error Code: 106" + Environment.NewLine + "Unknown publisher id: 0", ((TextBlock)viewer.FindName("textBlockText")).Text);
            viewer.StopAds();
        });
    }

    /// <summary>
    /// A successful reply holding one RICHMEDIA ad with escaped markup and a single beacon under
    /// /beacon.
    /// </summary>
    private const string RichMedia = "<?xml version=\"1.0\"?><response><status>success</status><ads><ad id=\"9\" type=\"RICHMEDIA\"><mediadata>&lt;div/&gt;</mediadata><beacons><beacon>http://adserver.example/beacon/9</beacon></beacons></ad></ads></response>";

    [Fact]
    public async Task RichMediaIsNotShownNorAnnouncedButAskedForAgainAndFiresNoBeacons()
    {
        // While this is in scope, every request goes to a server that answers with the rich-media
        // body; leaving the scope routes requests back to the ad server.
        using (var reply = new Host.Reply(RichMedia))
        {
            // The viewer asks again at once, or, when the reply's own reschedule comes after that,
            // one AdInterval later.
            var announced = new SemaphoreSlim(0);
            var viewer = await StartViewer(announced, v => { v.Adspace = 306; v.AdInterval = 10000; });
            // 15 s covers a retry one AdInterval (10 s) later, plus margin.
            var deadline = DateTime.Now.AddSeconds(15);
            // Polls until a second ad request arrives or the deadline passes.
            while (reply.Paths.Count(p => p == "/oapi/reqAd.jsp") < 2 && DateTime.Now < deadline)
            {
                await Task.Delay(100);
            }
            await Host.Ui(() => viewer.StopAds());
            // Gives any request or beacon already in flight time to arrive before the counts are
            // checked.
            await Task.Delay(500);

            // The loop may have ended at the deadline, so the count is checked again here.
            Assert.True(reply.Paths.Count(p => p == "/oapi/reqAd.jsp") >= 2);
            Assert.DoesNotContain(reply.Paths, p => p.StartsWith("/beacon"));
            Assert.Equal(0, announced.CurrentCount);
            Assert.Equal(Visibility.Visible, await Host.Read(() => ((WebView)viewer.FindName("webView")).Visibility));
            // The WebView must stay empty: the rich-media markup is never loaded into it.
            Assert.Null(await Host.Read(() => ((WebView)viewer.FindName("webView")).Html));
        }
    }

    /// <summary>
    /// Returns only after NewAdAvailable has fired, so the popup and its ad are ready when the
    /// caller uses them.
    /// </summary>
    private static async Task<GardelorInterstitialAd> LoadInterstitial(int adspace, GardelorAd.FormatRequested format)
    {
        var loaded = new SemaphoreSlim(0);
        GardelorInterstitialAd interstitial = null;
        await Host.Ui(() =>
        {
            interstitial = new GardelorInterstitialAd { Pub = 1, Adspace = adspace, Format = format };
            interstitial.NewAdAvailable += (s, e) => loaded.Release();
            interstitial.LoadInterstitial();
        });
        await Host.Within(loaded.WaitAsync());
        return interstitial;
    }

    [Fact]
    public async Task InterstitialImageShowsAndItsClickThroughClosesItOnBack()
    {
        var interstitial = await LoadInterstitial(307, GardelorAd.FormatRequested.img);
        int clicks = 0, closed = 0;
        await Host.Ui(() =>
        {
            interstitial.AdClick += (s, e) => clicks++;
            interstitial.AdClosed += (s, e) => closed++;
            var viewer = (AdViewer)interstitial.interstitialAdPopup.Child;
            Assert.True(interstitial.interstitialAdPopup.IsOpen);
            // The popup opens on load, but its viewer stays collapsed until ShowInterstitial.
            Assert.Equal(Visibility.Collapsed, viewer.Visibility);

            interstitial.ShowInterstitial();
            Assert.Equal(Visibility.Visible, viewer.Visibility);
            var image = (Image)viewer.FindName("imageAdImage");
            // An interstitial in portrait asks for the full_320x480 dimension, which shows up in
            // the image path.
            Assert.Equal("http://adserver.example/images/307-full_320x480.png", ((BitmapImage)image.Source).UriSource.ToString());
            // Tapping the image must raise AdClick and open the click page for the same adspace
            // and dimension.
            image.Tap();
            Assert.Equal(1, clicks);
            Assert.Equal("http://adserver.example/click/307?dimension=full_320x480", ((WebView)((AdViewer)interstitial.adClickPopup.Child).FindName("webView")).Source.ToString());
        });
        await Host.Ui(() =>
        {
            // Opening the click page must have closed the interstitial popup.
            Assert.False(interstitial.interstitialAdPopup.IsOpen);
            Assert.True(HardwareButtons.PressBack());
            Assert.False(interstitial.adClickPopup.IsOpen);
            // AdClosed fires once, after Back closes the click page.
            Assert.Equal(1, closed);
        });
    }

    [Fact]
    public async Task InterstitialTextShowsTheTextAndCloseEndsIt()
    {
        var interstitial = await LoadInterstitial(308, GardelorAd.FormatRequested.txt);
        int closed = 0;
        await Host.Ui(() =>
        {
            interstitial.AdClosed += (s, e) => closed++;
            interstitial.ShowInterstitial();
            var viewer = (AdViewer)interstitial.interstitialAdPopup.Child;
            // Text interstitials use textBlockMessage, not the banner's textBlockText.
            Assert.Matches("^Text ad \\d+ for adspace 308 \\(full_320x480\\)$", ((TextBlock)viewer.FindName("textBlockMessage")).Text);

            ((Button)viewer.FindName("buttonClose")).Tap();
            // The close button must raise AdClosed once and close the popup.
            Assert.Equal(1, closed);
            Assert.False(interstitial.interstitialAdPopup.IsOpen);
        });
    }

    [Fact]
    public async Task InterstitialLoadedAgainWhileAskingIsAnnouncedOnce()
    {
        var loaded = new SemaphoreSlim(0);
        GardelorInterstitialAd interstitial = null;
        await Host.Ui(() =>
        {
            interstitial = new GardelorInterstitialAd { Pub = 1, Adspace = 317 };
            interstitial.NewAdAvailable += (s, e) => loaded.Release();
            interstitial.LoadInterstitial();
            // Both loads run in one dispatcher call, so the second one starts while the first
            // request is still pending.
            interstitial.LoadInterstitial();
        });

        await Host.Within(loaded.WaitAsync());
        await Task.Delay(500);
        Assert.Equal(0, loaded.CurrentCount);
        // Adspace 317 is used by no other test, so exactly one request means the second load sent
        // nothing.
        Assert.Single(StandInAdServer.Received, r => r.Query.StartsWith("adspace=317&"));
        await Host.Ui(() => interstitial.CloseInterstitial());
    }

    [Fact]
    public async Task InterstitialRichMediaIsAskedForAgainAndNotAnnounced()
    {
        var loaded = new SemaphoreSlim(0);
        GardelorInterstitialAd interstitial = null;
        using (var reply = new Host.Reply(RichMedia))
        {
            await Host.Ui(() =>
            {
                interstitial = new GardelorInterstitialAd { Pub = 1, Adspace = 318 };
                interstitial.NewAdAvailable += (s, e) => loaded.Release();
                interstitial.LoadInterstitial();
            });
            // Rich media must lead the interstitial to ask again; the test waits until the reply
            // server has had at least three requests.
            await AdSdkGame.Until(() => reply.Paths.Count >= 3, 10);
            // Disposed while the reply server is still up, so no retry reaches the ad server after
            // the using block ends.
            await Host.Ui(() => interstitial.Dispose());
        }
        await Task.Delay(500);
        // No rich-media reply may ever be announced.
        Assert.Equal(0, loaded.CurrentCount);
    }

    [Fact]
    public async Task InterstitialErrorIsReportedAndOpensNothing()
    {
        var errors = new SemaphoreSlim(0);
        string code = null;
        GardelorInterstitialAd interstitial = null;
        await Host.Ui(() =>
        {
            // Pub 0 is the unknown publisher, and the ad server answers it with error 106.
            interstitial = new GardelorInterstitialAd { Pub = 0, Adspace = 309 };
            interstitial.AdError += (s, c, d) => { code = c; errors.Release(); };
            interstitial.NewAdAvailable += (s, e) => { };
            interstitial.LoadInterstitial();
        });

        await Host.Within(errors.WaitAsync());
        Assert.Equal("106", code);
        // An error must leave the interstitial popup closed.
        Assert.False(await Host.Read(() => interstitial.interstitialAdPopup.IsOpen));
    }

    [Fact]
    public async Task RequestCarriesTheTargetingAndTheFlagsAsSet()
    {
        var ad = new GardelorAd
        {
            Pub = 1, Adspace = 310, Age = 35, Gender = "f", Kws = "food", Qs = "a%3Db", City = "Atlanta", Country = "US",
            Countrycode = "US", State = "GA", Zip = "30301", Coppa = true, FormatStrict = true, ModifyRM = false,
            Format = GardelorAd.FormatRequested.txt, Portrait = false
        };

        // GetInterstitialAd is awaited on the test thread, with no view involved.
        await ad.GetInterstitialAd();
        string query = LastQuery(310);
        // Coppa true must be sent as coppa=1, and Portrait false must ask for full_480x320 with
        // dimensionstrict=true.
        foreach (var part in new[] { "&format=txt", "&modifyrm=false", "&coppa=1", "&formatstrict=true", "&age=35", "&gender=f", "&kws=food",
            "&qs=a%3Db", "&city=Atlanta", "&country=US", "&countrycode=US", "&state=GA", "&zip=30301", "&portrait=false",
            "&dimension=full_480x320&dimensionstrict=true" })
        {
            Assert.Contains(part, query);
        }

        ad.FormatStrict = false;
        ad.Format = GardelorAd.FormatRequested.all;
        ad.Portrait = true;
        await ad.GetInterstitialAd();
        query = LastQuery(310);
        Assert.Contains("&formatstrict=false", query);
        // Format all is sent as format=IMG, and Portrait true switches the dimension to
        // full_320x480.
        Assert.Contains("&format=IMG", query);
        Assert.Contains("&dimension=full_320x480", query);
    }

    [Fact]
    public async Task GpsIsSentOnlyWhileLocationUseIsAllowed()
    {
        Geolocator.SetPosition(55.66756, 12.58779);
        var ad = new GardelorAd { Pub = 1, Adspace = 311 };

        await ad.GetInterstitialAd();
        // The position is sent as latitude and longitude joined by an encoded comma (%2C).
        Assert.Contains("&gps=55.66756%2C12.58779", LastQuery(311));

        // Turning LocationUseOK off must drop the gps parameter from the next request on the same
        // ad.
        ad.LocationUseOK = false;
        await ad.GetInterstitialAd();
        Assert.DoesNotContain("&gps=", LastQuery(311));

        // No fix in time: the ad is still asked for, without a position.
        Geolocator.SetNoFix(true);
        // The finally block restores the fix, so later tests get a position again.
        try
        {
            // A separate adspace makes LastQuery return only the request made without a fix.
            var noFix = new GardelorAd { Pub = 1, Adspace = 319 };
            await noFix.GetInterstitialAd();
            Assert.Equal("success", noFix.Status);
            Assert.DoesNotContain("&gps=", LastQuery(319));
        }
        finally
        {
            Geolocator.SetNoFix(false);
        }
    }

    [Fact]
    public async Task ImageAndTextRepliesFillTheAdAndFireTheirBeacons()
    {
        // The beacon count is shared by all tests, so only the increase from this starting value
        // is checked.
        int beacons = StandInAdServer.BeaconHits;
        var ad = new GardelorAd { Pub = 1, Adspace = 312 };

        await ad.GetInterstitialAd();
        Assert.Equal("success", ad.Status);
        Assert.Equal("IMG", ad.AdType);
        Assert.Equal("http://adserver.example/images/312-full_320x480.png", ad.AdImageUri);
        Assert.Equal("http://adserver.example/click/312?dimension=full_320x480", ad.Uri);

        ad.Format = GardelorAd.FormatRequested.txt;
        await ad.GetInterstitialAd();
        Assert.Equal("TXT", ad.AdType);
        Assert.Matches("^Text ad \\d+ for adspace 312 \\(full_320x480\\)$", ad.AdText);

        // Beacons can arrive after GetInterstitialAd returns, so this polls for up to 10 s.
        var deadline = DateTime.Now.AddSeconds(10);
        while (StandInAdServer.BeaconHits < beacons + 4 && DateTime.Now < deadline)
        {
            await Task.Delay(100);
        }
        // The two ads together must hit exactly four beacons; any extra hit fails the test.
        Assert.Equal(beacons + 4, StandInAdServer.BeaconHits);
    }

    [Theory]
    [InlineData("<?xml version=\"1.0\"?><response><status>success</status><ads><ad id=\"1\" type=\"VIDEO\"><log-id>1</log-id></ad></ads></response>", "Unknown ad type from Ralvato:VIDEO")]
    [InlineData("<response><status>success</status></response>", "Unknown ad type from Ralvato:")]
    [InlineData("<?xml version=\"1.0\"?><response><status>success</status><ads><ad id=\"2\" type=\"IMG\"><log-id>2</log-id></ad></ads></response>", "no Image url specified in Response XML")]
    public async Task RepliesOfUnknownTypeTooShortToParseOrAnImageWithoutLinkGive108(string body, string description)
    {
        // The Reply object is used only to reroute requests, so no variable is kept for it.
        using (new Host.Reply(body))
        {
            string code = null, said = null;
            var ad = new GardelorAd { Pub = 1, Adspace = 313 };
            ad.GetAdError += (s, c, d) => { code = c; said = d; };

            await ad.GetInterstitialAd();
            // Each of the three bodies must give code 108, each with its own description.
            Assert.Equal("108", code);
            Assert.Equal(description, said);
        }
    }

    [Fact]
    public async Task ACommunicationFailureGives108AndIsLoggedWhenDebugging()
    {
        var log = new StringWriter();
        var listener = new TextWriterTraceListener(log);
        Trace.Listeners.Add(listener);
        // Points the proxy at port 1 on loopback, so the request fails to connect.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1");
        try
        {
            string code = null, said = null;
            // Debug on makes the failure go to Trace, and Pub 7 is looked for in that output.
            var ad = new GardelorAd { Pub = 7, Adspace = 314, Debug = true };
            ad.GetAdError += (s, c, d) => { code = c; said = d; };

            await ad.GetInterstitialAd();
            Assert.Equal("108", code);
            Assert.Equal("Communications failure retrieving ad: Exception during communications", said);
            // Flushes the listener so the writer holds everything traced so far.
            listener.Flush();
            Assert.Contains("GARDELOR Error", log.ToString());
            Assert.Contains("Pub:7", log.ToString());
        }
        finally
        {
            // Removes the listener and restores the ad server, so later tests neither log here nor
            // fail to connect.
            Trace.Listeners.Remove(listener);
            Host.UseAdServer();
        }
    }

    [Theory]
    [InlineData(10000, 10000)]
    [InlineData(9999, 60000)]
    [InlineData(240001, 60000)]
    public void AdIntervalKeepsValuesInItsRangeAndOtherwiseFallsBackTo60000(int value, int expected)
    {
        var ad = new GardelorAd();
        ad.AdInterval = value;
        Assert.Equal(expected, ad.AdInterval);
    }
}
