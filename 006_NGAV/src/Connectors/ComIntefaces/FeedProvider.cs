/*
 * Receives event telemetry from a native host over COM, with one method per kind of event:
 * process, file, network, registry and script. Each method builds the matching record from its
 * arguments and checks it with IsValid. Only a valid record is pushed onto the shared
 * Core.Engine.Instance.RecordsQueue, and invalid ones are dropped without notice. Exceptions
 * thrown while building or enqueuing are caught and reported to ReporteringTelemetry under
 * TelemetryStability.Exception, so they are not returned to the COM caller. The error message
 * carries enough identifiers to find the failing event.
 */
using System;
using System.Runtime.InteropServices;
using NGAV.Core;
using NGAV.Core.DataAggregation.Records;
using NGAV.Core.Reporting;

namespace NGAV.Connectors.ComIntefaces
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("751DA4CB-BFCE-474C-978E-6474160FCDC2")]
    public class FeedProvider : IFeedProvider
    {
        /// <summary>
        /// Process records pass a second filter besides IsValid, described by the comment below.
        /// </summary>
        public void EfrPsRecord(int pid, long creationTime, long opTime, string path, string args, string md5,
            string signer, string invalidSigner, int pPid, long pCreationTime, int operation)
        {
            try
            {
                // The record is built inside the try block, so a failure in the constructor is
                // reported the same way as a failure to enqueue.
                var record = new RecordPs(pid, creationTime, opTime, path, args, md5, signer, invalidSigner, pPid,
                    pCreationTime, operation);

                // Skip processes signed by the product's own signer
                if (record.IsValid() && !record.Signer.Contains(Const.Constants.CPsigner))
                {
                    // After queuing, the method does no more work with the record.
                    Core.Engine.Instance.RecordsQueue.Enqueue(record);
                }
            }
            catch (Exception ex)
            {
                // The message keeps only pid, creationTime and path; args, md5 and the signer
                // fields are left out.
                string errMsg = string.Format(
                    "Failed to enqueue a process record pid: {0}, creationTime: {1}, path: {2}",
                    pid, creationTime, path);

                // _source tags the report with the FeedProvider type.
                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, errMsg);
            }
        }

        /// <summary>
        /// opMask and FileType are passed into RecordFile unchanged; IsValid alone decides whether
        /// the record is queued.
        /// </summary>
        public void EfrFileRecord(int pid, long creationTime, long opTime, long opMask, string path, string newPath, string FileType)
        {
            try
            {
                var record = new RecordFile(pid, creationTime, opTime, opMask, path, newPath, FileType);

                if (record.IsValid())
                {
                    Core.Engine.Instance.RecordsQueue.Enqueue(record);
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format(
                    "Failed to enqueue a file record pid: {0}, creationTime: {1}, path: {2}",
                    pid, creationTime, path);

                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, errMsg);
            }
        }


        /// <summary>
        /// Every address and HTTP field is handed to RecordNetwork as given, with no checks in this
        /// method.
        /// </summary>
        public void EfrNetRecord(int pid, long creationTime, long opTime, int action, string url, uint responseStatusCode, string referer, string userAgent,
                                 string srcIP, uint srcPort, string destIP, uint destPort, string isListen)
        {
            try
            {
                var record = new RecordNetwork(pid, creationTime, opTime, action, url, responseStatusCode, referer, userAgent, srcIP, srcPort, destIP, destPort, isListen);

                if (record.IsValid())
                {
                    Core.Engine.Instance.RecordsQueue.Enqueue(record);
                }
            }
            catch (Exception ex)
            {
                // No url or IP appears in this message, only pid and creationTime.
                string errMsg = string.Format(
                    "Failed to enqueue a network record pid: {0}, creationTime: {1}",
                    pid, creationTime);

                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, errMsg);
            }
        }

        /// <summary>
        /// keyRoot and opMask go into RecordReg unchanged; validation is left to IsValid.
        /// </summary>
        public void EfrRegRecord(int pid, long creationTime, long opTime, long opMask, int keyRoot, string key, string value,
            string oldData, string newData)
        {
            try
            {
                var record = new RecordReg(pid, creationTime, opTime, opMask, keyRoot, key, value, oldData, newData);

                if (record.IsValid())
                {
                    Core.Engine.Instance.RecordsQueue.Enqueue(record);
                }
            }
            catch (Exception ex)
            {
                // For registry failures, key takes the place that path has in the other messages.
                string errMsg = string.Format(
                    "Failed to enqueue a registry record pid: {0}, creationTime: {1}, key: {2}",
                    pid, creationTime, key);

                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, errMsg);
            }
        }


        /// <summary>
        /// scriptData is passed whole into RecordScript.
        /// </summary>
        public void EfrScriptRecord(int pid, long creationTime, long opTime, string scriptData)
        {
            try
            {
                var record = new RecordScript(pid, creationTime, opTime, scriptData);

                if (record.IsValid())
                {
                    Core.Engine.Instance.RecordsQueue.Enqueue(record);
                }
            }
            catch (Exception ex)
            {
                // The script text is kept out of the error message.
                string errMsg = string.Format(
                    "Failed to enqueue a script record pid: {0}, creationTime: {1}",
                    pid, creationTime);

                ReporteringTelemetry.ReportException(_source, ex, Const.TelemetryStability.Exception, errMsg);
            }
        }

        // Members
        private static Type _source = typeof(FeedProvider);
    }
}
