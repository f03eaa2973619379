using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Server;

namespace DorleRa.MCPBridge;

/// <summary>
/// Fetches the pipe's `$manifest` catalog into real MCP tool descriptors and
/// caches the raw manifest JSON, so a failed or empty fetch can fall back to
/// the last good catalog. The manifest descriptors are the single source of
/// truth: the guest's tool map and the bridge both derive from them, so
/// adding a tool requires no bridge-side change.
/// </summary>
internal static class ManifestLoader
{
    const string ManifestToolName = "$manifest";

    /// <summary>
    /// Fetch the manifest from the pipe and convert each descriptor into a
    /// passthrough tool descriptor; cache the raw manifest JSON on success.
    /// When the fetch fails or comes back empty, the cached manifest is
    /// served if present.
    /// </summary>
    public static async Task<List<McpServerTool>> LoadAsync(
        string product, string year, CancellationToken ct)
    {
        // The cache file is per product and year, so bridges for different years never read each
        // other's catalog.
        var cachePath = CachePath(product, year);
        JsonNode? manifestNode = null;

        try
        {
            manifestNode = await (Program.RevitPipe
                ?? throw new InvalidOperationException(
                    "Bridge not connected to Revit pipe."))
                .CallAsync(ManifestToolName, null, ct);
            // Only a non-empty array overwrites the cache, so an empty or non-array reply never
            // replaces the last good catalog.
            if (manifestNode is JsonArray arr && arr.Count > 0)
            {
                // A failed cache write is ignored; the freshly fetched manifest is still served on
                // this call.
                try { File.WriteAllText(cachePath, manifestNode!.ToJsonString()); }
                catch { }
            }
            else
            {
                // Serving an empty catalog over a cached one would mask the
                // outage; keep the cache and serve it if readable.
                Console.Error.WriteLine(
                    "[bridge] tool manifest came back empty; keeping any existing cache.");
                try
                {
                    if (File.Exists(cachePath))
                        manifestNode = JsonNode.Parse(File.ReadAllText(cachePath));
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                $"[bridge] tool manifest fetch failed ({ex.Message}); " +
                $"serving cached manifest if present.");
            try
            {
                if (File.Exists(cachePath))
                    manifestNode = JsonNode.Parse(File.ReadAllText(cachePath));
            }
            catch { }
        }

        var tools = new List<McpServerTool>();
        // Anything that is not an array yields an empty tool list rather than an exception. This
        // includes null, an object, or an unreadable cache.
        if (manifestNode is JsonArray descriptors)
        {
            foreach (var node in descriptors)
            {
                // Malformed entries and entries without a name are skipped one by one; the rest of
                // the catalog still loads.
                if (node is not JsonObject obj) continue;

                var name = obj["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(name)) continue;

                var description = obj["description"]?.GetValue<string>();
                var title = obj["title"]?.GetValue<string>();

                var readOnly = TryBool(obj["readOnly"]);
                var destructive = TryBool(obj["destructive"]);
                // Without an "idempotent" key, a tool is idempotent exactly when it is read-only.
                var idempotent = obj["idempotent"] is JsonNode nIdem ? TryBool(nIdem) : readOnly;
                // Without an "openWorld" key, a tool counts as open-world.
                var openWorld = obj["openWorld"] is JsonNode nOpen ? TryBool(nOpen) : true;

                var inputSchemaNode = obj["inputSchema"];
                var inputSchemaEl = ToElement(inputSchemaNode);
                // Only the declaration of a "revitInstanceId" property in the input schema is
                // checked, not its type.
                bool acceptsRevitInstanceId =
                    inputSchemaNode?["properties"]?["revitInstanceId"] != null;

                var timeoutSeconds = TryDouble(obj["timeoutSeconds"]);
                JsonElement? outputSchemaEl = obj["outputSchema"] is JsonNode nOut
                    ? ToElement(nOut)
                    : default(JsonElement?);

                tools.Add(new RevitPassthroughTool(
                    name: name!,
                    title: title,
                    description: description,
                    inputSchema: inputSchemaEl,
                    readOnly: readOnly,
                    destructive: destructive,
                    idempotent: idempotent,
                    openWorld: openWorld,
                    hasRevitInstanceId: acceptsRevitInstanceId,
                    timeoutSeconds: timeoutSeconds,
                    outputSchema: outputSchemaEl));
            }
        }
        return tools;
    }

    /// <summary>
    /// A missing value, or one that is not a JSON boolean, reads as false instead of throwing.
    /// </summary>
    static bool TryBool(JsonNode? n)
    {
        try { return n?.GetValue<bool>() ?? false; }
        catch { return false; }
    }

    static double? TryDouble(JsonNode? n)
    {
        try { return n?.GetValue<double>(); } catch { return null; }
    }

    static JsonElement ToElement(JsonNode? node)
    {
        // A missing schema becomes `{"type":"object"}`. Clone lets the element outlive the
        // disposed document.
        using var doc = JsonDocument.Parse(node?.ToJsonString() ?? "{\"type\":\"object\"}");
        return doc.RootElement.Clone();
    }

    static string CachePath(string product, string year)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorleRa Software", "MCP");
        // Creates the folder on every call, so the first write never fails for want of it.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"manifest-{product}-{year}.json");
    }
}
