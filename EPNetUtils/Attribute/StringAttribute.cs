namespace EPNetUtils.Attribute
{
    /// <summary>
    /// Tags a field or enum value with a text key.
    /// </summary>
    public class StringAttribute : System.Attribute
    {
        public StringAttribute()
        {
        }

        public StringAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
    }
}
