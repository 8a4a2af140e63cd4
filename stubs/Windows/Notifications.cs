// Stand-in for the Windows Phone 8.1 runtime: Windows.UI.Notifications, the app's live tile.
// The templates are the platform's template XML; the tile keeps what it was sent.
using System.Collections.Generic;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public enum TileTemplateType
    {
        TileSquare150x150PeekImageAndText02,
        TileWide310x150ImageAndText01
    }

    public static class TileUpdateManager
    {
        private static readonly TileUpdater updater = new TileUpdater();

        public static XmlDocument GetTemplateContent(TileTemplateType type)
        {
            var document = new XmlDocument();
            switch (type)
            {
                case TileTemplateType.TileSquare150x150PeekImageAndText02:
                    document.LoadXml("<tile><visual version=\"2\"><binding template=\"TileSquare150x150PeekImageAndText02\" fallback=\"TileSquarePeekImageAndText02\"><image id=\"1\" src=\"\"/><text id=\"1\"></text><text id=\"2\"></text></binding></visual></tile>");
                    break;
                case TileTemplateType.TileWide310x150ImageAndText01:
                    document.LoadXml("<tile><visual version=\"2\"><binding template=\"TileWide310x150ImageAndText01\" fallback=\"TileWideImageAndText01\"><image id=\"1\" src=\"\"/><text id=\"1\"></text></binding></visual></tile>");
                    break;
            }
            return document;
        }

        public static TileUpdater CreateTileUpdaterForApplication()
        {
            return updater;
        }
    }

    public sealed class TileNotification
    {
        public TileNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }

        public string Tag { get; set; }
    }

    public sealed class TileUpdater
    {
        private const int QueueLength = 5;
        private readonly List<TileNotification> notifications = new List<TileNotification>();
        private bool queueEnabled;

        /// <summary>What the tile holds now, oldest first (read by the host, not by the app).</summary>
        public IReadOnlyList<TileNotification> Notifications
        {
            get { lock (notifications) { return notifications.ToArray(); } }
        }

        public void Clear()
        {
            lock (notifications) { notifications.Clear(); }
        }

        public void EnableNotificationQueue(bool enable)
        {
            queueEnabled = enable;
        }

        public void Update(TileNotification notification)
        {
            lock (notifications)
            {
                if (!queueEnabled)
                {
                    notifications.Clear();
                }
                else
                {
                    if (notification.Tag != null)
                    {
                        notifications.RemoveAll(n => n.Tag == notification.Tag);
                    }
                    if (notifications.Count == QueueLength)
                    {
                        notifications.RemoveAt(0);
                    }
                }
                notifications.Add(notification);
            }
        }
    }
}
