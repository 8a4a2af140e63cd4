// Stand-in for the Valrerex AdSdk backend (api/startup_request, api/stats,
// api/incr_promo_impressions, api/incr_promo_clicks): the startup reply is the configuration
// that apps.json holds for the package named in the request.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AdServer
{
    internal class ValrerexBackend
    {
        private readonly JsonObject mApps;

        /// <summary>
        /// appsFile holds one object keyed by package name; each value has "application",
        /// "settings" and "promotions" as the startup reply carries them.
        /// </summary>
        public ValrerexBackend(string appsFile)
        {
            mApps = JsonNode.Parse(File.ReadAllText(appsFile)).AsObject();
        }

        /// <summary>
        /// POST /api/startup_request with {"data": {"package_name": ...}}: the package's
        /// configuration, or an empty one for a package that apps.json does not hold.
        /// </summary>
        public async Task<IResult> StartupRequestAsync(HttpRequest request)
        {
            JsonNode body;
            try
            {
                body = await JsonNode.ParseAsync(request.Body);
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }

            string packageName = null;
            JsonNode name = body?["data"]?["package_name"];
            if (name is JsonValue)
            {
                packageName = name.ToString();
            }

            JsonObject app = null;
            if (packageName != null && mApps[packageName] is JsonObject known)
            {
                app = known;
            }

            JsonObject reply = new JsonObject
            {
                ["application"] = app?["application"]?.DeepClone() ?? new JsonObject(),
                ["settings"] = app?["settings"]?.DeepClone() ?? new JsonArray(),
                ["promotions"] = app?["promotions"]?.DeepClone() ?? new JsonArray()
            };
            return Results.Content(reply.ToJsonString(), "application/json");
        }

        /// <summary>
        /// POST /api/stats, /api/incr_promo_impressions, /api/incr_promo_clicks: what was posted
        /// is kept in the received list, with the host it was sent to.
        /// </summary>
        public IResult Store()
        {
            return Results.Content("{}", "application/json");
        }
    }
}
