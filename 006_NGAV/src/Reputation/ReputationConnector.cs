/*
 * Keeps an in-process cache that maps an MD5 hash to a reputation decision and fills it from a
 * file reputation service. AddRequest marks a file with a trusted certificate as trusted at once
 * and queues other hashes. GetReputation only reads the cache and returns NoExistYet until an
 * answer is stored, while DoUrgentRequest queries the service synchronously on a miss. Both query
 * paths go through SetRep, which maps the service's response code and classification to a decision
 * under the shared lock. Initialize must run before any request, because it creates the service
 * client and the cache.
 */
using System;
using FR.Entities.Core;
using FRService.Library;
using NGAV.Const;
using NGAV.Logging;
using NGAV.Core.Reporting;
using NGAV.FeedManager;
using NGAV.Core.DataAggregation;
using NGAV.Core.DataAggregation.Records;
using System.Collections.Generic;
using ReputationProvider.Entities.TC.Enum;
using FR.Entities.DTOs;
using NGAV.Engine.DataAggregation.Process;

namespace NGAV.Reputation
{
    public class ReputationConnector
    {
        public static ReputationConnector Instance
        {
            get { return _instance; }
        }
        
        /// <summary>
        /// Replaces both the service client and the cache, so calling it again discards every
        /// earlier decision.
        /// </summary>
        public void Initialize()
        {
            _fr = new FRService.Library.FRService();

            _reputationCache = new Dictionary<string, ReputationDecision>();

            Logger.Instance.Log(LogLevel.Info, _source, "Reputation initialized");
        }

        /// <summary>
        /// Stops the request queue if there is one and empties the cache under the lock; the
        /// service client is kept.
        /// </summary>
        public void Deinitialize()
        {
            if (_requestQueue != null)
            {
                _requestQueue.Stop();
            }

            if (_reputationCache != null)
            {
                lock (_guard)
                {
                    _reputationCache.Clear();
                }
            }

            Logger.Instance.Log(LogLevel.Info, _source, "Reputation deinitialized");
        }

        /// <summary>
        /// Invalid hashes and hashes already in the cache are ignored. The cache is filled only
        /// when an answer arrives, so a hash seen again before then is queued again. A file whose
        /// path carries a trusted certificate is cached as Trusted and never sent to the service.
        /// </summary>
        public void AddRequest(RecordPs recPs)
        {
            if (!IsValid(recPs.MD5))
            {
                return;
            }

            lock (_guard)
            {
                if (_reputationCache.ContainsKey(recPs.MD5))
                {
                    return;
                }
            }

            if (_fr.HasTrustedCertificate(recPs.Path))
            {
                lock (_guard)
                {
                    _reputationCache[recPs.MD5] = ReputationDecision.Trusted;
                }
                return;
            }            
            
            _requestQueue.Enqueue(recPs.MD5);
        }

        /// <summary>
        /// Never calls the service: it returns NotValid for an invalid hash, the cached decision
        /// when there is one, or otherwise NoExistYet.
        /// </summary>
        public ReputationDecision GetReputation(string md5)
        {
            if (!IsValid(md5))
            {
                return ReputationDecision.NotValid;
            }

            ReputationDecision result;
            lock (_guard)
            {
                if (_reputationCache.TryGetValue(md5, out result))
                {
                    return result;
                }
            }

            return ReputationDecision.NoExistYet;
        }

        /// <summary>
        /// Only a NoExistYet result triggers a synchronous service call, after which the cache is
        /// read again. A response that SetRep does not store, such as a license error, therefore
        /// still yields NoExistYet. The finally block logs the result even when the service call
        /// throws, and the exception still reaches the caller.
        /// </summary>
        public ReputationDecision DoUrgentRequest(ProcessExecutionTreeBase processInfo)
        {
            ReputationDecision res = GetReputation(processInfo.MD5);
            try
            {
                if (res == ReputationDecision.NoExistYet)
                {
                    SetRep(_fr.GetFileReputation(processInfo.MD5), processInfo.MD5);
                    res = GetReputation(processInfo.MD5);
                }

                return res;
            }
            finally
            {
                Logger.Instance.Log(LogLevel.Info, _source, "Reputation Res: {0} Path: {1} PidCreationTime: {2} MDS: {3}",
                            res.ToString(), processInfo.Path, processInfo.PidCreationTime, processInfo.MD5);
            }
        }

