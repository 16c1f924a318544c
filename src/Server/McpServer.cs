/*
 * The MCP server inside the plug-in: JSON-RPC 2.0 over HTTP POST on 127.0.0.1 at /mcp, answered with
 * plain JSON (MCP's streamable HTTP without streams). A tool call is an HTTP request: its arguments
 * are bound to the tool method's parameters by name and it runs inside the document lock.
 */
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Cordyceps.Core;
using Cordyceps.Tools;
using ModelContextProtocol.Server;

namespace Cordyceps.Server;

/// <summary>
/// Tools are found by reflection once, at construction. Each HTTP request is answered on its own
/// task, and tool work is serialised by the document lock. `Handle` maps one JSON-RPC text to its
/// reply and does not depend on HTTP.
/// </summary>
public sealed class McpServer : IDisposable
{
    /// <summary>
    /// This is returned from initialize only when the client sends no protocolVersion. Otherwise
    /// the client's version is echoed back unchanged.
    /// </summary>
    private const string LatestProtocol = "2025-06-18";

    /// <summary>
    /// Target is the single instance of the tool's type, shared by every call to its methods.
    /// </summary>
    private sealed record Tool(string Name, string Description, JsonElement Schema, object Target, MethodInfo Method);

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Tool> _tools = new(StringComparer.Ordinal);
    /// <summary>
    /// Tool calls run one at a time through this lock. A call held past 30 seconds comes back as an
    /// error result, not a hang.
    /// </summary>
    private readonly DocumentLock _lock = new(TimeSpan.FromSeconds(30));
    /// <summary>
    /// This observes every tool call by name and action and may add text to the reply.
    /// </summary>
    private readonly SingleStepNudge _nudge = new();

