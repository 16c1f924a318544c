/*
 * Small parsers shared by the batch and sweep readers: the words people write for true and false,
 * and a colour written back as "#AARRGGBB".
 */
using System.Drawing;

namespace Cordyceps.Core;

public static class ParseHelpers
{
    private static readonly string[] TrueWords = { "true", "yes", "y", "on", "1" };
    private static readonly string[] FalseWords = { "false", "no", "n", "off", "0" };

    public static bool TryParseBool(string text, out bool value)
    {
        string t = (text ?? string.Empty).Trim().ToLowerInvariant();
        value = TrueWords.Contains(t);
        return value || FalseWords.Contains(t);
    }

    public static string ColorToHex(Color colour) => $"#{colour.A:X2}{colour.R:X2}{colour.G:X2}{colour.B:X2}";
}
