/*
 * Produces the BasicData part of the context JSON by copying the file's location, name, drive
 * flags, extension kinds and creating process into a DataToExtract and serializing it.
 * ContextExtractor places the returned text under the key that GetTypeName gives.
 */
using WeldeVel.StaticAnalysis.Const;
using System;
using EPNetUtils.Helper.Log;
using WeldeVel.ThreatEmulation.Infrastructure.File;
using EPNetUtils.Helper;

namespace WeldeVel.StaticAnalysis.Core.ContextExtraction.ExtractionTypes
{
        class BasicFileData : IExtraction
        {
            private readonly Type _source = typeof(BasicFileData);

            public string GetExtractionJson(FileInfo file)
            {
                string extractionJson;

              
                DataToExtract dataToExtract = new DataToExtract()
                {
                    CreatingProcess = file.CreatingProcess,
                    Name = file.Name,
                    Path = file.Path,
                    IsOnNetworkDrive = file.IsOnNetworkDrive,
                    IsOnRemovableDrive = file.IsOnRemovableDrive,
                    NaiveExt = file.NaiveExt,
                    StrongExt = file.StrongExt,
                    MagicExt = file.MagicExt
                    
                };
                
                extractionJson = "";
                // A failed serialization is only logged; the empty string is returned, and
                // ContextExtractor still reports success because no exception is thrown.
                if (!JsonHelper.TrySerialize(dataToExtract, ref extractionJson, true))
                {
                    CallbackLogManager.Instance.WriteLog(_source, EPNetUtils.Core.LogLevel.Error, "Failed to serialize file info");
                }

                return extractionJson;
            }

            public string GetTypeName()
            {
                return ContentExtractionType.BasicData.ToString();
            }



        }

}
