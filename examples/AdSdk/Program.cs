// Plays the game's part for the Valrerex AdSdk, on the UI thread as a game does: it configures the
// ad networks, initializes the library and asks for banners, an interstitial and a video, against
// the ad server that http_proxy points at; it reads the server's settings and answers the startup
// promotion; then the phone's part: the network goes off and on, the app is suspended and resumed.
// It prints what the user would see, the events, the log and what the backend received.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PELBETIX;
using Valrerex.AdSdk;
using Windows.ApplicationModel.Core;
using Windows.Networking.Connectivity;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

/// <summary>Prints the library's log; Next waits for a line that contains the given text.</summary>
class ConsoleLog : TraceListener
{
    /// <summary>
    /// Pending waits, shared between callers of Next and whichever thread writes the log, hence the
    /// lock.
    /// </summary>
    private static readonly List<(string Text, TaskCompletionSource Seen)> waits = new List<(string, TaskCompletionSource)>();

    public static Task Next(string text)
    {
        // Continuations run asynchronously, so code awaiting the task does not run inside
        // WriteLine while the lock is held.
        var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (waits)
        {
            // Only lines written after registration count, so callers register before starting the
            // action that logs.
            waits.Add((text, seen));
        }
        return seen.Task;
    }

    public override void Write(string message)
    {
        // Partial writes are only printed; only WriteLine releases waits.
        Console.Write(message);
    }

    public override void WriteLine(string message)
    {
        Console.WriteLine("  log: " + message);
        lock (waits)
        {
            // Matches are copied first because removing from the list while enumerating it would
            // throw. One line releases every wait whose text it contains.
            foreach (var wait in waits.Where(w => message.Contains(w.Text)).ToList())
            {
                waits.Remove(wait);
                wait.Seen.SetResult();
            }
        }
    }
}

static class Program
{
    static readonly CoreDispatcher Dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;
    static Grid bannerLayer;

    /// <summary>
    /// Shorthand for the library's single AdManager instance.
    /// </summary>
    static AdManager Ads
    {
        get { return AdManager.Instance; }
    }

    static Task Ui(DispatchedHandler work)
    {
        return Dispatcher.RunAsync(CoreDispatcherPriority.Normal, work);
    }

    /// <summary>The banner the user sees at the bottom of the window, or "none".</summary>
    static async Task<string> Banner()
    {
        string shown = "none";
        await Ui(() =>
        {
            // The first visible Control in the banner layer, printed as the first segment of its
            // namespace, its type name and its width and height.
            var banner = bannerLayer.Children.OfType<Control>().FirstOrDefault(c => c.Visibility == Visibility.Visible);
            if (banner != null)
            {
                shown = banner.GetType().Namespace.Split('.')[0] + " " + banner.GetType().Name + " " + banner.Width + "x" + banner.Height;
            }
        });
        return shown;
    }

