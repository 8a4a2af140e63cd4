/*
 * Drives the ad library end to end through one shared game setup, step by step, against
 * StandInAdServer and the runtime's network, lifecycle, window and hardware-button hooks.
 * AdSdkGame initializes AdManager once and records its trace lines and ad events. Many steps take
 * the log length first and then read only the lines logged after it. ByName runs the steps in name
 * order, so each starts from the state the previous one left, such as a shown banner or the
 * running count of loaded interstitials. Work on library objects goes through Host.Ui or
 * Host.Read, and waits poll with AdSdkGame.Until.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using AdServer;
using MobileAppTracking;
using PELBETIX;
using Valrerex.AdSdk;
using Windows.Networking.Connectivity;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.System;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Shapes;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

/// <summary>Runs a class's tests in the order of their names.</summary>
public class ByName : ITestCaseOrderer
{
    /// <summary>
    /// Ordinal comparison keeps Step01 to Step17 in number order thanks to the two digits. It puts
    /// Step14b after Step14_, since '_' sorts before 'b', and before Step15.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
    {
        return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}

/// <summary>
/// The game's setup, once per process as AdManager allows, for the package com.example.tests on
/// the staging backend: banners Microsoft (no ad unit: fails), Ralvato, AdDuplex (no ad unit:
/// fails); interstitials tried Microsoft (fails), AdDuplex (fails), Ralvato, the order of the
/// startup reply; a Microsoft video. The library's log and events are recorded.
/// </summary>
public class AdSdkGame : TraceListener
{
    /// <summary>
    /// Trace lines can be appended from whichever thread writes them, so every access takes the
    /// lock, and Log hands out a copy.
    /// </summary>
    private readonly List<string> lines = new List<string>();

    /// <summary>
    /// Names of the manager's events as they fire, cumulative over the whole run. Record and Count
    /// both lock on this list.
    /// </summary>
    public readonly List<string> Events = new List<string>();

    /// <summary>The popup's grid that the library puts its banners in.</summary>
    public Grid BannerLayer;

    /// <summary>
    /// Built once by xunit and shared by every step. All configuration happens before Initialize,
    /// since Step02 expects later changes to throw. The constructor then blocks until the startup
    /// reply has been processed, so Step01 already finds the startup request.
    /// </summary>
    public AdSdkGame()
    {
        Host.UseAdServer();
        // Hooked in before Initialize so the library's startup lines are recorded too.
        Trace.Listeners.Add(this);
        Host.Ui(() =>
        {
            var ads = AdManager.Instance;
            ads.OverridePackageName("com.example.tests");
            ads.UseStaging(true);
            // Single fails unless exactly one open popup's child is a Grid; that grid is the layer
            // the tests look for banners in.
            BannerLayer = VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => p.Child).OfType<Grid>().Single();
            ads.AddMicrosoftBannerProvider("ms-app", "", MicrosoftBannerSize._480x80);
            ads.AddRalvatoBannerProvider(1100, 4200, 480, 80);
            ads.AddAdDuplexBannerProvider("dup-app", "", AdDuplexBannerSize.AdDuplexBannerSize_292_60);
            ads.AddRalvatoInterstitialProvider(1100, 4300);
            ads.AddMicrosoftInterstitialProvider("ms-app", "");
            ads.AddAdDuplexInterstitialProvider("dup-app", "");
            ads.AddMicrosoftVideoProvider("ms-app", "video-unit");
            ads.UseMobileAppTracking("advertiser", "conversion-key", false);
            ads.SetLogLevel(LogLevel.Debug);
            ads.InterstitialLoaded += () => Record("InterstitialLoaded");
            ads.InterstitialFinished += () => Record("InterstitialFinished");
            ads.InterstitialFailed += () => Record("InterstitialFailed");
            ads.VideoFinished += () => Record("VideoFinished");
            ads.VideoCancelled += () => Record("VideoCancelled");
            ads.Initialize();
        }).GetAwaiter().GetResult();
        // Up to 20 s for the startup reply; a timeout here fails the fixture and so every step.
        Until(() => Log.Any(l => l.Contains("Processing startup response.")), 20).GetAwaiter().GetResult();
    }

    public string[] Log
    {
        get { lock (lines) { return lines.ToArray(); } }
    }

    public int Count(string eventName)
    {
        lock (Events) { return Events.Count(e => e == eventName); }
    }

    private void Record(string eventName)
    {
        lock (Events) { Events.Add(eventName); }
    }

    /// <summary>
    /// Partial writes are dropped; only whole lines from WriteLine reach the log.
    /// </summary>
    public override void Write(string message)
    {
    }

    /// <summary>
    /// Removes this listener from the process-wide list when xunit disposes the fixture, so later
    /// tracing stops landing here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        Trace.Listeners.Remove(this);
        base.Dispose(disposing);
    }

    public override void WriteLine(string message)
    {
        lock (lines) { lines.Add(message); }
    }

    /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds)
    {
        // Polls every 100 ms. The deadline is checked only after a false reading, so the condition
        // is always read at least once. With seconds = 5 there are about 50 readings before the
        // TimeoutException.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await Host.Read(condition))
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("Not so within " + seconds + " s.");
            }
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// Names the orderer by type and assembly so xunit runs the steps in ByName order.
/// </summary>
[TestCaseOrderer("ByName", "Tests")]
public class AdManagerTests : IClassFixture<AdSdkGame>
{
    private readonly AdSdkGame game;
    /// <summary>
    /// The same singleton the fixture configured and initialized.
    /// </summary>
    private readonly AdManager ads = AdManager.Instance;

    public AdManagerTests(AdSdkGame game)
    {
        this.game = game;
    }

    /// <summary>The layer the banners are put in, over the whole window.</summary>
    private Grid BannerLayer()
    {
        return game.BannerLayer;
    }

    /// <summary>The banner the user sees, or null.</summary>
    private Control Banner()
    {
        // A hidden banner can stay in the layer, so only the first visible Control counts. The
        // result is null when none is visible, as the offline and suspend steps expect.
        return BannerLayer().Children.OfType<Control>().FirstOrDefault(c => c.Visibility == Visibility.Visible);
    }

    /// <summary>Waits for an interstitial on screen, and returns its view.</summary>
    private static async Task<AdViewer> InterstitialOnScreen()
    {
        AdViewer shown = null;
        // The assignment inside the condition keeps the viewer found by the successful reading,
        // since Until returns nothing.
        await AdSdkGame.Until(() => (shown = VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => p.Child).OfType<AdViewer>()
            .FirstOrDefault(v => v.Visibility == Visibility.Visible)) != null, 5);
        return shown;
    }

    private static Task Network(bool on)
    {
        return Host.Ui(() => NetworkInformation.SetConnected(on));
    }

    /// <summary>The ad servers cannot be reached (the proxy points at a closed port).</summary>
    private static void ServersDown()
    {
        // Lasts until Host.UseAdServer is called again, which each caller does in a finally block.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1");
    }

    private string[] LogFrom(int mark)
    {
        // mark is a log length taken before an action, so only lines written since then are
        // returned.
        return game.Log.Skip(mark).ToArray();
    }

    [Fact]
    public void Step01_InitializeAsksForTheAppsSettingsAndMeasuresTheSession()
    {
        var startup = StandInAdServer.Received.Last(r => r.Path == "/api/startup_request");
        Assert.Equal("ads-staging.example:3000", startup.Host);
        // The body is matched by JSON fragments, so field order and other fields do not matter.
        // startCount 1 marks this as the first start.
        foreach (var part in new[] { "\"package_name\":\"com.example.tests\"", "\"platform\":\"wphone\"", "\"startCount\":1", "\"cpu\":\"ARM\"", "\"device\":\"Phone\"" })
        {
            Assert.Contains(part, startup.Body);
        }
        // Assert.Single fails on zero or several sessions, so the session is measured exactly
        // once.
        Assert.Equal("advertiser", Assert.Single(MobileAppTracker.MeasuredSessions).AdvertiserId);
    }

    [Fact]
    public async Task Step02_ConfigurationAfterInitializeIsRefused()
    {
        await Host.Ui(() =>
        {
            // Every call, including a second Initialize, must throw now that Initialize has run.
            Assert.Throws<InvalidOperationException>(() => ads.AddRalvatoBannerProvider(1100, 4201, 480, 80));
            Assert.Throws<InvalidOperationException>(() => ads.UseStaging(true));
            Assert.Throws<InvalidOperationException>(() => ads.Initialize());
        });
    }

    [Fact]
    public async Task Step03_TheStartupReplysSettingsAreReadWithTheDefaultForMissingOrNonIntegerOnes()
    {
        await Host.Ui(() =>
        {
            Assert.Equal(25, ads.GetIntSetting("coins_per_video", 0));
            Assert.Equal("Welcome back, driver!", ads.GetStringSetting("welcome_text", ""));
            // "bad_number" is present but not an integer, so the default 7 comes back, as it does
            // for the missing key.
            Assert.Equal(7, ads.GetIntSetting("bad_number", 7));
            Assert.Equal(3, ads.GetIntSetting("missing", 3));
            Assert.Equal("none", ads.GetStringSetting("missing", "none"));
        });
    }

    [Fact]
    public async Task Step04_TheStartupPromotionCountsAnImpressionAndYesLaunchesItsPage()
    {
        // The promotion in the startup reply. Its impression and click posts must name this guid.
        const string guid = "e7b1d3f5-2a6c-4b8e-9d07-3f5a1c7e9b24";
        var page = await CrossPromotionTests.Shown();
        Assert.Contains("Mountain Rally", await Host.Read(() => page.Html));
        Assert.True(ads.IsCrossPromotionOpen());
        await CrossPromotionTests.Posted("/api/incr_promo_impressions", guid);

        // The page's "yes" answer must launch the store address, close the dialog and post a click
        // to the staging host.
        await Host.Ui(() => page.Notify("yes"));
        Assert.Equal("http://store.example/apps/mountain-rally", Launcher.LaunchedUris.Last().ToString());
        Assert.False(ads.IsCrossPromotionOpen());
        Assert.Equal("ads-staging.example:3000", (await CrossPromotionTests.Posted("/api/incr_promo_clicks", guid)).Host);
    }

    [Fact]
    public async Task Step05_SuspendClosesAPromotionAndBackDismissesItForThisRun()
    {
        // The placement enum is cast because ShowCrosspromotion takes an int.
        await Host.Ui(() => ads.ShowCrosspromotion((int)PromotionPlacement.ON_STARTUP));
        var page = await CrossPromotionTests.Shown();
        Assert.Contains("Moto Trials", await Host.Read(() => page.Html));
        // Suspend closes the open promotion and Resume brings it back. After Back dismisses it,
        // asking again for the same placement shows nothing for the rest of this run.
        await Host.Ui(() => Application.Current.Suspend());
        Assert.False(ads.IsCrossPromotionOpen());

        await Host.Ui(() => Application.Current.Resume());
        Assert.True(ads.IsCrossPromotionOpen());
        Assert.True(await Host.Read(HardwareButtons.PressBack));
        Assert.False(ads.IsCrossPromotionOpen());
        await Host.Ui(() => ads.ShowCrosspromotion((int)PromotionPlacement.ON_STARTUP));
        Assert.False(ads.IsCrossPromotionOpen());
    }

    [Fact]
    public async Task Step06_BannersFollowThePriorityListAndSkipAFailingProvider()
    {
        int mark = game.Log.Length;
        await Host.Ui(() => ads.ShowBanners());

        // Microsoft has no ad unit and fails, so the wait ends on the Ralvato viewer. Exactly two
        // creations must be logged in priority order, and the failed banner leaves no child in the
        // layer.
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);
        var created = LogFrom(mark).Where(l => l.Contains("Created banner")).ToArray();
        Assert.Equal(2, created.Length);
        Assert.EndsWith("Created banner pubcenter.", created[0]);
        Assert.EndsWith("Created banner ralvato.", created[1]);
        Assert.Single(await Host.Read(() => BannerLayer().Children.ToArray()));
    }

    [Fact]
    public async Task Step07_AfterItsIntervalTheShownBannerGetsItsSecondAdBeforeTheNextProvider()
    {
        int mark = game.Log.Length;
        // Counts banner requests for ad space 4200, the Ralvato banner configured in the fixture.
        Func<int> asked = () => StandInAdServer.Received.Count(r => r.Query.Contains("adspace=4200"));
        int before = asked();

        // The 75 s limit covers the shown banner's refresh interval.
        await AdSdkGame.Until(() => LogFrom(mark).Any(l => l.EndsWith("(ralvato) Show. TimesShown: 1")), 75);
        // The manager's refresh asks once; the viewer's own timer does not ask beside it.
        await Task.Delay(1000);
        Assert.Equal(before + 1, asked());
        // The refreshed ad is reported once: one showing, so one impression.
        Assert.DoesNotContain(LogFrom(mark), l => l.EndsWith("(ralvato) Show. TimesShown: 2"));
        // Lines before the refreshed showing must hold no new creation, so the refresh stayed with
        // Ralvato instead of moving to the next provider.
        var untilSecondShow = LogFrom(mark).TakeWhile(l => !l.EndsWith("(ralvato) Show. TimesShown: 1"));
        Assert.DoesNotContain(untilSecondShow, l => l.Contains("Created banner"));
    }

    [Fact]
    public async Task Step08_BannersStopWhileOfflineAndAShowWishMadeOfflineStartsThemOnReturn()
    {
        await Network(false);
        // Going offline removes the visible banner; going online brings a Ralvato banner back.
        Assert.Null(await Host.Read(Banner));
        await Network(true);
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);

        await Host.Ui(() => ads.HideBanners());
        await Network(false);
        // A show asked for while offline must show nothing until the network returns.
        await Host.Ui(() => ads.ShowBanners());
        Assert.Null(await Host.Read(Banner));
        await Network(true);
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);

        // Hidden again while offline, the banners still wait for the network.
        int mark = game.Log.Length;
        await Host.Ui(() => ads.HideBanners());
        await Network(false);
        await Host.Ui(() => { ads.HideBanners(); ads.ShowBanners(); });
        Assert.DoesNotContain(LogFrom(mark), l => l.Contains("Created banner"));
        await Network(true);
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);

        // The network drops before the queued pause runs: the shown banner is paused, then closed.
        mark = game.Log.Length;
        await Host.Ui(() => { ads.HideBanners(); NetworkInformation.SetConnected(false); });
        await AdSdkGame.Until(() => LogFrom(mark).Any(l => l.EndsWith("(ralvato) Close")), 5);
        Assert.Contains(LogFrom(mark), l => l.EndsWith("(ralvato) Pause"));
        await Network(true);
        await Host.Ui(() => ads.ShowBanners());
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);

        // The network drops and returns before the queued resume runs: no other banner is resumed.
        await Host.Ui(() => ads.HideBanners());
        mark = game.Log.Length;
        await Host.Ui(() => { ads.ShowBanners(); NetworkInformation.SetConnected(false); NetworkInformation.SetConnected(true); });
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);
        // No provider of any kind may log a resume after the mark.
        Assert.DoesNotContain(LogFrom(mark), l => l.EndsWith(") Resume"));
    }

    [Fact]
    public async Task Step09_SuspendPausesTheBannerAndResumeShowsItAgain()
    {
        // Step08 left a Ralvato banner on screen; IsType also fails on null.
        var viewer = Assert.IsType<GardelorAdViewer>(await Host.Read(Banner));
        await Host.Ui(() => Application.Current.Suspend());
        await AdSdkGame.Until(() => Banner() == null, 5);

        await Host.Ui(() => Application.Current.Resume());
        // The same viewer instance must come back, not a newly created banner.
        await AdSdkGame.Until(() => Banner() == viewer, 5);
    }

    [Fact]
    public async Task Step10_ResumePostsTheBannerStatisticsOnceAndClearsThem()
    {
        var viewer = Assert.IsType<GardelorAdViewer>(await Host.Read(Banner));
        int mark = game.Log.Length;
        // The tap should count as a click and Back follows it. The test then waits for the next
        // "Banner loaded: ralvato" line before counting stats posts.
        await Host.Ui(() => ((Rectangle)viewer.FindName("rectangleForGestures")).Tap());
        await Host.Ui(() => HardwareButtons.PressBack());
        await AdSdkGame.Until(() => LogFrom(mark).Any(l => l.EndsWith("Banner loaded: ralvato")), 10);
        Func<ReceivedRequest[]> stats = () => StandInAdServer.Received.Where(r => r.Path == "/api/stats").ToArray();
        int posted = stats().Length;

        // One suspend and resume must post exactly one stats request, with one impression and one
        // click for Ralvato.
        await Host.Ui(() => { Application.Current.Suspend(); Application.Current.Resume(); });
        await AdSdkGame.Until(() => stats().Length == posted + 1, 10);
        var sent = stats().Last();
        Assert.Equal("ads-staging.example:3000", sent.Host);
        Assert.Contains("\"impressions\":{\"ralvato\":1}", sent.Body);
        Assert.Contains("\"clicks\":{\"ralvato\":1}", sent.Body);

        await Host.Ui(() => { Application.Current.Suspend(); Application.Current.Resume(); });
        // A second cycle must add no post within a second, which shows the counts were cleared
        // after the first.
        await Task.Delay(1000);
        Assert.Equal(posted + 1, stats().Length);
    }

    [Fact]
    public async Task Step11_TheBannerLayerFollowsTheWindowSize()
    {
        await Host.Ui(() => Window.Current.Resize(800, 480));
        Assert.Equal((800.0, 480.0), await Host.Read(() => (BannerLayer().Width, BannerLayer().Height)));
        // Set back to 480 by 800, so the later steps, which share the window, run in that size.
        await Host.Ui(() => Window.Current.Resize(480, 800));
    }

    [Fact]
    public async Task Step12_WhenEveryBannerFailsTheRotationWaitsThenTriesAgain()
    {
        int mark = game.Log.Length;
        ServersDown();
        try
        {
            // Dropping and restoring the network makes the banners start again, now with the
            // servers unreachable.
            await Network(false);
            await Network(true);
            await AdSdkGame.Until(() => LogFrom(mark).Any(l => l.EndsWith("All banners failed; waiting for a bit.")), 20);
            var created = LogFrom(mark).Where(l => l.Contains("Created banner")).Select(l => l.Split(' ').Last()).ToArray();
            // Each provider is created once, and the first comes round again before the rotation
            // gives up. The last word keeps its trailing period, as in "pubcenter.".
            Assert.Equal(new[] { "pubcenter.", "ralvato.", "adduplex.", "pubcenter." }, created);

            int after = game.Log.Length;
            // For 4 s after giving up, no banner is created and none is visible. Once the server
            // is usable again, a new creation is awaited for up to 70 s.
            await Task.Delay(4000);
            Assert.DoesNotContain(LogFrom(after), l => l.Contains("Created banner"));
            Assert.Null(await Host.Read(Banner));

            Host.UseAdServer();
            await AdSdkGame.Until(() => LogFrom(after).Any(l => l.Contains("Created banner")), 70);
        }
        finally
        {
            // Runs even when an assertion fails, so later steps can still reach the server.
            Host.UseAdServer();
        }
    }

    [Fact]
    public async Task Step13_AnInterstitialLoadsOnceFromTheFirstNetworkWithAnAdAndFinishesWhenClosed()
    {
        int mark = game.Log.Length;
        await Host.Ui(() => ads.LoadInterstitial());
        // The count is cumulative over the run, so 1 means this is the first interstitial loaded.
        await AdSdkGame.Until(() => game.Count("InterstitialLoaded") == 1, 10);
        var failed = LogFrom(mark).Where(l => l.Contains("Interstitial") && l.EndsWith("failed.")).ToArray();
        // Microsoft and then AdDuplex must fail before Ralvato loads, the order given in the
        // fixture's summary.
        Assert.Equal(2, failed.Length);
        Assert.Contains("pubcenterInt", failed[0]);
        Assert.Contains("adduplexInt", failed[1]);

        await Host.Ui(() => ads.ShowInterstitial());
        AdViewer shown = await InterstitialOnScreen();
        // Showing must not load another interstitial.
        Assert.Equal(1, game.Count("InterstitialLoaded"));
        await Host.Ui(() => ((Button)shown.FindName("buttonClose")).Tap());
        await AdSdkGame.Until(() => game.Count("InterstitialFinished") == 1, 5);
    }

    [Fact]
    public async Task Step14_AnInterstitialGivesUpAfterEveryNetworkFailedInARow()
    {
        int mark = game.Log.Length;
        ServersDown();
        try
        {
            await Host.Ui(() => ads.LoadInterstitial());
            await AdSdkGame.Until(() => game.Count("InterstitialFailed") == 1, 20);
        }
        finally
        {
            Host.UseAdServer();
        }
        // [^2] takes the word before "failed.", the network name. The expected order starts at
        // ralvatoInt, the network that loaded in Step13, goes round the list and ends on it again,
        // after which InterstitialFailed fires once.
        var failed = LogFrom(mark).Where(l => l.Contains("Interstitial") && l.EndsWith("failed.")).Select(l => l.Split(' ')[^2]).ToArray();
        Assert.Equal(new[] { "ralvatoInt", "pubcenterInt", "adduplexInt", "ralvatoInt" }, failed);
        // Still the single load from Step13: nothing loaded here.
        Assert.Equal(1, game.Count("InterstitialLoaded"));
    }

    [Fact]
    public async Task Step14b_ASkippedInterstitialMovesTheNextLoadOnEvenBeforeItIsClosed()
    {
        await Host.Ui(() => ads.LoadInterstitial());
        // 2 counts Step13's load plus this one, since Step14 added none.
        await AdSdkGame.Until(() => game.Count("InterstitialLoaded") == 2, 10);
        await Host.Ui(() => ads.ShowInterstitial());

        int mark = game.Log.Length;
        // Skip and a new load happen in one UI callback while the interstitial is still shown. The
        // next load must go ahead anyway, and the log must show pubcenterInt failing on the way to
        // the third load.
        await Host.Ui(() => { ads.SkipAd(AdType.Interstitial); ads.LoadInterstitial(); });
        await AdSdkGame.Until(() => game.Count("InterstitialLoaded") == 3, 10);
        Assert.Contains(LogFrom(mark), l => l.EndsWith("Interstitial pubcenterInt failed."));
        await Host.Ui(() => ads.ShowInterstitial());
        AdViewer shown = await InterstitialOnScreen();
        // Closed so no interstitial stays on screen for the video steps.
        await Host.Ui(() => ((Button)shown.FindName("buttonClose")).Tap());
    }

    [Fact]
    public async Task Step15_LoadAndPlayVideoPlaysTheVideoToItsEnd()
    {
        await Host.Ui(() => ads.LoadAndPlayVideo());
        await AdSdkGame.Until(() => ads.IsDisplayingVideoAds(), 5);
        await AdSdkGame.Until(() => game.Count("VideoFinished") == 1, 10);
        Assert.False(ads.IsDisplayingVideoAds());
    }

    [Fact]
    public async Task Step16_BackCancelsAPlayingVideo()
    {
        await Host.Ui(() => ads.LoadAndPlayVideo());
        await AdSdkGame.Until(() => ads.IsDisplayingVideoAds(), 5);
        // PressBack must report the button as handled, here by the playing video.
        Assert.True(await Host.Read(HardwareButtons.PressBack));
        await AdSdkGame.Until(() => game.Count("VideoCancelled") == 1, 5);
        // VideoFinished stays at 1 from Step15, so the cancelled video did not count as finished.
        Assert.Equal(1, game.Count("VideoFinished"));
    }

    [Fact]
    public async Task Step17_AdFreeTakesTheBannersAwayForGood()
    {
        await Host.Ui(() => ads.ShowBanners());
        await AdSdkGame.Until(() => Banner() is GardelorAdViewer, 10);

        // SetAdFree must empty the layer. A later ShowBanners must add nothing within 4 s.
        await Host.Ui(() => ads.SetAdFree());
        await AdSdkGame.Until(() => BannerLayer().Children.Count == 0, 5);
        await Host.Ui(() => ads.ShowBanners());
        await Task.Delay(4000);
        Assert.Empty(await Host.Read(() => BannerLayer().Children.ToArray()));
    }
}
