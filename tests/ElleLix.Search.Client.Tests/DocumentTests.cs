/*
 * Tests drive SearchIndexClient.Documents against a StandIn that each test creates and disposes,
 * usually seeded through Upload, and compare result keys, statuses, ids and tokens with fixed
 * expectations. Batches mix upload, merge, merge-or-upload, delete and delete-all. Searches cover
 * text, field weights, filters, facets, highlights, skip and top, and scrolling. Two tests aim a
 * client at a port from FreePort without creating a StandIn, to check what comes back when no
 * request can be served or none is needed.
 */
using ElleLix.Search.Client.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static ElleLix.Search.Client.Tests.StandIn;

namespace ElleLix.Search.Client.Tests
{
    /// <summary>
    /// Indexing, search and analysis through SearchIndexClient.Documents.
    /// </summary>
    public class DocumentTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Top is set to 100 before set runs, so unless a test narrows it, every document these
        /// small indexes hold comes back in one page.
        /// </summary>
        private static Task<DocumentSearchResponse> Search(SearchIndexClient client, string text, Action<SearchParameters> set = null)
        {
            var parameters = new SearchParameters { Top = 100 };
            set?.Invoke(parameters);
            return client.Documents.SearchAsync(text, parameters, None);
        }

        /// <summary>
        /// Ids keep the order of the results, so the array assertions check ranking and order as
        /// well as which documents matched.
        /// </summary>
        private static async Task<string[]> Ids(SearchIndexClient client, string text = null, Action<SearchParameters> set = null) =>
            (await Search(client, text, set)).Results.Select(r => (string)r.Document["id"]).ToArray();

        [Fact]
        public async Task IndexAsync_UploadMergeOrUploadAndDelete()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = standIn.Index("equipment");
                DocumentIndexResponse uploaded = await client.Documents.IndexAsync(Batch(IndexActionType.Upload, Doc("id", "1", "name", "pump"), Doc("id", "2", "name", "valve")), None);
                Assert.True(uploaded.Success);
                Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
                Assert.All(uploaded.Results, r => Assert.True(r.Succeeded));
                // Result keys follow the batch order and are the documents' id values.
                Assert.Equal(new[] { "1", "2" }, uploaded.Results.Select(r => r.Key));

                // MergeOrUpload renames the stored id 2 and creates id 3, which had no document
                // before; the Delete then removes id 1, so ids 2 and 3 remain.
                Assert.True((await client.Documents.IndexAsync(Batch(IndexActionType.MergeOrUpload, Doc("id", "2", "name", "gate valve"), Doc("id", "3", "name", "tank")), None)).Success);
                Assert.True((await client.Documents.IndexAsync(Batch(IndexActionType.Delete, Doc("id", "1")), None)).Success);