    /// <summary>The page of the cross-promotion dialog on screen, or null.</summary>
    static WebView PromotionPage()
    {
        // Looks through the open popups for a Grid holding a user control with an element named
        // mWebView. It must be called on the UI thread.
        return VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => p.Child).OfType<Grid>()
            .SelectMany(g => g.Children.OfType<UserControl>()).Select(d => d.FindName("mWebView")).OfType<WebView>().FirstOrDefault();
    }

    static void Say(string text)
    {
        Console.WriteLine("== " + text);
    }

    static async Task Main()
    {
        // Added first so that log lines from Initialize are printed and matched.
        Trace.Listeners.Add(new ConsoleLog());
        var interstitialLoaded = new TaskCompletionSource();
        var interstitialFinished = new TaskCompletionSource();
        var videoFinished = new TaskCompletionSource();
        // Registered before Initialize so the startup line cannot pass unseen.
        var startupReply = ConsoleLog.Next("Processing startup response.");

        await Ui(() =>
        {
            Ads.OverridePackageName("com.example.hillclimb");
            // The library puts its banners in a layer over the window: the popup it opened.
            bannerLayer = VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => p.Child).OfType<Grid>().Single();
            // Providers are all added before Initialize; the attempt near the end shows that
            // adding one afterwards throws.
            Ads.AddMicrosoftBannerProvider("ms-app", "", MicrosoftBannerSize._480x80);
            Ads.AddAdDuplexBannerProvider("adduplex-app", "banner-unit", AdDuplexBannerSize.AdDuplexBannerSize_292_60);
            Ads.AddRalvatoBannerProvider(1100, 4200, 480, 80);
            Ads.AddRalvatoInterstitialProvider(1100, 4300);
            Ads.AddMicrosoftInterstitialProvider("ms-app", "interstitial-unit");
            Ads.AddAdDuplexInterstitialProvider("adduplex-app", "interstitial-unit");
            Ads.AddMicrosoftVideoProvider("ms-app", "video-unit");
            Ads.SetLogLevel(LogLevel.Debug);

            Ads.InterstitialLoaded += () =>
            {
                Say("InterstitialLoaded; the game shows it");
                // Shown straight from the event, as a game would do.
                Ads.ShowInterstitial();
                interstitialLoaded.TrySetResult();
            };
            Ads.InterstitialFinished += () => { Say("InterstitialFinished"); interstitialFinished.TrySetResult(); };
            Ads.InterstitialFailed += () => Say("InterstitialFailed");
            Ads.VideoLoaded += () => Say("VideoLoaded");
            Ads.VideoFinished += () => { Say("VideoFinished"); videoFinished.TrySetResult(); };
            Ads.VideoCancelled += () => Say("VideoCancelled");
            Ads.VideoFailed += () => Say("VideoFailed");

            Say("Initialize");
            Ads.Initialize();
        });
        // Settings and the promotion are read only after the startup reply has been processed.
        await startupReply;

        await Ui(() =>
        {
            // The second argument is the value returned when the server sent no such setting.
            Say("Setting coins_per_video, by GetIntSetting: " + Ads.GetIntSetting("coins_per_video", 0));
            Say("Setting welcome_text, by GetStringSetting: " + Ads.GetStringSetting("welcome_text", ""));
            Say("Cross-promotion open: " + Ads.IsCrossPromotionOpen() + ", showing " + PromotionPage().Html);
            Say("The user answers Yes");
            // Stands in for the promotion page's script telling the app that the user answered
            // yes.
            PromotionPage().Notify("yes");
        });
        // A separate pass so the effects of the answer have run before the launched address is
        // read.
        await Ui(() => Say("Launched: " + Launcher.LaunchedUris.Last() + "; cross-promotion open: " + Ads.IsCrossPromotionOpen()));

        Say("ShowBanners");
        // Registered again before each action whose banner load is awaited.
        var bannerLoaded = ConsoleLog.Next("Banner loaded:");
        await Ui(() => Ads.ShowBanners());
        await bannerLoaded;
        Say("Banner on screen: " + await Banner());

        Say("LoadInterstitial");
        await Ui(() => Ads.LoadInterstitial());
        await interstitialLoaded.Task;
        await Ui(() =>
        {
            // Single requires exactly one visible AdViewer among the open popups.
            var shown = VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => p.Child).OfType<AdViewer>().Single(v => v.Visibility == Visibility.Visible);
            Say("Interstitial on screen: " + ((BitmapImage)((Image)shown.FindName("imageAdImage")).Source).UriSource + "; the user taps its close button");
            ((Button)shown.FindName("buttonClose")).Tap();
        });
        await interstitialFinished.Task;

        Say("LoadAndPlayVideo");
        await Ui(() => Ads.LoadAndPlayVideo());
        await Ui(() => Say("Video playing: " + Ads.IsDisplayingVideoAds()));
        await videoFinished.Task;

        Say("The network goes off");
        // With the network off, the banner printed next shows what the library leaves on screen.
        await Ui(() => NetworkInformation.SetConnected(false));
        Say("Banner on screen: " + await Banner());
        Say("The network comes back");
        bannerLoaded = ConsoleLog.Next("Banner loaded:");
        await Ui(() => NetworkInformation.SetConnected(true));
        await bannerLoaded;
        Say("Banner on screen: " + await Banner());

        Say("The user leaves the app");
        await Ui(() => Application.Current.Suspend());
        Say("Banner on screen: " + await Banner());
        Say("The user comes back");
        await Ui(() => Application.Current.Resume());
        Say("Banner on screen: " + await Banner());

        Say("SetAdFree");
        await Ui(() => Ads.SetAdFree());
        Say("Banner on screen: " + await Banner());
        // ShowBanners is called again after SetAdFree to show what the library does in that state.
        await Ui(() => Ads.ShowBanners());

        await Ui(() =>
        {
            try
            {
                Ads.AddRalvatoBannerProvider(1100, 4201, 480, 80);
            }
            catch (InvalidOperationException e)
            {
                Say("A provider added after Initialize is refused: " + e.Message);
            }
        });

        // Gives reports still in flight half a second to reach the backend before its log is read.
        await Task.Delay(500);
        Say("What the backend received:");
        // The stub server returns a JSON array of requests with method, host, path and body; only
        // paths under /api/ are printed.
        foreach (var request in JArray.Parse(await new HttpClient().GetStringAsync("http://ads.example:3000/stub/received")))
        {
            if (((string)request["path"]).StartsWith("/api/"))
            {
                Console.WriteLine("  " + request["method"] + " " + request["host"] + request["path"] + " " + request["body"]);
            }
        }
    }
}
