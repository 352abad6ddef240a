using ElleLix.Search.Client.Models;
using Nest;
using System;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Client to manage the search service: create, list, update and delete indexers, data sources and indexes
    /// </summary>
    public interface ISearchServiceClient
    {
        /// <summary>
        /// The URI to be used for all service management operations.
        /// </summary>
        Uri BaseUri { get; }

        /// <summary>
        /// The API access Elastic Client. This object holds all parameters to access the search service 
        /// </summary>
        ElasticClient Client { get; }

        /// <summary>
        /// Gets operations which allow managing of the search service indexes.
        /// </summary>
        IIndexOperations Indexes { get; }

        /// <summary>
        /// Gets operations which allow managing of the search service SearchSources.
        /// </summary>
        ISearchSourceOperations SearchSources { get; }

        /// <summary>
        /// Ping to ensure that the ElasticsSearch service is up and running
        /// </summary>
        ServicePingResponse Ping();
    }
}
