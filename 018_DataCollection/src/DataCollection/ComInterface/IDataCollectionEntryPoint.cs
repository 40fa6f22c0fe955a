/*
 * Declares the COM interface a client uses to start and stop data collection and to push policy
 * text and CLI commands into it.
 */
using System;
using System.Runtime.InteropServices;

namespace DataCollection.ComInterface
{
    [ComVisible(true),
    Guid("2A49E937-80B3-465F-8C94-434627653D25")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataCollectionEntryPoint
    {
        void Start();
        void Stop();
        void PushPolicy(string policy);
        void PushCliCommand(string command);
    }
}
