/*
 * Creates, deletes, checks and reads back Elasticsearch indexes through the NEST client held by
 * the shared SearchServiceClient. CreateAsync stores the model index in a field and then calls
 * Create, which runs PrepareIndex. PrepareIndex defines one shard, one replica and a custom ICU
 * analyzer, and through TagIndexMapping and GetPropertiesDescriptor maps each model field to a
 * text property, adding a "raw" keyword sub-field through AddMultiFieldMapping. GetAsync reverses
 * that mapping, turning the stored properties back into model fields and collecting their boosts
 * into one scoring profile. Each operation turns the NEST response into a status code and a
 * success flag.
 */
using ElleLix.Search.Client.Logging;
using ElleLix.Search.Client.Models;
using Nest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Search.Client
{
    internal class IndexOperations : IIndexOperations
    {

        #region Private Members

        private SearchServiceClient searchClient;

        /// <summary>
        /// The model being created, read by GetPropertiesDescriptor while Create builds the
        /// request; it still holds the last created index after CreateAsync returns.
        /// </summary>
        private Models.Index index;
        #endregion

        #region Constructor
        internal IndexOperations(SearchServiceClient searchServiceClient)
        {
            this.searchClient = searchServiceClient;
        }
        #endregion 
        public SearchServiceClient SearchClient
        {
            get { return this.searchClient; }
        }

        /// <summary>
        /// The analyzer is both defined under this name in PrepareIndex and assigned by this name
        /// to searchable fields, so the two uses must match.
        /// </summary>
        static internal readonly string CustomIcuAnalyzer = "icu_analyzer";
        static internal readonly string LowerCase = "lowercase";
        static internal readonly string Stop = "stop";
        static internal readonly string IcuTokenizer = "icu_tokenizer";
        static internal readonly string IcuNormalizer = "icu_normalizer";

        public async Task<IndexOperationResponse> CreateAsync(Models.Index index, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogInformation("Creating new Index.");
            // Both checks throw before any request is sent.
            if (index == null)
            {
                SearchClientLogger.LogError("Index creation failed. Index can not be null.");
                throw new ArgumentNullException("index");
            }

            if (string.IsNullOrEmpty(index.Name))
            {
                SearchClientLogger.LogError("Index creation failed. Index name is empty.");
                throw new ArgumentNullException("indexName");
            }

            IndexOperationResponse indexResponse = new IndexOperationResponse();

            CreateIndexResponse response;
            // The descriptor callbacks read this.index, so it must be set before CreateIndex runs.
            // The lock keeps a shared instance that creates two indexes at once from mapping one
            // index with the other's fields.
            lock (this)
            {
                this.index = index;
                response = SearchClient.Client.Indices.Create(index.Name, PrepareIndex);
            }
            indexResponse.StatusCode = SearchClientHelper.GetStatusCode(response.ApiCall);
            indexResponse.Success = response.ApiCall.Success;

            if (indexResponse.StatusCode == HttpStatusCode.OK)
            {
                SearchClientLogger.LogInformation($"'{index.Name}' Index is created successfully.");
            }
            else
            {
                // Any status other than 200, including other success codes, is logged as a
                // failure. ServerError is null when no response or no error body arrives.
                SearchClientLogger.LogError($"Failed to create Index '{index.Name}' HttpStatusCode:{indexResponse.StatusCode} Error Description:{response.ServerError?.Error?.Reason}");
            }

            return indexResponse;
        }
        /// <summary>
        /// Char filters run before the tokenizer, so text is ICU-normalized, split by the ICU
        /// tokenizer, then lowercased and stripped of stop words. The icu_ components come from
        /// Elasticsearch's ICU analysis plugin, so the cluster must have it installed for creation
        /// to succeed.
        /// </summary>
        private CreateIndexDescriptor PrepareIndex(CreateIndexDescriptor arg)
        {
            arg.Settings(s =>
                    s.NumberOfReplicas(1)
                        .NumberOfShards(1)
                         .Analysis(a => a.Analyzers(cust => cust.Custom(CustomIcuAnalyzer, ca => ca
                                            .Tokenizer(IcuTokenizer)
                                            .Filters(LowerCase, Stop)
                                            .CharFilters(IcuNormalizer)))));


            arg.Mappings(TagIndexMapping);
            return arg;
        }
        private ITypeMapping TagIndexMapping(MappingsDescriptor arg)
        {
            return arg.Map(td => td.Properties(GetPropertiesDescriptor));
        }
        /// <summary>
        /// Adds one property per model field, chosen by its flags. For example, a field that is
        /// searchable and filterable but not facetable becomes a text property using the ICU
        /// analyzer with a keyword sub-field named raw. A field that is only searchable becomes a
        /// plain analyzed text property. A field that is neither gets text with no analyzer set,
        /// plus the raw sub-field when it is filterable.
        /// </summary>
        private IPromise<IProperties> GetPropertiesDescriptor(IPromise<IProperties> arg)
        {
            foreach (var field in index.Fields)
            {
                // Weights are matched to field names without regard to case, and a field with no
                // weight gets 0, as does every field when the index has no scoring profile or the
                // first profile has no weights.
                double boost = index.ScoringProfiles.FirstOrDefault()?.TextWeights?.Weights.FirstOrDefault(wt => wt.Key.ToLowerInvariant() == field.Name.ToLowerInvariant()).Value ?? 0;
                PropertyName myField = new PropertyName(field.Name);
                // Searchable and facetable fields always get the raw sub-field, whether or not
                // IsFilterable is set.
                if (field.IsSearchable && field.IsFacetable)
                {
                    var mapping = new TextProperty()
                    {
                        Name = field.Name,
                        Analyzer = CustomIcuAnalyzer,
                        Index = true,
                    };
                    // A weight of 0 is treated the same as no weight, so no boost is written for
                    // it.
                    if (boost != 0)
                        mapping.Boost = boost;

                    AddMultiFieldMapping(arg, field, boost, mapping);
                }
                else if (field.IsSearchable)
                {
                    var mapping = new TextProperty()
                    {
                        Name = field.Name,
                        Index = true,
                        Analyzer = CustomIcuAnalyzer,
                    };
                    if (boost != 0)
                        mapping.Boost = boost;
                    
                    if (field.IsFilterable)
                    {
                        AddMultiFieldMapping(arg, field, boost, mapping);
                    }
                    else
                    {
                        arg.Value.Add(myField, mapping);
                    }
                }
                else
                {
                    // Leaving Index null leaves the option out of the mapping. GetAsync depends on
                    // this: it counts a field as filterable only when Index reads back with no
                    // value.
                    var mapping = new TextProperty()
                    {
                        Name = field.Name,
                        Index = null,
                    };
                    if (boost != 0)
                        mapping.Boost = boost;
                    if (field.IsFilterable)
                    {
                        AddMultiFieldMapping(arg, field, boost, mapping);
                    }
                    else
                    {
                        arg.Value.Add(myField, mapping);
                    }
                }
            }

            return arg;
        }

        /// <summary>
        /// Replaces any sub-fields already on the text mapping with one keyword property keyed raw,
        /// which is addressed as name.raw in queries. The keyword gets the same boost as its
        /// parent. The parent is then added to the properties under the field's name.
        /// </summary>
        private void AddMultiFieldMapping(IPromise<IProperties> arg, Models.Field field, double boostValue, TextProperty stringMapping)
        {
            var myField = new PropertyName(field.Name);
            var embeddedField = new PropertyName("raw");

            var embeddedStringMapping = new KeywordProperty()
            {
                Name = field.Name,
            };

            if (boostValue != 0)
                embeddedStringMapping.Boost = boostValue;

            stringMapping.Fields = new Properties();
            stringMapping.Fields.Add(embeddedField, embeddedStringMapping);

            arg.Value.Add(myField, stringMapping);
        }
        /// <summary>
        /// Runs the delete synchronously and returns an already completed task. Success comes from
        /// IsValid, which also accounts for server-side errors.
        /// </summary>
        public Task<IndexOperationResponse> DeleteAsync(string indexName, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogInformation("Deleting existing Index.");
            if (string.IsNullOrEmpty(indexName))
            {
                SearchClientLogger.LogError("Index deletion failed. Index name is empty.");
                throw new ArgumentNullException("indexName");
            }
            IndexOperationResponse deleteIndexResponse = new IndexOperationResponse();
            DeleteIndexRequest deleteRequest = new DeleteIndexRequest(Indices.Index(indexName));
            var response = SearchClient.Client.Indices.Delete(deleteRequest);
            deleteIndexResponse.StatusCode = SearchClientHelper.GetStatusCode(response.ApiCall);
            deleteIndexResponse.Success = response.IsValid;
            SearchClientLogger.LogInformation($"'{indexName}' Index is deleted successfully.");
            return Task.FromResult(deleteIndexResponse);
        }

        /// <summary>
        /// StatusCode and ErrorDescription are filled in only when the call fails. On success,
        /// StatusCode keeps its default value.
        /// </summary>
        public Task<IndexExistsResponse> ExistsAsync(string indexName, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogTrace("Searching existing Index.");
            if (string.IsNullOrEmpty(indexName))
            {
                SearchClientLogger.LogError("Index can't be verified. Index name is empty.");
                throw new ArgumentNullException("indexName");
            }
            IndexExistsResponse indexExistsResponse = new IndexExistsResponse();
            Indices indice = Indices.Index(indexName);

            var response = SearchClient.Client.Indices.Exists(indice);
            indexExistsResponse.Exists = response.Exists;
            indexExistsResponse.Success = response.ApiCall.Success;
            if (indexExistsResponse.Success == false)
            {
                indexExistsResponse.StatusCode = SearchClientHelper.GetStatusCode(response.ApiCall);
                indexExistsResponse.ErrorDescription = SearchClientHelper.GetErrorMessage(response.OriginalException);
            }

            SearchClientLogger.LogTrace($"Completed existing Index search operation.");
            return Task.FromResult(indexExistsResponse);
        }


        /// <summary>
        /// Rebuilds a model index from the stored mapping. For example, a text property title with
        /// analyzer icu_analyzer, boost 2 and a raw keyword sub-field reads back as searchable and
        /// facetable, with weight title=2. It is also filterable if its Index option is unset.
        /// </summary>
        public async Task<IndexDefinitionResponse> GetAsync(string indexName, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogTrace("Begin Index information retrieval operation.");
            if (string.IsNullOrEmpty(indexName))
            {
                SearchClientLogger.LogError($"Index information can not be retrieved. Index name is empty.");
                throw new ArgumentNullException("indexName");
            }
            IndexDefinitionResponse indexDefinitionResponse = new IndexDefinitionResponse();

            Indices indice = Indices.Index(indexName);

            var getResponse = await SearchClient.Client.Indices.GetAsync(indice, null, default(CancellationToken));


            if (getResponse.IsValid)
            {
                // The response is keyed by index name, so the lookup uses the name that was
                // requested.
                var properties = getResponse.Indices[indexName].Mappings.Properties.Select(v => v.Value).ToList();

                List<Models.Field> indexFields = new List<Models.Field>();
                // A profile is added even when no property has a boost, in which case its weights
                // are empty.
                ScoringProfile scoringProfileModel = new ScoringProfile();
                scoringProfileModel.Name = "DefaultScoringProfile";
                scoringProfileModel.TextWeights = new TextWeights();
                foreach (var p in properties)
                {
                    // A property of any other type than text comes back null here, and its field
                    // keeps only its name and type.
                    TextProperty prop = p as TextProperty;

                    if (null != prop?.Boost)
                    {
                        scoringProfileModel.TextWeights.Weights.Add(prop.Name.Name, prop.Boost.Value);
                    }
                    var field = new Models.Field() { Name = p.Name.Name, Type = p.Type };
                    if (!string.IsNullOrEmpty(prop?.Analyzer))
                    {
                        field.IsSearchable = true;
                    }
                    if (null != prop?.Fields)
                    {
                        // The raw sub-field is matched without regard to case. It counts only when
                        // its value is a keyword property.
                        if (prop.Fields.Select(s => s.Key.Name.Equals("raw", StringComparison.CurrentCultureIgnoreCase)).Any())
                        {
                            var fieldKeyword = prop.Fields.Where(kv => kv.Key.Name.Equals("raw", StringComparison.CurrentCultureIgnoreCase)).Select(s => s.Value).SingleOrDefault() as KeywordProperty;

                            // This mirrors creation, where only non-searchable fields leave Index
                            // unset.
                            if (!prop.Index.HasValue && null != fieldKeyword)
                            {
                                field.IsFilterable = true;
                            }
                            // This mirrors the searchable-and-facetable branch, which is the only
                            // one that combines an analyzer with the raw sub-field on purpose.
                            if (!string.IsNullOrEmpty(prop.Analyzer) && null != fieldKeyword)
                            {
                                field.IsFacetable = true;
                            }
                        }

                    }
                    indexFields.Add(field);
                }
                indexDefinitionResponse.Index = new Models.Index(indexName, indexFields);
                indexDefinitionResponse.Index.ScoringProfiles.Add(scoringProfileModel);
            }
            else
            {
                SearchClientLogger.LogError($"Error in retrieving index information. Error:{getResponse.ServerError?.Error}:");
            }
            // Read on failure too; no HTTP response is reported as 500.
            indexDefinitionResponse.StatusCode = SearchClientHelper.GetStatusCode(getResponse.ApiCall);
            indexDefinitionResponse.Success = getResponse.IsValid;

            SearchClientLogger.LogTrace($"Completed Index information retrieval operation.");

            return indexDefinitionResponse;
        }
    }
}
