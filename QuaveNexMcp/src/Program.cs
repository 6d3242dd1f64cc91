using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace QuaveNex.Mcp;

/// <summary>
/// The MCP server's start: JSON-RPC 2.0, one message a line, requests on standard input and one
/// reply line each on standard output, which carries nothing else. It ends with its input. The
/// log is the one QUAVENEX_DATA_DIR names, or the path given as the only argument.
/// </summary>
internal static class Program
{
    private const string LatestProtocolVersion = "2025-06-18";

    // Quotes and '+' are written as they are, so the assistant reads the text as plain JSON.
    private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static int Main(string[] args)
    {
        var reader = new LogReader(args.Length > 0 ? args[0] : LogReader.DefaultDatabasePath());
        // Clients speak UTF-8 whatever the console's code page, which would garble a path.
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        while (input.ReadLine() is { } line)
        {
            if (line.Trim().Length > 0 && Answer(reader, line) is { } reply)
            {
                output.WriteLine(reply.ToJsonString(Plain));
                output.Flush();
            }
        }

        return 0;
    }

    /// <summary>The reply to one line, or null for a notification, which gets none.</summary>
    private static JsonObject? Answer(LogReader reader, string line)
    {
        JsonObject request;
        try
        {
            request = JsonNode.Parse(line) as JsonObject ?? throw new JsonException("A message is a JSON object.");
        }
        catch (JsonException ex)
        {
            return Error(null, -32700, "Parse error: " + ex.Message);
        }

        if (!request.TryGetPropertyValue("id", out var id))
            return null;
        var parameters = request["params"] as JsonObject ?? new JsonObject();
        var method = request["method"] is JsonValue value && value.TryGetValue(out string? name) ? name : null;
        return method switch
        {
            "initialize" => Result(id, new JsonObject
            {
                ["protocolVersion"] = parameters["protocolVersion"]?.DeepClone() ?? LatestProtocolVersion,
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = "quavenex",
                    ["version"] = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                },
            }),
            "ping" => Result(id, new JsonObject()),
            "tools/list" => Result(id, new JsonObject { ["tools"] = Tools.Definitions() }),
            "tools/call" => Result(id, Call(reader, parameters)),
            null => Error(id, -32600, "Invalid request: no method."),
            _ => Error(id, -32601, "Method not found: " + method),
        };
    }

    /// <summary>A tool's answer as text content; what the tool refuses, and a missing log, as a tool error.</summary>
    private static JsonObject Call(LogReader reader, JsonObject parameters)
    {
        var name = parameters["name"] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
        string content;
        var failed = false;
        try
        {
            content = Tools.Call(reader, name, parameters["arguments"] as JsonObject ?? new JsonObject()).ToJsonString(Plain);
        }
        catch (Exception ex) when (ex is ArgumentException or FileNotFoundException or SqliteException)
        {
            content = ex.Message;
            failed = true;
        }

        return new JsonObject
        {
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = content }),
            ["isError"] = failed,
        };
    }

    private static JsonObject Result(JsonNode? id, JsonObject result) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result };

    private static JsonObject Error(JsonNode? id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