                DocumentSearchResponse all = await Search(client, null);
                Assert.Equal(new[] { "2", "3" }, all.Results.Select(r => (string)r.Document["id"]));
                Assert.Equal("gate valve", all.Results[0].Document["name"]);
            }
        }

        [Fact]
        public async Task IndexAsync_RejectsMissingIdMergeOfMissingAndUploadOfExisting()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment", Doc("id", "1", "name", "pump"));
                // The four actions hit four cases: no id at all, a Merge of an id that was never
                // stored, an Upload of the stored id 1, and a plain new Upload.
                var batch = new IndexBatch
                {
                    Actions = new[]
                    {
                        new IndexAction { ActionType = IndexActionType.Upload, Document = Doc("name", "no id") },
                        new IndexAction { ActionType = IndexActionType.Merge, Document = Doc("id", "9", "name", "missing") },
                        new IndexAction { ActionType = IndexActionType.Upload, Document = Doc("id", "1", "name", "again") },
                        new IndexAction { ActionType = IndexActionType.Upload, Document = Doc("id", "2", "name", "valve") },
                    }
                };
                DocumentIndexResponse response = await client.Documents.IndexAsync(batch, None);

                // A single failed action is enough to make Success false, while every action still
                // gets its own status and Succeeded flag.
                Assert.False(response.Success);
                Assert.Equal(new[] { 406, 404, 409, 200 }, response.Results.Select(r => (int)r.StatusCode));
                Assert.Equal(new[] { false, false, false, true }, response.Results.Select(r => r.Succeeded));
                // The first action has no id, so it has no key to compare and only the last three
                // keys are checked.
                Assert.Equal(new[] { "9", "1", "2" }, response.Results.Skip(1).Select(r => r.Key));
                // The rejected Upload of id 1 must leave the stored name "pump" in place.
                Assert.Equal("pump", (await Search(client, null)).Results.Single(r => (string)r.Document["id"] == "1").Document["name"]);
                // An Upload of an existing id fails on its own too, not only inside a mixed batch.
                Assert.False((await client.Documents.IndexAsync(Batch(IndexActionType.Upload, Doc("id", "1", "name", "again")), None)).Success);
            }
        }

        [Fact]
        public async Task IndexAsync_MergeChangesOnlyTheFieldsItNames()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment", Doc("id", "1", "name", "pump", "category", "Pump"));
                DocumentIndexResponse merged = await client.Documents.IndexAsync(Batch(IndexActionType.Merge, Doc("id", "1", "name", "feed pump")), None);
                Assert.True(merged.Success);

                // Merge must replace only name and keep category, which the merging document does
                // not name.
                Document document = (await Search(client, null)).Results.Single().Document;
                Assert.Equal("feed pump", document["name"]);
                Assert.Equal("Pump", document["category"]);
            }
        }

        [Fact]
        public async Task IndexAsync_DeleteAllRemovesItsWholeTypeOnlyInBatchOrderAndNeedsAType()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment",
                    Doc("id", "1", "type", "tag"), Doc("id", "2", "type", "tag"), Doc("id", "3", "type", "alarm tag"));

                // A DeleteAll whose document has no type fails; its result carries the key
                // "_deleteall" and makes the whole response fail.
                DocumentIndexResponse untyped = await client.Documents.IndexAsync(Batch(IndexActionType.DeleteAll, Doc()), None);
                IndexResult failed = untyped.Results.Single();
                Assert.Equal(("_deleteall", false, false), (failed.Key, failed.Succeeded, untyped.Success));

                // DeleteAll runs between the two uploads. Id 4, uploaded before it with type
                // "alarm tag", is removed along with id 3, while id 5, uploaded after it, stays.
                // Ids 1 and 2 have type "tag" and stay too.
                var batch = new IndexBatch
                {
                    Actions = new[]
                    {
                        new IndexAction { ActionType = IndexActionType.Upload, Document = Doc("id", "4", "type", "alarm tag") },
                        new IndexAction { ActionType = IndexActionType.DeleteAll, Document = Doc("type", "alarm tag") },
                        new IndexAction { ActionType = IndexActionType.Upload, Document = Doc("id", "5", "type", "alarm tag") },
                    }
                };
                DocumentIndexResponse deleted = await client.Documents.IndexAsync(batch, None);
                Assert.True(deleted.Success);
                // Each of the three actions reports 200, and the DeleteAll result sits under
                // "_deleteall" in its own place in the batch order.
                Assert.Equal(new[] { "4", "_deleteall", "5" }, deleted.Results.Select(r => r.Key));
                Assert.All(deleted.Results, r => Assert.Equal(HttpStatusCode.OK, r.StatusCode));
                Assert.Equal(new[] { "1", "2", "5" }, await Ids(client));
            }
        }

        [Fact]
        public async Task IndexAndSearchAsync_EmptyBatchSendsNothingAndADownServiceFails()
        {
            // No StandIn is started on this port.
            var client = new SearchIndexClient(new Uri($"http://127.0.0.1:{FreePort()}/"), "equipment");
            // An empty Actions array succeeds with no results, while a null Actions throws
            // ArgumentNullException.
            DocumentIndexResponse response = await client.Documents.IndexAsync(new IndexBatch { Actions = new IndexAction[0] }, None);
            Assert.True(response.Success);
            Assert.Empty(response.Results);
            await Assert.ThrowsAsync<ArgumentNullException>(() => client.Documents.IndexAsync(new IndexBatch(), None));

            // With nothing serving the port, a batch (a DeleteAll included) answers Success false
            // and a search answers a count of 0; neither throws to the test.
            Assert.False((await client.Documents.IndexAsync(Batch(IndexActionType.Upload, Doc("id", "1")), None)).Success);
            Assert.False((await client.Documents.IndexAsync(Batch(IndexActionType.DeleteAll, Doc("type", "tag")), None)).Success);
            Assert.Equal(0, (await Search(client, "pump")).Count);
        }

        [Fact]
        public async Task SearchAsync_FindsTextWithFacetsAndHighlightsAndNothingInAMissingIndex()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment",
                    Doc("id", "1", "name", "Feed pump", "category", "Pump"),
                    Doc("id", "2", "name", "Inlet valve", "category", "Valve"),
                    Doc("id", "3", "name", "Cooling pump", "category", "Pump"));

                // The text "pump" is searched only in name, with a category facet and highlights
                // on name.
                DocumentSearchResponse response = await Search(client, "pump", p =>
                {
                    p.SearchFields.Add("name");
                    p.Facets.Add("category");
                    p.HighlightFields.Add("name");
                });

                // Ids 1 and 3 hold "pump" in their names. The facet counts only these matches, so
                // Valve from id 2 is absent and Pump counts 2, and the highlight wraps the matched
                // word in em tags.
                Assert.Equal(2, response.Count);
                Assert.Equal(new[] { "1", "3" }, response.Results.Select(r => (string)r.Document["id"]));
                Assert.Equal(new[] { "Feed <em>pump</em>" }, response.Results[0].Highlights["name"]);
                FacetResult facet = response.Facets["category"].Single();
                Assert.Equal(("Pump", 2L), (facet.Value, facet.Count));

                // An index that was never created answers an empty search instead of an error.
                DocumentSearchResponse missing = await Search(standIn.Index("missing"), "pump");
                Assert.Equal(0, missing.Count);
                Assert.Empty(missing.Results);
            }
        }

        [Fact]
        public async Task SearchAsync_RanksByFieldWeight()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment",
                    Doc("id", "1", "name", "tank", "description", "pump inlet"),
                    Doc("id", "2", "name", "pump", "description", "tank inlet"));
                // weigh gives the named field weight 5 while both fields are searched, so the
                // document with "pump" in that field ranks first: weight on name puts id 2 ahead,
                // weight on description puts id 1 ahead.
                Action<SearchParameters> weigh(string field) => p =>
                {
                    p.SearchFields.Add("name");
                    p.SearchFields.Add("description");
                    p.FieldWeights = new Dictionary<string, double> { [field] = 5 };
                };

                Assert.Equal(new[] { "2", "1" }, await Ids(client, "pump", weigh("name")));
                Assert.Equal(new[] { "1", "2" }, await Ids(client, "pump", weigh("description")));
            }
        }

        [Fact]
        public async Task SearchAsync_EqFilterOnSeveralWordsAndGtFilter()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment",
                    Doc("id", "1", "name", "big red pump", "rating", 5),
                    Doc("id", "2", "name", "big blue pump", "rating", 5),
                    Doc("id", "3", "name", "big red pump", "rating", 2),
                    Doc("id", "4", "name", "red pump", "rating", 9),
                    Doc("id", "5", "name", "band saw", "rating", 1));

                // An eq filter on several words matches a name that holds those words, not only an
                // equal one. "big red pump" gives ids 1 and 3 but not id 4's "red pump". "red
                // pump" with rating gt 3 gives id 1 (rating 5) and id 4 (rating 9), and leaves out
                // id 3 (rating 2) and id 2, whose name lacks "red".
                Assert.Equal(new[] { "1", "3" }, await Ids(client, null, p => p.Filter = "name eq 'big red pump'"));
                Assert.Equal(new[] { "1", "4" }, await Ids(client, null, p => p.Filter = "name eq 'red pump' and rating gt 3"));
                Assert.Equal(new[] { "5" }, await Ids(client, null, p => p.Filter = "name eq 'band saw'"));
            }
        }

        [Fact]
        public async Task SearchAsync_FacetSizeFromCountOrTop()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment",
                    Doc("id", "1", "category", "Pump"), Doc("id", "2", "category", "Pump"), Doc("id", "3", "category", "Valve"), Doc("id", "4", "category", ""));

                // count:1 keeps only the largest bucket, Pump with 2.
                DocumentSearchResponse counted = await Search(client, null, p => p.Facets.Add("category,count:1"));
                Assert.Equal(new[] { ("Pump", 2L) }, counted.Facets["category"].Select(f => (f.Value, f.Count)));

                // An empty count: takes its facet size from Top, here 1, which also limits the
                // results to one.
                DocumentSearchResponse byTop = await Search(client, null, p => { p.Top = 1; p.Facets.Add("category,count:"); });
                Assert.Single(byTop.Results);
                Assert.Single(byTop.Facets["category"]);

                // Without a count every bucket comes back, but id 4's empty category makes no
                // bucket, so only Pump and Valve appear.
                DocumentSearchResponse nameOnly = await Search(client, null, p => p.Facets.Add("category"));
                Assert.Equal(new[] { ("Pump", 2L), ("Valve", 1L) }, nameOnly.Facets["category"].Select(f => (f.Value, f.Count)));
            }
        }

        [Fact]
        public async Task SearchAsync_PagesWithSkipTopAndScroll()
        {
            using (var standIn = new StandIn())
            {
                SearchIndexClient client = await standIn.Upload("equipment", Enumerable.Range(1, 5).Select(i => Doc("id", i.ToString())).ToArray());

                // Skip 2 and Top 2 over ids 1 to 5 give the third and fourth.
                Assert.Equal(new[] { "3", "4" }, await Ids(client, null, p => { p.Skip = 2; p.Top = 2; }));

                // With ScrollTime set, the first page holds Top results while Count is the total
                // of all 5. The same parameters, given the returned ScrollId, fetch the next page.
                var parameters = new SearchParameters { Top = 2, ScrollTime = "1m" };
                DocumentSearchResponse first = await client.Documents.SearchAsync(null, parameters, None);
                Assert.Equal(5, first.Count);
                Assert.Equal(new[] { "1", "2" }, first.Results.Select(r => (string)r.Document["id"]));
                parameters.ScrollId = first.ScrollId;
                DocumentSearchResponse second = await client.Documents.SearchAsync(null, parameters, None);
                Assert.Equal(new[] { "3", "4" }, second.Results.Select(r => (string)r.Document["id"]));
            }
        }

        [Fact]
        public async Task AnalyzeAsync_LowerCasesAndDropsStopWords()
        {
            using (var standIn = new StandIn())
            {
                var index = new Index("equipment", new List<Field> { new Field { Name = "name", IsSearchable = true } });
                index.ScoringProfiles.Add(new ScoringProfile { TextWeights = new TextWeights() });
                await standIn.Service.Indexes.CreateAsync(index, None);

                // Lower-casing turns "The Feed PUMP and the Valve" into words from which "the" and
                // "and" are dropped as stop words, leaving feed, pump and valve in text order.
                IEnumerable<string> tokens = await standIn.Index("equipment").Documents.AnalyzeAsync("The Feed PUMP and the Valve", "icu_analyzer");
                Assert.Equal(new[] { "feed", "pump", "valve" }, tokens);
            }
        }

        [Fact]
        public async Task AnalyzeAsync_EmptyTextOrAnalyzerGivesNoTokensWithoutACall()
        {
            // No StandIn is started on this port, yet a blank text or an empty analyzer name still
            // gives an empty token list.
            var client = new SearchIndexClient(new Uri($"http://127.0.0.1:{FreePort()}/"), "equipment");
            Assert.Empty(await client.Documents.AnalyzeAsync(" ", "icu_analyzer"));
            Assert.Empty(await client.Documents.AnalyzeAsync("pump", ""));
        }
    }
}
