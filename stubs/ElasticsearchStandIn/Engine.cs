// Elasticsearch stand-in (see StandInServer.cs): the stored indexes and the search and analysis it
// does over them.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElasticsearchStandIn
{
    internal class StoredDocument
    {
        public JObject Source;
        public long Version;
        public long Sequence;
    }

    /// <summary>
    /// One index: its mapping and settings as they were sent, and its documents by id.
    /// </summary>
    internal class StoredIndex
    {
        private long sequence;

        public StoredIndex(string name, JObject mappings, JObject settings)
        {
            Name = name;
            Mappings = mappings ?? new JObject();
            Settings = settings ?? new JObject();
        }

        public string Name { get; }
        public JObject Mappings { get; }
        public JObject Settings { get; }
        public Dictionary<string, StoredDocument> Documents { get; } = new Dictionary<string, StoredDocument>();

        public StoredDocument Put(string id, JObject source, StoredDocument existing)
        {
            return Documents[id] = new StoredDocument { Source = source, Version = (existing?.Version ?? 0) + 1, Sequence = sequence++ };
        }
    }

    /// <summary>
    /// One search request: which documents match its query, their scores, highlights and terms
    /// aggregations. A field name ending in ".raw" is matched on the field's whole value; any other
    /// on its lower-cased words.
    /// </summary>
    internal class Search
    {
        internal static readonly Regex ValueWord = new Regex(@"[\p{L}\p{N}]+");
        private static readonly Regex TermWord = new Regex(@"[\p{L}\p{N}*?]+");
        private const string RawSuffix = ".raw";

        private readonly JObject body;
        private readonly JObject query;
        private List<JObject> matched = new List<JObject>();

        public Search(JObject body)
        {
            this.body = body;
            query = body["query"] as JObject;
        }

        /// <summary>
        /// The hits, best score first; equal scores in the order the documents were written.
        /// </summary>
        public List<JObject> Run(StoredIndex index)
        {
            // Scores here are plain sums: 1 per matching clause or, for query_string, a field
            // boost per term; Elasticsearch instead computes relevance (BM25 by default), so only
            // the hit set and the ordering rules match it.
            var ranked = index.Documents
                .Select(d => new { Id = d.Key, Document = d.Value, Score = Score(query, d.Key, d.Value.Source) })
                .Where(m => m.Score != null)
                .OrderByDescending(m => m.Score).ThenBy(m => m.Document.Sequence)
                .ToList();
            matched = ranked.Select(m => m.Document.Source).ToList();
            var highlights = ((body["highlight"]?["fields"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                .ToDictionary(p => p.Name, p => HighlightPatterns(p.Name));

            return ranked.Select(m =>
            {
                var hit = new JObject { ["_index"] = index.Name, ["_type"] = "_doc", ["_id"] = m.Id, ["_score"] = m.Score };
                if (body["stored_fields"] == null)
                {
                    hit["_source"] = m.Document.Source;
                }
                var highlight = new JObject();
                foreach (var field in highlights.Where(h => h.Value.Count > 0))
                {
                    // The whole field value comes back with each matched word wrapped in <em>,
                    // while Elasticsearch cuts highlights into fragments of about 100 characters
                    // by default.
                    var fragments = Values(m.Document.Source, field.Key)
                        .Where(v => Words(v, ValueWord).Any(w => field.Value.Any(p => p.IsMatch(w))))
                        .Select(v => ValueWord.Replace(v, w => field.Value.Any(p => p.IsMatch(w.Value.ToLowerInvariant())) ? "<em>" + w.Value + "</em>" : w.Value))
                        .ToList();
                    if (fragments.Count > 0)
                    {
                        highlight[field.Key] = new JArray(fragments);
                    }
                }
                if (highlight.Count > 0)
                {
                    hit["highlight"] = highlight;
                }
                return hit;
            }).ToList();
        }

        /// <summary>
        /// Terms aggregations over every matching document: buckets by count, then by key.
        /// </summary>
        public JObject Aggregate(bool typedKeys)
        {
            if (!((body["aggs"] ?? body["aggregations"]) is JObject requested))
            {
                return null;
            }
            var result = new JObject();
            foreach (JProperty aggregation in requested.Properties())
            {
                // Only terms aggregations are served; other kinds Elasticsearch supports, such as
                // avg or date_histogram, fail here with 400.
                JObject terms = aggregation.Value["terms"] as JObject ?? throw new StandInException(400, "parsing_exception", $"only terms aggregations are served, not [{aggregation.Name}]");
                int size = (int?)terms["size"] ?? 10;
                if (size <= 0)
                {
                    throw new StandInException(400, "illegal_argument_exception", $"[size] must be greater than 0. Found [{size}] in [{aggregation.Name}]");
                }
                // Only an array of exact values is read; a regular-expression string, which
                // Elasticsearch also accepts for exclude, is ignored here.
                var excluded = (terms["exclude"] as JArray)?.Select(e => (string)e).ToList() ?? new List<string>();
                var buckets = matched.SelectMany(source => Values(source, (string)terms["field"]).Distinct())
                    .Where(v => !excluded.Contains(v))
                    .GroupBy(v => v)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .ToList();
                result[(typedKeys ? "sterms#" : "") + aggregation.Name] = new JObject
                {
                    ["doc_count_error_upper_bound"] = 0,
                    ["sum_other_doc_count"] = buckets.Skip(size).Sum(g => g.Count()),
                    ["buckets"] = new JArray(buckets.Take(size).Select(g => new JObject { ["key"] = g.Key, ["doc_count"] = g.Count() }))
                };
            }
            return result;
        }

        /// <summary>
        /// The score of a matching document, or null where it does not match. A missing query
        /// matches every document.
        /// </summary>
        private static double? Score(JObject query, string id, JObject source)
        {
            if (query == null || !query.HasValues)
            {
                return 1;
            }
            JProperty clause = query.Properties().First();
            JObject value = (JObject)clause.Value;
            switch (clause.Name)
            {
                case "match_all":
                    return 1;
                case "bool":
                    return ScoreBool(value, id, source);
                case "query_string":
                    return ScoreQueryString(value, source);
                case "ids":
                    return value["values"].Any(v => (string)v == id) ? 1 : (double?)null;
                case "term":
                    JProperty term = value.Properties().First();
                    return Values(source, term.Name).Contains((string)term.Value["value"]) ? 1 : (double?)null;
                case "exists":
                    return Values(source, (string)value["field"]).Any() ? 1 : (double?)null;
                case "range":
                    JProperty range = value.Properties().First();
                    // Only the gt bound is read, and gte, lt and lte, which Elasticsearch honours,
                    // are ignored; without gt the bound is null, so any non-empty value compares
                    // above the empty string and matches.
                    return Values(source, range.Name).Any(v => Compare(v, (string)range.Value["gt"]) > 0) ? 1 : (double?)null;
                default:
                    // Other query types, such as match or prefix, give 400 here although
                    // Elasticsearch serves them.
                    throw new StandInException(400, "parsing_exception", $"unknown query [{clause.Name}]");
            }
        }

        /// <summary>
        /// Every must and filter clause has to match; should clauses add to the score, and at least
        /// one has to match where there is no must or filter clause.
        /// </summary>
        private static double? ScoreBool(JObject clauses, string id, JObject source)
        {
            double score = 0;
            // must_not is not read, so documents it would exclude in Elasticsearch still match.
            foreach (JObject must in Clauses(clauses["must"]))
            {
                double? mustScore = Score(must, id, source);
                if (mustScore == null)
                {
                    return null;
                }
                score += mustScore.Value;
            }
            if (Clauses(clauses["filter"]).Any(filter => Score(filter, id, source) == null))
            {
                return null;
            }
            var should = Clauses(clauses["should"]).Select(q => Score(q, id, source)).Where(s => s != null).ToList();
            bool required = !Clauses(clauses["must"]).Any() && !Clauses(clauses["filter"]).Any() && Clauses(clauses["should"]).Any();
            if (required && should.Count == 0)
            {
                return null;
            }
            return score + should.Sum(s => s.Value);
        }

        /// <summary>
        /// Terms split on white space, each matched in the listed fields (all fields where none is
        /// listed) and scored by the highest boost of a field it matched in.
        /// </summary>
        private static double? ScoreQueryString(JObject queryString, JObject source)
        {
            // The query text is split only on white space; query-string syntax such as AND, OR,
            // quotes or field:value, which Elasticsearch parses, is not, apart from the * and ?
            // wildcards.
            string[] terms = Terms(queryString);
            var fields = (queryString["fields"] as JArray)?.Select(f => ((string)f).Split('^'))
                .Select(f => new { Name = f[0], Boost = f.Length > 1 ? double.Parse(f[1], CultureInfo.InvariantCulture) : 1.0 }).ToList();
            if (fields == null || fields.Count == 0)
            {
                fields = source.Properties().Select(p => new { Name = p.Name, Boost = 1.0 }).ToList();
            }
            bool all = string.Equals((string)queryString["default_operator"], "and", StringComparison.OrdinalIgnoreCase);
            double score = 0;
            int found = 0;
            foreach (string term in terms)
            {
                var boosts = fields.Where(f => Matches(term, f.Name, source)).Select(f => f.Boost).ToList();
                if (boosts.Count > 0)
                {
                    found++;
                    score += boosts.Max();
                }
            }
            return found == 0 || (all && found < terms.Length) ? (double?)null : score;
        }

        private static bool Matches(string term, string field, JObject source)
        {
            if (field.EndsWith(RawSuffix))
            {
                Regex whole = Wildcard(term);
                return Values(source, field).Any(v => whole.IsMatch(v));
            }
            var patterns = Words(term.ToLowerInvariant(), TermWord).Select(Wildcard).ToList();
            var words = Values(source, field).SelectMany(v => Words(v.ToLowerInvariant(), ValueWord)).ToList();
            return patterns.Count > 0 && patterns.All(p => words.Any(p.IsMatch));
        }

        /// <summary>
        /// The words of the query_string clauses that search this field, which its highlights mark.
        /// </summary>
        private List<Regex> HighlightPatterns(string field)
        {
            return (query?.Descendants().OfType<JProperty>() ?? Enumerable.Empty<JProperty>())
                .Where(p => p.Name == "query_string")
                .Select(p => (JObject)p.Value)
                .Where(qs => !(qs["fields"] is JArray fields) || fields.Count == 0 || fields.Any(f => ((string)f).Split('^')[0] == field))
                .SelectMany(Terms)
                .SelectMany(t => Words(t.ToLowerInvariant(), TermWord))
                .Select(Wildcard)
                .ToList();
        }

        internal static IEnumerable<string> Values(JObject source, string field)
        {
            JToken token = source[field.EndsWith(RawSuffix) ? field.Substring(0, field.Length - RawSuffix.Length) : field];
            IEnumerable<JToken> tokens = token is JArray array ? (IEnumerable<JToken>)array : new[] { token };
            return tokens.Where(t => t != null && t.Type != JTokenType.Null)
                .Select(t => t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None));
        }

        private static IEnumerable<JObject> Clauses(JToken clauses)
        {
            return clauses is JArray array ? array.OfType<JObject>() : clauses is JObject single ? new[] { single } : Enumerable.Empty<JObject>();
        }

        private static string[] Terms(JObject queryString)
        {
            return ((string)queryString["query"] ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static IEnumerable<string> Words(string text, Regex word)
        {
            return word.Matches(text).Cast<Match>().Select(m => m.Value);
        }

        /// <summary>
        /// A whole-value pattern where * stands for any run of characters and ? for one.
        /// </summary>
        private static Regex Wildcard(string term)
        {
            return new Regex("^" + Regex.Escape(term).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.Singleline);
        }

        /// <summary>
        /// Numbers compare as numbers, anything else by ordinal.
        /// </summary>
        private static int Compare(string value, string bound)
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
                && double.TryParse(bound, NumberStyles.Float, CultureInfo.InvariantCulture, out double right))
            {
                return left.CompareTo(right);
            }
            return string.CompareOrdinal(value, bound ?? string.Empty);
        }
    }

    /// <summary>
    /// The _analyze endpoint: word tokens put through the analyzer's filters. "standard" lower-cases;
    /// any other analyzer must be defined in the index's settings, whose lowercase and stop
    /// (English stop words) filters are applied.
    /// </summary>
    internal static class Analyzer
    {
        private static readonly HashSet<string> EnglishStopWords = new HashSet<string>
        {
            "a", "an", "and", "are", "as", "at", "be", "but", "by", "for", "if", "in", "into", "is", "it", "no", "not",
            "of", "on", "or", "such", "that", "the", "their", "then", "there", "these", "they", "this", "to", "was", "will", "with"
        };

        internal static JObject Analyze(JObject settings, JObject body)
        {
            string name = (string)body["analyzer"];
            // A tokenizer named in an analyzer definition is ignored and words are always runs of
            // letters and digits; of its filters only lowercase and stop take effect, where
            // Elasticsearch applies every filter listed.
            JToken definition = name == "standard"
                ? new JObject { ["filter"] = new JArray("lowercase") }
                : (settings.SelectToken("analysis.analyzer") ?? settings.SelectToken("index.analysis.analyzer"))?[name];
            if (definition == null)
            {
                throw new StandInException(400, "illegal_argument_exception", $"failed to find analyzer [{name}]");
            }
            var filters = (definition["filter"] as JArray)?.Select(f => (string)f).ToList() ?? new List<string>();
            IEnumerable<JToken> texts = body["text"] is JArray array ? (IEnumerable<JToken>)array : new[] { body["text"] };

            var tokens = new JArray();
            int position = 0;
            int offset = 0;
            foreach (string text in texts.Select(t => (string)t ?? string.Empty))
            {
                foreach (Match word in Search.ValueWord.Matches(text))
                {
                    string token = filters.Contains("lowercase") ? word.Value.ToLowerInvariant() : word.Value;
                    if (!(filters.Contains("stop") && EnglishStopWords.Contains(token)))
                    {
                        tokens.Add(new JObject
                        {
                            ["token"] = token,
                            ["start_offset"] = offset + word.Index,
                            ["end_offset"] = offset + word.Index + word.Length,
                            ["type"] = "<ALPHANUM>",
                            ["position"] = position
                        });
                    }
                    position++;
                }
                offset += text.Length + 1;
            }
            return new JObject { ["tokens"] = tokens };
        }
    }
}