        /// <summary>
        /// Runs the same lookup as the urgent path, but returns and logs nothing.
        /// </summary>
        private void HandleRequest(string md5)
        {
            SetRep(_fr.GetFileReputation(md5), md5);
        }

        /// <summary>
        /// The response code is checked before the classification, so FileMimeIgnored maps to
        /// Unknown whatever the classification is. GoodFile maps to Trusted, BadFile to Malicious,
        /// and Uncertain or UncertainFile to Suspicious. InvalidParams and LicenseError are logged
        /// and nothing is cached, so a later call can query again; any classification not listed
        /// leaves the cache unchanged.
        /// </summary>
        private void SetRep(FileReputationInfoDTO rep, string md5)
        {
            try
            {
                lock (_guard)
                {
                    if (rep.ResponseCode == ResponseCode.InvalidParams || rep.ResponseCode == ResponseCode.LicenseError)
                    {
                        Logger.Instance.Log(LogLevel.Warn, _source, "Reputation return error code: {0} for MDS: {1}", rep.ResponseCode.ToString(), md5);
                        return;
                    }
                    
                    if (rep.ResponseCode == ResponseCode.FileMimeIgnored || 
                        rep.Classification == FileClassification.Unknown ||
                        rep.Classification == FileClassification.Neutral )
                    {
                        SetReputation(md5, ReputationDecision.Unknown);
                        return;
                    }

                    if (rep.Classification == FileClassification.GoodFile)
                    {
                        SetReputation(md5, ReputationDecision.Trusted);
                        return;
                    }
                    
                    if (rep.Classification == FileClassification.BadFile)
                    {
                        SetReputation(md5, ReputationDecision.Malicious);
                        return;
                    }
                    
                    if (rep.Classification == FileClassification.Uncertain ||
                        rep.Classification == FileClassification.UncertainFile)
                    {
                        SetReputation(md5, ReputationDecision.Suspicious);
                        return;
                    }                   
                }
            }
            catch (Exception exc)
            {
                // A null response or any other failure is reported to telemetry instead of being
                // thrown, so neither a queued nor an urgent lookup fails at this point.
                string additionalMsg = String.Format("Faild to set a reputation for md5: {0}", md5); 
                ReporteringTelemetry.ReportException(_source, exc, TelemetryStability.Exception, additionalMsg);
            }
        }

        /// <summary>
        /// Callers must hold _guard, because the dictionary does no locking of its own.
        /// </summary>
        private void SetReputation(string md5, ReputationDecision rep)
        {            
            _reputationCache[md5] = rep;
        }

        /// <summary>
        /// Rejects null, empty and Constants.ZeroHash only; the length and characters of the hash
        /// are not checked.
        /// </summary>
        private bool IsValid(string md5)
        {
            if (String.IsNullOrEmpty(md5))
            {
                return false; 
            }

            if (md5 == Constants.ZeroHash)
            {
                return false;
            }
            return true;
        }

        private FRService.Library.IFRService _fr { get; set; }

        private Dictionary<string, ReputationDecision> _reputationCache;

        private RecordsBlockingQueue<string> _requestQueue;

        private static readonly ReputationConnector _instance = new ReputationConnector();

        private static Type _source = typeof (ReputationConnector);

        /// <summary>
        /// Guards every read and write of _reputationCache across the request, lookup and
        /// deinitialize paths.
        /// </summary>
        private object _guard = new object();

        private ReputationConnector()
        {
        }
    }
}
