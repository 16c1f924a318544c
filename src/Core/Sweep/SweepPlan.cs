/*
 * Turns a sweep request into steps and formats each step's outcome, without touching the canvas. A
 * caller builds a SweepControl from the control's state and passes it with the raw values text to
 * Plan. Plan appends to the caller's errors and notes lists and returns only the steps that
 * resolved, and each kind of control fills a different field of SweepStep. After each step runs,
 * the caller fills a SweepStepResult, using Preview for watch values, and Line renders it as one
 * row. Number is the shared decimal formatter for labels, ranges and notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cordyceps.Core.Sweep
{
    /// <summary>
    /// A sweep control with its values resolved once per call: the name, what kind of control it is,
    /// its range (number sliders), its fixed items (value lists, where the order is the control's own),
    /// and the value it had when the call started.
    /// </summary>
    public sealed class SweepControl
    {
        public SweepControlKind Kind { get; set; }
        public string Name { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public int Decimals { get; set; }
        /// <summary>Value list items, in panel order. The index picks the item, not the first match on its name,
        /// so two items with the same name (one added by copy-paste) stay addressable.</summary>
        public List<string> Items { get; set; } = new List<string>();
        /// <summary>How it read when the call started: "3.5" on a slider.</summary>
        public string Current { get; set; }

        public string Describe()
        {
            // Value lists show at most their first eight items, then an ellipsis; any kind other
            // than slider or value list is described as a toggle.
            switch (Kind)
            {
                case SweepControlKind.Slider:
                    return $"{Name} (slider {SweepPlan.Number(Minimum)}..{SweepPlan.Number(Maximum)}), was {Current}";
                case SweepControlKind.ValueList:
                    return $"{Name} (value list: {string.Join(", ", Items.Take(8))}{(Items.Count > 8 ? ", …" : "")}), " +
                           $"was {Current}";
                default:
                    return $"{Name} (toggle), was {Current}";
            }
        }
    }

    /// <summary>
    /// Plan sets only the field matching the control's kind; the others keep their defaults of 0
    /// and false.
    /// </summary>
    public sealed class SweepStep
    {
        /// <summary>How it reads in the table: "0.25", an item's name, "false".</summary>
        public string Label { get; set; }
        /// <summary>The number pushed onto a slider, already rounded to its decimals.</summary>
        public decimal Number { get; set; }
        /// <summary>The value-list item's position — chosen whether or not its name is unique.</summary>
        public int Index { get; set; }
        /// <summary>The true or false pushed onto a toggle.</summary>
        public bool Flag { get; set; }
    }

    /// <summary>
    /// One watch line of a step: the name, the item count (and branches and a value preview), and
    /// whether the step's solve left it solved — a number the step never reached is not zero, it is
    /// unknown, and says so.
    /// </summary>
    public sealed class SweepWatchResult
    {
        public string Name { get; set; }
        public int Items { get; set; }
        public int Branches { get; set; }
        public string Preview { get; set; }
        /// <summary>
        /// Defaults to true, so a result built without setting it reads as solved; Line marks false
        /// as (not solved).
        /// </summary>
        public bool Solved { get; set; } = true;
    }

    /// <summary>What one step of a sweep gave: its label, the message counts, the solve time, the
    /// watches and the new problems.</summary>
    public sealed class SweepStepResult
    {
        public string Label { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public long SolveMs { get; set; }
        /// <summary>The watches, in watch-list order. Empty when no watches were asked — the line carries only the counts then.</summary>
        public List<SweepWatchResult> Watch { get; } = new List<SweepWatchResult>();
        /// <summary>The messages in this step's run that none of the earlier steps had, in canvas order. That is what makes a row say "broke" rather than "4 errors" where four steps all had four.</summary>
        public List<string> NewProblems { get; } = new List<string>();
    }

    /// <summary>
    /// What the sweep tool does with its arguments, apart from the Grasshopper document: which values
    /// a control gets, and the lines the calls give back. All of it without Rhino or Grasshopper
    /// references.
    /// </summary>
    public static class SweepPlan
    {
        /// <summary>The most values one call tries — this bounds a call to a fixed number of solves
        /// even when each is slow.</summary>
        public const int MaxValues = 20;

        /// <summary>The most watches one call reads, so a sweep's output stays on a screen.</summary>
        public const int MaxWatch = 10;

        /// <summary>The time budget of a sweep call, in seconds.</summary>
        public const double TimeBudgetSeconds = 45;

        /// <summary>Resolve the values to try on a control into steps.
        ///
        /// A slider value is rounded to the control's decimals, because that is the number the control
        /// can show, and a value outside its range is refused with the range. A value list takes an item:
        /// its name (in any case, where that names just one) or its index. A toggle takes true or false
        /// (or 1 and 0). Values that don't resolve to a step are errors of their own, said per value;
        /// the rest become steps, in the order of values. With no values, the control's whole set is used
        /// where it has one.
        /// </summary>
        public static List<SweepStep> Plan(SweepControl control, string valuesJson,
            List<string> errors, List<string> notes)
        {
            var steps = new List<SweepStep>();

            List<JToken> tokens;
            // Blank or whitespace values mean the control's default set; a null from DefaultValues
            // means an error was already recorded.
            if (string.IsNullOrWhiteSpace(valuesJson))
            {
                tokens = DefaultValues(control, errors);
                if (tokens == null) return steps;
                // A value list's items are taken by position, so an item whose name repeats an
                // earlier one is still a step of its own.
                if (control.Kind == SweepControlKind.ValueList)
                    return control.Items.Select((n, i) => new SweepStep { Label = n, Index = i }).ToList();
            }
            else
            {
                try
                {
                    var parsed = JToken.Parse(valuesJson.Trim());
                    // A JSON array gives one value per element, and any other JSON (a number,
                    // string, bool or object) is one value.
                    tokens = parsed is JArray ? parsed.ToList() : new List<JToken> { parsed };
                }
                catch (JsonException)
                {
                    // A bare token that isn't JSON — an item name written without quotes — counts as one value.
                    tokens = new List<JToken> { new JValue(valuesJson.Trim()) };
                }
            }

            // An explicit empty array is an error, not a request for the default set.
            if (tokens.Count == 0)
            {
                errors.Add("values: the list is empty");
                return steps;
            }
            // Too many values refuses the whole call rather than trying the first MaxValues of
            // them.
            if (tokens.Count > MaxValues)
            {
                errors.Add($"values: at most {MaxValues} values per call (got {tokens.Count}); split the sweep");
                return steps;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                // The error text says values for a single value and values[i] otherwise, so each
                // message points at the value that failed.
                string path = tokens.Count == 1 ? "values" : $"values[{i}]";
                SweepStep step;
                switch (control.Kind)
                {
                    case SweepControlKind.Slider: step = SliderStep(control, tokens[i], path, errors, notes); break;
                    case SweepControlKind.ValueList: step = ListStep(control, tokens[i], path, errors); break;
                    default: step = ToggleStep(tokens[i], path, errors); break;
                }
                // A failed value is skipped while the others still become steps, so the result can
                // be shorter than the values given; callers check errors as well as steps.
                if (step != null) steps.Add(step);
            }
            return steps;
        }

        /// <summary>The values a call that passed none tries, or null with why: a value list's items in
        /// panel order, both states of a toggle — both are the whole set, so a call with no values is the
        /// audit the tool describes. A slider's whole-number range gets every value, up to MaxValues;
        /// another range needs the caller to say which.</summary>
        private static List<JToken> DefaultValues(SweepControl control, List<string> errors)
        {
            switch (control.Kind)
            {
                case SweepControlKind.ValueList:
                    if (control.Items.Count == 0)
                    {
                        errors.Add(control.Name + " has no items to sweep");
                        return null;
                    }
                    // A list longer than MaxValues is refused instead of swept in part, and the
                    // caller must name the items.
                    if (control.Items.Count > MaxValues)
                    {
                        errors.Add($"values: {control.Name} has {control.Items.Count} items; name at most {MaxValues} of them");
                        return null;
                    }
                    return control.Items.Select(n => (JToken)n).ToList();
                case SweepControlKind.Toggle:
                    // A toggle's default set is false then true, giving two steps in that order.
                    return new List<JToken> { false, true };
            }

            // span counts the whole values in the range: 1..10 gives 10 values, while 0..20 gives
            // 21, which is over MaxValues and falls to the error below. A maximum below the
            // minimum gives a span under 1 and also errors.
            decimal span = control.Maximum - control.Minimum + 1m;
            if (control.Decimals == 0 && span >= 1m && span <= MaxValues)
            {
                var all = new List<JToken>();
                // Steps by one from Minimum, so the values are Minimum, Minimum+1 and so on up to
                // Maximum.
                for (decimal v = control.Minimum; v <= control.Maximum; v++) all.Add(v);
                return all;
            }
            // The message offers the two ends of the range as an example and says why no default
            // applies: the slider has decimals, or it has too many steps.
            errors.Add($"values: give the values to try, e.g. '[{Number(control.Minimum)}, {Number(control.Maximum)}]' " +
                       $"({control.Name} runs {Number(control.Minimum)}..{Number(control.Maximum)}" +
                       (control.Decimals > 0 ? $" with {control.Decimals} decimals)" : $", more than {MaxValues} steps)"));
            return null;
        }

        private static SweepStep SliderStep(SweepControl c, JToken token, string path,
            List<string> errors, List<string> notes)
        {
            decimal value;
            if (!TryNumber(token, out value))
            {
                errors.Add($"{path}: '{token}' isn't a number; {c.Name} is a number slider");
                return null;
            }
            if (value < c.Minimum || value > c.Maximum)
            {
                errors.Add($"{path}: {Number(value)} is outside {c.Name}'s range {Number(c.Minimum)}..{Number(c.Maximum)}");
                return null;
            }
            // Rounds half away from zero: with 2 decimals 0.125 becomes 0.13 and -0.125 becomes
            // -0.13. Any change is reported as a note, not an error.
            decimal rounded = Math.Round(value, c.Decimals, MidpointRounding.AwayFromZero);
            if (rounded != value)
                notes.Add($"{path}: {Number(value)} becomes {Number(rounded)} ({c.Name} has {c.Decimals} decimal" +
                          (c.Decimals == 1 ? "" : "s") + ")");
            return new SweepStep { Label = Number(rounded), Number = rounded };
        }

        private static SweepStep ListStep(SweepControl c, JToken token, string path, List<string> errors)
        {
            // A string token is matched by its text and any other token by its compact JSON, so
            // the number 2 is looked up as the text 2.
            string given = token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);

            // The lookup goes in order: first an exact, case-sensitive match (the first such
            // item), then a case-insensitive match naming exactly one item, then an integer taken
            // as an index. An item literally named 2 therefore wins over index 2, and with items
            // Box and box the text BOX resolves to neither by name.
            int index = c.Items.IndexOf(given);
            if (index < 0)
            {
                // A name given in another case is the item all the same — but only where it names just
                // one, because naming more than one isn't a thing the name says.
                var named = c.Items.Select((n, i) => (Name: n, Index: i))
                    .Where(x => string.Equals(x.Name, given, StringComparison.OrdinalIgnoreCase)).ToList();
                if (named.Count == 1) index = named[0].Index;
            }
            // Only an integer token can be an index, and only within 0..Items.Count-1; the string
            // "2" or the float 2.0 is never treated as one.
            if (index < 0 && token.Type == JTokenType.Integer)
            {
                double number = (double)token;
                if (number >= 0 && number < c.Items.Count) index = (int)number;
            }
            if (index < 0)
            {
                // The error lists every item so the caller can pick a valid name.
                errors.Add($"{path}: {c.Name} has no item '{given}'. Items: {string.Join(", ", c.Items)}");
                return null;
            }
            return new SweepStep { Label = c.Items[index], Index = index };
        }

        private static SweepStep ToggleStep(JToken token, string path, List<string> errors)
        {
            bool? flag = null;
            // Accepts a JSON bool, the integers 0 and 1, or a string that
            // ParseHelpers.TryParseBool accepts; anything else, including 2 or a float, is an
            // error.
            if (token.Type == JTokenType.Boolean) flag = token.Value<bool>();
            else if (token.Type == JTokenType.Integer && ((double)token == 0 || (double)token == 1))
                flag = (double)token == 1;
            else if (token.Type == JTokenType.String && ParseHelpers.TryParseBool(token.Value<string>(), out bool parsed))
                flag = parsed;

            if (flag == null)
            {
                errors.Add($"{path}: '{token}' isn't true or false; this control is a toggle");
                return null;
            }
            return new SweepStep { Label = flag.Value ? "true" : "false", Flag = flag.Value };
        }

        private static bool TryNumber(JToken token, out decimal value)
        {
            value = 0m;
            // JSON numbers convert directly. Text is parsed with invariant culture and
            // NumberStyles.Float, so "0.25" and "1e-3" parse but "1,5" does not, and bools and
            // other tokens are never numbers.
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                try { value = token.Value<decimal>(); return true; }
                // A JSON number past decimal's range (values=[1e40]) is the operator's mistake, not the
                // tool's: a per-value error, not an exception through the call.
                catch (OverflowException) { return false; }
                catch (InvalidCastException) { return false; }
            }
            return token.Type == JTokenType.String && decimal.TryParse(token.Value<string>(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>One result line of a step: "0.25 → 0 errors, 0 warnings · 0.2 s", with whatever
        /// watches were asked for ahead of the counts: "0.25 → boxes 4 [4, 4] · 0 errors, 0 warnings · 0.2 s".</summary>
        public static string Line(SweepStepResult r)
        {
            var parts = new List<string>();
            // Watch parts come first, in list order; a branch count shows only for more than one
            // branch, and the preview only when there is one.
            foreach (var w in r.Watch)
            {
                string p = $"{w.Name} {w.Items}";
                if (w.Branches > 1) p += $" in {w.Branches} branches";
                if (w.Preview != null) p += " [" + w.Preview + "]";
                if (!w.Solved) p += " (not solved)";
                parts.Add(p);
            }
            string counts = CanvasCount(r.Errors, "error") + ", " + CanvasCount(r.Warnings, "warning");
            // New problems are named up to MaxNewProblems and the rest are counted: five new
            // problems show three, then +2 more, inside the same parentheses.
            if (r.NewProblems.Count > 0)
                counts += " (new: " + string.Join("; ", r.NewProblems.Take(MaxNewProblems));
            if (r.NewProblems.Count > 0)
                counts += r.NewProblems.Count > MaxNewProblems ? $"; +{r.NewProblems.Count - MaxNewProblems} more)" : ")";
            parts.Add(counts);
            // Milliseconds become seconds with one decimal: 1234 ms reads 1.2 s.
            parts.Add((r.SolveMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s");
            return r.Label + " → " + string.Join(" · ", parts);
        }

        /// <summary>Most new messages a row names before "+N more", so the row stays one screen line even
        /// when a change breaks twenty downstream components.</summary>
        private const int MaxNewProblems = 3;

        /// <summary>
        /// A watched item's values for the line, or null when there are none, more than three, or one
        /// that isn't text, a bool or a number. Text comes back quoted, its line breaks as " / ";
        /// numbers have floating-point noise cut to six decimals (107.3330000000001 reads 107.333).
        /// Several values run comma-joined.
        /// </summary>
        public static string Preview(IReadOnlyList<object> values)
        {
            if (values == null || values.Count == 0 || values.Count > 3) return null;
            var parts = new List<string>();
            foreach (var value in values)
            {
                switch (value)
                {
                    // Each string is clipped to 120 characters after its line breaks are replaced,
                    // and the joined preview is clipped to 240.
                    case string s: parts.Add("\"" + Clip(s.Replace("\r\n", " / ").Replace("\n", " / "), 120) + "\""); break;
                    case bool b: parts.Add(b ? "true" : "false"); break;
                    case double d: parts.Add(d.ToString("0.######", CultureInfo.InvariantCulture)); break;
                    case float f: parts.Add(f.ToString("0.######", CultureInfo.InvariantCulture)); break;
                    case decimal m: parts.Add(Number(m)); break;
                    // Integers use invariant formatting; other integer types such as byte or uint
                    // are not listed and fall to the default case.
                    case int or long or short: parts.Add(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
                    // One value of an unlisted type makes the whole preview null, not just its own
                    // part.
                    default: return null;
                }
            }
            return Clip(string.Join(", ", parts), 240);
        }

        /// <summary>A decimal as text: invariant culture, no thousands separators, integers staying
        /// integers, up to ten decimals.</summary>
        public static string Number(decimal value) => value.ToString("0.##########", CultureInfo.InvariantCulture);

        /// <summary>
        /// Singular only for exactly one: 0 errors, 1 error, 2 errors.
        /// </summary>
        private static string CanvasCount(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

        /// <summary>Truncate with an ellipsis.</summary>
        private static string Clip(string s, int max) => s.Length <= max ? s : s.Substring(0, max - 1) + "…";
    }
}
