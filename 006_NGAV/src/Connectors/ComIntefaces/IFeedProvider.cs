/*
 * COM contract through which the host pushes events, implemented by FeedProvider. Each method
 * matches one record type and takes that record's fields as primitive arguments.
 */
using System.Runtime.InteropServices;

namespace NGAV.Connectors.ComIntefaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("5A7A6A6C-2A33-4B62-92C9-4C662C8E8956")]
    public interface IFeedProvider
    {
        /// <summary>
        /// Like the other IUnknown interfaces here, calls bind by slot order, so adding parameters
        /// or moving methods breaks compiled callers.
        /// </summary>
        void EfrPsRecord(int pid, long creationTime, long opTime, string path, string args, string md5,
            string signer, string invalidSigner, int pPid, long pCreationTime, int operation);

        /// <summary>
        /// The parameter is named Path here and path in FeedProvider; COM binds by position, so the
        /// difference has no effect.
        /// </summary>
        void EfrFileRecord(int pid, long creationTime, long opTime, long opMask, string Path, string newPath, string FileType);

        void EfrNetRecord(int pid, long creationTime, long opTime, int action, string url, uint responseStatusCode,
            string referer, string userAgent, string srcIP, uint srcPort, string destIP, uint destPort, string isListen);

        void EfrRegRecord(int pid, long creationTime, long opTime, long opMask, int keyRoot, string key, string value,
            string oldData, string newData);

        void EfrScriptRecord(int pid, long creationTime, long opTime, string scriptData);
    }
}
