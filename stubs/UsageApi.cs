// Stand-in for the usage API: its token endpoint and its detailed usage endpoint, serving the usage
// lines of a data file.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace Stubs
{
    public class UsageApi
    {
        const string DetailedPath = "/api/v2/microsoftcsp/azure/detailed/";
        readonly HttpListener listener = new HttpListener();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly string clientId, clientSecret;
        readonly JsonArray lines;

        public UsageApi(string clientId, string clientSecret, string dataFile, int port)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            lines = JsonNode.Parse(File.ReadAllText(dataFile)).AsArray();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Serve();
        }

        async Task Serve()
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                var form = HttpUtility.ParseQueryString(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                var path = ctx.Request.Url.AbsolutePath;
                var auth = ctx.Request.Headers["Authorization"] ?? "";
                var body = "";
                // The lines of the subscription that the path names: none for an unknown path or subscription.
                var subscriptionLines = lines.Where(l => path == DetailedPath + (string)l["SubscriptionId"]).ToList();
                if (path == "/core/connect/token")
                {
                    if (form["grant_type"] == "client_credentials" && form["scope"] == "rhipeapi"
                        && form["client_id"] == clientId && form["client_secret"] == clientSecret)
                    {
                        var token = Guid.NewGuid().ToString("N");
                        // Tokens are kept for the life of the stub and never expire here, although
                        // the answer says expires_in 3600.
                        tokens.Add(token);
                        body = new JsonObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer" }.ToJsonString();
                    }
                    else
                    {
                        ctx.Response.StatusCode = 400;
                        body = "{\"error\": \"invalid_client\"}";
                    }
                }
                else if (subscriptionLines.Count == 0)
                    ctx.Response.StatusCode = 404;
                else if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
                    ctx.Response.StatusCode = 401;
                else
                {
                    var items = new JsonArray();
                    var endDate = DateTimeOffset.Parse(form["EndDate"]).Date;
                    for (var day = DateTimeOffset.Parse(form["StartDate"]).Date; day <= endDate; day = day.AddDays(1))
                        foreach (var line in subscriptionLines)
                        {
                            // Each line of the subscription is repeated for every day from
                            // StartDate to EndDate with only UsageDate changed, so each day shows
                            // the same amounts rather than that day's usage.
                            var item = line.DeepClone();
                            item["UsageDate"] = day;
                            items.Add(item);
                        }
                    body = new JsonObject { ["UsageLineItems"] = items, ["Token"] = null }.ToJsonString();
                }
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        }
    }
}
