/*
 * Runs TileUpdateWorker against the local settings container "TileNotifications", where each key
 * is a group and each value is an array of messages, then reads what reached the app's tile.
 * Groups empties that container first, so keys from earlier tests cannot leak in. The tests cover
 * the background-task entry Run with a minimal task instance, repeated calls to Update, and the
 * XML of a single notification.
 */
using System.Linq;
using System.Xml.Linq;
using HillClimbRacing.BackgroundTasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Windows.UI.Notifications;
using Xunit;

public class TileUpdateWorkerTests
{
    /// <summary>
    /// Gives out one deferral, so a test can check that Run completed it; handlers added to
    /// Canceled are ignored.
    /// </summary>
    class TaskInstance : IBackgroundTaskInstance
    {
        public readonly BackgroundTaskDeferral Deferral = new BackgroundTaskDeferral();

        public event BackgroundTaskCanceledEventHandler Canceled { add { } remove { } }

        public BackgroundTaskDeferral GetDeferral()
        {
            return Deferral;
        }
    }

    static ApplicationDataContainer Groups()
    {
        var groups = ApplicationData.Current.LocalSettings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Always);
        groups.Values.Clear();
        return groups;
    }

    static TileNotification[] Tile()
    {
        // Takes a snapshot of the notifications now on the application tile.
        return TileUpdateManager.CreateTileUpdaterForApplication().Notifications.ToArray();
    }

    [Fact]
    public void RunPutsOneNotificationPerGroupOnTheTileAndCompletes()
    {
        var groups = Groups();
        groups.Values["a"] = new[] { "alpha" };
        groups.Values["b"] = new[] { "beta one", "beta two" };
        var instance = new TaskInstance();

        new TileUpdateWorker().Run(instance);

        Assert.True(instance.Deferral.IsCompleted);
        var tile = Tile();
        // One notification per key, in key order, each tagged with its key.
        Assert.Equal(new[] { "a", "b" }, tile.Select(n => n.Tag));
        Assert.Contains("alpha", tile[0].Content.GetXml());
        // The second notification must contain one of the "b" messages; either one passes.
        Assert.Contains(new[] { "beta one", "beta two" }, m => tile[1].Content.GetXml().Contains(m));
    }

    [Fact]
    public void UpdateClearsTheTileFirstAndKeepsOneSlotPerKey()
    {
        var groups = Groups();
        groups.Values["gone"] = new[] { "old" };
        groups.Values["kept"] = new[] { "first" };
        // The first Update puts "gone" and "kept" on the tile before the settings change.
        TileUpdateWorker.Update();
        groups.Values.Remove("gone");
        groups.Values["kept"] = new[] { "second" };

        TileUpdateWorker.Update();

        var tile = Tile();
        // Only "kept" remains, so the notification for a removed key does not survive the next
        // Update.
        Assert.Equal("kept", Assert.Single(tile).Tag);
        Assert.Contains("second", tile[0].Content.GetXml());
    }

    [Fact]
    public void ContentSetsTitleMessagesAndImagesInBothBindings()
    {
        Groups().Values["only"] = new[] { "the message" };

        TileUpdateWorker.Update();

        var visual = XDocument.Parse(Assert.Single(Tile()).Content.GetXml()).Root.Element("visual");
        var bindings = visual.Elements("binding").ToArray();
        Assert.Equal("none", (string)visual.Attribute("branding"));
        Assert.Equal("TileSquare150x150PeekImageAndText02", (string)bindings[0].Attribute("template"));
        // The square binding puts the app title above the message; the wide binding carries the
        // message alone.
        Assert.Equal(new[] { "Hill Climb", "the message" }, bindings[0].Elements("text").Select(t => t.Value));
        Assert.Equal("ms-appx:///assets/Square150x150Logo.png", (string)bindings[0].Element("image").Attribute("src"));
        Assert.Equal("TileWide310x150ImageAndText01", (string)bindings[1].Attribute("template"));
        Assert.Equal(new[] { "the message" }, bindings[1].Elements("text").Select(t => t.Value));
        Assert.Equal("ms-appx:///assets/Wide310x150Logo.png", (string)bindings[1].Element("image").Attribute("src"));
    }
}
