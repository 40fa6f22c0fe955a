
/*
 * Immutable description of one feature: its identifier, a name taken from the identifier's text, a
 * visibility and an enabled flag. Equality and hashing use the identifier alone, so two Features
 * with the same Id but different flags count as equal.
 */
namespace License
{   
    public class Feature
    {
        public FeatureIdentifiers Id { get => _Id; }
        public string Name { get => _Name; }
        public Visibility Visibility { get => _Visibility; }
        public bool Enabled { get => _Enabled; }

        public Feature(FeatureIdentifiers n, Visibility v, bool e)
        {
            this._Id = n;
            this._Name = n.ToString();
            this._Visibility = v;
            this._Enabled = e;
        }

        public override string ToString()
        {
            return _Name.ToString();
        }

        public override bool Equals(object o)
        {
            if (o.GetType() != this.GetType())
            {
                return false;
            }

            return this._Id == ((Feature)o)._Id;
        }

        public override int GetHashCode()
        {
            return _Id.GetHashCode();
        }

        FeatureIdentifiers _Id = FeatureIdentifiers.NONE;
        string _Name = string.Empty;
        Visibility _Visibility = Visibility.Collapsed;
        bool _Enabled = false;
    }
}
