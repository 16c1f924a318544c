/*
 * Turns the text a batch gives as a node's type into one installed object, or into a reason it
 * can't. TypeCandidate holds one object's fields, and TypeCatalog indexes a set of them once, when
 * it is built, by lower-cased name, by GUID and by category. TypeNameRule.Resolve tries a GUID
 * first, then a split path, and matches candidates through the catalog. It prefers non-deprecated
 * matches over deprecated ones, and can narrow the search to parameters only. When nothing
 * matches, Resolve reports either a missing category or NotFound, and NotFound comes with up to
 * five suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Core.Batch
{
    /// <summary>One installed object as plain data.</summary>
    public sealed class TypeCandidate
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid Guid { get; set; }
        public bool Deprecated { get; set; }
        public string Plugin { get; set; }

        /// <summary>
        /// The category test ignores case, so "params" and "PARAMS" both count as parameters.
        /// </summary>
        public bool IsParam
        {
            get { return string.Equals(Category, "Params", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Concatenating a null part in C# gives an empty segment, so a candidate with no
        /// subcategory reads as "Category//Name".
        /// </summary>
        public string PathText { get { return Category + "/" + SubCategory + "/" + Name; } }

        /// <summary>
        /// Builds the path, then the kind, an optional ", deprecated", the plugin if one is set,
        /// and the first eight hex digits of the GUID in its hyphenated form, all inside
        /// parentheses.
        /// </summary>
        public string Describe()
        {
            return PathText + " (" + (IsParam ? "parameter" : "component") + (Deprecated ? ", deprecated" : "") + (string.IsNullOrEmpty(Plugin) ? "" : ", " + Plugin) + ", " + Guid.ToString("D").Substring(0, 8) + ")";
        }
    }

    /// <summary>
    /// The installed objects, indexed once by name, by GUID and by category.
    /// </summary>
    public sealed class TypeCatalog
    {
        /// <summary>
        /// Keyed by the name lower-cased with invariant rules; each bucket keeps every candidate
        /// sharing that name, in input order.
        /// </summary>
        private readonly Dictionary<string, List<TypeCandidate>> _byName = new Dictionary<string, List<TypeCandidate>>();
        /// <summary>
        /// Holds one candidate per GUID: a later candidate with the same GUID replaces the earlier
        /// one here, while both stay in All and in their name buckets.
        /// </summary>
        private readonly Dictionary<Guid, TypeCandidate> _byGuid = new Dictionary<Guid, TypeCandidate>();
        private readonly HashSet<string> _categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public List<TypeCandidate> All { get; } = new List<TypeCandidate>();

        /// <summary>
        /// Null candidates and candidates with a null or empty name are skipped entirely, so they
        /// appear in no index and don't count towards Count.
        /// </summary>
        public TypeCatalog(IEnumerable<TypeCandidate> candidates)
        {
            foreach (var candidate in candidates)
            {
                if (candidate == null || string.IsNullOrEmpty(candidate.Name)) continue;
                All.Add(candidate);
                var key = candidate.Name.ToLowerInvariant();
                List<TypeCandidate> bucket;
                if (!_byName.TryGetValue(key, out bucket)) _byName[key] = bucket = new List<TypeCandidate>();
                bucket.Add(candidate);
                _byGuid[candidate.Guid] = candidate;
                if (!string.IsNullOrEmpty(candidate.Category)) _categories.Add(candidate.Category);
            }
        }

        public int Count { get { return All.Count; } }

        /// <summary>
        /// Lower-cases the query the same way as the index, so lookup ignores case; a null name or
        /// an unknown name yields an empty list, never null.
        /// </summary>
        public IReadOnlyList<TypeCandidate> ByName(string name)
        {
            List<TypeCandidate> found;
            return _byName.TryGetValue((name ?? string.Empty).ToLowerInvariant(), out found) ? found : Array.Empty<TypeCandidate>();
        }

        public TypeCandidate ByGuid(Guid id)
        {
            TypeCandidate candidate;
            return _byGuid.TryGetValue(id, out candidate) ? candidate : null;
        }

        /// <summary>
        /// Case-insensitive, because of the set's comparer; a null category is checked as the empty
        /// string, which the constructor never adds.
        /// </summary>
        public bool HasCategory(string category) { return _categories.Contains(category ?? string.Empty); }
    }

    public enum TypeResolutionKind
    {
        Resolved,
        Ambiguous,
        NotFound,
        CategoryMissing,
        GuidNotInstalled,
    }

    public sealed class TypeResolution
    {
        public TypeResolutionKind Kind { get; set; }
        public TypeCandidate Match { get; set; }
        public List<TypeCandidate> Candidates { get; set; } = new List<TypeCandidate>();
        public List<TypeCandidate> Suggestions { get; set; } = new List<TypeCandidate>();
        public string Category { get; set; }
        public bool UsedDeprecated { get; set; }

        /// <summary>
        /// The non-deprecated, non-parameter objects a name also matched when only parameters were asked for.
        /// </summary>
        public List<TypeCandidate> NonParamMatches { get; set; } = new List<TypeCandidate>();
    }

    /// <summary>
    /// How a node's <c>type</c> string becomes one installed object. Forms: a bare name, a GUID,
    /// "Category/Name", or "Category/SubCategory/Name".
    /// </summary>
    public static class TypeNameRule
    {
        /// <summary>
        /// Returns a TypeResolution whose Kind says which case applied; Match is set only for
        /// Resolved, and Candidates only for Ambiguous.
        /// </summary>
        public static TypeResolution Resolve(string text, TypeCatalog catalog, bool paramsOnly)
        {
            var rest = (text ?? string.Empty).Trim();
            if (rest.Length == 0) return new TypeResolution { Kind = TypeResolutionKind.NotFound };

            Guid guid;
            // A GUID is looked up directly and never falls through to name matching, even if no
            // object has that GUID.
            if (Guid.TryParse(rest, out guid))
            {
                var byId = catalog.ByGuid(guid);
                // With paramsOnly, a GUID naming a component gives NotFound but records that
                // component, even if it is deprecated, in NonParamMatches.
                if (byId != null && paramsOnly && !byId.IsParam)
                    return new TypeResolution { Kind = TypeResolutionKind.NotFound, NonParamMatches = { byId } };
                return byId != null
                    ? new TypeResolution { Kind = TypeResolutionKind.Resolved, Match = byId, UsedDeprecated = byId.Deprecated }
                    : new TypeResolution { Kind = TypeResolutionKind.GuidNotInstalled };
            }

            // For example, "Params/Input/Number" gives category "Params", subcategory "Input" and
            // name "Number", while "A/B/C/D" keeps "C/D" as the name.
            var parts = rest.Split('/').Select(p => p.Trim()).ToArray();
            string category = null, subCategory = null, name;
            if (parts.Length == 1) name = parts[0];
            else if (parts.Length == 2) { category = parts[0]; name = parts[1]; }
            else { category = parts[0]; subCategory = parts[1]; name = string.Join("/", parts.Skip(2)); }

            // Category and subcategory filters ignore case and apply only when those parts were
            // given.
            var matches = catalog.ByName(name)
                .Where(c => category == null || string.Equals(c.Category, category, StringComparison.OrdinalIgnoreCase))
                .Where(c => subCategory == null || string.Equals(c.SubCategory, subCategory, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A name may itself contain a slash, so the whole text is also tried as a name.
            if (parts.Length > 1) matches.AddRange(catalog.ByName(rest).Where(c => !matches.Contains(c)));

            var resolution = new TypeResolution();

            // NonParamMatches is filled before the parameter filter runs, so the caller can say
            // that the name exists as a live component.
            if (paramsOnly)
            {
                resolution.NonParamMatches = matches.Where(c => !c.IsParam && !c.Deprecated).ToList();
                matches = matches.Where(c => c.IsParam).ToList();
            }

            // Non-deprecated matches win outright: one deprecated and one live match still resolve
            // to the live one.
            var live = matches.Where(c => !c.Deprecated).ToList();
            if (live.Count == 1) { resolution.Kind = TypeResolutionKind.Resolved; resolution.Match = live[0]; return resolution; }
            if (live.Count > 1) { resolution.Kind = TypeResolutionKind.Ambiguous; resolution.Candidates = live; return resolution; }

            // Deprecated matches are used only when no live match exists, and UsedDeprecated flags
            // that case.
            var withDeprecated = matches.Where(c => c.Deprecated).ToList();
            if (withDeprecated.Count == 1) { resolution.Kind = TypeResolutionKind.Resolved; resolution.Match = withDeprecated[0]; resolution.UsedDeprecated = true; return resolution; }
            if (withDeprecated.Count > 1) { resolution.Kind = TypeResolutionKind.Ambiguous; resolution.Candidates = withDeprecated; return resolution; }

            // Reached only with no matches at all; an unknown category is reported in preference
            // to NotFound, with its suggestions.
            if (category != null && !catalog.HasCategory(category))
            {
                resolution.Kind = TypeResolutionKind.CategoryMissing; resolution.Category = category; return resolution;
            }

            resolution.Kind = TypeResolutionKind.NotFound;
            resolution.Suggestions = Suggest(name, catalog, paramsOnly);
            return resolution;
        }

        /// <summary>
        /// Draws from every catalog object, or only parameters when paramsOnly is set, and returns
        /// at most five.
        /// </summary>
        private static List<TypeCandidate> Suggest(string name, TypeCatalog catalog, bool paramsOnly)
        {
            // One-character names get no suggestions, since nearly every name would contain them.
            if (name.Length < 2) return new List<TypeCandidate>();
            var pool = catalog.All.Where(c => !paramsOnly || c.IsParam);

            // Same word with something around it, "Slider" inside "Number Slider", comes first.
            var wordy = pool
                .Where(c => c.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || (c.Name.Length >= 4 && name.IndexOf(c.Name, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(c => c.Deprecated ? 1 : 0).ThenBy(c => Math.Abs(c.Name.Length - name.Length))
                .Take(5).ToList();
            if (wordy.Count > 0) return wordy;

            // Then close spellings, within a bound that grows with the length of the name.
            var limit = Math.Max(2, name.Length / 4);
            // Candidate names are lower-cased too, so the distance ignores case; names whose
            // length differs by more than the limit are dropped before any distance is computed.
            var lower = name.ToLowerInvariant();
            // The limit is the larger of 2 and a quarter of the name's length, so a 12-character
            // name allows 3 and a 5-character name allows 2.
            return pool
                .Where(c => Math.Abs(c.Name.Length - name.Length) <= limit)
                .Select(c => new { c, d = BatchNames.EditDistance(lower, c.Name.ToLowerInvariant()) })
                .Where(x => x.d <= limit)
                .OrderBy(x => x.d).ThenBy(x => x.c.Deprecated ? 1 : 0).Take(5)
                .Select(x => x.c).ToList();
        }
    }
}
