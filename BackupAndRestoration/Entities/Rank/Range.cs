using System;

namespace BackupAndRestoration.Entities.Rank
{
    /// <summary>
    /// A closed range [Minimum, Maximum].
    /// </summary>
    public class Range<T> where T : IComparable<T>
    {
        public T Minimum { get; set; }

        public T Maximum { get; set; }

        public bool ContainsValue(T value)
        {
            return this.Minimum.CompareTo(value) <= 0 && value.CompareTo(this.Maximum) <= 0;
        }
    }
}
