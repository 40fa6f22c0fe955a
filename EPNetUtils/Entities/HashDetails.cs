using System.Collections.Generic;

namespace EPNetUtils.Entities
{
    /// <summary>
    /// The hashes of one file, as hex strings.
    /// </summary>
    public class HashDetails
    {
        public string Md5 { get; set; }
        public string Sha1 { get; set; }

        public IEnumerable<string> ToIEnumerableString()
        {
            return new[] { Md5, Sha1 };
        }

        public override string ToString()
        {
            return string.Format("MD5={0}, SHA1={1}", Md5, Sha1);
        }
    }
}
