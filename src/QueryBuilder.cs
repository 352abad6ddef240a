namespace ElleLix.Search.Client
{
    using Nest;
    using ElleLix.Search.Client.Models;
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Linq;
    using Field = Nest.Field;

    /// <summary>
    /// The QueryBuilder class contain all method to build a elastic search query search,suggest with all a support functionality.
    /// </summary>
    internal class QueryBuilder
    {
        /// <summary>
        /// Special characters in html speciality
        /// </summary>
        private static readonly string specialCharacters = "%!@#.$%^&()?/>°<,:;'\\|}]{[_~`+=-\"";

        /// <summary>
        /// The filed added in elastic search where all the string not analysed.
        /// </summary>
        private const string RawField = ".raw";

        /// <summary>
        /// Elastics the search suggest API query builder.
        /// </summary>
        /// <param name="searchText">The search text.</param>
        /// <param name="searchParameters">The search parameters<see cref="SearchParameters"/></param>
        /// <param name="indexName">The index name<see cref="string"/></param>
        /// <returns>The <see cref="SearchDescriptor{ExpandoObject}"/></returns>
        internal static SearchDescriptor<ExpandoObject> BuildSuggestQuery(string searchText, SearchParameters searchParameters, string indexName)
        {
            // Top and Skip are written back into the caller's object, so Value below never throws
            // when they are null. A missing Top gives Size(0), which returns facets but no hits.
            SetDefaultValues(searchParameters);

            var searchDescriptor = new SearchDescriptor<ExpandoObject>()
                .Query(q => q
                    .Bool(b => b
                        .Must(iq => GetQueryContainer(searchText, searchParameters, iq))
                        .Filter(innerFilter => innerFilter
                            .Bool(bb => bb.Must(BuildFilterQueries(searchParameters)))
                    )
                  ))
                .Aggregations(f => BuildFacetsQuery(f, searchParameters))
                .Index(indexName)
                .Size(searchParameters.Top.Value)
                .From(searchParameters.Skip.Value);

            var highlightFieldsFunctions = BuildHighlightFields(searchParameters);
            // Highlight is set only when at least one field is requested, so the request has no
            // highlight section when the list is empty.
            if (highlightFieldsFunctions.Count() > 0)
            {
                searchDescriptor.Highlight(
                    h => h.Fields(highlightFieldsFunctions));
            }
            // Scroll is added only when a scroll time is given; otherwise the request is a normal
            // paged search.
            if (!string.IsNullOrWhiteSpace(searchParameters.ScrollTime))
            {
                searchDescriptor.Scroll(searchParameters.ScrollTime);
            }
            return searchDescriptor;
        }

        /// <summary>
        /// Get exact matching search.
        /// </summary>
        /// <param name="searchText">The search text.</param>
        /// <param name="searchParameters">The search parameters<see cref="SearchParameters"/></param>
        /// <param name="iq">The iq<see cref="QueryContainerDescriptor{ExpandoObject}"/></param>
        /// <returns>The <see cref="QueryContainer"/></returns>
        private static QueryContainer GetQueryContainer(string searchText, SearchParameters searchParameters, QueryContainerDescriptor<ExpandoObject> iq)
        {
            QueryContainer query = iq.QueryString(qs => qs
                .Query(searchText)
                .Fields(fi => fi.Fields(GetFields(searchParameters))).DefaultOperator(GetOperation(searchText))
                );

            // The results will include those where atleast one of the specified search fields
            // has a value (not NULL)
            QueryContainer container = null;

            // The exists clauses are ORed together and then ANDed with the text query, so every
            // hit has a value in at least one searched field. SearchFields is enumerated without a
            // null check, unlike in GetFields.
            foreach (string searchField in searchParameters.SearchFields)
            {
                if (container == null)
                {
                    container = iq.Exists(f => f.Field(searchField));
                }
                else
                {
                    container |= iq.Exists(f => f.Field(searchField));
                }
            }

            // When there are no search fields, no exists clause is added and only the text query
            // applies.
            if (container != null)
            {
                query &= container;
            }
            return query;
        }

        /// <summary>
        /// Build HighLight field with different text .
        /// </summary>
        /// <param name="searchParameters">The search parameters<see cref="SearchParameters"/></param>
        /// <returns>The <see cref="Func{HighlightFieldDescriptor{ExpandoObject}, IHighlightField}"/></returns>
        private static Func<HighlightFieldDescriptor<ExpandoObject>, IHighlightField>[] BuildHighlightFields(SearchParameters searchParameters)
        {
            var highlightDescriptors = new List<Func<HighlightFieldDescriptor<ExpandoObject>, IHighlightField>>();

            foreach (string highlightField in searchParameters.HighlightFields)
            {
                // NumberOfFragments(0) returns the whole field value highlighted instead of
                // fragments.
                highlightDescriptors.Add(hf => hf.Field(highlightField).NumberOfFragments(0));
            }

            return highlightDescriptors.ToArray();
        }

        /// <summary>
        /// function to support filter text based on columname, &gt;, &lt;, = query. To user normal filters it will dependends on release.
        /// </summary>
        /// <param name="searchParameters">The search parameters<see cref="SearchParameters"/></param>
        /// <returns>The filters queries<see cref="IEnumerable{Func{QueryContainerDescriptor{ExpandoObject}, QueryContainer}}"/></returns>
        private static IEnumerable<Func<QueryContainerDescriptor<ExpandoObject>, QueryContainer>> BuildFilterQueries(SearchParameters searchParameters)
        {
            var filters = new List<Func<QueryContainerDescriptor<ExpandoObject>, QueryContainer>>();
            if (!string.IsNullOrEmpty(searchParameters.Filter))
            {
                // Clauses are split on the word "and" between spaces, so an "and" inside a field
                // name or value does not split the clause; "AND" in upper case is not a separator.
                foreach (var filter in searchParameters.Filter.Trim().Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var filterValue = filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (filterValue.Count() >= 3)
                    {
                        // Everything after the field and the operator is joined back with single
                        // spaces and outer single quotes are stripped. For example "name eq 'big
                        // red pump'" gives field "name", operator "eq" and value "big red pump".
                        var filterConcatValue = filterValue.Skip(2).Aggregate((i, j) => i + " " + j).Trim(new char[] { '\'' });
                        // Special characters are replaced only when the value had more than one
                        // word, so a one-word value such as "A-100" is passed on unchanged.
                        if (filterValue.Skip(2).Count() > 1 && filterConcatValue.HasSpecialCharacters(specialCharacters))
                        {
                            filterConcatValue = RemoveSpecialCharacters(filterConcatValue);
                        }
                        switch (filterValue[1].ToLowerInvariant())
                        {
                            case "gt":
                                // Only "gt" and "eq" are handled; any other operator is skipped
                                // without an error, and so is a clause of fewer than three words.
                                filters.Add(q => q.TermRange(rangeSel => rangeSel.Field(filterValue.First()).GreaterThan(filterConcatValue)));
                                break;
                            case "eq":
                                var fields = new List<Field>
                                {
                                    filterValue.First() + RawField,
                                    filterValue.First()
                                };
                                // Terms of the value must all be present in the query string,
                                // because the operator is And.
                                filters.Add(q => q.QueryString(qs => qs.Query(filterConcatValue).Fields(f => f.Fields(fields)).DefaultOperator(Operator.And)));
                                break;
                            default: break;
                        }
                    }
                }
            }
            return filters;
        }

        /// <summary>
        /// Search query with specific fields
        /// </summary>
        /// <param name="filterClause"></param>
        /// <returns></returns>
        private static Func<QueryContainerDescriptor<ExpandoObject>, QueryContainer> GetQuery(string filterClause)
        {
            return filter =>
                filter.QueryString(
                    qs => qs.Query("test"));
        }

        /// <summary>
        /// Gets the fields along with the relative importance. For example,
        /// Title^10 means that we want to give 10 times importance to the field 'Title'.
        /// If no relative importance is set then it would just consider 'Title'.
        /// </summary>
        /// <param name="searchParameters">the search parameters object.</param>
        /// <returns>The <see cref="IEnumerable{Field}"/></returns>
        private static IEnumerable<Field> GetFields(SearchParameters searchParameters)
        {
            var fields = new List<Field>();

            if (searchParameters.SearchFields == null || searchParameters.SearchFields.Count == 0)
            {
                // An empty list leaves the query string's fields unset.
                return fields;
            }

            foreach (string field in searchParameters.SearchFields)
            {
                var elasticField = new Field(field);

                // A field with no entry in FieldWeights keeps the default boost. For example a
                // weight of 10 for "Title" sends "Title^10".
                if (searchParameters.FieldWeights != null && searchParameters.FieldWeights.ContainsKey(field))
                {
                    elasticField.Boost = searchParameters.FieldWeights[field];
                }

                fields.Add(elasticField);
            }

            return fields;
        }

        /// <summary>
        /// Fields the booster.
        /// </summary>
        /// <param name="booster">The booster<see cref="FluentDictionary{string, double?}"/></param>
        /// <param name="fieldWeights">The field weights<see cref="IDictionary{string, double}"/></param>
        /// <returns>The <see cref="object"/></returns>
        private static object FieldsBooster(FluentDictionary<string, double?> booster, IDictionary<string, double> fieldWeights)
        {
            if (fieldWeights != null)
            {
                foreach (var pair in fieldWeights)
                {
                    // Add throws if the booster already holds one of these keys.
                    booster.Add(pair.Key, pair.Value);
                }
            }
            return booster;
        }

        /// <summary>
        /// Sets the default values.
        /// </summary>
        /// <param name="searchParameters">The search parameters.</param>
        private static void SetDefaultValues(SearchParameters searchParameters)
        {
            if (!searchParameters.Top.HasValue)
            {
                searchParameters.Top = 0;
            }

            if (!searchParameters.Skip.HasValue)
            {
                searchParameters.Skip = 0;
            }

        }

        /// <summary>
        /// Build the facet field for the results.
        /// </summary>
        /// <param name="facetsDescriptor">The facets descriptor<see cref="AggregationContainerDescriptor{ExpandoObject}"/></param>
        /// <param name="searchParameters">The search parameters</param>
        /// <returns>The <see cref="IAggregationContainer"/></returns>
        private static IAggregationContainer BuildFacetsQuery(AggregationContainerDescriptor<ExpandoObject> facetsDescriptor, SearchParameters searchParameters)
        {
            var field = string.Empty;
            string count = null;
            // This exclusion list holds a single empty string, so empty terms are left out of the
            // facet buckets.
            string[] exclusionList = new[] { string.Empty };

            if (searchParameters.Facets != null)
            {
                searchParameters.Facets.ToList().ForEach(it =>
                {
                    facetsDescriptor.Terms(
                            field = it.Split(new char[] { ',' })[0],
                            a => a.Field(field + RawField).Size(int.Parse(!string.IsNullOrWhiteSpace(count = it.Split(new char[] { ',' }).ElementAtOrDefault(1)?.Split(new char[] { ':' }).ElementAtOrDefault(1)) ? count : searchParameters.Top.ToString())).Exclude(exclusionList)
                            );
                });
            }

            return facetsDescriptor;
        }

        /// <summary>
        /// Get the search operations based on search text length.
        /// </summary>
        /// <param name="searchText">The search text.</param>
        /// <returns>The <see cref="Operator"/></returns>
        private static Operator GetOperation(string searchText)
        {
            // The search text is ignored here; every term must match whatever the text is.
            return Operator.And;
        }

        /// <summary>
        /// Remove special characters in string (%!@#.$%^&amp;()?/&gt;°&lt;,:;'\|}]{[_~`+=-").
        /// </summary>
        /// <param name="filterValue">The filter value<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        private static string RemoveSpecialCharacters(string filterValue)
        {
            // Each listed character becomes a split point and the pieces are joined with spaces,
            // so "a-b c" becomes "a b c"; runs of characters leave runs of spaces.
            return string.Join(" ", filterValue.Split(specialCharacters.ToArray()));
        }
    }
}
