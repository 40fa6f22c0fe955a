/*
 * Runs the shared life cycle of a remediation request. A new request goes through
 * ProcessIncomingRequest, which stores a Request row as InProgress plus the subclass's detail row
 * via AddRequestDetails, then calls ProcessRequest. ProcessRequest submits those rows, runs the
 * subclass's ExecuteOperation with one impersonated retry, maps each known exception to a
 * RequestStatus, posts telemetry, writes the final status and notifies the client. _requestInfo is
 * the state shared with subclasses: they set fields such as QuarantineId and IncidentId, and this
 * class fills Status, ErrorMessage and the times. Each handler owns one RemediationDB, which
 * Dispose releases.
 */
using System;
using System.Data.Linq;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using EPNetUtils.Helper;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationCommon.Misc;
using RemediationDBLib;
using RemediationServiceContractLib;
using RemediationServiceLib.Helper;
using Telemetry.TelemetryLibHelper;

namespace RemediationServiceLib
{
    internal abstract class RequestHandlerBase : IDisposable
    {
        private static readonly Type _source = typeof (RequestHandlerBase);

        private bool _disposed;
        private readonly RequestType _requestType;

        /// <summary>
        /// Filled partly by subclasses and partly by ProcessRequest; its final content is what the
        /// database update, telemetry and the client callback all receive.
        /// </summary>
        protected RequestInfo _requestInfo;
        protected readonly RemediationDB _db;
        /// <summary>
        /// Status starts at None and ClientId is taken from the request id, so both exist before
        /// any subclass constructor runs. The database context is also created here, so subclass
        /// constructors can already read from it.
        /// </summary>
        public RequestHandlerBase(long requestId, RequestType type)
        {
            _requestType = type;
            _requestInfo = new RequestInfo
            {
                RequestId = requestId,
                Status = RequestStatus.None,
                ClientId = RequestIdHelper.GetClientFromRequestId(requestId)
            };

            _db = new RemediationDB();
        }
        ~RequestHandlerBase()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// When called from the finalizer, disposing is false and _db is not touched. _disposed
        /// stops a second Dispose from disposing _db twice.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _db.Dispose();
                }