    public McpServer(int port, GrasshopperContext context)
    {
        Address = $"http://127.0.0.1:{port}/mcp";
        // The prefix is the root, so every path reaches `Answer`, which returns 404 for anything
        // but /mcp.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        Assembly assembly = typeof(McpServer).Assembly;
        foreach (Type type in assembly.GetTypes().Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null))
        {
            // Each tool type needs a constructor that takes a GrasshopperContext. One instance is
            // made per server.
            object target = Activator.CreateInstance(type, context);
            foreach (MethodInfo method in type.GetMethods().Where(m => m.GetCustomAttribute<McpServerToolAttribute>() != null))
            {
                string name = McpNaming.ToSnakeCase(method.Name);
                // Every tool method must carry McpInputSchema, because its resource name is read
                // without a null check. A later method with the same snake-case name replaces the
                // earlier one.
                _tools[name] = new Tool(name, method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                    McpInputSchema.Load(assembly, method.GetCustomAttribute<McpInputSchemaAttribute>().ResourceName), target, method);
            }
        }
    }

    public string Address { get; }

    /// <summary>The plug-in's version, less any "+build" suffix.</summary>
    public static string Version => SkillPairing.ReleaseVersion(
        typeof(McpServer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>Binds the port and serves in the background; throws HttpListenerException when the port can't be bound.</summary>
    public void Start()
    {
        // If binding fails, this throws before Serve is started, so no loop runs for a failed
        // start.
        _listener.Start();
        Task.Run(Serve);
    }

    public void Dispose()
    {
        // Stop runs only on a listening listener, so disposing after a failed start goes straight
        // to Close.
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext http;
            // Once the listener is stopped or closed, GetContextAsync throws and the loop ends.
            try { http = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // This task is not awaited, so requests overlap. Only the document lock inside Call
            // orders their tool work.
            _ = Task.Run(() => Answer(http));
        }
    }

    private void Answer(HttpListenerContext http)
    {
        using HttpListenerResponse response = http.Response;
        // Each connection carries one request and is closed after the reply.
        response.KeepAlive = false;
        if (http.Request.Url?.AbsolutePath != "/mcp") { response.StatusCode = 404; return; }
        if (http.Request.HttpMethod != "POST") { response.StatusCode = 405; return; }
        string body;
        using (var reader = new StreamReader(http.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        string reply = Handle(body);
        // A notification gets 202 with an empty body, as JSON-RPC sends no response to one.
        if (reply == null) { response.StatusCode = 202; response.ContentLength64 = 0; return; }
        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>One JSON-RPC message in, its response out; null for a notification.</summary>
    public string Handle(string body)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { return JsonRpcEnvelope.Serialize(JsonRpcEnvelope.Build(null, null, "Parse error", -32700)); }
        using (document)
        {
            JsonElement request = document.RootElement;
            if (request.ValueKind != JsonValueKind.Object)
                return JsonRpcEnvelope.Serialize(JsonRpcEnvelope.Build(null, null, "Invalid Request", -32600));
            // A notification returns null before its method is looked at, so it never runs a tool.
            if (JsonRpcEnvelope.IsNotification(request)) return null;
            JsonElement? id = JsonRpcEnvelope.EchoId(request);
            // A missing or non-string method becomes null and falls to the default case, which
            // reports "Method not found".
            string method = request.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            JsonElement parameters = request.TryGetProperty("params", out var p) ? p : default;
            object result;
            switch (method)
            {
                case "initialize":
                    result = new Dictionary<string, object>
                    {
                        ["protocolVersion"] = Text(parameters, "protocolVersion") ?? LatestProtocol,
                        ["capabilities"] = new { tools = new { listChanged = false } },
                        ["serverInfo"] = new { name = "Hyperceps", version = Version },
                        ["instructions"] = SkillPairing.Header(Version),
                    };
                    break;
                case "ping":
                    result = new { };
                    break;
                case "tools/list":
                    result = new { tools = _tools.Values.Select(t => new { name = t.Name, description = t.Description, inputSchema = t.Schema }) };
                    break;
                case "tools/call":
                    string name = Text(parameters, "name");
                    if (name == null || !_tools.TryGetValue(name, out Tool tool))
                        return JsonRpcEnvelope.Serialize(JsonRpcEnvelope.Build(id, null, $"Unknown tool: {name}", -32602));
                    // If arguments are missing, the default element has no properties. Text then
                    // returns null for each parameter, so each one takes its default.
                    result = Call(tool, parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("arguments", out var a) ? a : default);
                    break;
                default:
                    return JsonRpcEnvelope.Serialize(JsonRpcEnvelope.Build(id, null, $"Method not found: {method}", -32601));
            }
            return JsonRpcEnvelope.Serialize(JsonRpcEnvelope.Build(id, result, null, 0));
        }
    }

    private object Call(Tool tool, JsonElement arguments)
    {
        // Arguments bind by parameter name. A string parameter gets a non-string value as its raw
        // JSON, so `["A","B"]` arrives as the text `["A","B"]`. A missing argument takes the
        // parameter's default, or null if it has none.
        object[] values = tool.Method.GetParameters().Select(p =>
        {
            string text = Text(arguments, p.Name, raw: true);
            if (text == null) return p.HasDefaultValue ? p.DefaultValue : null;
            return p.ParameterType == typeof(string) ? text : Convert.ChangeType(text, p.ParameterType, System.Globalization.CultureInfo.InvariantCulture);
        }).ToArray();

        string reply;
        bool isError;
        try
        {
            // Invoke wraps a tool's exception in TargetInvocationException. That, and a lock
            // timeout, become error results below instead of JSON-RPC errors.
            reply = _lock.Run(() => (string)tool.Method.Invoke(tool.Target, values));
            // A tool that reports failure in its own JSON still returns normally. The formatter
            // reads that reply to set isError.
            isError = McpResultFormatter.IsErrorResult(reply);
        }
        catch (Exception error)
        {
            reply = McpResultFormatter.FormatExceptionResult(error);
            isError = true;
        }
        // The nudge sees every call, failed or not, with the action argument if there is one.
        reply = SingleStepNudge.AddTo(reply, _nudge.Observe(tool.Name, Text(arguments, "action")));
        return new { content = new[] { new { type = "text", text = reply } }, isError };
    }

    /// <summary>A property as text: a JSON string as its text; with <paramref name="raw"/>, any other value as its JSON text.</summary>
    private static string Text(JsonElement obj, string name, bool raw = false)
    {
        // A missing property, or one that is JSON null, gives null even with `raw`. For example,
        // `{"depth":3}` gives null for "depth" normally but "3" with `raw`.
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : raw ? value.GetRawText() : null;
    }
}
