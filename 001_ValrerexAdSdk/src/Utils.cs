/*
 * Posts objects as JSON, reads JSON replies, gives Unix time and opens a popup. The
 * string-returning HttpPostAsync serializes, posts and returns the body, turning any failure into
 * a logged null rather than an exception. The typed overload builds on it and deserializes the
 * body, and HttpPost starts the same post without waiting.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls.Primitives;

namespace Valrerex.AdSdk
{
    internal static class Utils
    {
        private static readonly Log Log = new Log("Utils");

        /// <summary>
        /// Null properties are left out of the JSON body instead of being sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            };

        internal static void HttpPost<Request>(string url, Request request)
            where Request : class
        {
            // The task is not awaited, so the caller returns at once and errors are only logged
            // inside the async method.
            HttpPostAsync(url, request);
        }

        internal static async Task<string> HttpPostAsync<Request>(string url, Request request)
            where Request : class
        {
            string response = null;
            try
            {
                var serialized = JsonConvert.SerializeObject(request, SerializerSettings);
                Log.Debug("HTTP post to {0}, request={1}", url, serialized);

                // A new HttpClient is created and disposed for every call, together with the
                // content and the response.
                using (var content = new StringContent(serialized, Encoding.UTF8, "application/json"))
                using (var httpClient = new HttpClient())
                using (var httpResponse = await httpClient.PostAsync(new Uri(url), content))
                {
                    // A non-success status leaves the response null, the same result as an
                    // exception.
                    if (httpResponse.IsSuccessStatusCode)
                    {
                        response = await httpResponse.Content.ReadAsStringAsync();
                        Log.Debug("HTTP post to {0}, successful, response={1}", url, response);
                    }
                    else
                    {
                        Log.Error(string.Format("HTTP post to {0} unsuccessful: {1}", url, httpResponse.ReasonPhrase));
                    }
                }

            }
            catch (Exception e)
            {
                Log.Error(string.Format("HTTP post to {0} failed: {1}", url, e.Message));
            }

            return response;
        }

        internal static async Task<Response> HttpPostAsync<Request, Response>(string url, Request request)
            where Request : class
            where Response: class
        {
            Response result = default(Response);
            // A null body skips deserialization, so the result stays null because Response is a
            // class.
            var response = await HttpPostAsync(url, request);
            if (response != null)
            {
                try
                {
                    // Malformed JSON is caught below and also yields null.
                    result = JsonConvert.DeserializeObject<Response>(response);
                }
                catch (Exception e)
                {
                    Log.Error("Failed to deserialize HTTP post response to {0}: {1}", typeof(Response).Name, e.Message);
                }
            }

            return result;
        }

        internal static int GetUnixTime()
        {
            // Whole seconds since 1970-01-01 UTC, truncated to int.
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        internal static void CreatePopup(UIElement child)
        {
            Popup popup = new Popup();
            popup.Child = child;
            // The popup opens with no owner and is not returned, so only code that reaches it
            // through the child can close it.
            popup.IsOpen = true;
        }
    }
}