                _disposed = true;
            }
        }

        public void ProcessIncomingRequest()
        {
            try
            {
                // Stored as InProgress, so a request cut off by a service stop is resumed at the
                // next start; the final status is written only after the operation ends.
                _db.AddRequest(new Request
                {
                    Id = _requestInfo.RequestId,
                    Type = _requestType,
                    Status = RequestStatus.InProgress,
                    DateTime = DateTime.UtcNow
                });

                // Details are added after the Request row and before ProcessRequest, whose first
                // step is _db.Submit.
                AddRequestDetails();
                ProcessRequest();
            }
            catch (Exception exception)
            {
                // Reached when storing the rows fails or when an exception escapes ProcessRequest,
                // such as a rethrown ServiceShutdownException. The status is set in memory only,
                // and this path sends no client notification.
                _source.Error("ProcessIncomingRequest failed", exception, TelemetryStability.ConsumerHandledFailure);
                _requestInfo.Status = RequestStatus.Error;
                _requestInfo.ErrorMessage = exception.Message;
            }
        }
        public void ProcessRequest()
        {
            _source.InfoFormat("[{0}] Start to process request ({1})", _requestInfo.RequestId, _requestType);

            try
            {
                // Pending rows are submitted before the operation starts, so the InProgress
                // request is stored before any file or process is touched.
                _db.Submit();
                ExecuteOperationWithRetries();
                _requestInfo.Status = RequestStatus.Finished;
            }
            catch (RebootRequiredException exception)
            {
                // Each catch below maps one exception type to a status. Only the first matching
                // catch runs, so the general Exception handler at the end applies only to types
                // not listed above it.
                _requestInfo.Status = RequestStatus.RebootRequired;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "Reboot Required";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Debug(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (FileNotFoundException exception)
            {
                // Reached only after the impersonated retry in ExecuteOperationWithRetries has
                // also failed to find the file.
                _requestInfo.Status = RequestStatus.FileNotExist;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "File Not Exist";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Debug(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (ProcessNotFoundException exception)
            {
                _requestInfo.Status = RequestStatus.ProcessNotExist;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "Process Not Exist";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Debug(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (FalsePositiveTerminationException exception)
            {
                // False positives are logged as warnings; termination and deletion both map to the
                // same FalsePositive status.
                _requestInfo.Status = RequestStatus.FalsePositive;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "False Positive termination";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Warn(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (FalsePositiveDeletionException exception)
            {
                _requestInfo.Status = RequestStatus.FalsePositive;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "False Positive deletion";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Warn(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (PartialFailureException exception)
            {
                _requestInfo.Status = RequestStatus.PartialFailure;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "Partial Failure";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Error(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (ProcessTerminationFailureException exception)
            {
                _requestInfo.Status = RequestStatus.ProcessTerminationFailure;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "Process Termination Failure";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Error(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            catch (ServiceShutdownException shutdownException)
            {
                // Status and ErrorMessage stay as they were and the exception is rethrown. The
                // finally block still posts telemetry, but the database update and
                // ClientCallback.Notify below are skipped.
                string serviceExceptionName = "Service Shutdown";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, shutdownException, serviceExceptionName);
                throw;
            }                                      
            catch (Exception exception)
            {
                _requestInfo.Status = RequestStatus.Error;
                _requestInfo.ErrorMessage = exception.Message;

                string serviceExceptionName = "General Exception";
                TelemetryHelper.Instance.SetRequestStatusException(_requestInfo.Status, exception, serviceExceptionName);
                _source.Error(string.Format("[{0}:{1}] {2}", _requestInfo.RequestId, _requestType, serviceExceptionName), exception);
            }
            finally
            {
                // Runs on every path, including the shutdown rethrow. ReceivedTime is recovered
                // from the request id, so the recorded span runs from receipt to this point.
                _requestInfo.ReceivedTime = RequestIdHelper.GetTimeFromRequestId(_requestInfo.RequestId);
                _requestInfo.CompletedTime = DateTime.UtcNow;
                TelemetryHelper.Instance.SetRequestInfo(_requestInfo, _requestType);
                TelemetryHelper.Instance.Post();
            }
            
            try
            {
                // Kept outside the try above so that a failed status write is reported separately;
                // by this point telemetry has already been posted with the earlier status.
                _db.UpdateRequestStatusAndSubmit(_requestInfo);
            }
            catch (Exception exception)
            {
                // The client is then told Error even when the operation itself finished.
                _requestInfo.Status = RequestStatus.Error;
                _requestInfo.ErrorMessage = exception.Message;
                _source.Error(string.Format("[{0}:{1}] update DB failed", _requestInfo.RequestId, _requestType), exception, TelemetryStability.ConsumerHandledFailure);
            }

            _source.InfoFormat("[{0}] Finish to process request ({1}) - the status is: {2}", _requestInfo.RequestId, _requestType, _requestInfo.Status);
            ClientCallback.Notify(_requestInfo);
        }

        protected abstract void AddRequestDetails();
        protected abstract void ExecuteOperation();

        /// <summary>
        /// Runs ExecuteOperation once and, on FileNotFoundException only, a second time inside an
        /// ImpersonatorHelper scope. Any other exception, or a second FileNotFoundException, goes
        /// up to ProcessRequest. Work done by the first attempt before it threw is not undone, and
        /// ExecuteOperation starts again from the beginning.
        /// </summary>
        private void ExecuteOperationWithRetries()
        {
            Action retryAction = () => 
                                     {
                                        ExecuteOperation();                
                                     };
            try
            {
                retryAction();
            }
            catch (FileNotFoundException e)
            {
                _source.ErrorFormat("Unable to find the file during quarantine operation - Rety to execute by impersonating the current logged-in user - Exception={0}", e.ToString());

                using (var impersonator = new ImpersonatorHelper())
                {
                    retryAction();
                }
            }
        }
    }
}
