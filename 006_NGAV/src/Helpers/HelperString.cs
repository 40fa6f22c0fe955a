namespace NGAV.Helpers
{
    public static class HelperString
    {
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
