/*
 * Decides whether a tool's JSON reply text signals failure and turns exceptions into the matching
 * {success:false,error} payload, so both paths share one error shape.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core;

/// <summary>
/// The pure error/JSON shaping seam for MCP tool results: which JSON reply is
/// a tool-execution failure, and how an exception reaching the surface is rendered as a tool-error payload.
/// </summary>
public static class McpResultFormatter
{
    /// <summary>
    /// Whether a JSON tool reply is a tool-execution failure, i.e. a JSON object carrying a literal
    /// top-level boolean <c>success:false</c>.
    /// </summary>
    public static bool IsErrorResult(string resultText)
    {
        // Null, empty or whitespace text is never an error result.
        if (string.IsNullOrWhiteSpace(resultText))
            return false;
        try
        {
            // Only a real boolean counts: a string "false", a nested success, or a top-level array
            // all give false.
            if (JToken.Parse(resultText) is JObject obj
                && obj.TryGetValue("success", out var success)
                && success.Type == JTokenType.Boolean)
                return success.Value<bool>() == false;
        }
        catch (JsonException)
        {
            // Not valid JSON means not a JSON object, so no literal top-level success:false to find
        }
        return false;
    }

    /// <summary>
    /// Renders an exception reaching the surface as the tool-error payload <c>{success:false,error}</c>,
    /// with the <see cref="TargetInvocationException"/> unwrap
    /// (so the reported message is the real message, not the reflection wrapper's).
    /// </summary>
    public static string FormatExceptionResult(Exception ex)
    {
        // Only one wrapper level is removed; a TargetInvocationException without an inner
        // exception reports its own message.
        var error = ex is TargetInvocationException { InnerException: not null } tie
            ? tie.InnerException
            : ex;
        // An exception with message "boom" yields {"success":false,"error":"boom"}.
        return JsonConvert.SerializeObject(new { success = false, error = error.Message });
    }
}
