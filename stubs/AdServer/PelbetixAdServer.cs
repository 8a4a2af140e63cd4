// Stand-in for the Ralvato ad server that PELBETIX's GardelorAd calls (oapi/reqAd.jsp): an XML
// ad reply built from the query, and the ad's beacons.
using System;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;

namespace AdServer
{
    internal class PelbetixAdServer
    {
        private int mAdCounter;

        /// <summary>
        /// GET /oapi/reqAd.jsp: a publisher id that is not a positive number gets error 106;
        /// format=txt gets a TXT ad, any other format an IMG ad. The ad's text, image link and
        /// click target name the adspace and dimension asked for, and its beacons point back
        /// at the host the request named.
        /// </summary>
        public IResult RequestAd(HttpRequest request)
        {
            string pub = request.Query["pub"].ToString();
            string adspace = request.Query["adspace"].ToString();
            string dimension = request.Query["dimension"].ToString();
            string format = request.Query["format"].ToString();
            if (dimension == "")
            {
                dimension = "mma";
            }

            XElement response = new XElement("response");
            int pubId;
            if (!int.TryParse(pub, out pubId) || pubId <= 0)
            {
                response.Add(new XElement("status", "error"));
                response.Add(new XElement("error",
                    new XElement("code", "106"),
                    new XElement("desc", "Unknown publisher id: " + pub)));
                return XmlReply(response);
            }

            int adId = Interlocked.Increment(ref mAdCounter);
            string logId = "log" + adId;
            string server = "http://" + request.Host.Value;
            bool text = string.Equals(format, "txt", StringComparison.OrdinalIgnoreCase);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            XElement ad = new XElement("ad",
                new XAttribute("id", adId),
                new XAttribute("type", text ? "TXT" : "IMG"));
            ad.Add(new XElement("log-id", logId));
            ad.Add(new XElement("valid",
                new XAttribute("start", now),
                new XAttribute("end", now + 3600),
                new XAttribute("max", 1)));
            if (!text)
            {
                ad.Add(new XElement("link", server + "/images/" + adspace + "-" + dimension + ".png"));
            }
            ad.Add(new XElement("action",
                new XAttribute("target", server + "/click/" + adspace + "?dimension=" + dimension),
                new XAttribute("type", "web")));
            if (text)
            {
                ad.Add(new XElement("adtext", "Text ad " + adId + " for adspace " + adspace + " (" + dimension + ")"));
            }
            ad.Add(new XElement("beacons",
                new XElement("beacon", server + "/beacon/" + logId + "/1"),
                new XElement("beacon", server + "/beacon/" + logId + "/2")));

            string userId = request.Query["wpid"].ToString();
            if (userId == "")
            {
                userId = request.Query["ownid"].ToString();
            }
            response.Add(new XElement("status", "success"));
            response.Add(new XElement("user", new XElement("id", userId)));
            response.Add(new XElement("ads", ad));
            return XmlReply(response);
        }

        /// <summary>
        /// GET /beacon/...: the hit itself is what counts (it is in the received list).
        /// </summary>
        public IResult Beacon()
        {
            return Results.Ok();
        }

        private static IResult XmlReply(XElement root)
        {
            // The declaration is part of the reply: the client does not parse replies of 100
            // bytes or less.
            XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
            string xml = document.Declaration + "\n" + document.ToString();
            return Results.Content(xml, "text/xml", Encoding.UTF8);
        }
    }
}
