/*
 * Wraps a single Antex dump file for collection. The constructor hands dumpPath to the base class
 * through SetFile and logs any exception instead of throwing it.
 */
using DataCollection.Const;
using DataCollection.Data;
using DataCollection.Parsers;
using EPNetUtils.Helper.Log;
using System;

namespace DataCollection.Entities.DataCollectionTypes
{
    public class AntexDumpFiles : DataTypeBase
    {
        public AntexDumpFiles(string dumpPath, AntexDump antexDump)
        {
            try
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Set data Type: {0} to collect", this.GetType().Name);

                SetFile(dumpPath);
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred antex dump files Init, Exeption: {0}", ex.ToString());
            }
        }
    }
}
