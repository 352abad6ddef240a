using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Weights by field name.
    /// </summary>
    public class TextWeights
    {
        public IDictionary<string, double> Weights { get; set; } = new Dictionary<string, double>();
    }
}
