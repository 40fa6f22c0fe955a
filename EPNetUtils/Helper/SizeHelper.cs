namespace EPNetUtils.Helper
{
    public static class SizeHelper
    {
        private static readonly string[] _units = { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// The size in the largest unit that keeps it at 1 or more, e.g. "1.5 MB".
        /// </summary>
        public static string ToPrettySize(long bytes)
        {
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < _units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return string.Format("{0:0.#} {1}", size, _units[unit]);
        }
    }
}
