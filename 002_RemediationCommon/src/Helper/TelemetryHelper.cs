/*
 * Collects details about a remediation request into one shared TelemetryData record and posts it.
 * Callers reach the single instance through Instance, fill fields with the Set methods, then call
 * Post. Post sends only when Configure has switched verbose telemetry on or the last recorded
 * status is Error. Data is created once in the constructor and never replaced, so fields written
 * for one request stay until overwritten, and concurrent callers write into the same record.
 */
using EPNetUtils.Entities;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using RemediationCommon;
using RemediationCommon.Misc;
using RemediationServiceContractLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Telemetry;
using RemediationCommon.Entities;

namespace RemediationCommon.Helper
{
    public class TelemetryHelper
    {
        private static readonly TelemetryHelper _instance = new TelemetryHelper();
        private Type _source = typeof(TelemetryHelper);
        private RequestStatus _status;

        private TelemetryHelper() => Data = new TelemetryData(TelemetryStatistics.Activity);

        public TelemetryData Data { get; private set; }
        public static TelemetryHelper Instance
        {
            get { return _instance; }
        }

        public bool IsVerboseTelemetryEnabled { get; private set; }



        /// <summary>
        /// Turns verbose telemetry on when the exclusion list holds a Setting entry whose pattern
        /// is exactly EnableVerboseTelemetry. Nothing here ever sets the flag back to false.
        /// </summary>
        public void Configure()
        {
            var verboseTelemetryExclusion = ExclusionListHelper.Instance._exclusions.
                Find(e => e.Type.Equals(ExclusionType.Setting) && e.Pattern.Equals("EnableVerboseTelemetry"));
            if (verboseTelemetryExclusion != null)
            {
                IsVerboseTelemetryEnabled = true;
            }
        }
        private void SetType(Enum value) => Data.type = value;
        private void SetException(Exception e, string comment) => Data.strField8 = new JException(e, comment).ToString();
        /// <summary>
        /// Only Error changes the record type, to ExceptionV2; other statuses just set the value
        /// that Post checks.
        /// </summary>
        private void SetRequestStatus(RequestStatus status)
        {
            _status = status;
            if (status == RequestStatus.Error)
            {
                SetType(TelemetryStability.ExceptionV2);
            }
        }
        /// <summary>
        /// Takes the status from requestInfo without touching the record type, so an Error arriving
        /// this way makes Post send but keeps the earlier type.
        /// </summary>
        public void SetRequestInfo(RequestInfo requestInfo, RequestType type)
        {
            _status = requestInfo.Status;
            if (JsonHelper.TrySerialize(requestInfo, out string json, false))
            {
                Data.strField9 = json;
            }
            Data.strField10 = type.ToString();
        }

        /// <summary>
        /// Writes strField6, the same field SetProcessInfo uses, so whichever of the two runs last
        /// wins; a failed serialization leaves the previous value.
        /// </summary>
        public void SetFileMetadata(FileMetadata fileMetadata)
        {
            if (JsonHelper.TrySerialize(fileMetadata, out string json, false))
            {
                Data.strField6 = json;
            }
        }

        public void SetFileInfo(string path, string md5 = null, string sha1 = null)
        {
            var fileMetadata = new FileMetadata { OriginalPath = path, MD5HashString = md5, SHAHashString = sha1 };
            SetFileMetadata(fileMetadata);
        }

        /// <summary>
        /// Every entry gets the same creationTime argument rather than a value read from its
        /// process.
        /// </summary>
        public void SetProcessInfo(IEnumerable<Process> processes, long creationTime)
        {
            var processesMetadatList = new List<ProcessMetadata>();
            string fullPath = default;
            foreach (var process in processes)
            {
                ProcessHelper.TryGetFullPath(process, out fullPath);
                var processMetadata = new ProcessMetadata(process.Id, fullPath, creationTime);
                processesMetadatList.Add(processMetadata);
            }

            if (JsonHelper.TrySerialize(processesMetadatList, out string json, false))
            {
                Data.strField6 = json;
            }
        }

        public void SetRequestStatusException(RequestStatus status, Exception e = null, string comment = null)
        {
            SetException(e, comment);
            SetRequestStatus(status);
        }

        public void Post()
        {
            CallbackLogManager.Instance.DebugFormat(_source, "IsVerboseTelemetryEnabled:{0} ,Status:{1}", IsVerboseTelemetryEnabled, _status);
            if (IsVerboseTelemetryEnabled || _status == RequestStatus.Error)
            {
                EPTelemetry.Instance.PostTelemetryAsync(Data);
            }
        }

    }
}
