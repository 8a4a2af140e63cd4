/*
 * Maps an ad type to the server id string for one of three ad networks. The Banner, Interstitial
 * and Video ids for each network share a base name and differ by a suffix. Each method is a pure
 * lookup with no state.
 */
using System.Linq.Expressions;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Concurrent;
using Windows.UI.Xaml;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.System.Profile;
using Windows.UI.Xaml.Input;
using Windows.Storage;

namespace Valrerex.AdSdk
{
    internal static class AdServerIds
    {
        public static string PubcenterServerId(AdType type)
        {
            switch (type)
            {
                case AdType.Banner:
                    return "pubcenter";
                case AdType.Interstitial:
                    return "pubcenterInt";
                case AdType.Video:
                    return "pubcenterVid";
            }
            // Any AdType value not matched above falls back to the banner id, so an unlisted type
            // still gets a usable id instead of an error.
            return "pubcenter";
        }

        public static string AdDuplexServerId(AdType type)
        {
            switch (type)
            {
                case AdType.Banner:
                    return "adduplex";
                case AdType.Interstitial:
                    return "adduplexInt";
                case AdType.Video:
                    return "adduplexVid";
            }
            // Same fallback as above: an unmatched type yields the plain banner id.
            return "adduplex";
        }

        public static string RalvatoServerId(AdType type)
        {
            switch (type)
            {
                case AdType.Banner:
                    return "ralvato";
                case AdType.Interstitial:
                    return "ralvatoInt";
                case AdType.Video:
                    return "ralvatoVid";
            }
            // Same fallback as above: an unmatched type yields the plain banner id.
            return "ralvato";
        }
    }
}
