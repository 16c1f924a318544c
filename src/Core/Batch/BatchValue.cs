/*
 * Reads the values a batch can carry from JSON and picks a node's input or output pin from a
 * caller's text. BatchValue.Parse maps a JSON token to a typed BatchValue: a number, boolean,
 * text, point, vector, domain or flat list. On bad input it returns null and sets an error
 * message, rather than returning a Null value. StrictPortLookup.Resolve tries a given pin spec
 * against a node's pins in stages: position, exact name or nickname, case-folded name, and finally
 * a failure message. That message offers near names and lists the node's pins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core.Batch
{
    /// <summary>
    /// Null is a real value kind, distinct from the null return Parse uses to report an error.
    /// </summary>
    public enum BatchValueKind { Null, Number, Boolean, Text, Point, Vector, Domain, List }

    /// <summary>
    /// What can travel as a value in a <c>set</c> or a <c>wireValue</c>: a number, a boolean, a piece of
    /// text, a point, a vector, a number domain, or a list of those.
    /// </summary>
    public sealed class BatchValue
    {
        private BatchValue(BatchValueKind kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// Only the property that matches Kind is filled; the others keep their defaults, such as
        /// 0, false or null.
        /// </summary>
        public BatchValueKind Kind { get; private set; }
        public double Number { get; private set; }
        public bool Boolean { get; private set; }
        public string Text { get; private set; }

        /// <summary>x, y, z for a point or vector; start, end for a domain.</summary>
        public double[] Coords { get; private set; }

        public IReadOnlyList<BatchValue> Items { get; private set; }

        /// <summary>A number with no fraction in it.</summary>
        public bool IsWhole
        {
            // Allows a rounding error up to 1e-12, so 3.0000000000001 counts as whole while 3.001
            // does not.
            get { return Kind == BatchValueKind.Number && Math.Abs(Number - Math.Round(Number)) < 1e-12; }
        }

        /// <summary>A list stays a list; null becomes an empty list; anything else becomes a one-item list.</summary>
        public IReadOnlyList<BatchValue> AsList()
        {
            // Returns the stored list itself, not a copy.
            if (Kind == BatchValueKind.List) return Items;
            return Kind == BatchValueKind.Null ? Array.Empty<BatchValue>() : new[] { this };
        }

        /// <summary>A short text form of the value.</summary>
        public string Describe()
        {
            switch (Kind)
            {
                case BatchValueKind.Null: return "null";
                case BatchValueKind.Number: return Number.ToString("R", CultureInfo.InvariantCulture);
                case BatchValueKind.Boolean: return Boolean ? "true" : "false";
                // Text over 40 characters is cut to 40 and followed by an ellipsis inside the
                // quotes.
                case BatchValueKind.Text: return "\"" + (Text.Length > 40 ? Text.Substring(0, 40) + "…" : Text) + "\"";
                case BatchValueKind.Point: return "{point:[" + Join(Coords) + "]}";
                case BatchValueKind.Vector: return "{vector:[" + Join(Coords) + "]}";
                case BatchValueKind.Domain: return "{domain:[" + Join(Coords) + "]}";
                // Shows at most five items, then ", …" when more exist; nested items use their own
                // Describe.
                case BatchValueKind.List: return "[" + string.Join(", ", Items.Take(5).Select(i => i.Describe())) + (Items.Count > 5 ? ", …" : "") + "]";
                default: return Kind.ToString();
            }
        }

        private static string Join(double[] v)
        {
            return string.Join(",", v.Select(d => d.ToString("R", CultureInfo.InvariantCulture)));
        }

        public static BatchValue FromNumber(double d) { return new BatchValue(BatchValueKind.Number) { Number = d }; }
        public static BatchValue FromBoolean(bool b) { return new BatchValue(BatchValueKind.Boolean) { Boolean = b }; }
        /// <summary>
        /// A null string becomes empty text, so Text is never null for a Text value.
        /// </summary>
        public static BatchValue FromText(string s) { return new BatchValue(BatchValueKind.Text) { Text = s ?? string.Empty }; }

        /// <summary>
        /// Reads one JSON value. A value that fits none of the kinds above is returned as nothing, with
        /// <paramref name="error"/> saying why, rather than as a <c>null</c> value.
        /// </summary>
        public static BatchValue Parse(JToken token, out string error)
        {
            error = null;
            // A missing token or a JSON null at the top level is a valid Null value; only null
            // inside a list is rejected.
            if (token == null || token.Type == JTokenType.Null) return new BatchValue(BatchValueKind.Null);

            var array = token as JArray;
            if (array != null)
            {
                var items = new List<BatchValue>();
                foreach (var child in array)
                {
                    // Lists must be flat, so [[1,2],[3]] fails here before any item is parsed.
                    if (child is JArray)
                    {
                        error = "nested lists aren't supported; give one flat list of values";
                        return null;
                    }
                    if (child.Type == JTokenType.Null)
                    {
                        error = "a list can't contain null";
                        return null;
                    }

                    string childError;
                    // Each item goes through the same Parse, and the first bad item fails the
                    // whole list with that item's error.
                    var parsed = Parse(child, out childError);
                    if (parsed == null) { error = childError; return null; }
                    items.Add(parsed);
                }
                return new BatchValue(BatchValueKind.List) { Items = items };
            }

            switch (token.Type)
            {
                case JTokenType.Float:
                case JTokenType.Integer:
                    // Integers and floats both become double, so a JSON 3 and 3.0 give the same
                    // value.
                    return FromNumber(token.Value<double>());
                case JTokenType.Boolean:
                    return FromBoolean(token.Value<bool>());
                case JTokenType.String:
                    return FromText(token.Value<string>());
            }

            var obj = token as JObject;
            if (obj != null)
            {
                // An object must have exactly one property, so {"point":[0,0,0],"x":1} and {} are
                // both rejected.
                var props = obj.Properties().ToList();
                if (props.Count != 1)
                {
                    error = "a value object must be exactly one of {\"point\": [x,y,z]}, {\"vector\": [x,y,z]}, {\"domain\": [a,b]}";
                    return null;
                }

                // The key is trimmed and lower-cased, so " Point " is accepted; the error for an
                // unknown key quotes the name as written.
                var key = props[0].Name.Trim().ToLowerInvariant();
                BatchValueKind kind;
                switch (key)
                {
                    case "point": kind = BatchValueKind.Point; break;
                    case "vector": kind = BatchValueKind.Vector; break;
                    case "domain": kind = BatchValueKind.Domain; break;
                    default:
                        error = "unknown value type '" + props[0].Name + "'. Use point, vector or domain";
                        return null;
                }

                var arr = props[0].Value as JArray;
                // A missing array, or any non-numeric element, including a numeric string such as
                // "1", fails.
                if (arr == null || arr.Any(a => a.Type != JTokenType.Integer && a.Type != JTokenType.Float))
                {
                    error = "'" + key + "' needs a list of numbers";
                    return null;
                }

                var nums = arr.Select(a => a.Value<double>()).ToList();
                if (kind == BatchValueKind.Domain)
                {
                    if (nums.Count != 2) { error = "'domain' needs exactly two numbers: [start, end]"; return null; }
                }
                else
                {
                    if (nums.Count != 2 && nums.Count != 3) { error = "'" + key + "' needs two or three numbers: [x, y] or [x, y, z]"; return null; }
                    // A two-number point or vector gets z = 0, so {"point":[1,2]} has Coords [1,
                    // 2, 0].
                    if (nums.Count == 2) nums.Add(0.0);
                }
                return new BatchValue(kind) { Coords = nums.ToArray() };
            }

            // Anything left over, such as a JSON object that isn't a value object or other token
            // types, fails with its compact JSON in the message.
            error = "unsupported value: " + token.ToString(Formatting.None);
            return null;
        }
    }

    /// <summary>
    /// Picks one of a node's own input or output pins: a position, the exact name or nickname, a
    /// different case, or one the caller shortened.
    /// </summary>
    public static class StrictPortLookup
    {
        /// <summary>
        /// Stages run in a fixed order, and the first stage with any match decides: a unique match
        /// resolves, while several matches fail with a message naming them and how to pick one.
        /// </summary>
        public static ParamLookupResult Resolve(string spec, IReadOnlyList<ParamIdentity> ports, bool isInput, string ownerLabel)
        {
            // A null pin list is treated as empty, and that fails at once with "has no inputs" or
            // "has no outputs".
            if (ports == null) ports = Array.Empty<ParamIdentity>();
            var side = isInput ? "input" : "output";
            if (ports.Count == 0) return ParamLookupResult.Failed(ownerLabel + " has no " + side + "s");

            var key = (spec ?? string.Empty).Trim();
            if (key.Length == 0) return ParamLookupResult.Failed("no " + side + " given for " + ownerLabel + ". " + Cap(side) + "s: " + List(ports));

            // Numeric text is always taken as a position, never as a name, so a pin literally
            // named "2" can only be reached by its index.
            if (IsNumeric(key))
            {
                // A position must exist on this node.
                var byIndex = ParamSpecLookup.Resolve(key, ports, isInput, ownerLabel, "param");
                if (!byIndex.IsResolved) return ParamLookupResult.Failed(side + " index " + key + " doesn't exist on " + ownerLabel + ". " + Cap(side) + "s: " + List(ports));
                return byIndex;
            }

            // Exact, case-sensitive comparison against both Name and NickName.
            var exact = Matches(ports, p => p.Name == key || p.NickName == key);
            if (exact.Count == 1) return ParamLookupResult.Resolved(exact[0]);
            if (exact.Count > 1) return ParamLookupResult.Failed("'" + key + "' matches " + exact.Count + " " + side + "s on " + ownerLabel + " (" + string.Join(", ", exact) + "); use the index. " + Cap(side) + "s: " + List(ports));

            // Reached only when no exact match exists, so "Radius" can still pick "radius" if it
            // is the only one.
            var folded = Matches(ports, p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase) || p.NickName.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (folded.Count == 1) return ParamLookupResult.Resolved(folded[0]);
            if (folded.Count > 1) return ParamLookupResult.Failed("'" + key + "' matches " + folded.Count + " " + side + "s on " + ownerLabel + " when case is ignored (" + string.Join(", ", folded) + "); write the exact case or the index. " + Cap(side) + "s: " + List(ports));

            // Matches either way round, so "Rad" finds "Radius" and "Radius X" finds "Radius";
            // needles shorter than two characters never match.
            var containing = Matches(ports, p => Contains(p.Name, key) || Contains(p.NickName, key) || Contains(key, p.Name) || Contains(key, p.NickName));
            if (containing.Count == 0)
            {
                // Used only when containment found nothing; the pins whose nickname or name equals
                // the closest word become the suggestions.
                var near = BatchNames.Closest(key, ports.SelectMany(p => new[] { p.NickName, p.Name }));
                if (near != null) containing = Matches(ports, p => p.NickName == near || p.Name == near);
            }
            // Even with matches here the lookup still fails; at most three pins are offered as
            // nickname with the name in parentheses.
            var suggestion = containing.Count == 0 ? string.Empty : " Did you mean " + string.Join(" or ", containing.Take(3).Select(i => "'" + ports[i].NickName + "' (" + ports[i].Name + ")")) + "?";
            return ParamLookupResult.Failed("no " + side + " named '" + key + "' on " + ownerLabel + "." + suggestion + " " + Cap(side) + "s: " + List(ports));
        }

        public static string List(IReadOnlyList<ParamIdentity> ports)
        {
            var parts = new List<string>();
            // Shows at most the first twelve pins as "index name", or "index nickname (name)" when
            // the two differ.
            for (var i = 0; i < ports.Count && i < 12; i++)
            {
                var p = ports[i];
                parts.Add(p.NickName == p.Name ? (i + " " + p.Name) : (i + " " + p.NickName + " (" + p.Name + ")"));
            }
            // With 15 pins, this appends "… 3 more".
            if (ports.Count > 12) parts.Add("… " + (ports.Count - 12) + " more");
            return string.Join(", ", parts);
        }

        private static List<int> Matches(IReadOnlyList<ParamIdentity> ports, Func<ParamIdentity, bool> test)
        {
            var found = new List<int>();
            for (var i = 0; i < ports.Count; i++) if (test(ports[i])) found.Add(i);
            return found;
        }

        private static bool Contains(string haystack, string needle)
        {
            return !string.IsNullOrEmpty(haystack) && !string.IsNullOrEmpty(needle) && needle.Length >= 2 && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Also counts digit strings too large for int, such as "99999999999", as numeric, so they
        /// fail as a missing index rather than as an unknown name.
        /// </summary>
        private static bool IsNumeric(string s)
        {
            int ignored;
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ignored)) return true;
            // A lone "+" or "-" is not numeric.
            var start = s[0] == '+' || s[0] == '-' ? 1 : 0;
            if (start >= s.Length) return false;
            for (var i = start; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Assumes a non-empty string; it is only given "input" or "output".
        /// </summary>
        private static string Cap(string s) { return char.ToUpperInvariant(s[0]) + s.Substring(1); }
    }
}
