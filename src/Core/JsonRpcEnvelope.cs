/*
 * Produces JSON-RPC 2.0 response text: EchoId pulls a cloned id from the request, or null for a
 * notification, Build assembles the reply dictionary around it, and Serialize writes it compactly.
 */
using System.Text.Json;

namespace Cordyceps.Core;

/// <summary>
/// JSON-RPC 2.0 response envelope: a request carries an <c>id</c> and gets a response
/// echoing it, a notification carries none and gets no response at all
/// (<see cref="IsNotification"/> / <see cref="EchoId"/> below).
/// </summary>
public static class JsonRpcEnvelope
{
    /// <summary>
    /// Compact output; null-valued properties of objects placed under result are left out of the
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>True when the request carries no <c>id</c>, so no response is owed.</summary>
    public static bool IsNotification(JsonElement request)
        => !request.TryGetProperty("id", out var id) || id.ValueKind == JsonValueKind.Undefined;

    /// <summary>The request's <c>id</c> to echo back in the response; <c>null</c> for notifications.
    /// Cloned so it stays valid after the source <c>JsonDocument</c> is disposed.
    /// </summary>
    public static JsonElement? EchoId(JsonElement request)
        => IsNotification(request) ? null : request.GetProperty("id").Clone();

    /// <summary>Builds the envelope as a Dictionary, not an anonymous type, so whether <c>"id"</c>
    /// is emitted can branch at runtime on whether a response id is given.
    /// </summary>
    public static Dictionary<string, object?> Build(JsonElement? responseId, object? result, string? errorMessage, int errorCode)
    {
        var response = new Dictionary<string, object?> { ["jsonrpc"] = "2.0" };
        // A null responseId, as EchoId gives for a notification, omits the id key entirely rather
        // than writing id:null.
        if (responseId != null) response["id"] = responseId.Value;
        // An error message wins over result: with one, any given result is dropped and errorCode
        // is used; without one, errorCode is ignored and result is written.
        if (errorMessage != null)
            response["error"] = new Dictionary<string, object?> { ["code"] = errorCode, ["message"] = errorMessage };
        else
            response["result"] = result;
        return response;
    }

    public static string Serialize(Dictionary<string, object?> response)
        => JsonSerializer.Serialize(response, SerializerOptions);
}
