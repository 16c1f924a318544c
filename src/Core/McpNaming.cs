/*
 * Converts PascalCase member names to the snake_case used on the wire, one character at a time.
 */
using System.Text;

namespace Cordyceps.Core;

/// <summary>
/// Centralises the MCP-wire name shape the surface emits.
/// </summary>
public static class McpNaming
{
    /// <summary>PascalCase to snake_case (<c>GetDocument</c> ->
    /// <c>get_document</c>): lowercase with an underscore before each uppercase letter after the first.
    /// </summary>
    public static string ToSnakeCase(string name)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            // Each uppercase letter past index 0 gets its own underscore, so "SetXY" becomes
            // "set_x_y"; a leading capital gets none.
            if (i > 0 && char.IsUpper(name[i]))
                sb.Append('_');
            sb.Append(char.ToLower(name[i]));
        }
        return sb.ToString();
    }
}
