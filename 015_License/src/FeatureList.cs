/*
 * Holds features in two dictionaries, one keyed by name and one by identifier, and keeps them in
 * step on every add, remove and indexed set. A lookup by a missing key throws from the dictionary,
 * and string keys are converted to identifiers with Enum.TryParse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace License
{
    public class FeatureList
    {
        private Dictionary<String, Feature> _StringIndexed = new Dictionary<string, Feature>();
        private Dictionary<FeatureIdentifiers, Feature> _EnumIndexed = new Dictionary<FeatureIdentifiers, Feature>();

        public int Count { get 
            {
                if ( _StringIndexed != null ) 
                {
                    return _StringIndexed.Count();
                }
                return 0;
            } 
        }

        /// <summary>
        /// Since a Feature's Name is its Id's text, a repeated Id fails on the first Add with an
        /// ArgumentException, and neither dictionary changes.
        /// </summary>
        public void Add(Feature f)
        {
            _StringIndexed.Add(f.Name, f);
            _EnumIndexed.Add(f.Id, f);
        }

        public bool Remove(FeatureIdentifiers id )
        {
            // The identifier entry is removed only when the name entry was found.
            return _StringIndexed.Remove(id.ToString()) && _EnumIndexed.Remove(id);
        }

        public bool Remove(string id)
        {
            return _StringIndexed.Remove(id) && _EnumIndexed.Remove(Parse(id));
        }

        /// <summary>
        /// Setting stores the value under both the identifier and its text, replacing any existing
        /// entry; the value's own Id is not checked against the key.
        /// </summary>
        public Feature this[FeatureIdentifiers id]
        {
            get
            {
                return _EnumIndexed[id];
            }

            set
            {
                _EnumIndexed[id] = value;
                _StringIndexed[id.ToString()] = value;
            }
        }

        public Feature this[string id]
        {
            get
            {
                return _StringIndexed[id];
            }

            set
            {
                _StringIndexed[id] = value;
                _EnumIndexed[Parse(id)] = value;
            }
        }

        /// <summary>
        /// Enum.TryParse matches member names case-sensitively and also accepts numeric text such
        /// as "3"; any other text throws.
        /// </summary>
        private FeatureIdentifiers Parse(string id)
        {
            FeatureIdentifiers n;
            if (Enum.TryParse(id, out n))
            {
                return n;
            }

            throw (new Exception(string.Format("Feature not found: {0}", id)));
        }
    }
}
