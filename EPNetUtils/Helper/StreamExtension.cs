using System.IO;

namespace EPNetUtils.Helper
{
    public static class StreamExtension
    {
        /// <summary>
        /// The rest of the stream, read to its end.
        /// </summary>
        public static byte[] GetBytes(this Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
