/*
 * Tests which promotion the dialog shows, and what each answer does, with CrossPromotionManager
 * instances built directly on promotions made here. Every manager gets the same settings
 * container, so a promotion disabled through one manager is seen as disabled by the next. ShownAgo
 * writes a past show time into that container to test reshow intervals. A promotion's guid is also
 * its page text, so the page read from the shown WebView tells which promotion was picked. Shown
 * and Posted also serve AdManagerTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AdServer;
using Valrerex.AdSdk;
using Valrerex.AdSdk.Json;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;

/// <summary>Which promotion is shown, and what the user's answer does, on promotions of their own.</summary>
public class CrossPromotionTests
{
    private static readonly ApplicationDataContainer Container = ApplicationData.Current.LocalSettings.CreateContainer("Valrerex.AdSdk", ApplicationDataCreateDisposition.Always);

    public CrossPromotionTests()
    {
        // xunit builds a new instance for each test, so Host.UseAdServer runs before every one.
        Host.UseAdServer();
    }

    /// <summary>The page of the promotion dialog on screen.</summary>
    public static Task<WebView> Shown()
    {
        // Single fails unless exactly one dialog is open; the page is the dialog's element named
        // mWebView.
        return Host.Read(() => VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => p.Child).OfType<Grid>()
            .SelectMany(g => g.Children.OfType<CrossPromotionDialog>()).Select(d => (WebView)d.FindName("mWebView")).Single());
    }

    /// <summary>Waits until the backend received a post to path naming the promotion.</summary>
    public static async Task<ReceivedRequest> Posted(string path, string guid)
    {
        // The loop's step is the 100 ms delay. It returns the last matching request as soon as one
        // is there, and throws after 10 s.
        for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end; await Task.Delay(100))
        {
            var posted = StandInAdServer.Received.LastOrDefault(r => r.Path == path && r.Body.Contains(guid));
            if (posted != null)
            {
                return posted;
            }
        }
        throw new TimeoutException("No post to " + path + " for " + guid);
    }

    private static Promotion Promo(int placement, int position, int reshow = 0)
    {
        // A fresh guid per promotion, written into both the page and the click address, so they
        // identify it.
        var guid = Guid.NewGuid();
        return new Promotion
        {
            guid = guid, promo_placement = placement, position = position, reshow = reshow,
            html = "<html><body>" + guid + "</body></html>", click_url = new Uri("http://store.example/apps/" + guid)
        };
    }

    private static async Task<CrossPromotionManager> Showing(params Promotion[] promotions)
    {
        // Each call builds a new manager on the shared container.
        var manager = new CrossPromotionManager(AdManager.Instance, Container);
        await Host.Ui(() =>
        {
            manager.AddPromotionList(promotions.ToList());
            manager.ShowPromotion(PromotionPlacement.ON_STARTUP);
        });
        return manager;
    }

    private static async Task<string> ShownAndClosed(CrossPromotionManager manager)
    {
        string html = null;
        if (manager.IsCrossPromotionOpen())
        {
            var page = await Shown();
            html = await Host.Read(() => page.Html);
        }
        // Always closes, so the next test starts with no dialog; html stays null when nothing
        // opened.
        await Host.Ui(() => manager.ClosePromotion());
        return html;
    }

    private static void ShownAgo(Promotion promotion, int seconds)
    {
        var stamps = new ApplicationDataCompositeValue();
        // Stored as the ToBinary form of local time minus the given seconds, keyed by the guid
        // string. The new composite replaces any stamps stored earlier under that key.
        stamps[promotion.guid.ToString()] = DateTime.Now.AddSeconds(-seconds).ToBinary();
        Container.Values["PromotionTimestampKey"] = stamps;
    }

    [Fact]
    public async Task ThePlacementsPromotionWithTheLowestPositionIsShown()
    {
        // Placement 0 holds positions 2 and 1, so position 1 is expected. Position 0 is on
        // placement 1 and is not considered for ON_STARTUP.
        var later = Promo(0, 2);
        var first = Promo(0, 1);
        var elsewhere = Promo(1, 0);

        var manager = await Showing(later, first, elsewhere);
        Assert.Contains(first.guid.ToString(), await ShownAndClosed(manager));
    }

    [Fact]
    public async Task DisabledPromotionsAndOnesWithinTheirReshowSecondsAreSkipped()
    {
        var waiting = Promo(0, 1, reshow: 60);
        var disabled = Promo(0, 2);
        var free = Promo(0, 3);
        // Disabled through a separate manager; only the shared container carries this to the
        // managers built below.
        new CrossPromotionManager(AdManager.Instance, Container).DisablePromotion(disabled);

        // With reshow 60, a show 50 s ago is still within the interval and the disabled one is
        // skipped, so free is shown. At 70 s ago, waiting wins with position 1.
        ShownAgo(waiting, 50);
        Assert.Contains(free.guid.ToString(), await ShownAndClosed(await Showing(waiting, disabled, free)));

        ShownAgo(waiting, 70);
        Assert.Contains(waiting.guid.ToString(), await ShownAndClosed(await Showing(waiting, disabled, free)));
    }

    [Theory]
    [InlineData("yes")]
    [InlineData("no")]
    [InlineData("never")]
    [InlineData("back")]
    public async Task TheAnswerClosesTheDialogAndOnlyYesLaunchesAndOnlyYesOrNeverDisable(string answer)
    {
        var promotion = Promo(0, 1);
        var manager = await Showing(promotion);
        var page = await Shown();
        // The impression must be posted before any answer is given.
        await Posted("/api/incr_promo_impressions", promotion.guid.ToString());

        await Host.Ui(() =>
        {
            if (answer == "back")
            {
                Assert.True(HardwareButtons.PressBack());
            }
            else
            {
                page.Notify(answer);
            }
        });

        Assert.False(manager.IsCrossPromotionOpen());
        Assert.Equal(answer == "yes", Launcher.LaunchedUris.Contains(promotion.click_url));
        if (answer == "yes")
        {
            await Posted("/api/incr_promo_clicks", promotion.guid.ToString());
        }
        // A fresh manager reads the disabled state from the container: "yes" and "never" disable,
        // while "no" and "back" do not.
        Assert.Equal(answer == "yes" || answer == "never", new CrossPromotionManager(AdManager.Instance, Container).IsDisabled(promotion));
        // For every answer, including the two that leave the promotion enabled, the same manager
        // shows nothing again.
        await Host.Ui(() => manager.ShowPromotion(PromotionPlacement.ON_STARTUP));
        Assert.False(manager.IsCrossPromotionOpen());
    }
}
