// Stand-in for the MobileAppTracking SDK (MobileAppTracking.MobileAppTracker). No service is told:
// each measured session is recorded where the host can read it.
using System;
using System.Collections.Generic;

namespace MobileAppTracking
{
    public sealed class MobileAppTracker
    {
        private static readonly List<MobileAppTracker> sessions = new List<MobileAppTracker>();

        public MobileAppTracker(string advertiserId, string conversionKey)
        {
            AdvertiserId = advertiserId;
            ConversionKey = conversionKey;
        }

        /// <summary>The tracker of each session measured so far, in order (host side).</summary>
        public static IReadOnlyList<MobileAppTracker> MeasuredSessions
        {
            get { lock (sessions) { return sessions.ToArray(); } }
        }

        public string AdvertiserId { get; }

        public string ConversionKey { get; }

        public bool ExistingUser { get; set; }

        public void MeasureSession()
        {
            lock (sessions)
            {
                sessions.Add(this);
            }
        }
    }
}
