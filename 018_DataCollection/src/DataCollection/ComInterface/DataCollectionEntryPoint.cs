/*
 * Exposes the data-collection engine to COM clients. Each method forwards straight to the Engine
 * singleton and adds no locking or error handling of its own. ClassInterfaceType.None exposes only
 * IDataCollectionEntryPoint to those clients, and the Guid fixes the class id used for
 * registration.
 */
using DataCollection.Engine;
using EPNetUtils.Helper.Log;
using System;
using System.Runtime.InteropServices;

namespace DataCollection.ComInterface
{
    [ComVisible(true)]
    [Guid("6C89D148-0718-4AC8-8BAC-631C1D1FC19C")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DataCollectionEntryPoint : IDataCollectionEntryPoint
    {
        public void Start()
        {
            Engine.Engine.Instance.Start();
        }

        public void Stop()
        {
            Engine.Engine.Instance.Stop();
        }

        public void PushPolicy(string policy)
        {
            Engine.Engine.Instance.ApplyPolicy(policy);
        }

        public void PushCliCommand(string command)
        {
            Engine.Engine.Instance.CliCommand(command);
        }
    }
}
