/*
 * Drives SearchServiceClient against a StandIn server that each test starts and disposes itself.
 * The tests check the typed responses, and they also check what the client wrote by reading the
 * server directly over HTTP. Equipment builds the shared index: four text fields with distinct
 * flag combinations and one scoring profile. The tests cover ping, index create, get, exists and
 * delete, including how fields map to server settings. They also cover the failure codes when
 * nothing listens, and the search source operations with their conflict and not-found cases.
 */
using ElleLix.Search.Client.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ElleLix.Search.Client.Tests
{
    /// <summary>
    /// Ping, index management and search sources through SearchServiceClient.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// A short alias for the token that every async call takes; no test here cancels.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Each field has its own flag mix, so the mapping checks can tell which flag produced
        /// which output: title is searchable and facetable, body searchable only, code filterable
        /// only, and note has none. The weight key is "Title" while the field is "title".
        /// CreateAsync still writes title.boost 3, so weights match field names regardless of case.
        /// </summary>
        private static Index Equipment(string name)
        {
            var index = new Index(name, new List<Field>
            {
                new Field { Name = "title", Type = "text", IsSearchable = true, IsFacetable = true },
                new Field { Name = "body", Type = "text", IsSearchable = true },
                new Field { Name = "code", Type = "text", IsFilterable = true },
                new Field { Name = "note", Type = "text" },
            });
            var weights = new TextWeights();
            weights.Weights["Title"] = 3;
            index.ScoringProfiles.Add(new ScoringProfile { Name = "profile", TextWeights = weights });
            return index;
        }

        [Fact]
        public void Ping_UpServiceAnswersOk()
        {
            using (var standIn = new StandIn())
            {
                ServicePingResponse response = standIn.Service.Ping();
                Assert.True(response.Success);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
        }

        [Fact]
        public async Task DownService_PingCreateGetAndDeleteGive500()
        {
            // FreePort gives a port nothing listens on, so every request fails to connect. The
            // client reports that as InternalServerError with a description instead of throwing.
            var service = new SearchServiceClient(new Uri($"http://127.0.0.1:{StandIn.FreePort()}/"));
            ServicePingResponse response = service.Ping();
            Assert.False(response.Success);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.False(string.IsNullOrEmpty(response.ErrorDescription));

            IndexOperationResponse created = await service.Indexes.CreateAsync(Equipment("equipment"), None);
            Assert.Equal((false, HttpStatusCode.InternalServerError), (created.Success, created.StatusCode));
            IndexDefinitionResponse definition = await service.Indexes.GetAsync("equipment", None);
            Assert.Equal((false, HttpStatusCode.InternalServerError), (definition.Success, definition.StatusCode));
            IndexOperationResponse deleted = await service.Indexes.DeleteAsync("equipment", None);
            Assert.Equal((false, HttpStatusCode.InternalServerError), (deleted.Success, deleted.StatusCode));
        }

        [Fact]
        public async Task CreateAsync_WritesIcuAnalyzerRawSubfieldsAndBoostsAndNeedsNoWeights()
        {
            using (var standIn = new StandIn())
            {
                IndexOperationResponse response = await standIn.Service.Indexes.CreateAsync(Equipment("equipment"), None);
                Assert.True(response.Success);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);

                // This reads the stored index straight from the server with GET on the index name.
                // The reply is keyed by index name, hence the ["equipment"] step.
                JObject written = JObject.Parse(new WebClient().DownloadString(new Uri(standIn.BaseUri, "equipment")))["equipment"] as JObject;
                Assert.Equal("icu_tokenizer", (string)written.SelectToken("settings.analysis.analyzer.icu_analyzer.tokenizer"));
                // Searchable fields get icu_analyzer, while filterable or facetable fields get a
                // keyword "raw" subfield. So body gets an analyzer but no fields, code gets raw
                // but no analyzer, and note gets neither.
                JObject properties = (JObject)written.SelectToken("mappings.properties");
                Assert.Equal("icu_analyzer", (string)properties.SelectToken("title.analyzer"));
                Assert.Equal(3.0, (double)properties.SelectToken("title.boost"));
                Assert.Equal("keyword", (string)properties.SelectToken("title.fields.raw.type"));
                Assert.Null(properties.SelectToken("body.fields"));
                Assert.Equal("keyword", (string)properties.SelectToken("code.fields.raw.type"));
                Assert.Null(properties.SelectToken("code.analyzer"));
                Assert.Null(properties.SelectToken("note.fields"));

                // A profile whose TextWeights is null and an index with no profiles at all must
                // both still be created.
                Index unweighted = Equipment("unweighted");
                unweighted.ScoringProfiles[0].TextWeights = null;
                Assert.True((await standIn.Service.Indexes.CreateAsync(unweighted, None)).Success);
                Index unprofiled = Equipment("unprofiled");
                unprofiled.ScoringProfiles.Clear();
                Assert.True((await standIn.Service.Indexes.CreateAsync(unprofiled, None)).Success);
            }
        }

        [Fact]
        public async Task CreateAsync_RejectsNullIndexEmptyNameAndExistingIndex()
        {
            using (var standIn = new StandIn())
            {
                // A null index and an empty name throw ArgumentNullException before any request is
                // sent. A duplicate name reaches the server and comes back as BadRequest.
                await Assert.ThrowsAsync<ArgumentNullException>(() => standIn.Service.Indexes.CreateAsync(null, None));
                await Assert.ThrowsAsync<ArgumentNullException>(() => standIn.Service.Indexes.CreateAsync(Equipment(""), None));
                Assert.True((await standIn.Service.Indexes.CreateAsync(Equipment("twice"), None)).Success);

                IndexOperationResponse again = await standIn.Service.Indexes.CreateAsync(Equipment("twice"), None);
                Assert.False(again.Success);
                Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            }
        }

        [Fact]
        public async Task GetAsync_ReadsFieldFlagsWeightsAndOtherTypesBack()
        {
            using (var standIn = new StandIn())
            {
                await standIn.Service.Indexes.CreateAsync(Equipment("equipment"), None);

                IndexDefinitionResponse response = await standIn.Service.Indexes.GetAsync("equipment", None);
                Assert.True(response.Success);
                Assert.Equal("equipment", response.Index.Name);
                // Fields are keyed by name so that the checks do not depend on the order in which
                // the mapping returns them.
                var fields = response.Index.Fields.ToDictionary(f => f.Name);
                Assert.Equal("text", fields["title"].Type);
                // Each tuple is (IsSearchable, IsFilterable, IsFacetable) and must match the flags
                // set in Equipment.
                Assert.Equal((true, false, true), (fields["title"].IsSearchable, fields["title"].IsFilterable, fields["title"].IsFacetable));
                Assert.Equal((true, false, false), (fields["body"].IsSearchable, fields["body"].IsFilterable, fields["body"].IsFacetable));
                Assert.Equal((false, true, false), (fields["code"].IsSearchable, fields["code"].IsFilterable, fields["code"].IsFacetable));
                Assert.Equal((false, false, false), (fields["note"].IsSearchable, fields["note"].IsFilterable, fields["note"].IsFacetable));
                ScoringProfile profile = response.Index.ScoringProfiles.Single();
                // The index was created with a profile named "profile", yet the profile read back
                // is named DefaultScoringProfile. Its weight key is the lowercase field name
                // "title", not "Title".
                Assert.Equal("DefaultScoringProfile", profile.Name);
                Assert.Equal(new Dictionary<string, double> { ["title"] = 3 }, profile.TextWeights.Weights);

                // An index written directly with a lone keyword field and no analyzer tests a
                // non-text type. The type passes through unchanged, and the field reads back as
                // not searchable.
                new WebClient().UploadString(new Uri(standIn.BaseUri, "codes"), "PUT", "{\"mappings\":{\"properties\":{\"code\":{\"type\":\"keyword\"}}}}");
                Field code = (await standIn.Service.Indexes.GetAsync("codes", None)).Index.Fields.Single();
                Assert.Equal(("code", "keyword", false), (code.Name, code.Type, code.IsSearchable));
            }
        }

        [Fact]
        public async Task ExistsAsync_TrueUntilDeleteAsync()
        {
            using (var standIn = new StandIn())
            {
                // For an index that was never created, ExistsAsync reports false instead of
                // failing.
                Assert.False((await standIn.Service.Indexes.ExistsAsync("equipment", None)).Exists);
                await standIn.Service.Indexes.CreateAsync(Equipment("equipment"), None);
                IndexExistsResponse exists = await standIn.Service.Indexes.ExistsAsync("equipment", None);
                Assert.True(exists.Exists);
                Assert.True(exists.Success);

                IndexOperationResponse deleted = await standIn.Service.Indexes.DeleteAsync("equipment", None);
                Assert.True(deleted.Success);
                Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
                Assert.False((await standIn.Service.Indexes.ExistsAsync("equipment", None)).Exists);
            }
        }

        [Fact]
        public async Task DeleteAndGetAsync_MissingIndexFailWithNotFound()
        {
            using (var standIn = new StandIn())
            {
                // A missing index gives NotFound with Success false for both calls, and GetAsync
                // also leaves Index null.
                IndexOperationResponse response = await standIn.Service.Indexes.DeleteAsync("missing", None);
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.False(response.Success);

                IndexDefinitionResponse definition = await standIn.Service.Indexes.GetAsync("missing", None);
                Assert.False(definition.Success);
                Assert.Equal(HttpStatusCode.NotFound, definition.StatusCode);
                Assert.Null(definition.Index);
            }
        }

        [Fact]
        public async Task SearchSources_CreateListUpdateGetDelete()
        {
            using (var standIn = new StandIn())
            {
                ISearchSourceOperations sources = standIn.Service.SearchSources;
                Assert.True((await sources.CreateAsync(new SearchSource { Name = "alarms", Description = "Alarm history" }, None)).Success);
                SearchSourceDefinitionResponse created = await sources.CreateAsync(new SearchSource { Name = "events", Description = "Event history" }, None);
                // Creating a source answers 201 Created. ListAsync promises no order, so the names
                // are sorted before the comparison.
                Assert.Equal(HttpStatusCode.Created, created.StatusCode);
                Assert.Equal(new[] { "alarms", "events" }, (await sources.ListAsync(None)).SearchSources.Select(s => s.Name).OrderBy(n => n));

                // CreateOrUpdateAsync replaces the description of an existing source. Plain
                // CreateAsync would answer Conflict here, as the next test shows.
                Assert.True((await sources.CreateOrUpdateAsync(new SearchSource { Name = "alarms", Description = "Alarms" }, None)).Success);
                Assert.Equal("Alarms", (await sources.GetAsync("alarms", None)).SearchSource.Description);
                Assert.True(await sources.ExistsAsync("alarms", None));

                Assert.True((await sources.DeleteAsync("alarms", None)).Success);
                Assert.False(await sources.ExistsAsync("alarms", None));
                SearchSourceListResponse list = await sources.ListAsync(None);
                Assert.True(list.Success);
                Assert.Equal("events", list.SearchSources.Single().Name);
            }
        }

        [Fact]
        public async Task SearchSources_ConflictNotFoundAndNothingStoredYet()
        {
            using (var standIn = new StandIn())
            {
                ISearchSourceOperations sources = standIn.Service.SearchSources;
                // Before any source is stored, ListAsync succeeds with an empty list rather than
                // NotFound.
                SearchSourceListResponse empty = await sources.ListAsync(None);
                Assert.True(empty.Success);
                Assert.Empty(empty.SearchSources);
                Assert.False(await sources.ExistsAsync("alarms", None));
                // A source without a Name throws ArgumentNullException on the client, before any
                // request is sent.
                await Assert.ThrowsAsync<ArgumentNullException>(() => sources.CreateAsync(new SearchSource(), None));

                await sources.CreateAsync(new SearchSource { Name = "alarms", Description = "first" }, None);
                // Creating the same name again gives Conflict with an error description. The
                // following GetAsync proves the first description was kept.
                SearchSourceDefinitionResponse conflict = await sources.CreateAsync(new SearchSource { Name = "alarms", Description = "second" }, None);
                Assert.False(conflict.Success);
                Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
                Assert.False(string.IsNullOrEmpty(conflict.ErrorDescription));
                Assert.Equal("first", (await sources.GetAsync("alarms", None)).SearchSource.Description);

                SearchSourceDefinitionResponse missing = await sources.GetAsync("missing", None);
                Assert.False(missing.Success);
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
                Assert.Null(missing.SearchSource);
                // DeleteAsync returns only the base response type, so only Success and StatusCode
                // are checked.
                SearchOperationResponseBase deleted = await sources.DeleteAsync("missing", None);
                Assert.False(deleted.Success);
                Assert.Equal(HttpStatusCode.NotFound, deleted.StatusCode);
            }
        }
    }
}
