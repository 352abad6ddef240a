/*
 * Implements searching, indexing and text analysis against one Elasticsearch index through NEST,
 * using the client and index name held by the SearchIndexClient. SearchAsync either runs a new
 * query or continues a scroll, then converts hits, highlights and terms aggregations into the
 * client's own response types. IndexAsync turns a batch of actions into bulk operations, checks
 * one by one whether a document exists for Merge and Upload before queuing them, and flushes the
 * bulk request at each DeleteAll and once at the end. Per-action rejections and bulk item results
 * are gathered in one DocumentIndexResponse whose Success only ever moves from true to false.
 */
using ElleLix.Search.Client.Logging;
using ElleLix.Search.Client.Models;
using Elasticsearch.Net;
using Nest;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IndexAction = ElleLix.Search.Client.Models.IndexAction;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Holds no state besides the SearchIndexClient passed at construction; every call reads the
    /// NEST client and index name from it.
    /// </summary>
    internal class DocumentOperations : IDocumentOperations
    {
        private SearchIndexClient searchIndexclient;
        /// <summary>
        /// Page size of each search round in DeleteAllDocumentsByTypeAsync; the deletion repeats
        /// until a round finds nothing, so this limits one round, not the total deleted.
        /// </summary>
        const short MaxDocumentsToDelete = 1000;

        internal DocumentOperations(SearchIndexClient searchIndexclient)
        {
            this.searchIndexclient = searchIndexclient;
        }

        public SearchIndexClient SearchClient
        {
            get { return searchIndexclient; }
        }

        #region Public APIs

        /// <summary>
        /// A blank ScrollId starts a new query; any other value fetches the next page of an
        /// existing scroll, and searchText is then only logged. The ScrollId in the returned
        /// response is what the caller passes back in SearchParameters to get the next page.
        /// </summary>
        public async Task<DocumentSearchResponse> SearchAsync(string searchText, SearchParameters searchParameters, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogTrace($"Start search query for text:'{searchText}'");
            ISearchResponse<ExpandoObject> searchResult = null;
            if (string.IsNullOrWhiteSpace(searchParameters.ScrollId))
            {
                SearchDescriptor<ExpandoObject> searchQuery = QueryBuilder.BuildSuggestQuery(searchText, searchParameters, SearchClient.IndexName);
                searchResult = await SearchClient.Client.SearchAsync<ExpandoObject>(searchQuery);
                // Logging the body needs the client to keep request bytes; if it does not, or no
                // request was sent, RequestBodyInBytes is null and an empty body is logged.
                var queryReceived = Encoding.Default.GetString(searchResult.ApiCall.RequestBodyInBytes ?? new byte[0]);
                SearchClientLogger.LogTrace($"Query post to Elastic Search Service DSL-Query:'{queryReceived}'");

                // A failed query gives an empty response rather than an exception; only its URI
                // and HTTP status are logged.
                if (!searchResult.IsValid)
                {
                    SearchClientLogger.LogError($"Search Query '{searchResult.ApiCall.Uri}' is failed with ErrorCode:{searchResult.ApiCall.HttpStatusCode}");
                    return new DocumentSearchResponse();
                }
            }
            else
            {
                IScrollRequest scrollRequest;
                // ScrollTime, in Elasticsearch time units such as "30s", is how long the server
                // keeps the scroll context until the next page is asked for; without it one minute
                // is used.
                if (!string.IsNullOrWhiteSpace(searchParameters.ScrollTime))
                {
                    scrollRequest = new ScrollRequest(searchParameters.ScrollId, new Time(searchParameters.ScrollTime));
                    searchResult = SearchClient.Client.Scroll<ExpandoObject>(scrollRequest);
                }
                else
                {
                    scrollRequest = new ScrollRequest(searchParameters.ScrollId, new Time("1m"));
                    searchResult = SearchClient.Client.Scroll<ExpandoObject>(scrollRequest);
                }
            }

            SearchClientLogger.LogTrace($"Completed search query with request URL:'{searchResult.ApiCall.Uri}'");
            return ConvertSearchResponse(searchResult);
        }

        /// <summary>
        /// A null batch or null Actions throws; problems with single actions are reported in
        /// Results instead.
        /// </summary>
        public async Task<DocumentIndexResponse> IndexAsync(IndexBatch batch, CancellationToken cancellationToken)
        {
            ValidateBatchRequest(batch);

            // Success starts true and is turned false by any rejected action or failed bulk call.
            DocumentIndexResponse documentIndexResponse = CreateDefaultDocumentIndexResponse();
            if (batch.Actions.Count() <= 0)
            {
                return documentIndexResponse;
            }

            // Refresh True makes the written documents searchable as soon as the bulk call
            // returns, and WaitForActiveShards 1 lets the write go ahead once one shard copy is
            // active.
            BulkRequest bulkRequest = new BulkRequest
            {
                Refresh = Refresh.True, WaitForActiveShards = "1", Operations = new List<IBulkOperation>()
            };
            foreach (IndexAction action in batch.Actions)
            {
                // Every action except DeleteAll needs an "id" key, which becomes the Elasticsearch
                // document id; only the key's presence is checked here.
                if (!action.Document.ContainsKey("id") && action.ActionType != IndexActionType.DeleteAll)
                {
                    SearchClientLogger.LogTrace("id is null or empty");
                    documentIndexResponse.Results.Add(new IndexResult(string.Empty, false, "id is null or empty", HttpStatusCode.NotAcceptable));
                    documentIndexResponse.Success = false;

                    continue;
                }

                // Local rejections go into Results at once, while queued operations report only
                // when flushed, so Results is not in action order: for [Upload a that already
                // exists, MergeOrUpload b], Results holds the Conflict for a, then the OK for b
                // after the final flush.
                switch (action.ActionType)
                {
                    // Index operation: creates the document, or fully replaces a stored one with
                    // the same id.
                    case IndexActionType.MergeOrUpload:
                        bulkRequest.Operations.Add(new BulkIndexOperation<Document>(action.Document)
                        {
                            Id = action.Document["id"].ToString()
                        });
                        break;

                    // A Delete is not checked for existence here; its outcome comes back as a bulk
                    // item result.
                    case IndexActionType.Delete:
                        {
                            bulkRequest.Operations.Add(new BulkDeleteOperation<Document>(action.Document)
                            {
                                Id = action.Document["id"].ToString()
                            });
                            break;
                        }

                    case IndexActionType.Merge:
                        {
                            // Check that the document exists before updating it
                            Document existingDocument = GetDocumentById(action.Document["id"].ToString());
                            if (existingDocument == null)
                            {
                                SearchClientLogger.LogTrace($"Document doesn't exist to update. DocumentID: {action.Document["id"].ToString()}");
                                documentIndexResponse.Results.Add(
                                    new IndexResult(
                                        action.Document["id"].ToString(),
                                        false,
                                        "Document doesn't exist to update.",
                                        HttpStatusCode.NotFound));
                                documentIndexResponse.Success = false;
                                continue;
                            }

                            // action.Document is sent as the partial document, so its fields
                            // overwrite the stored ones and stored fields it lacks are kept.
                            bulkRequest.Operations.Add(new BulkUpdateOperation<Document, Document>(existingDocument, action.Document)
                            {
                                Id = action.Document["id"].ToString()
                            });
                            break;
                        }

                    case IndexActionType.Upload:
                        {
                            // Upload is rejected with Conflict when the id already exists, and
                            // like Merge and the missing-id case this sets Success false.
                            if (IsDocumentExists(action.Document["id"].ToString()))
                            {
                                SearchClientLogger.LogTrace($"Upload failed. Document already exists. DocumentID: {action.Document["id"].ToString()}");
                                documentIndexResponse.Results.Add(
                                    new IndexResult(
                                        action.Document["id"].ToString(),
                                        false,
                                        "Document already exists.",
                                        HttpStatusCode.Conflict));
                                documentIndexResponse.Success = false;

                                continue;
                            }

                            // Create operation, which Elasticsearch also refuses for an existing
                            // id; such a refusal shows up as a failed bulk item.
                            bulkRequest.Operations.Add(new BulkCreateOperation<Document>(action.Document)
                            {
                                Id = action.Document["id"].ToString()
                            });
                            break;
                        }

                    // DeleteAll first sends the actions queued before it, so they are not lost and
                    // it sees them; later actions go on into a new bulk request.
                    case IndexActionType.DeleteAll:
                        // Clearing after the flush keeps the operations just sent from being sent
                        // again by the next flush.
                        await BulkIndexAsync(documentIndexResponse, bulkRequest);
                        bulkRequest.Operations.Clear();
                        await DeleteAll(documentIndexResponse, action);

                        break;
                }
            }

            // Sends everything queued since the start or since the last DeleteAll; with nothing
            // queued no call is made.
            await BulkIndexAsync(documentIndexResponse, bulkRequest);

            return documentIndexResponse;
        }

        /// <summary>
        /// Analyze the given text.
        /// </summary>
        /// <param name="inputString">Input string</param>
        /// <param name="analyzerName">Analyzer name</param>
        /// <returns>Collection of Tokens</returns>
        public async Task<IEnumerable<string>> AnalyzeAsync(string inputString, string analyzerName)
        {
            List<string> analyzedTokens = new List<string>();

            // Blank text or a blank analyzer name returns an empty list without calling the
            // service.
            if (string.IsNullOrWhiteSpace(inputString) || string.IsNullOrWhiteSpace(analyzerName))
            {
                return analyzedTokens;
            }

            // The analyzer runs in the context of this index, so analyzers defined in its settings
            // can be named; tokens are added in the order the service returns them.
            var analyzeResponse = await SearchClient.Client.Indices.AnalyzeAsync(analyze => analyze.Index(SearchClient.IndexName).Analyzer(analyzerName).Text(inputString));

            foreach (AnalyzeToken analyzeToken in analyzeResponse.Tokens)
            {
                analyzedTokens.Add(analyzeToken.Token);
            }

            return analyzedTokens;
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Copies total hit count, scroll id and facets onto the response, then adds one
        /// SearchResult per hit with its source fields, highlight fragments per field and score.
        /// </summary>
        private DocumentSearchResponse ConvertSearchResponse(ISearchResponse<ExpandoObject> searchResult)
        {
            DocumentSearchResponse documentSearchResponse = new DocumentSearchResponse
            {
                Facets = ConvertAggsToFacetsResult(searchResult), Count = searchResult.Total, ScrollId = searchResult.ScrollId
            };

            foreach (var hit in searchResult.Hits.ToList())
            {
                Document content = new Document();
                HitHighlights hitHighlights = new HitHighlights();

                // ToDictionary keys each source entry by field name and keeps the whole key/value
                // pair as the value, hence field.Value.Value below for the field's value.
                var source = hit.Source.ToDictionary(s => s.Key);
                foreach (var field in source)
                {
                    content.Add(field.Key, field.Value.Value);
                }

                var highlights = new List<string>();
                // Each highlighted field maps to its list of fragments; hitHighlights is new for
                // every hit, so each field name arrives once.
                foreach (var highlight in hit.Highlight)
                {
                    var hitName = highlight.Key;
                    if (hitHighlights.ContainsKey(hitName))
                    {
                        hitHighlights[hitName] = highlights;
                    }
                    else
                    {
                        hitHighlights.Add(highlight.Key, highlight.Value.ToList());
                    }
                }

                documentSearchResponse.Results.Add(new SearchResult { Document = content, Highlights = hitHighlights, Score = hit.Score.Value });
            }

            return documentSearchResponse;
        }

        /// <summary>
        /// Each aggregation is read as a terms aggregation and becomes a facet named by its key:
        /// buckets alarm with 3 documents and event with 5 give the facet [alarm 3, event 5].
        /// Aggregations without buckets are left out.
        /// </summary>
        private FacetResults ConvertAggsToFacetsResult(ISearchResponse<ExpandoObject> searchResult)
        {
            FacetResults facetResults = new FacetResults();

            foreach (var aggregate in searchResult.Aggregations)
            {
                List<FacetResult> facetResult = new List<FacetResult>();
                var bucket = searchResult.Aggregations.Terms(aggregate.Key).Buckets;

                foreach (var facet in bucket)
                {
                    facetResult.Add(new FacetResult { Count = facet.DocCount.Value, Value = facet.Key });
                }

                if (facetResult.Count > 0)
                {
                    facetResults.Add(aggregate.Key, facetResult);
                }
            }

            return facetResults;
        }

        //https://github.com/elastic/elasticsearch-net/issues/2321
        private async Task<bool> DeleteAllDocumentsByTypeAsync(string documentType)
        {
            var bulkRequest = new BulkRequest
            {
                Refresh = Refresh.True, WaitForActiveShards = "1", Operations = new List<IBulkOperation>()
            };

            bool isDeleteAllOperationSucceeded = true;
            // Each round searches for documents of the given type, queues deletes for their ids
            // and sends them; the loop ends when a search finds no ids or a bulk call reports
            // errors.
            while (true)
            {
                // Filters on the exact "type.raw" value and asks only for the id stored field,
                // since only hit ids are needed for the deletes.
                var searchRequest =
                       new SearchDescriptor<ExpandoObject>().Query(
                           q => q.Bool(
                               b => b.Filter(
                                   f => f.Term(t => t.Field("type.raw").Value(documentType)))))
                           .StoredFields(t => t.Fields("id"))
                           .Index(SearchClient.IndexName)
                           .Size(MaxDocumentsToDelete);

                var searchResult = await SearchClient.Client.SearchAsync<ExpandoObject>(searchRequest);

                List<string> ids = searchResult.Hits.Select(hit => hit.Id).ToList();
                // The flag follows the latest search, so when the loop ends on an empty search the
                // result reflects whether that search was valid.
                isDeleteAllOperationSucceeded = searchResult.IsValid;
                if (ids.Count == 0)
                {
                    break;
                }

                foreach (string element in ids)
                {
                    bulkRequest.Operations.Add(new BulkDeleteOperation<Document>(new Document())
                    {
                        Id = element
                    });
                }

                // Refresh True on the bulk request makes the deletions visible before the next
                // search, so that search moves on to documents not yet deleted.
                var bulkResponse = await SearchClient.Client.BulkAsync(bulkRequest);
                // Any failed item stops the loop and makes the whole delete-all report failure,
                // even when other items were deleted.
                if (bulkResponse.Errors)
                {
                    SearchClientLogger.LogError($"Failed to delete all documents Error: {bulkResponse.ServerError?.Error}");
                    isDeleteAllOperationSucceeded = false;
                    ids.Clear();
                    break;
                }

                ids.Clear();
            }

            return isDeleteAllOperationSucceeded;
        }

        /// <summary>
        /// Looks the id up with an ids query asking only for the id stored field; true only when
        /// exactly one hit comes back.
        /// </summary>
        private bool IsDocumentExists(string documentId)
        {
            SearchDescriptor<ExpandoObject> searchQuery =
                   new SearchDescriptor<ExpandoObject>().Query(iq => iq.Ids(i => i.Values(documentId)))
                       .StoredFields(t => t.Fields("id"))
                       .Index(SearchClient.IndexName);
            var count = SearchClient.Client.Search<ExpandoObject>(searchQuery).Hits.Count();

            return count == 1;
        }

        /// <summary>
        /// Returns null when the id is not found or its stored source has no fields, otherwise a
        /// Document copy of the stored fields; IndexAsync uses it both as the existence test for
        /// Merge and as the base of the update.
        /// </summary>
        private Document GetDocumentById(string documentId)
        {
            Document documentDetails = null;
            GetRequest getRequest = new GetRequest(SearchClient.IndexName, documentId);
            var getResponse = SearchClient.Client.Get<ExpandoObject>(getRequest);
            var sourceResult = getResponse.Source;

            if (sourceResult == null)
            {
                return documentDetails;
            }

            var source = sourceResult.ToDictionary(s => s.Key);
            if (source.Count == 0)
            {
                return documentDetails;
            }

            documentDetails = new Document();
            foreach (var field in source)
            {
                documentDetails.Add(field.Key, field.Value.Value);
            }

            return documentDetails;
        }

        /// <summary>
        /// Logs before throwing so the failure also reaches the client log; "batch" and "actions"
        /// are the parameter names callers see in the exception.
        /// </summary>
        private static void ValidateBatchRequest(IndexBatch batch)
        {
            if (batch == null)
            {
                SearchClientLogger.LogError("Index batch is empty.");
                throw new ArgumentNullException("batch");
            }

            if (batch.Actions == null)
            {
                SearchClientLogger.LogError("No action found on the index batch");
                throw new ArgumentNullException("actions");
            }
        }

        /// <summary>
        /// Results starts empty and Success true, so a batch with no actions reports success with
        /// no results.
        /// </summary>
        private static DocumentIndexResponse CreateDefaultDocumentIndexResponse()
        {
            return new DocumentIndexResponse
            {
                Results = new LazyList<IndexResult>(), Success = true
            };
        }

        /// <summary>
        /// Sends the queued operations and merges the outcome into documentIndexResponse; with
        /// nothing queued it does nothing and leaves StatusCode as it was.
        /// </summary>
        private async Task BulkIndexAsync(DocumentIndexResponse documentIndexResponse, BulkRequest bulkRequest)
        {
            BulkResponse response = null;
            if (bulkRequest.Operations.Count > 0)
            {
                response = await SearchClient.Client.BulkAsync(bulkRequest);
                // Every flush overwrites StatusCode, so after several flushes it holds the status
                // of the last bulk call.
                documentIndexResponse.StatusCode = SearchClientHelper.GetStatusCode(response.ApiCall);
                // Success is only lowered here, so a valid bulk response does not undo an earlier
                // rejection.
                if (documentIndexResponse.Success)
                {
                    documentIndexResponse.Success = response.IsValid;
                }

                // One result per bulk item: OK when the item is valid, else 500 with the item's
                // error reason, or an empty message when it has none.
                foreach (BulkResponseItemBase item in response.Items)
                {
                    documentIndexResponse.Results.Add(new IndexResult(item.Id, item.IsValid, item.Error == null ? string.Empty : item.Error.Reason, item.IsValid ? HttpStatusCode.OK : HttpStatusCode.InternalServerError));
                }
            }
        }

        /// <summary>
        /// Deletes every document whose type equals the action document's "type" value and adds one
        /// result under the fixed id "_deleteall"; a missing "type" key or a failed delete gives a
        /// 500 result and sets Success false.
        /// </summary>
        private async Task DeleteAll(DocumentIndexResponse documentIndexResponse, IndexAction doc)
        {
            const string documentId = "_deleteall";
            if (doc.Document.ContainsKey("type"))
            {
                var documentTypeToDelete = doc.Document["type"].ToString();
                if (await DeleteAllDocumentsByTypeAsync(documentTypeToDelete))
                {
                    documentIndexResponse.Results.Add(new IndexResult(documentId, true, null, HttpStatusCode.OK));
                }
                else
                {
                    SearchClientLogger.LogError($"Failed to delete all the documents of type: {documentTypeToDelete}");
                    documentIndexResponse.Results.Add(
                        new IndexResult(documentId, false, $"Failed to delete all the documents of type: {documentTypeToDelete}", HttpStatusCode.InternalServerError));
                    documentIndexResponse.Success = false;
                }
            }
            else
            {
                SearchClientLogger.LogError("Failed to delete all documents. Type parameter is missing");
                documentIndexResponse.Results.Add(new IndexResult(documentId, false, "Type parameter is missing", HttpStatusCode.InternalServerError));
                documentIndexResponse.Success = false;
            }
        }

        #endregion
    }
}
