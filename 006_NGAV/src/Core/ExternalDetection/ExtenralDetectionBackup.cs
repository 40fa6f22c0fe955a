/*
 * Handles detection triggers from a backup component by turning a process id, creation time and
 * operation time into an external record. Calls are ignored until the engine's dynamic phase is
 * running, and FsScan triggers are logged but dropped. The record reaches the execution tree only
 * when the signatures match it under the trigger type's lowercased name. Any exception is logged
 * as an error and not rethrown.
 */
using NGAV.Const;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Signatures;
using NGAV.Core.Signatures.ParserUnsharedFormat;
using NGAV.Engine.DataAggregation.Records;
using NGAV.Engine.DataAggregation.Tree;
using NGAV.Helpers;
using NGAV.Logging;
using System;
using System.Linq;

namespace NGAV.Core.ExternalDetection
{
    public class ExtenralDetectionBackup
    {
        public static void AddIndicator(Int32 pid, Int64 creationTime, Int64 OpTime, Int32 triggerType)
        {
            try 
            {
                if (!Engine.Instance.EngineIsStarted)
                {
                    return;
                }

                RecordExternal record = new RecordExternal(pid, creationTime, OpTime);
                // The integer trigger code is mapped to an enum first, so it can be logged by name
                // and tested for FsScan.
                TriggerFromBackup type = HelperEnum.FromExternalTriggerToEnum(triggerType);
                Logger.Instance.Log(LogLevel.Info, _source, "Trigger from backup component Pid: {0}, CreationTime: {1}, TriggerType: {2}",
                    pid, creationTime, type.ToString());
                if (type == TriggerFromBackup.FsScan)
                {
                    return;
                }
                // Signatures are matched under the enum name in lowercase, so the signature data
                // must use those lowercase names.
                if (Signatures.Signatures.Instance.MatchExternalInfo(record, type.ToString().ToLower()))
                {
                    TreeExecution.Instance.HandleIndicator(record);
                }
            }
            catch(Exception ex)
            {
                Logger.Instance.Log(LogLevel.Error, _source, ex.ToString());
            }
        }
        private static Type _source = typeof(ExtenralDetectionBackup);
    }
}
