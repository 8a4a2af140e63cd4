/*
 * Background task that refreshes the app's live tile from stored messages. Run holds a system-wide
 * named mutex while calling Update. Update clears the tile and turns on the notification queue.
 * For each entry in the "TileNotifications" local-settings container, it posts one notification
 * tagged with the entry's key. Each notification carries a message picked at random from that
 * entry's string array, placed in tile XML built by CreateContent.
 */
using System;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.UI.Notifications;
using System.Runtime.InteropServices.WindowsRuntime;

namespace HillClimbRacing.BackgroundTasks
{
    public sealed class TileUpdateWorker: IBackgroundTask
    { 
        public void Run(IBackgroundTaskInstance taskInstance)
        {
            var deferral = taskInstance.GetDeferral();

            taskInstance.Canceled += new BackgroundTaskCanceledEventHandler(Cancel);

            // The mutex is named, so every process opening this name shares it; created unowned,
            // it is acquired by WaitOne, which blocks without a timeout.
            using (Mutex mutex = new Mutex(false, "HillClimbRacing.TileMutex"))
            {
                mutex.WaitOne();

                Update();

                mutex.ReleaseMutex();
            }

            deferral.Complete();
        }

        public static void Update()
        {
            TileUpdater updater = TileUpdateManager.CreateTileUpdaterForApplication();
            // Clearing first means entries removed from settings stop showing. With the queue
            // enabled, the tile cycles through the posted notifications, and a repeated Tag
            // replaces the earlier one.
            updater.Clear();
            updater.EnableNotificationQueue(true);

            // The Always disposition creates the container if it is missing, so a first run finds
            // it empty and posts nothing.
            ApplicationDataContainer container = ApplicationData.Current.LocalSettings.CreateContainer("TileNotifications", ApplicationDataCreateDisposition.Always);

            if (container != null && container.Values.Any())
            {
                Random random = new Random();

                foreach (var item in container.Values)
                {
                    // Each stored value must be a string array, or this cast throws.
                    var messages = (string[])item.Value;

                    // For a three-message array, Next(3) returns 0, 1 or 2. An empty array leaves
                    // no valid index.
                    string message = messages[random.Next(messages.Length)];

                    XmlDocument tileContent = CreateContent(message);

                    TileNotification tileNotification = new TileNotification(tileContent);
                    tileNotification.Tag = item.Key;

                    updater.Update(tileNotification);
                }
            }
        }

        /// <summary>
        /// Merges the wide template's binding into the square template, so one notification serves
        /// both tile sizes.
        /// </summary>
        static XmlDocument CreateContent(string message)
        {
            // Get Square150x150PeekImageAndText02 template content
            XmlDocument tileContentSquare150x150PeekImageAndText02 = TileUpdateManager.GetTemplateContent(TileTemplateType.TileSquare150x150PeekImageAndText02);

            // Get TileWide310x150ImageAndText01 template content
            XmlDocument tileContentWide310x150ImageAndText01 = TileUpdateManager.GetTemplateContent(TileTemplateType.TileWide310x150ImageAndText01);

            // Get its binding
            var bindingNode = tileContentWide310x150ImageAndText01.GetElementsByTagName("binding")[0];

            // Import the binding into the square150x150PeekImageAndText02 template
            bindingNode = tileContentSquare150x150PeekImageAndText02.ImportNode(bindingNode, true);

            // Append the Wide310x150ImageAndText01 template's binding to the square150x150PeekImageAndText02 template
            var visualNode = (XmlElement)tileContentSquare150x150PeekImageAndText02.GetElementsByTagName("visual")[0];
            visualNode.SetAttribute("branding", "none");
            visualNode.AppendChild(bindingNode);

            // Square template texts come first, then the imported wide binding's. Index 0 is the
            // square heading, 1 the square body and 2 the wide text.
            var textNodes = tileContentSquare150x150PeekImageAndText02.GetElementsByTagName("text");

            textNodes[0].InnerText = "Hill Climb";
            textNodes[1].InnerText = message;
            textNodes[2].InnerText = message;

            // Image order follows the same pattern: the square image first, then the wide one.
            var imageNodes = tileContentSquare150x150PeekImageAndText02.GetElementsByTagName("image");

            ((XmlElement)imageNodes[0]).SetAttribute("src", "ms-appx:///assets/Square150x150Logo.png");
            ((XmlElement)imageNodes[1]).SetAttribute("src", "ms-appx:///assets/Wide310x150Logo.png");

            return tileContentSquare150x150PeekImageAndText02;
        }

        void Cancel(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {

        }

        public static bool IsThisWindowsTen()
        {
            // Returns true only when both runtime types resolve by name through reflection.
            Type analyticsInfoType = Type.GetType("Windows.System.Profile.AnalyticsInfo, Windows, ContentType=WindowsRuntime");
            Type analyticsVersionInfoType = Type.GetType("Windows.System.Profile.AnalyticsVersionInfo, Windows, ContentType=WindowsRuntime");

            if (analyticsInfoType != null)
            {
                if (analyticsVersionInfoType != null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
