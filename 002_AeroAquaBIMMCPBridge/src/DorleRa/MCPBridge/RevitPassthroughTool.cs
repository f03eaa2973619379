using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace DorleRa.MCPBridge;

/// <summary>Thrown for JSON-RPC errors that carry Revit's original code/kind.
/// <see cref="RevitPassthroughTool.InvokeAsync"/> re-emits these with the same code,
/// message and kind instead of folding them into a generic error envelope.</summary>
internal sealed class RevitPipeException : Exception
{
    public int Code { get; }
    public string Kind { get; }
    /// <summary>Optional error data from the add-in, forwarded as <c>error.data</c>.</summary>
    public JsonNode? ErrorData { get; }

    public RevitPipeException(int code, string message, string kind, JsonNode? data = null)
        : base(message)
    {
        this.Code = code;
        this.Kind = kind;
        this.ErrorData = data;
    }
}

/// <summary>
/// A Revit add-in tool, declared on the HTTP MCP surface by value rather than discovered
/// by reflection over a compiled tool class.
///
/// Name / description / input-schema / output-schema / annotations are supplied by the
/// caller and exposed as-is through <see cref="ProtocolTool"/>. <c>InvokeAsync</c>
/// forwards the call to Revit over the pipe and wraps the result.
/// </summary>
internal sealed class RevitPassthroughTool : McpServerTool
{
    private readonly Tool _tool;
    private readonly bool _hasRevitInstanceId;
    private readonly TimeSpan? _timeout;
    private readonly bool _hasOutputSchema;
    /// <summary>Closed set of property names from the input schema, or null when the
    /// schema isn't closed or can't be walked. When <c>null</c> we forward arguments
    /// untouched.</summary>
    private readonly HashSet<string>? _allowedArgs;

    public RevitPassthroughTool(
        string name,
        string title,
        string description,
        JsonElement inputSchema,
        bool readOnly,
        bool destructive,
        bool idempotent,
        bool openWorld,
        bool hasRevitInstanceId,
        double? timeoutSeconds = null,
        JsonElement? outputSchema = null)
    {
        this._hasRevitInstanceId = hasRevitInstanceId;
        // A zero, negative or missing timeout becomes null and is passed through as such to
        // CallAsync.
        this._timeout = timeoutSeconds.HasValue && timeoutSeconds.Value > 0
            ? TimeSpan.FromSeconds(timeoutSeconds.Value)
            : null;
        // Only presence matters; the schema content is never checked against results.
        this._hasOutputSchema = outputSchema.HasValue;
        this._allowedArgs = ClosedSchemaProperties(inputSchema);

        // Built by hand: the caller already carries schema/annotations as raw JSON.
        this._tool = new Tool
        {
            Name = name,
            Title = title,
            Description = description,
            InputSchema = inputSchema,
            OutputSchema = outputSchema,
            Annotations = new ToolAnnotations
            {
                Title = title,
                ReadOnlyHint = readOnly,
                DestructiveHint = destructive,
                IdempotentHint = idempotent,
                OpenWorldHint = openWorld,
            },
        };
    }

    public override Tool ProtocolTool => this._tool;

    /// <summary>
    /// No attribute metadata, since the tool is declared by value rather than via reflection.
    /// </summary>
    public override IReadOnlyList<object> Metadata => [];

