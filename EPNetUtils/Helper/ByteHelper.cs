using System.Text;

namespace EPNetUtils.Helper
{
    public static class ByteHelper
    {
        public static byte[] GetBytes(string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }
    }
}
