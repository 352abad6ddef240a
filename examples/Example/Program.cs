/*
 * Runs one pass against the search service: it reads the search text and the documents from the
 * command line and pings the service, ending with exit code 1 when fewer than two arguments are
 * given or the ping fails. It creates the index only when ExistsAsync reports it missing and sends
 * every document in one batch. It then runs one search with a facet and highlights, and prints the
 * hits, their highlight fragments and the facet buckets. The same baseUri feeds both the service
 * client and the index client.
 */
using ElleLix.Search.Client;
using ElleLix.Search.Client.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// Pings the search service, creates the "equipment" index unless it exists, indexes the given
    /// documents and searches them with a facet on category and highlights on description.
    /// Usage: Example.exe &lt;search text&gt; &lt;documents.json or a JSON array of documents&gt;
    /// </summary>
    internal static class Program
    {
        private const string IndexName = "equipment";

        private static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe <search text> <documents.json or a JSON array of documents>");
                return 1;
            }
            // After leading white space, a second argument starting with "[" is parsed as inline
            // JSON and anything else is read as a file path; for example
            // [{"id":"1","name":"Pump"}] is parsed as given.
            string json = args[1].TrimStart().StartsWith("[") ? args[1] : File.ReadAllText(args[1]);
            List<Document> documents = JsonConvert.DeserializeObject<List<Document>>(json);

            Uri baseUri = SearchClientHelper.GetSearchServiceBaseUri();
            var service = new SearchServiceClient(baseUri);
            ServicePingResponse ping = service.Ping();
            Console.WriteLine($"Ping {baseUri}: {ping.StatusCode}");
            if (!ping.Success)
            {
                Console.WriteLine(ping.ErrorDescription);
                return 1;
            }

            // An existing index is left as it is, so edits to the fields or weights below reach
            // only a service where the index does not yet exist.
            if (!(await service.Indexes.ExistsAsync(IndexName, CancellationToken.None)).Exists)
            {
                var index = new Index(IndexName, new List<Field>
                {
                    new Field { Name = "id", Type = "text", IsFilterable = true },
                    new Field { Name = "name", Type = "text", IsSearchable = true },
                    new Field { Name = "category", Type = "text", IsSearchable = true, IsFilterable = true, IsFacetable = true },
                    new Field { Name = "description", Type = "text", IsSearchable = true },
                });
                var weights = new TextWeights();
                weights.Weights["name"] = 2;
                index.ScoringProfiles.Add(new ScoringProfile { Name = "default", TextWeights = weights });
                IndexOperationResponse created = await service.Indexes.CreateAsync(index, CancellationToken.None);
                Console.WriteLine($"Create index '{IndexName}': {created.StatusCode}");
            }

            var indexClient = new SearchIndexClient(baseUri, IndexName);
            // One action per document, in input order, all in a single batch.
            var batch = new IndexBatch { Actions = documents.Select(d => new IndexAction { Document = d, ActionType = IndexActionType.MergeOrUpload }).ToList() };
            DocumentIndexResponse indexed = await indexClient.Documents.IndexAsync(batch, CancellationToken.None);
            // Counts only results marked Succeeded; with 3 documents of which 1 is rejected this
            // prints "Indexed 2 of 3 documents".
            Console.WriteLine($"Indexed {indexed.Results.Count(r => r.Succeeded)} of {documents.Count} documents");

            // Top caps the listed hits at 10, while found.Count is the total the service reports,
            // so "25 hits" can be followed by only 10 lines.
            var parameters = new SearchParameters { Top = 10, FieldWeights = new Dictionary<string, double> { ["name"] = 2 } };
            parameters.SearchFields.Add("name");
            parameters.SearchFields.Add("description");
            parameters.Facets.Add("category");
            parameters.HighlightFields.Add("name");
            parameters.HighlightFields.Add("description");
            DocumentSearchResponse found = await indexClient.Documents.SearchAsync(args[0], parameters, CancellationToken.None);

            Console.WriteLine($"{found.Count} hits for '{args[0]}':");
            foreach (SearchResult result in found.Results)
            {
                // The score is right-aligned in 5 characters with at most two decimals: 3.5 prints
                // as "  3.5" and 2.0 as "    2".
                Console.WriteLine($"  {result.Score,5:0.##}  {result.Document["id"]}  {result.Document["name"]}");
                foreach (var highlight in result.Highlights)
                {
                    Console.WriteLine($"         {highlight.Key}: {string.Join(" ... ", highlight.Value)}");
                }
            }
            foreach (var facet in found.Facets)
            {
                // Each facet prints its buckets as value and count, for example "Facet category:
                // pumps (4), valves (2)".
                Console.WriteLine($"Facet {facet.Key}: {string.Join(", ", facet.Value.Select(f => $"{f.Value} ({f.Count})"))}");
            }
            return 0;
        }
    }
}
