/*
 * COM contract implemented by EntryPoint. Because it derives from IUnknown, methods bind by vtable
 * position, so reordering or inserting members breaks existing native callers.
 */
using System.Runtime.InteropServices;

namespace NGAV.Connectors.ComIntefaces
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CE83E129-0A98-472C-A843-02DD4220ADF6")]
    public interface IEntryPoint
    {
        void Start();
        void Stop();

        void ApplyPolicy(string policy, string policyViaExclusions);

        void Init(IEFRCallback efrCallback);
    }
}
