/*
 * Handlers are tagged with McpInputSchemaAttribute naming a manifest resource, and Load turns such
 * a resource into a standalone JsonElement that must be a JSON object.
 */
using System.Reflection;
using System.Text.Json;

namespace Cordyceps.Core;

/// <summary>
/// Tags an MCP handler with the embedded schema resource carrying its MCP <c>inputSchema</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class McpInputSchemaAttribute : Attribute
{
    public McpInputSchemaAttribute(string resourceName) => ResourceName = resourceName;

    public string ResourceName { get; }
}

/// <summary>
/// Loads embedded JSON Schema resources as parsed JSON values.
/// </summary>
public static class McpInputSchema
{
    /// <summary>Reads and parses the embedded schema resource <paramref name="resourceName"/>
    /// from <paramref name="assembly"/>; throws when it is absent or not a JSON
    /// object.</summary>
    public static JsonElement Load(Assembly assembly, string resourceName)
    {
        // A missing resource gives a null stream, turned into an InvalidOperationException naming
        // it; malformed JSON surfaces as the parser's own exception.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded schema '{resourceName}' not found");
        using var reader = new StreamReader(stream);
        using var doc = JsonDocument.Parse(reader.ReadToEnd());
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"Embedded schema '{resourceName}' is not a JSON object");
        // Clone detaches the root from the document that the using disposes on return; without it
        // the returned element would be unusable.
        return doc.RootElement.Clone();
    }
}