    public override async ValueTask<CallToolResult> InvokeAsync(
        RequestContext<CallToolRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        JsonObject arguments = new();
        IDictionary<string, JsonElement>? args = request.Params?.Arguments;
        if (args != null)
        {
            foreach (KeyValuePair<string, JsonElement> kv in args)
            {
                // Each argument is re-parsed into a mutable node so keys can be checked and
                // removed below. A JSON null argument keeps its key with a null value.
                arguments[kv.Key] = JsonNode.Parse(kv.Value.GetRawText());
            }
        }

        // Closed-schema enforcement, bridge-side pre-check: an unknown argument name is
        // rejected here instead of waiting for the pipe round-trip. Skipped when
        // _allowedArgs is null (see ClosedSchemaProperties).
        if (this._allowedArgs != null)
        {
            List<string> unknown = arguments
                .Select(kv => kv.Key)
                .Where(k => !this._allowedArgs.Contains(k) && k != "revitInstanceId")
                .ToList();
            if (unknown.Count > 0)
            {
                // Rejected before the PID check and before any pipe traffic, so nothing reaches
                // Revit.
                return this.Wrap(UnknownArgsError(unknown, this._allowedArgs));
            }
        }

        int pid = Program.RevitPid;
        // A PID of 0 disables the instance check entirely.
        if (pid != 0)
        {
            int instanceId = 0;
            try
            {
                // A missing key reads as null here. A value that isn't an int (a string, or 1.5)
                // makes GetValue throw and lands in the catch.
                JsonNode? instanceNode = arguments["revitInstanceId"];
                if (instanceNode != null)
                {
                    instanceId = instanceNode.GetValue<int>();
                }
            }
            catch
            {
                // Treated as 0 (absent).
            }

            // 0 means "not given", so only a supplied, different, non-zero id is rejected.
            if (instanceId != 0 && instanceId != pid)
            {
                return this.Wrap(PidError(instanceId, pid));
            }
        }

        if (!this._hasRevitInstanceId)
        {
            // This must run after the PID check, which still needs to read the key.
            arguments.Remove("revitInstanceId");
        }

        JsonNode node;
        try
        {
            // A missing pipe throws into the generic catch below, giving kind
            // "InvalidOperationException" and no code.
            RevitPipe pipe = Program.RevitPipe
                ?? throw new InvalidOperationException("Bridge not connected to Revit pipe.");
            node = await pipe.CallAsync(this._tool.Name, arguments, cancellationToken, this._timeout);
        }
        catch (RevitPipeException ex)
        {
            // Re-emit the upstream error with its code, message and kind.
            JsonObject errNode = new()
            {
                ["code"] = ex.Code,
                ["message"] = ex.Message,
                ["kind"] = ex.Kind,
            };
            JsonNode? errData = ex.ErrorData;
            if (errData != null)
            {
                // Cloned because a JsonNode can have only one parent. Attaching the exception's
                // node directly would fail if it is already parented.
                errNode["data"] = errData.DeepClone();
            }

            node = new JsonObject
            {
                ["isError"] = true,
                ["error"] = errNode,
            };
        }
        catch (Exception ex)
        {
            JsonObject errNode = new()
            {
                ["message"] = ex.Message,
                ["kind"] = ex.GetType().Name,
            };
            node = new JsonObject
            {
                ["isError"] = true,
                ["error"] = errNode,
            };
        }

        return this.Wrap(node);
    }

    // An `imageBase64` key (with optional `mimeType`) is lifted into an image content
    // block; the remaining structured JSON is kept as text.
    private CallToolResult Wrap(JsonNode node)
    {
        // Only the plain-text path below applies this flag to the result.
        bool isError = node is JsonObject obj && obj["isError"] is JsonValue isErrorVal
            && isErrorVal.TryGetValue<bool>(out bool flag) && flag;

        if (node is JsonObject meta && meta["imageBase64"] is JsonValue imgVal
            && imgVal.TryGetValue<string>(out string? base64) && !string.IsNullOrEmpty(base64))
        {
            // Used when mimeType is absent, not a string, or blank.
            string mimeType = "image/png";
            if (meta["mimeType"] is JsonValue mimeVal
                && mimeVal.TryGetValue<string>(out string? mime) && !string.IsNullOrWhiteSpace(mime))
            {
                mimeType = mime;
            }

            // Cloned so removing imageBase64 leaves the caller's node unchanged. mimeType stays in
            // the text copy.
            JsonObject stripped = (JsonObject)meta.DeepClone();
            stripped.Remove("imageBase64");
            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                return this.WithStructured(new CallToolResult
                {
                    Content = new List<ContentBlock>
                    {
                        ImageContentBlock.FromBytes(bytes, mimeType),
                        new TextContentBlock { Text = stripped.ToJsonString() },
                    },
                }, stripped);
            }
            catch (FormatException)
            {
                // Fall through to the plain JSON-text path below on a malformed base64
                // string rather than failing the whole call.
            }
        }

