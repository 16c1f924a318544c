/*
 * Turns the raw batch tool arguments, each section arriving as a JSON string, into a BatchSpec,
 * adding every problem to one shared error list instead of stopping at the first. Parse reads each
 * section through ReadArray and ReadJson, passes each element to an entry parser along with a path
 * such as "set[3]", and keeps only the entries that parser returns. The entry parsers share small
 * readers that return null both when a field is absent and when it is malformed, and they record
 * an error only in the malformed case. Whether the spec is usable is read from the errors list
 * after Parse returns.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core.Batch
{
    /// <summary>
    /// Parses and validates a batch spec, collecting every problem with a path.
    ///
    /// This runs before any Grasshopper work and is the agent's fastest feedback
    /// loop: the whole spec is checked before a component is created, so a batch
    /// with three mistakes reports three errors in one reply instead of one per
    /// round-trip. Every path resolves against exactly one local scheme:
    /// "components[2].inputModifiers.i", "wires[0][1]".
    /// </summary>
    public static class BatchSpecParser
    {
        // The shortcut keys a components[] entry must use to say what to create.
        private static readonly string[] Shortcuts = { "type", "param", "panel", "slider", "valueList", "toggle" };
        /// <summary>
        /// Allowed keys for each kind of object; CheckFields reports any other key, using an exact,
        /// case-sensitive match. A set[] entry has no ref, type, toggle, x, y or addOutputs, so for
        /// example "x" inside a set is reported as an unknown field.
        /// </summary>
        private static readonly string[] ComponentFields = { "ref", "type", "param", "panel", "multiline", "slider", "valueList", "toggle", "nickname", "x", "y", "inputs", "outputs", "addOutputs", "inputModifiers", "outputModifiers" };
        private static readonly string[] SetFields = { "target", "value", "panel", "multiline", "slider", "valueList", "nickname", "inputs", "outputs", "inputModifiers", "outputModifiers" };
        /// <summary>
        /// insert entries name the new component with ref, the existing wire with on, and optional
        /// in and out ports.
        /// </summary>
        private static readonly string[] InsertFields = { "ref", "on", "in", "out" };
        private static readonly string[] GroupFields = { "name", "extend", "color", "members" };
        private static readonly string[] SliderFields = { "min", "max", "value", "decimals" };
        private static readonly string[] ValueListFields = { "items", "selected" };
        /// <summary>
        /// Keys accepted in options; a key left out keeps the default of a new BatchOptions.
        /// </summary>
        private static readonly string[] OptionFields = { "atomic", "dryRun", "solve", "returnRuntimeMessages", "maxOperations", "timeoutSeconds" };

        /// <summary>Parse the raw tool arguments into a BatchSpec, appending problems to errors.</summary>
        public static BatchSpec Parse(BatchRawInput raw, List<string> errors)
        {
            var spec = new BatchSpec();

            // Sections are read independently. Bad JSON in one section adds one error and reads as
            // an empty list, while the other sections are still parsed and checked.
            var components = ReadArray("components", raw.Components, errors);
            for (var i = 0; i < components.Count; i++)
            {
                // The path carries the original index, so a rejected entry doesn't shift the paths
                // of the entries after it. If components[1] is dropped, the third element still
                // reports as components[2].
                var entry = ParseComponent($"components[{i}]", components[i], errors);
                if (entry != null) spec.Components.Add(entry);
            }
            var sets = ReadArray("set", raw.Set, errors);
            for (var i = 0; i < sets.Count; i++)
            {
                var entry = ParseSet($"set[{i}]", sets[i], errors);
                if (entry != null) spec.Set.Add(entry);
            }
            var inserts = ReadArray("insert", raw.Insert, errors);
            for (var i = 0; i < inserts.Count; i++)
            {
                var entry = ParseInsert($"insert[{i}]", inserts[i], errors);
                if (entry != null) spec.Insert.Add(entry);
            }
            var wires = ReadArray("wires", raw.Wires, errors);
            for (var i = 0; i < wires.Count; i++)
            {
                // The false argument forbids the "*" wildcard in wires; disconnect below passes
                // true to allow it on one side.
                var entry = ParseWire($"wires[{i}]", wires[i], false, errors);
                if (entry != null) spec.Wires.Add(entry);
            }
            var disconnects = ReadArray("disconnect", raw.Disconnect, errors);
            for (var i = 0; i < disconnects.Count; i++)
            {
                var entry = ParseWire($"disconnect[{i}]", disconnects[i], true, errors);
                if (entry != null) spec.Disconnect.Add(entry);
            }
            var deletes = ReadArray("delete", raw.Delete, errors);
            for (var i = 0; i < deletes.Count; i++)
            {
                var path = $"delete[{i}]";
                // delete holds bare names rather than objects, so each element only has to be
                // non-blank text.
                var name = ReadNameToken(path, deletes[i], errors);
                if (name != null) spec.Delete.Add(new DeleteEntry { Path = path, Name = name });
            }
            var groups = ReadArray("groups", raw.Groups, errors);
            for (var i = 0; i < groups.Count; i++)
            {
                var entry = ParseGroup($"groups[{i}]", groups[i], errors);
                if (entry != null) spec.Groups.Add(entry);
            }

            // Options are parsed even when earlier sections failed, so their problems appear in
            // the same error list.
            spec.Options = ParseOptions(raw.Options, errors);
            return spec;
        }

        // ---- Scalar and field helpers -----------------------------------------

        /// <summary>
        /// Read an array field. The parameter arrives as one pre-serialised JSON
        /// string so property ORDER survives the host's sanitiser (which sorts
        /// alphabetically). Missing is empty; anything that isn't a list is an error.
        /// </summary>
        private static List<JToken> ReadArray(string field, string text, List<string> errors)
        {
            var token = ReadJson(field, text, errors);
            // A blank argument or a JSON null means the section was left out, and it yields an
            // empty list with no error.
            if (token == null || token.Type == JTokenType.Null) return new List<JToken>();

            if (token is JArray array) return array.ToList();

            // Any other JSON kind, such as an object or a number, is reported by kind and treated
            // as an empty list.
            errors.Add($"{field}: must be a list ([...]), got {Kind(token)}");
            return new List<JToken>();
        }

        /// <summary>
        /// Parse a JSON-carrying argument. A single JSON string is accepted and parsed
        /// once more, so a client that forwards it as text still works.
        /// </summary>
        private static JToken ReadJson(string field, string text, List<string> errors)
        {
            // Null, empty or whitespace-only text returns null without an error, which callers
            // treat as an absent field.
            if (string.IsNullOrWhiteSpace(text)) return null;

            try
            {
                var token = JToken.Parse(text);
                // A string that itself looks like JSON gets a second pass: a client which
                // stringifies the whole argument once too often must not break the batch.
                if (token.Type == JTokenType.String)
                {
                    // For example, the text "\"[1,2]\"" first parses to the string [1,2]. Because
                    // that string starts with '[', it is parsed again into a two-element array. A
                    // plain string such as "hello" stays a string, and ReadArray then reports it
                    // as text.
                    var inner = token.Value<string>().Trim();
                    if (inner.StartsWith("[") || inner.StartsWith("{"))
                        token = JToken.Parse(inner);
                }
                return token;
            }
            catch (JsonException ex)
            {
                // Failures from either pass land here. Json.NET's message is kept in the error,
                // and the field reads as null.
                errors.Add($"{field}: not valid JSON ({ex.Message})");
                return null;
            }
        }

        // ---- Object entries ---------------------------------------------------

        private static ComponentEntry ParseComponent(string path, JToken token, List<string> errors)
        {
            // A non-object entry is rejected outright, and none of its fields are checked.
            if (!(token is JObject obj))
            {
                errors.Add(path + ": must be an object like {\"ref\": \"split\", \"type\": \"Text Split\"}, got " + Kind(token));
                return null;
            }
            // Unknown fields are reported without stopping, so the rest of the entry is still
            // checked in the same pass.
            CheckFields(path, obj, ComponentFields, errors);

            var entry = new ComponentEntry { Path = path };

            entry.Ref = ReadString(path, obj, "ref", errors);
            // A missing ref is recorded but parsing continues, so the entry's other mistakes are
            // reported together with it.
            if (entry.Ref == null) errors.Add(path + ": 'ref' is required (a local name such as \"split\")");
            else if (!BatchNames.IsValidRef(entry.Ref)) errors.Add(path + ".ref: '" + entry.Ref + "' can only use letters, digits, '_' and '-' (no dots or spaces)");

            // Collects every shortcut key present. Where keeps the order of the Shortcuts array,
            // not the order of the keys in the JSON.
            var chosen = Shortcuts.Where(s => Find(obj, s) != null).ToList();
            if (chosen.Count == 0)
            {
                errors.Add(path + ": say what to create with one of: " + string.Join(", ", Shortcuts));
                // With no shortcut, the remaining fields are not read. The entry is kept only when
                // ref was read, and its Kind is left at the default of a new ComponentEntry.
                return entry.Ref == null ? null : entry;
            }
            if (chosen.Count > 1)
                errors.Add(path + ": use only one of " + string.Join(", ", chosen));

            // When several shortcuts are given, the error above is recorded and the first one in
            // Shortcuts order is used. For example, {"panel": "", "type": "Text Split"} is built
            // as a Type entry.
            switch (chosen[0])
            {
                case "type":
                    entry.Kind = CreateKind.Type;
                    entry.TypeText = ReadString(path, obj, "type", errors);
                    break;
                case "param":
                    entry.Kind = CreateKind.Param;
                    entry.TypeText = ReadString(path, obj, "param", errors);
                    break;
                case "panel":
                    entry.Kind = CreateKind.Panel;
                    // "" is a legitimate panel; only an absent or non-text value is wrong.
                    entry.PanelText = ReadText(path, obj, "panel", errors) ?? string.Empty;
                    break;
                case "slider":
                    entry.Kind = CreateKind.Slider;
                    // ParseSlider receives the raw token and reports a non-object itself,
                    // returning an empty SliderSpec in that case.
                    entry.Slider = ParseSlider(path + ".slider", Find(obj, "slider"), errors);
                    break;
                case "valueList":
                    entry.Kind = CreateKind.ValueList;
                    entry.ValueList = ParseValueList(path + ".valueList", Find(obj, "valueList"), true, errors);
                    break;
                case "toggle":
                    entry.Kind = CreateKind.Toggle;
                    // If ReadBool can't read the value, Toggle stays null and the error is already
                    // recorded.
                    entry.Toggle = ReadBool(path, obj, "toggle", errors);
                    break;
            }

            entry.Multiline = ReadBool(path, obj, "multiline", errors);
            // multiline is still stored when the kind isn't Panel; it is only flagged.
            if (entry.Multiline != null && entry.Kind != CreateKind.Panel)
                errors.Add(path + ".multiline: only applies to panels");

            entry.Nickname = ReadString(path, obj, "nickname", errors);
            entry.X = ReadNumber(path, obj, "x", errors);
            entry.Y = ReadNumber(path, obj, "y", errors);
            // Exactly one coordinate is an error, for example x: 10 with y missing. Both absent
            // leaves X and Y null.
            if ((entry.X == null) != (entry.Y == null))
                errors.Add(path + ": give both x and y, or neither for auto-layout");

            entry.Inputs = ReadCount(path, obj, "inputs", errors);
            entry.Outputs = ReadCount(path, obj, "outputs", errors);
            entry.AddOutputs = ReadCount(path, obj, "addOutputs", errors);
            // Each count passes ReadCount, so it is a whole number of 0 or more. Giving both is
            // flagged, but both values stay on the entry.
            if (entry.Outputs != null && entry.AddOutputs != null)
                errors.Add(path + ": use 'outputs' (a total) or 'addOutputs' (extra ones), not both");

            // Modifier maps are parsed into lists the entry already holds; a missing or null map
            // leaves them empty.
            ParseModifiers(path + ".inputModifiers", Find(obj, "inputModifiers"), entry.InputModifiers, errors);
            ParseModifiers(path + ".outputModifiers", Find(obj, "outputModifiers"), entry.OutputModifiers, errors);

            return entry;
        }

        private static SetEntry ParseSet(string path, JToken token, List<string> errors)
        {
            if (!(token is JObject obj))
            {
                errors.Add(path + ": must be an object like {\"target\": \"item.i\", \"value\": 2}, got " + Kind(token));
                return null;
            }
            CheckFields(path, obj, SetFields, errors);

            var entry = new SetEntry { Path = path };

            entry.Target = ReadString(path, obj, "target", errors);
            // Unlike a component without ref, a set without target is dropped at once, so none of
            // its other fields are checked.
            if (entry.Target == null)
            {
                errors.Add(path + ": 'target' is required");
                return null;
            }

            // A value that can't be read is a parse error reported before anything runs.
            var valueToken = Find(obj, "value");
            // The key's presence, even with a JSON null value, sets HasValue. BatchValue.Parse
            // signals failure by returning null together with a message.
            if (valueToken != null)
            {
                entry.HasValue = true;
                string scalarError;
                entry.Value = BatchValue.Parse(valueToken, out scalarError);
                if (entry.Value == null)
                {
                    errors.Add(path + ".value: " + scalarError);
                }
            }

            // Panel is read only when the key exists and falls back to "", so any present panel
            // key, including an empty string, counts as a change below.
            if (Find(obj, "panel") != null)
                entry.Panel = ReadText(path, obj, "panel", errors) ?? string.Empty;
            entry.Multiline = ReadBool(path, obj, "multiline", errors);
            if (Find(obj, "slider") != null) entry.Slider = ParseSlider(path + ".slider", Find(obj, "slider"), errors);
            // requireItems is false here, so a set may give only selected without repeating the
            // list's items.
            if (Find(obj, "valueList") != null) entry.ValueList = ParseValueList(path + ".valueList", Find(obj, "valueList"), false, errors);
            entry.Nickname = ReadString(path, obj, "nickname", errors);
            entry.Inputs = ReadCount(path, obj, "inputs", errors);
            entry.Outputs = ReadCount(path, obj, "outputs", errors);
            ParseModifiers(path + ".inputModifiers", Find(obj, "inputModifiers"), entry.InputModifiers, errors);
            ParseModifiers(path + ".outputModifiers", Find(obj, "outputModifiers"), entry.OutputModifiers, errors);

            // The raw key checks matter because a present modifier map can yield no entries, for
            // example {} or a map whose settings were all rejected. Such a set is not also
            // reported as changing nothing.
            if (!entry.HasValue && entry.Panel == null && entry.Multiline == null &&
                entry.Slider == null && entry.ValueList == null && entry.Nickname == null &&
                entry.Inputs == null && entry.Outputs == null &&
                entry.InputModifiers.Count == 0 && entry.OutputModifiers.Count == 0 &&
                Find(obj, "inputModifiers") == null && Find(obj, "outputModifiers") == null)
            {
                errors.Add(path + ": nothing to change. Give value, panel, slider, valueList, nickname, inputs/outputs or input/outputModifiers");
            }

            // Errors other than a missing target still return the entry; the error list, not a
            // null, carries them.
            return entry;
        }

        private static InsertEntry ParseInsert(string path, JToken token, List<string> errors)
        {
            if (!(token is JObject obj))
            {
                errors.Add(path + ": must be an object like {\"ref\": \"cull\", \"on\": [\"POSTS.0\", \"POST OUT.0\"]}, got " + Kind(token));
                return null;
            }
            // Only ref, on, in and out are allowed; anything else is reported with the nearest
            // known name.
            CheckFields(path, obj, InsertFields, errors);

            var entry = new InsertEntry { Path = path };
            entry.Ref = ReadString(path, obj, "ref", errors);
            if (entry.Ref == null) errors.Add(path + ": 'ref' is required (a component created in this batch)");

            // The as cast turns a non-array into null, so a missing value, a non-list and a list
            // of the wrong length all get the same message.
            var on = Find(obj, "on") as JArray;
            if (on == null || on.Count != 2)
            {
                errors.Add(path + ".on: must be the existing wire as [output, input]");
            }
            else
            {
                // Both ends of the existing wire are parsed with wildcards refused.
                entry.OnFrom = ParseAddress(path + ".on[0]", on[0], false, errors);
                entry.OnTo = ParseAddress(path + ".on[1]", on[1], false, errors);
            }
            // An absent in or out defaults to port "0". An integer port such as 1 becomes the text
            // "1".
            entry.In = ReadPortSpec(path, obj, "in", errors) ?? "0";
            entry.Out = ReadPortSpec(path, obj, "out", errors) ?? "0";

            // Errors in on, in or out still return the entry; only a missing ref drops it.
            return entry.Ref == null ? null : entry;
        }

        private static WireEntry ParseWire(string path, JToken token, bool allowWildcard, List<string> errors)
        {
            // The pattern test runs first, so arr is only used once it is known to be a
            // two-element array.
            if (!(token is JArray arr) || arr.Count != 2)
            {
                errors.Add(path + ": must be a pair [output, input], e.g. [\"split.0\", \"item.i\"]");
                return null;
            }

            // Both ends are parsed before either is tested, so a pair with two bad addresses
            // reports both.
            var from = ParseAddress(path + "[0]", arr[0], allowWildcard, errors);
            var to = ParseAddress(path + "[1]", arr[1], allowWildcard, errors);
            if (from == null || to == null) return null;

            // Even where wildcards are allowed, a pair in which both addresses are wildcards is
            // rejected, since it names no concrete end.
            if (from.IsWildcard && to.IsWildcard)
            {
                errors.Add(path + ": only one side can be \"*\"");
                return null;
            }

            return new WireEntry { Path = path, From = from, To = to };
        }

        private static GroupEntry ParseGroup(string path, JToken token, List<string> errors)
        {
            if (!(token is JObject obj))
            {
                errors.Add(path + ": must be an object like {\"name\": \"PAIRS\", \"members\": [...]}, got " + Kind(token));
                return null;
            }
            CheckFields(path, obj, GroupFields, errors);

            // All three values go through ReadString, so a blank value is reported as empty and
            // then counts as absent.
            var entry = new GroupEntry
            {
                Path = path,
                Name = ReadString(path, obj, "name", errors),
                Extend = ReadString(path, obj, "extend", errors),
                Color = ReadString(path, obj, "color", errors),
            };

            // Exactly one of name and extend must be given.
            if (entry.Name == null && entry.Extend == null)
                errors.Add(path + ": give 'name' to create a group or 'extend' to add to an existing one");
            else if (entry.Name != null && entry.Extend != null)
                errors.Add(path + ": use 'name' (create) or 'extend' (add to existing), not both");

            var members = Find(obj, "members");
            // members is optional when creating by name. When extending, it must be given, since
            // extending with no members adds nothing.
            if (members != null)
            {
                if (members is JArray marr)
                {
                    for (var m = 0; m < marr.Count; m++)
                    {
                        // Each member must be a non-blank name. A bad member is reported by its
                        // index and skipped, and the rest are kept.
                        var name = ReadNameToken(path + ".members[" + m + "]", marr[m], errors);
                        if (name != null) entry.Members.Add(name);
                    }
                }
                else
                {
                    errors.Add(path + ".members: must be a list of objects");
                }
            }
            else if (entry.Extend != null)
            {
                errors.Add(path + ".members: list the objects to add to '" + entry.Extend + "'");
            }

            return entry;
        }

        private static BatchOptions ParseOptions(string text, List<string> errors)
        {
            var options = new BatchOptions();

            var token = ReadJson("options", text, errors);
            // As with the array sections, blank text or a JSON null means the caller gave no
            // options, and the defaults are returned.
            if (token == null || token.Type == JTokenType.Null) return options;

            if (!(token is JObject obj))
            {
                errors.Add("options: must be an object, got " + Kind(token));
                return options;
            }
            CheckFields("options", obj, OptionFields, errors);

            // Each ?? keeps the BatchOptions default when the key is absent or its value couldn't
            // be read.
            options.Atomic = ReadBool("options", obj, "atomic", errors) ?? options.Atomic;
            options.DryRun = ReadBool("options", obj, "dryRun", errors) ?? options.DryRun;
            options.Solve = ReadBool("options", obj, "solve", errors) ?? options.Solve;
            options.ReturnRuntimeMessages = ReadBool("options", obj, "returnRuntimeMessages", errors) ?? options.ReturnRuntimeMessages;

            var maxOps = ReadCount("options", obj, "maxOperations", errors);
            if (maxOps != null)
            {
                // ReadCount lets 0 through, so the lower bound of 1 is enforced here. An
                // out-of-range value keeps the default and only adds an error.
                if (maxOps.Value < 1 || maxOps.Value > BatchOptions.MaxOperationsCeiling)
                    errors.Add("options.maxOperations: must be 1-" + BatchOptions.MaxOperationsCeiling);
                else options.MaxOperations = maxOps.Value;
            }

            // Generous but bounded: a tool call is an HTTP request, the host gateway
            // cuts it at its own deadline regardless, so this only catches typos
            // (or hostiles) that would otherwise hold Grasshopper's UI thread.
            var timeout = ReadNumber("options", obj, "timeoutSeconds", errors);
            // Fractions are allowed, for example 0.5 seconds. Zero, negatives and values above the
            // ceiling are rejected, and the default is kept.
            if (timeout != null)
            {
                if (timeout.Value <= 0 || timeout.Value > BatchOptions.TimeoutCeilingSeconds)
                    errors.Add("options.timeoutSeconds: must be more than 0 and at most " + BatchOptions.TimeoutCeilingSeconds);
                else options.TimeoutSeconds = timeout.Value;
            }

            return options;
        }

        private static SliderSpec ParseSlider(string path, JToken token, List<string> errors)
        {
            // A non-object returns an empty SliderSpec rather than null, so the entry still
            // carries a Slider object.
            if (!(token is JObject obj))
            {
                errors.Add(path + ": must be an object like {\"min\": 1, \"max\": 20, \"value\": 8, \"decimals\": 0}");
                return new SliderSpec();
            }
            CheckFields(path, obj, SliderFields, errors);

            var spec = new SliderSpec
            {
                Min = ReadNumber(path, obj, "min", errors),
                Max = ReadNumber(path, obj, "max", errors),
                Value = ReadNumber(path, obj, "value", errors),
                Decimals = ReadCount(path, obj, "decimals", errors),
            };
            // Equal bounds are rejected too, for example min 5 with max 5. The check runs only
            // when both bounds were read.
            if (spec.Min != null && spec.Max != null && spec.Min.Value >= spec.Max.Value)
                errors.Add(path + ": min (" + Fmt(spec.Min.Value) + ") must be less than max (" + Fmt(spec.Max.Value) + ")");
            // ReadCount has already ruled out negatives and fractions, so only the upper limit of
            // 12 is tested here.
            if (spec.Decimals != null && spec.Decimals.Value > 12)
                errors.Add(path + ".decimals: at most 12");
            return spec;
        }

        private static ValueListSpec ParseValueList(string path, JToken token, bool requireItems, List<string> errors)
        {
            // The spec is created first so that every path returns one, including the non-object
            // case.
            var spec = new ValueListSpec();

            if (!(token is JObject obj))
            {
                errors.Add(path + ": must be an object like {\"items\": [{\"name\": \"A\", \"value\": \"1\"}], \"selected\": 0}");
                return spec;
            }
            CheckFields(path, obj, ValueListFields, errors);

            var items = Find(obj, "items");
            if (items != null)
            {
                // An empty list is rejected like a non-list, and Items then stays null.
                if (!(items is JArray iarr) || iarr.Count == 0)
                {
                    errors.Add(path + ".items: must be a non-empty list of {\"name\": ..., \"value\": ...}");
                }
                else
                {
                    // Items is non-null only when a non-empty list was given; the selection checks
                    // below depend on that.
                    spec.Items = new List<KeyValuePair<string, string>>();
                    for (var i = 0; i < iarr.Count; i++)
                    {
                        if (!(iarr[i] is JObject io))
                        {
                            errors.Add(path + ".items[" + i + "]: must be {\"name\": ..., \"value\": ...}");
                            continue;
                        }
                        var name = Find(io, "name");
                        var value = Find(io, "value");
                        // A JSON null counts as missing. A bad item is skipped with an error, and
                        // later items are still read.
                        if (name == null || value == null || name.Type == JTokenType.Null || value.Type == JTokenType.Null)
                        {
                            errors.Add(path + ".items[" + i + "]: needs both 'name' and 'value'");
                            continue;
                        }
                        // Names and values are stored as text, so {"name": "A", "value": 1} stores
                        // the value "1".
                        spec.Items.Add(new KeyValuePair<string, string>(ScalarText(name), ScalarText(value)));
                    }
                }
            }
            else if (requireItems)
            {
                errors.Add(path + ".items: list the value list's items");
            }

            var selected = Find(obj, "selected");
            if (selected != null && selected.Type != JTokenType.Null)
            {
                // An integer becomes an index and a string becomes a name. Any other kind, such as
                // the float 1.0, falls to the error.
                if (selected.Type == JTokenType.Integer) spec.SelectedIndex = selected.Value<int>();
                else if (selected.Type == JTokenType.String) spec.SelectedName = selected.Value<string>();
                else errors.Add(path + ".selected: an index or an item name");

                // The range and name checks need items from this same object. For example, index 3
                // with three items reports "out of range (0-2)". With no items given, the
                // selection is stored unchecked.
                if (spec.SelectedIndex != null && spec.Items != null &&
                    (spec.SelectedIndex.Value < 0 || spec.SelectedIndex.Value >= spec.Items.Count))
                    errors.Add(path + ".selected: index " + spec.SelectedIndex.Value + " is out of range (0-" + (spec.Items.Count - 1) + ")");
                // Name matching is exact and case-sensitive, and the error lists the available
                // names.
                if (spec.SelectedName != null && spec.Items != null &&
                    !spec.Items.Any(i => i.Key == spec.SelectedName))
                    errors.Add(path + ".selected: no item named '" + spec.SelectedName + "'. Items: " +
                               string.Join(", ", spec.Items.Select(i => i.Key)));
            }

            return spec;
        }

        /// <summary>
        /// Port modifiers as a JSON object:
        ///   {"i": "graft", "j": ["flatten", "reverse"], "k": "none"}
        /// </summary>
        public static void ParseModifiers(string path, JToken token, List<ModifierEntry> into, List<string> errors)
        {
            // An absent or null map adds nothing and is not an error.
            if (token == null || token.Type == JTokenType.Null) return;

            if (!(token is JObject obj))
            {
                errors.Add(path + ": must map ports to settings, e.g. {\"i\": \"graft\"}");
                return;
            }

            // Each property is one port. Its name is kept exactly as written as the port key of
            // the resulting entry.
            foreach (var prop in obj.Properties())
            {
                var keyPath = path + "." + prop.Name;

                // Accept one setting or a list of settings.
                var names = new List<string>();
                // A single string and a list of strings are both accepted. Any other value, or a
                // list holding a non-string, is reported and that port is skipped.
                if (prop.Value.Type == JTokenType.String)
                {
                    names.Add(prop.Value.Value<string>());
                }
                else if (prop.Value is JArray arr && arr.All(v => v.Type == JTokenType.String))
                {
                    // An empty list passes the All test and produces an entry with no flags set.
                    names.AddRange(arr.Select(v => v.Value<string>()));
                }
                else
                {
                    errors.Add(keyPath + ": a setting or a list of settings (graft, flatten, simplify, reverse)");
                    continue;
                }

                var set = new ModifierSet();
                var valid = true;

                foreach (var name in names)
                {
                    // Matching ignores case and surrounding spaces, so " Graft" is accepted.
                    // Repeating a setting just sets the same flag again.
                    switch ((name ?? string.Empty).Trim().ToLowerInvariant())
                    {
                        case "graft": set.Graft = true; break;
                        case "flatten": set.Flatten = true; break;
                        case "simplify": set.Simplify = true; break;
                        case "reverse": set.Reverse = true; break;
                        case "none":
                            // A lone "none" leaves every flag false and still adds an entry.
                            // Combined with anything else, for example ["none", "graft"], it is
                            // rejected.
                            if (names.Count > 1)
                            {
                                errors.Add(keyPath + ": 'none' can't be combined with other settings");
                                valid = false;
                            }
                            break;
                        default:
                            errors.Add(keyPath + ": unknown setting '" + name + "'. Use graft, flatten, simplify or reverse");
                            valid = false;
                            break;
                    }
                }

                // Grafting splits items into branches, flattening merges them back.
                if (set.Graft && set.Flatten)
                {
                    errors.Add(keyPath + ": graft and flatten exclude each other");
                    valid = false;
                }

                // One bad setting drops the whole port's entry, but errors for every bad name in
                // the list have already been recorded.
                if (valid) into.Add(new ModifierEntry(prop.Name, set));
            }
        }

        // ---- Fields -----------------------------------------------------------

        private static PortAddress ParseAddress(string path, JToken token, bool allowWildcard, List<string> errors)
        {
            PortAddress address = null;

            // Two forms are accepted: a string handed to PortAddress.Parse, or an explicit object
            // with obj and an optional port.
            if (token != null && token.Type == JTokenType.String)
            {
                string addressError;
                address = PortAddress.Parse(token.Value<string>(), out addressError);
                if (address == null) { errors.Add(path + ": " + addressError); return null; }
            }
            else if (token is JObject o)
            {
                var obj = Find(o, "obj");
                // obj must be non-blank text; a number or a nested object is rejected here.
                if (obj == null || obj.Type != JTokenType.String || string.IsNullOrWhiteSpace(obj.Value<string>()))
                {
                    errors.Add(path + ": the explicit form needs \"obj\", e.g. {\"obj\": \"v1.2\", \"port\": \"L\"}");
                    return null;
                }
                var portToken = Find(o, "port");
                string port = null;
                if (portToken != null && portToken.Type != JTokenType.Null)
                {
                    // The port may be an integer or a string and is trimmed, so port 2 becomes
                    // "2".
                    if (portToken.Type == JTokenType.Integer || portToken.Type == JTokenType.String) port = ScalarText(portToken).Trim();
                    else { errors.Add(path + ".port: an index, name or nickname"); return null; }
                }
                var objName = obj.Value<string>().Trim();
                // The third argument is the display text. {"obj": "v1.2", "port": "L"} gives
                // "v1.2.L", and a missing port gives just "v1.2".
                address = PortAddress.Of(objName, port, port == null ? objName : objName + "." + port);
            }
            else
            {
                errors.Add(path + ": a port like \"split.0\" or {\"obj\": ..., \"port\": ...}, got " + Kind(token));
                return null;
            }

            // The wildcard check applies to whichever form produced the address.
            if (address.IsWildcard && !allowWildcard)
            {
                errors.Add(path + ": \"*\" is only allowed in disconnect");
                return null;
            }
            return address;
        }

        // ---- Small utilities --------------------------------------------------

        private static JToken Find(JObject obj, string name)
        {
            // Lookup is exact and case-sensitive. An absent key returns a C# null, while a JSON
            // null returns a token of type Null, which is why the readers test both.
            return obj.Property(name, StringComparison.Ordinal)?.Value;
        }

        /// <summary>
        /// Reject fields the parser doesn't know, with the nearest known name. JSON
        /// property names are case-sensitive, so "Type" would otherwise vanish silently.
        /// </summary>
        private static void CheckFields(string path, JObject obj, string[] known, List<string> errors)
        {
            // Every unknown key is reported, not only the first.
            foreach (var prop in obj.Properties())
            {
                if (known.Contains(prop.Name, StringComparer.Ordinal)) continue;
                // When no close name is found, the message lists all known names instead.
                var near = BatchNames.Closest(prop.Name, known);
                errors.Add(path + ": unknown field '" + prop.Name + "'." +
                    (near != null ? " Did you mean '" + near + "'?" : " Known: " + string.Join(", ", known)));
            }
        }

        private static string ReadString(string path, JObject obj, string field, List<string> errors)
        {
            var token = Find(obj, field);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type != JTokenType.String)
            {
                errors.Add(path + "." + field + ": must be text, got " + Kind(token));
                return null;
            }
            // Surrounding whitespace is trimmed, so "  " counts as empty, records an error and
            // returns null.
            var text = token.Value<string>().Trim();
            if (text.Length == 0) { errors.Add(path + "." + field + ": is empty"); return null; }
            return text;
        }

        /// <summary>
        /// Like ReadString but accepts a number or boolean too: a panel's text, a value
        /// list item's name or value. Keeping a number as a number in the JSON was the
        /// whole point of the JSON fields (no string-or-number wrappers), so the reader
        /// has to meet the agent there.
        /// </summary>
        private static string ReadText(string path, JObject obj, string field, List<string> errors)
        {
            var token = Find(obj, field);
            if (token == null || token.Type == JTokenType.Null) return null;
            // Unlike ReadString, text is returned untrimmed and may be empty. Numbers and booleans
            // become text, so 3 gives "3" and true gives "true".
            if (token.Type == JTokenType.String || token.Type == JTokenType.Integer ||
                token.Type == JTokenType.Float || token.Type == JTokenType.Boolean)
                return ScalarText(token);

            errors.Add(path + "." + field + ": must be text, got " + Kind(token));
            return null;
        }

        private static string ReadPortSpec(string path, JObject obj, string field, List<string> errors)
        {
            var token = Find(obj, field);
            if (token == null || token.Type == JTokenType.Null) return null;
            // Floats, booleans and other kinds are rejected. An integer such as 1 becomes "1", and
            // text is trimmed.
            if (token.Type == JTokenType.String || token.Type == JTokenType.Integer) return ScalarText(token).Trim();
            errors.Add(path + "." + field + ": a port index, name or nickname");
            return null;
        }

        private static bool? ReadBool(string path, JObject obj, string field, List<string> errors)
        {
            var token = Find(obj, field);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Boolean) return token.Value<bool>();
            bool b;
            // Text is accepted only when ParseHelpers.TryParseBool accepts it; any other kind,
            // such as a number, is an error.
            if (token.Type == JTokenType.String && ParseHelpers.TryParseBool(token.Value<string>(), out b)) return b;
            errors.Add(path + "." + field + ": must be true or false");
            return null;
        }

        private static double? ReadNumber(string path, JObject obj, string field, List<string> errors)
        {
            var token = Find(obj, field);
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return token.Value<double>();
            double d;
            // Numeric text is parsed with the invariant culture, so "2.5" reads as 2.5 while "2,5"
            // is rejected.
            if (token.Type == JTokenType.String && double.TryParse(token.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            errors.Add(path + "." + field + ": must be a number");
            return null;
        }

        private static int? ReadCount(string path, JObject obj, string field, List<string> errors)
        {
            var number = ReadNumber(path, obj, field, errors);
            // If ReadNumber failed, it has already recorded its error, so no second message is
            // added.
            if (number == null) return null;
            // For example, 3 or "3" gives 3, while 2.5, -1 and 3e10 are rejected because they
            // aren't whole numbers within int range.
            if (number.Value < 0 || number.Value != Math.Floor(number.Value) || number.Value > int.MaxValue)
            {
                errors.Add(path + "." + field + ": must be a whole number, 0 or more");
                return null;
            }
            return (int)number.Value;
        }

        private static string ReadNameToken(string path, JToken token, List<string> errors)
        {
            // The name must be non-blank text and is returned trimmed; anything else is reported
            // with the kinds of name accepted.
            if (token != null && token.Type == JTokenType.String && !string.IsNullOrWhiteSpace(token.Value<string>()))
                return token.Value<string>().Trim();
            errors.Add(path + ": an object name (ref, nickname, GUID or GUID prefix)");
            return null;
        }

        private static string ScalarText(JToken token)
        {
            if (token.Type == JTokenType.String) return token.Value<string>();
            // Booleans are written in lowercase, because Convert.ToString on a bool would give
            // "True".
            if (token.Type == JTokenType.Boolean) return token.Value<bool>() ? "true" : "false";
            // Numbers are converted with the invariant culture, so 1.5 becomes "1.5" whatever the
            // machine's locale.
            return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
        }

        private static string Kind(JToken token)
        {
            // Gives the words that follow "got" in error messages; a C# null token reads as
            // "nothing".
            if (token == null) return "nothing";
            switch (token.Type)
            {
                case JTokenType.Object: return "an object";
                case JTokenType.Array: return "a list";
                case JTokenType.String: return "text";
                case JTokenType.Integer:
                case JTokenType.Float: return "a number";
                case JTokenType.Boolean: return "true/false";
                case JTokenType.Null: return "null";
                default: return token.Type.ToString();
            }
        }

        private static string Fmt(double d)
        {
            // The "R" round-trip format prints a value that parses back to the same double, using
            // a dot whatever the locale.
            return d.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
