// Stand-in for the Ralvato ad server that PELBETIX's GardelorAd calls (oapi/reqAd.jsp): an XML
// ad reply built from the query, plus the ad's image, its click-through page and its beacons.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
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
        /// GET /images/{name}: a 1x1 PNG whose colour is taken from the name, so each ad's image
        /// differs.
        /// </summary>
        public IResult Image(string name)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            return Results.Bytes(OnePixelPng(hash[0], hash[1], hash[2]), "image/png");
        }

        /// <summary>
        /// GET /click/{adspace}: the advertiser's page that a tap on the ad opens.
        /// </summary>
        public IResult ClickPage(string adspace, HttpRequest request)
        {
            string space = WebUtility.HtmlEncode(adspace);
            string dimension = WebUtility.HtmlEncode(request.Query["dimension"].ToString());
            string html = "<html><head><title>Advertiser page for adspace " + space + "</title></head>"
                + "<body><h1>Advertiser page for adspace " + space + "</h1>"
                + "<p>Ad dimension: " + dimension + "</p></body></html>";
            return Results.Content(html, "text/html");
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

        private static byte[] OnePixelPng(byte red, byte green, byte blue)
        {
            using (MemoryStream png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

                // Width 1, height 1, 8 bits per sample, colour type 2 (RGB), no interlace.
                byte[] header = { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 };
                WriteChunk(png, "IHDR", header);

                // One scanline: filter type 0, then the pixel.
                byte[] scanline = { 0, red, green, blue };
                using (MemoryStream compressed = new MemoryStream())
                {
                    using (ZLibStream zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                    {
                        zlib.Write(scanline);
                    }
                    WriteChunk(png, "IDAT", compressed.ToArray());
                }

                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);

            WriteBigEndian(png, (uint)data.Length);
            png.Write(typeAndData);
            WriteBigEndian(png, Crc32(typeAndData));
        }

        private static void WriteBigEndian(Stream stream, uint value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        /// <summary>
        /// The CRC-32 that PNG chunks carry (polynomial 0xEDB88320).
        /// </summary>
        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
