using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// An index definition: its fields and scoring profiles. The first profile's text weights are
    /// the fields' boosts.
    /// </summary>
    public class Index
    {
        public Index(string name, IList<Field> fields)
        {
            Name = name;
            Fields = fields;
        }

        public string Name { get; set; }

        public IList<Field> Fields { get; set; }

        public IList<ScoringProfile> ScoringProfiles { get; set; } = new List<ScoringProfile>();
    }
}
