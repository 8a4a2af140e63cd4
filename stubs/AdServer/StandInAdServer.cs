// Stand-in for the ad servers: one small web server that answers by path, whatever host the
// URL names, so the code's own server URLs reach it through the HTTP proxy setting. It keeps a
// list of what it received, readable in-process and at GET /stub/received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AdServer
{
    public static class StandInAdServer
    {
        private const string ReceivedPath = "/stub/received";

        private static readonly object ReceivedLock = new object();
        private static readonly List<ReceivedRequest> ReceivedList = new List<ReceivedRequest>();

        /// <summary>
        /// A snapshot of every request received so far, oldest first, except reads of
        /// /stub/received itself.
        /// </summary>
        public static IReadOnlyList<ReceivedRequest> Received
        {
            get
            {
                lock (ReceivedLock)
                {
                    return ReceivedList.ToArray();
                }
            }
        }

        /// <summary>
        /// How many beacon URLs have been hit so far.
        /// </summary>
        public static int BeaconHits
        {
            get { return Received.Count(r => r.Path.StartsWith("/beacon/", StringComparison.Ordinal)); }
        }

        public static void Main(string[] args)
        {
            WebApplication app = Build(args);
            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine("Stand-in ad server listening on " + string.Join(", ", app.Urls)));
            app.Run();
        }

        /// <summary>
        /// Builds the server with all its routes; the caller starts it. Pass "--urls" to choose
        /// the address, for example "http://127.0.0.1:0" for a free port.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            // Requests name the ad servers' hosts, not this machine: accept any host.
            builder.Configuration["AllowedHosts"] = "*";
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            WebApplication app = builder.Build();
            app.Use(RecordAsync);

            app.MapGet(ReceivedPath, () => Results.Json(Received));

            PelbetixAdServer pelbetix = new PelbetixAdServer();
            app.MapGet("/oapi/reqAd.jsp", pelbetix.RequestAd);
            app.MapGet("/beacon/{**rest}", pelbetix.Beacon);

            string appsFile = Path.Combine(AppContext.BaseDirectory, "apps.json");
            ValrerexBackend valrerex = new ValrerexBackend(appsFile);
            app.MapPost("/api/startup_request", valrerex.StartupRequestAsync);
            app.MapPost("/api/stats", valrerex.Store);
            app.MapPost("/api/incr_promo_impressions", valrerex.Store);
            app.MapPost("/api/incr_promo_clicks", valrerex.Store);

            app.MapFallback(() => Results.NotFound());
            return app;
        }

        private static async Task RecordAsync(HttpContext context, Func<Task> next)
        {
            HttpRequest request = context.Request;
            if (request.Path.Value != ReceivedPath)
            {
                // Buffer the body so that the route can read it again after it is recorded.
                request.EnableBuffering();
                string body;
                using (StreamReader reader = new StreamReader(request.Body, Encoding.UTF8, false, 1024, true))
                {
                    body = await reader.ReadToEndAsync();
                }
                request.Body.Position = 0;

                string query = request.QueryString.HasValue ? request.QueryString.Value.Substring(1) : "";
                ReceivedRequest received = new ReceivedRequest(
                    request.Method, request.Host.Value ?? "", request.Path.Value ?? "", query, body);
                lock (ReceivedLock)
                {
                    ReceivedList.Add(received);
                }
            }
            await next();
        }
    }
}
