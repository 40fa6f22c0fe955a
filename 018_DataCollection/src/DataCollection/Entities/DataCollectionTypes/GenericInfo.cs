/*
 * Collects one configured generic path. For a directory it takes only the files directly inside
 * it, minus the excluded ones, and a missing directory adds nothing. Otherwise the path is set as
 * a single file. Exceptions are logged, not thrown.
 */
using DataCollection.Const;
using DataCollection.Data;
using DataCollection.Helper;
using DataCollection.Parsers;
using EPNetUtils.Helper.Log;
using System;
using System.IO;

namespace DataCollection.Entities.DataCollectionTypes
{
    public class GenericInfo : DataTypeBase
    {
        public GenericInfo(GenericFile genericFile)
        {
            try
            {
                CallbackLogManager.Instance.InfoFormat(_source, "Set data Type: {0} to collect", this.GetType().Name);

                if (genericFile.IsDirectory)
                {
                    if (Directory.Exists(genericFile.Path))
                    {
                        SetFiles(Directory.GetFiles(genericFile.Path), genericFile.ExcludedFile);
                    }
                }
                else
                {
                    SetFile(genericFile.Path);
                }
            }
            catch(Exception ex)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred during logs Init, Exeption: {0}", ex.ToString());
            }
        }
    }
}
