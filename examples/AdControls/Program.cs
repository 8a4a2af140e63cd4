// Plays the app's and the user's part for the PELBETIX ad controls: a page with ad viewers, taps,
// the back button and an interstitial, against the ad server that http_proxy points at.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PELBETIX;
using Windows.ApplicationModel.Core;
using Windows.Phone.UI.Input;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;

static class Program
{
    /// <summary>
    /// The main view's dispatcher; every read or change of UI elements below goes through Ui.
    /// </summary>
    static readonly CoreDispatcher Dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;

    static Task Ui(DispatchedHandler work)
    {
        // The task completes once the work has run on the UI thread.
        return Dispatcher.RunAsync(CoreDispatcherPriority.Normal, work);
    }

    static async Task<T> Read<T>(Func<T> read)
    {
        // The value is carried out of the UI thread through this captured local.
        T value = default(T);
        await Ui(() => value = read());
        return value;
    }

    static string Shown(UserControl viewer)
    {
        var webView = (WebView)viewer.FindName("webView");
        var text = (TextBlock)viewer.FindName("textBlockText");
        // Reports the HTML of the web view when it is visible, and otherwise the text block's
        // text.
        return webView.Visibility == Visibility.Visible ? "web view: " + webView.Html : "text: " + text.Text;
    }

    static async Task Main()
    {
        var page = new Grid();
        await Ui(() => Window.Current.Content = page);

        // A banner: an image ad, then the next one after AdInterval.
        var ads = new TaskCompletionSource[3];
        // Index of the next completion source; touched only in the handler, which runs on the UI
        // thread.
        int count = 0;
        for (int i = 0; i < ads.Length; i++) ads[i] = new TaskCompletionSource();
        GardelorAdViewer banner = null;
        await Ui(() =>
        {
            banner = new GardelorAdViewer { Pub = 1100, Adspace = 4200, AdInterval = 10000 };
            // Ads beyond the third are ignored rather than overrunning the array.
            banner.NewAdAvailable += (s, e) => { if (count < ads.Length) ads[count++].TrySetResult(); };
            banner.AdClick += (s, e) => Console.WriteLine("AdClick raised");
            page.Children.Add(banner);
            banner.StartAds();
        });
        await ads[0].Task;
        Console.WriteLine("Banner ad 1, " + await Read(() => Shown(banner)));
        await ads[1].Task;
        // The second NewAdAvailable comes only after the banner's AdInterval has passed.
        Console.WriteLine("Banner ad 2 (after AdInterval), " + await Read(() => Shown(banner)));

        // The user taps the ad: the advertiser's page opens in a popup; back closes it.
        await Ui(() => ((Rectangle)banner.FindName("rectangleForGestures")).Tap());
        await Ui(() =>
        {
            var viewer = (AdViewer)banner.adClickPopup.Child;
            Console.WriteLine("Popup open: " + banner.adClickPopup.IsOpen + ", showing " + ((WebView)viewer.FindName("webView")).Source);
            Console.WriteLine("Back pressed, handled: " + HardwareButtons.PressBack() + "; popup open: " + banner.adClickPopup.IsOpen);
        });
        // A third ad shows that rotation continues once the popup is closed.
        await ads[2].Task;
        Console.WriteLine("Ads resumed, " + await Read(() => Shown(banner)));
        await Ui(() => banner.StopAds());

        // A text ad.
        var textAd = new TaskCompletionSource();
        await Ui(() =>
        {
            var viewer = new GardelorAdViewer { Pub = 1100, Adspace = 4201, Format = GardelorAd.FormatRequested.txt };
            viewer.NewAdAvailable += (s, e) => textAd.TrySetResult();
            page.Children.Add(viewer);
            viewer.StartAds();
            // The viewer is local to this lambda, so reporting and stopping it are chained to the
            // task here instead of after the await.
            textAd.Task.ContinueWith(t => Ui(() => { Console.WriteLine("Text viewer, " + Shown(viewer)); viewer.StopAds(); }));
        });
        await textAd.Task;

        // A medium rectangle.
        var medrect = new TaskCompletionSource();
        await Ui(() =>
        {
            var viewer = new GardelorAdViewer_300x250 { Pub = 1100, Adspace = 4202 };
            viewer.NewAdAvailable += (s, e) => medrect.TrySetResult();
            page.Children.Add(viewer);
            viewer.StartAds();
            medrect.Task.ContinueWith(t => Ui(() => { Console.WriteLine("300x250 viewer, " + Shown(viewer)); viewer.StopAds(); }));
        });
        await medrect.Task;
        // The stub server lists the requests it received; the checks confirm the query carried
        // this viewer's adspace and the medrect dimension.
        string received = await new HttpClient().GetStringAsync("http://adserver.example/stub/received");
        Console.WriteLine("The 300x250 viewer asked for dimension=medrect: " + received.Contains("adspace=4202") + " " + received.Contains("dimension=medrect"));

        // An interstitial: loaded, shown, closed.
        var loaded = new TaskCompletionSource();
        var closed = new TaskCompletionSource();
        GardelorInterstitialAd interstitial = null;
        await Ui(() =>
        {
            // The handlers are attached before LoadInterstitial, so a load that completes quickly
            // is not missed.
            interstitial = new GardelorInterstitialAd { Pub = 1100, Adspace = 4300 };
            interstitial.NewAdAvailable += (s, e) => { Console.WriteLine("Interstitial: NewAdAvailable"); loaded.TrySetResult(); };
            interstitial.AdClosed += (s, e) => { Console.WriteLine("Interstitial: AdClosed"); closed.TrySetResult(); };
            interstitial.LoadInterstitial();
        });
        await loaded.Task;
        await Ui(() =>
        {
            interstitial.ShowInterstitial();
            var viewer = (AdViewer)interstitial.interstitialAdPopup.Child;
            // Checks that the interstitial's viewer is visible and which image address it loaded,
            // then taps its close button, which should raise AdClosed.
            Console.WriteLine("Interstitial on screen: " + (viewer.Visibility == Visibility.Visible) + ", image " + ((BitmapImage)((Image)viewer.FindName("imageAdImage")).Source).UriSource);
            ((Button)viewer.FindName("buttonClose")).Tap();
        });
        await closed.Task;

        // A publisher the server does not know, with ShowErrors.
        var error = new TaskCompletionSource();
        await Ui(() =>
        {
            // Pub 0 is unknown to the server; ShowErrors makes the viewer show the error as well
            // as raise AdError.
            var viewer = new GardelorAdViewer { Pub = 0, Adspace = 4200, ShowErrors = true };
            viewer.AdError += (s, code, description) => { Console.WriteLine("AdError " + code + ": " + description); error.TrySetResult(); };
            page.Children.Add(viewer);
            viewer.StartAds();
            // Newlines in the shown error text are replaced so the report prints on one line.
            error.Task.ContinueWith(t => Ui(() => { Console.WriteLine("Error viewer, " + Shown(viewer).Replace(Environment.NewLine, " / ")); viewer.StopAds(); }));
        });
        await error.Task;
        // One more trip through the dispatcher, giving the error viewer's queued report a chance
        // to run before Main returns.
        await Ui(() => { });
    }
}
