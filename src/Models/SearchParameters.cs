using System;
using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Bag of query options passed to SearchAsync. Every member is a plain settable value, so a
    /// caller may overwrite or null any of them after construction.
    /// </summary>
    public class SearchParameters
    {
        public SearchParameters()
        {
            // The five lists start as LazyList instances so callers can add to them without a null
            // check. Assigning null later removes that guarantee.
            HighlightFields = new LazyList<string>();
            OrderBy = new LazyList<string>();
            ScoringParameters = new LazyList<string>();
            SearchFields = new LazyList<string>();
            Select = new LazyList<string>();
        }

        /// <summary>
        /// Gets or sets the weights applied to fields.
        /// </summary>
        public IDictionary<string, double> FieldWeights { get; set; }

        /// <summary>
        /// Facets is the only list created by its field initializer rather than by the constructor.
        /// Either way it starts non-null.
        /// </summary>
        private IList<string> facets = new LazyList<string>();
        /// <summary>
        /// Gets Facets. Gets or sets the list of facet expressions to apply to the
        /// search query. <br></br>Expression syntax: "facetName,count:number,expression:facetExpr,
        /// sort:count|value". <br></br>The only mandatory parameter is the name of the
        /// field to facet on, other parameters are optional.
        /// </summary>
        public IList<string> Facets { get => facets; set => facets = value; }
        /// <summary>
        /// Null means no filter is applied.
        /// </summary>
        private string filter;

        /// <summary>
        /// Gets or sets the OData $filter expression to apply to the search query.
        /// </summary>
        public string Filter { get => filter; set => filter = value; }
        private IList<string> highlightFields;

        /// <summary>
        /// Gets or sets the list of field names to use for hit highlights. <br></br>
        /// Only searchable fields can be used for hit highlighting.
        /// </summary>
        public IList<string> HighlightFields { get => highlightFields; set => highlightFields = value; }
        /// <summary>
        /// The two highlight tags are meant to be set together. Nothing here enforces that, so
        /// whatever consumes them must handle one without the other.
        /// </summary>
        private string highlightPostTag;
        private string highlightPreTag;

        /// <summary>
        /// Gets or sets the string tag to append to hit highlights. Must be set with HighlightPreTag
        /// </summary>
        public string HighlightPostTag { get => highlightPostTag; set => highlightPostTag = value; }

        /// <summary>
        /// Gets or sets the string tag to prepend to hit highlights. Must be set with HighlightPostTag
        /// </summary>
        public string HighlightPreTag { get => highlightPreTag; set => highlightPreTag = value; }
        /// <summary>
        /// Defaults to false, so the total count is fetched only when the caller asks for it.
        /// </summary>
        private bool includeTotalResultCount;

        /// <summary>
        /// Gets or sets a value that specifies whether to fetch the total count of results
        /// for this query.
        /// </summary>
        public bool IncludeTotalResultCount { get => includeTotalResultCount; set => includeTotalResultCount = value; }
        /// <summary>
        /// Expressions are kept in list order, so the first entry is the primary sort key.
        /// </summary>
        private IList<string> orderBy;

        /// <summary>
        /// Gets or sets the list of OData $orderby expressions by which to sort the results.
        /// 
        /// Each expression can be either a field name or a call to the geo.distance() function.
        /// </summary>
        public IList<string> OrderBy { get => orderBy; set => orderBy = value; }
        /// <summary>
        /// Each entry pairs a parameter name with its values, as in "mylocation--122.2,44.8".
        /// </summary>
        private IList<string> scoringParameters;

        /// <summary>
        /// Gets or sets the list of parameter values to be used in scoring functions (for
        /// example, referencePointParameter) using the format name-values. <br></br>For
        /// example, if the scoring profile defines a function with a parameter called 'mylocation'
        /// the parameter string would be "mylocation--122.2,44.8" (without the quotes).
        /// </summary>
        public IList<string> ScoringParameters { get => scoringParameters; set => scoringParameters = value; }
        private string scoringProfile;

        /// <summary>
        /// Gets or sets the name of a scoring profile to evaluate match scores for matching
        /// documents in order to sort the results.
        /// </summary>
        public string ScoringProfile { get => scoringProfile; set => scoringProfile = value; }
        private IList<string> searchFields;

        /// <summary>
        /// Gets or sets the list of field names to which to scope the full-text search.
        /// <br></br>When using fielded search (fieldName:searchExpression) in a full Lucene
        /// query, the field names of each fielded search expression take precedence over
        /// any field names listed in this parameter.
        /// </summary>
        public IList<string> SearchFields {
            get => searchFields;
            // The setter stores the reference as given, so later changes to the caller's list show
            // up here.
            set {
                searchFields = value;
            }
        }
        private IList<string> select;

        /// <summary>
        /// Gets or sets the list of fields to retrieve. If unspecified, all fields marked
        /// as retrievable in the index schema will be included.
        /// </summary>
        public IList<string> Select { get => select; set => select = value; }
        /// <summary>
        /// Skip and Top are nullable so that an unset value can be told apart from zero. For
        /// example, Skip 20 with Top 10 asks for the third page of ten.
        /// </summary>
        private Nullable<int> skip;

        /// <summary>
        /// Gets or sets the number of search results to skip.
        /// </summary>
        public Nullable<int> Skip { get => skip; set => skip = value; }
        private Nullable<int> top;

        /// <summary>
        /// Gets or sets the number of search results to retrieve. This can be used in conjunction
        /// with Skip to implement client-side paging of search results.
        /// </summary>
        public Nullable<int> Top { get => top; set => top = value; }

        /// <summary>
        /// ScrollId and ScrollTime hold scroll state between calls. Both are plain strings and are
        /// passed on unparsed.
        /// </summary>
        private string scrollId;
        /// <summary>
        /// The scroll Id for scrolling search results
        /// </summary>
        public string ScrollId { get => scrollId; set => scrollId = value; }

        private string scrollTime;
        /// <summary>
        /// The scroll time
        /// </summary>
        public string ScrollTime { get => scrollTime; set => scrollTime = value; }
    }
}