        CallToolResult result = new()
        {
            Content = new List<ContentBlock>
            {
                new TextContentBlock { Text = node?.ToJsonString() ?? "null" },
            },
        };
        if (isError)
        {
            result.IsError = true;
        }

        return this.WithStructured(result, node);
    }

    // Attaches the JSON object as structuredContent when the tool declares an output
    // schema; non-objects and error results are left without it.
    private CallToolResult WithStructured(CallToolResult result, JsonNode? node)
    {
        // Only tools constructed with an output schema get structuredContent.
        if (!this._hasOutputSchema || node is not JsonObject obj)
        {
            return result;
        }

        if (obj["isError"] is JsonValue isErrorVal
            && isErrorVal.TryGetValue<bool>(out bool flag) && flag)
        {
            return result;
        }

        using JsonDocument doc = JsonDocument.Parse(obj.ToJsonString());
        result.StructuredContent = doc.RootElement.Clone();
        return result;
    }

    /// <summary>Returns the declared <c>properties</c> names when the root schema is an
    /// object with <c>additionalProperties:false</c> and a <c>properties</c> object, so the
    /// bridge can reject unknown arguments. Returns <c>null</c> for any other shape
    /// (missing/non-false <c>additionalProperties</c>, missing <c>properties</c>, or
    /// anything the parse doesn't understand).</summary>
    private static HashSet<string>? ClosedSchemaProperties(JsonElement schema)
    {
        try
        {
            if (schema.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Only a literal false closes the schema. true, an object sub-schema, or absence all
            // leave arguments unchecked.
            if (!schema.TryGetProperty("additionalProperties", out JsonElement addl) || addl.ValueKind != JsonValueKind.False)
            {
                return null;
            }

            if (!schema.TryGetProperty("properties", out JsonElement props) || props.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The ordinal comparer makes names case-sensitive, so "Name" is rejected when only
            // "name" is declared.
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty prop in props.EnumerateObject())
            {
                names.Add(prop.Name);
            }

            return names;
        }
        catch
        {
            // Any surprise shape means "can't enforce a closed schema here", which is a
            // safe null (forward unchanged), never an error.
            return null;
        }
    }

    /// <summary>Builds a -32602 <c>isError</c> tool result (code/message/
    /// kind:"UnknownArgument"/data.unknownArguments) for undeclared arguments.</summary>
    private static JsonNode UnknownArgsError(List<string> unknown, HashSet<string> allowed)
    {
        string verb = unknown.Count == 1 ? "Unknown argument" : "Unknown arguments";
        // For example, ["a","b"] gives "'a', 'b'".
        string listed = string.Join(", ", unknown.Select(u => $"'{u}'"));
        // Sorted so the message is stable regardless of set order; {"b","a"} lists as "a, b".
        string accepted = string.Join(", ", allowed.OrderBy(a => a, StringComparer.Ordinal));
        return new JsonObject
        {
            ["isError"] = true,
            ["error"] = new JsonObject
            {
                ["code"] = -32602,
                ["message"] = $"{verb}: {listed}. This tool accepts only: {accepted}. "
                    + "(Check the spelling against the tool's input schema — an argument that is not declared is "
                    + "rejected rather than ignored, so a typo can't silently change what the call does.)",
                ["kind"] = "UnknownArgument",
                ["data"] = new JsonObject
                {
                    ["kind"] = "UnknownArgument",
                    ["unknownArguments"] = new JsonArray(unknown.Select(u => (JsonNode)u).ToArray()),
                },
            },
        };
    }

    /// <summary>
    /// Uses the same -32602 code as unknown arguments but carries no data object.
    /// </summary>
    private static JsonNode PidError(int provided, int expected)
    {
        return new JsonObject
        {
            ["isError"] = true,
            ["error"] = new JsonObject
            {
                ["code"] = -32602,
                ["message"] = $"revitInstanceId {provided} does not match this bridge's Revit PID {expected}. "
                    + "Call get_running_revit_instances first to obtain the correct ID.",
                ["kind"] = "PidMismatch",
            },
        };
    }
}
