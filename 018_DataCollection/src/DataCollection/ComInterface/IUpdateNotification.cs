/*
 * Declares a COM callback interface whose single method asks the implementer to reload
 * configuration from a named file.
 */
using System;
using System.Runtime.InteropServices;

namespace DataCollection.ComInterface
{
    [ComVisible(true),
    Guid("51E2CFC3-168E-48A3-BD0F-FFF147C0A5BF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUpdateNotification
    {
        void ReloadConfig(string fileName);
    }
}
