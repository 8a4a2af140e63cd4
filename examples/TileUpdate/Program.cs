// Plays the phone runtime's part for the live-tile background task: the app stores its message
// groups, the runtime runs the task, and the tile shows what the task sent.
using System;
using HillClimbRacing.BackgroundTasks;
using Windows.ApplicationModel.Background;
using Windows.Storage;
using Windows.UI.Notifications;

/// <summary>
/// A minimal task instance: Canceled ignores every handler, so the task never sees cancellation,
/// and GetDeferral always returns the same deferral so Main can check it.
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

static class Program
{
    static void PrintTile(string heading)
    {
        Console.WriteLine(heading);
        foreach (var notification in TileUpdateManager.CreateTileUpdaterForApplication().Notifications)
        {
            Console.WriteLine("  [" + notification.Tag + "] " + notification.Content.GetXml());
        }
    }

    static void Main()
    {
        // Always creates the container when it is missing. Each value is one group of tile
        // messages under a group name.
        var groups = ApplicationData.Current.LocalSettings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Always);
        groups.Values["daily"] = new[] { "Daily bonus: 500 coins are waiting", "Your daily reward is ready" };
        groups.Values["garage"] = new[] { "The monster truck is on sale" };
        groups.Values["event"] = new[] { "Weekend cup: climb the moon stage" };

        var instance = new TaskInstance();
        new TileUpdateWorker().Run(instance);
        PrintTile("Tile after Run:");
        // Shows whether Run completed the deferral it took.
        Console.WriteLine("Deferral completed: " + instance.Deferral.IsCompleted);

        // One group is removed and one changed, and then the static Update is called directly,
        // with no task instance.
        groups.Values.Remove("event");
        groups.Values["garage"] = new[] { "New paint jobs in the garage" };
        TileUpdateWorker.Update();
        PrintTile("Tile after the groups changed and Update ran:");

        Console.WriteLine("IsThisWindowsTen: " + TileUpdateWorker.IsThisWindowsTen());
    }
}
