// Stand-in for the ad servers: one request the stand-in ad server received, as the
// examples and tests read it back.
namespace AdServer
{
    /// <summary>
    /// Host is the request's Host header (for example "ads-staging.example:3000"), Query is the
    /// query string without its leading '?', and Body is the request body as text ("" if none).
    /// </summary>
    public sealed record ReceivedRequest(string Method, string Host, string Path, string Query, string Body);
}
