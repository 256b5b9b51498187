// Stand-in for Firebase: the Realtime Database REST calls of FirebaseRestClient and the Storage REST calls of
// FirebaseStorageClient, kept in memory and served on loopback only. Not the real service.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace FirebaseStandIn;

public static class FirebaseStandInServer
{
    /// <summary>Builds the server for <paramref name="url"/> (loopback, e.g. http://127.0.0.1:0 for a free port).</summary>
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var tree = new JsonObject();
        var blobs = new ConcurrentDictionary<string, (byte[] Data, string Type)>(StringComparer.Ordinal);

        app.Run(async ctx =>
        {
            var path = ctx.Request.Path.Value ?? "/";
            var method = ctx.Request.Method;
            if (path.StartsWith("/v0/b/", StringComparison.Ordinal))
            {
                await StorageAsync(ctx, path, method, blobs);
                return;
            }
            if (!path.EndsWith(".json", StringComparison.Ordinal)) { ctx.Response.StatusCode = 404; return; }

            var segments = path[..^".json".Length].Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            ctx.Response.ContentType = "application/json";
            // Only GET, PUT and DELETE are served; PATCH and POST answer 405, unlike the Realtime
            // Database REST API, and query parameters such as auth are ignored.
            if (method == "GET")
            {
                string body;
                lock (tree) body = Find(tree, segments)?.ToJsonString() ?? "null";
                await ctx.Response.WriteAsync(body);
            }
            else if (method == "PUT")
            {
                var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var value = JsonNode.Parse(text);
                lock (tree) Put(tree, segments, value);
                await ctx.Response.WriteAsync(value?.ToJsonString() ?? "null");
            }
            else if (method == "DELETE")
            {
                lock (tree) Put(tree, segments, null);
                await ctx.Response.WriteAsync("null");
            }
            else ctx.Response.StatusCode = 405;
        });
        return app;
    }

    private static JsonNode? Find(JsonObject root, string[] segments)
    {
        JsonNode? node = root;
        foreach (var s in segments)
            node = node is JsonObject o && o.TryGetPropertyValue(s, out var child) ? child : null;
        return node;
    }

    /// <summary>Stores <paramref name="value"/> at the path (creating parents); null removes it.</summary>
    private static void Put(JsonObject root, string[] segments, JsonNode? value)
    {
        // A write or delete at the root does nothing here, whereas the real database replaces or
        // clears its whole content.
        if (segments.Length == 0) return;   // the clients never write the root
        var parent = root;
        foreach (var s in segments[..^1])
        {
            if (parent[s] is not JsonObject next)
            {
                if (value is null) return;
                parent[s] = next = new JsonObject();
            }
            parent = next;
        }
        if (value is null) parent.Remove(segments[^1]);
        else parent[segments[^1]] = value;
    }

    private static async Task StorageAsync(HttpContext ctx, string path, string method,
        ConcurrentDictionary<string, (byte[] Data, string Type)> blobs)
    {
        // /v0/b/<bucket>/o  or  /v0/b/<bucket>/o/<escaped object name>
        int o = path.IndexOf("/o", "/v0/b/".Length, StringComparison.Ordinal);
        if (o < 0) { ctx.Response.StatusCode = 404; return; }
        var rest = path[(o + 2)..];
        if (method == "POST" && rest.Length == 0)
        {
            var name = ctx.Request.Query["name"].ToString();
            if (name.Length == 0) { ctx.Response.StatusCode = 400; return; }
            using var ms = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(ms);
            blobs[name] = (ms.ToArray(), ctx.Request.ContentType ?? "application/octet-stream");
            await ctx.Response.WriteAsJsonAsync(new { name, size = ms.Length.ToString() });
            return;
        }
        var objectName = Uri.UnescapeDataString(rest.TrimStart('/'));
        if (!blobs.TryGetValue(objectName, out var blob)) { ctx.Response.StatusCode = 404; return; }
        if (method == "DELETE") { blobs.TryRemove(objectName, out _); ctx.Response.StatusCode = 204; return; }
        if (method != "GET") { ctx.Response.StatusCode = 405; return; }
        // Metadata here holds only name, contentType and size, fewer fields than Firebase Storage
        // returns.
        if (ctx.Request.Query["alt"] == "media")
        {
            ctx.Response.ContentType = blob.Type;
            await ctx.Response.Body.WriteAsync(blob.Data);
        }
        else await ctx.Response.WriteAsJsonAsync(new { name = objectName, contentType = blob.Type, size = blob.Data.Length.ToString() });
    }
}
