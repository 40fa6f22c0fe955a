/*
 * Buffers records in an unbounded BlockingCollection and hands each one to a caller-supplied
 * callback on a single background task. Start builds a fresh collection, launches the consumer
 * through Run and polls for up to about five seconds until the consumer sets the shared started
 * flag. Stop completes adding and polls the same way until the consumer clears that flag and
 * disposes the collection. Enqueue and isEmpty read the same flag, so records offered before the
 * consumer is running, or after it ends, are dropped.
 */
using NGAV.Const;
using NGAV.Core.Reporting;
using NGAV.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace NGAV.FeedManager
{
    public class RecordsBlockingQueue<T>
    {
        /// <summary>
        /// Replaced on every Start, so a restart after Stop works on a new, empty collection.
        /// </summary>
        private BlockingCollection<T> _queue;
        private Action<T> _recordProcessing;
        private bool _started;
        /// <summary>
        /// Set on the first overflow and never cleared in this class, so the limit is reported only
        /// once per instance.
        /// </summary>
        private bool _queueExceededLimit;
        private static readonly Type _source = typeof(RecordsBlockingQueue<T>);

        public RecordsBlockingQueue(Action<T> recordProcessing)
        {
            _recordProcessing = recordProcessing;
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _queue = new BlockingCollection<T>();
            Run();
            WaitForEndOperation(_started, true);

            Logger.Instance.Log(LogLevel.Info, _source, "queueu started");
        }

        public void Stop()
        {
            if (!_started)
            {
                return;
            }

            _queue.CompleteAdding();

            WaitForEndOperation(_started, false);
            Logger.Instance.Log(LogLevel.Info, _source, "queueu stopped");
        }

        public void Run()
        {
            Task.Run(() =>
            {
                // The flag is set here on the worker rather than in Start, which is why Start has
                // to poll for it.
                _started = true;
                // Once adding is completed the loop stops at its next check, so records still
                // queued at that point are not passed to the callback.
                while (!_queue.IsAddingCompleted)
                {
                    try
                    {
                        // After CompleteAdding, Take on an empty collection throws
                        // InvalidOperationException, which ends the loop below.
                        T item = _queue.Take();

                        if (_started)
                        {
                            _recordProcessing(item);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Getting here means we have disposing activity
                        // InvalidOperationException is thrown from blocking collection upon disposing while waiting on Take()
                        break;
                    }
                    catch (Exception e)
                    {
                        // A failing callback is only logged, and the loop goes on to the next
                        // record.
                        Logger.Instance.Log(LogLevel.Error, _source, e.ToString());
                    }
                }
                _started = false;
                _queue.Dispose();
                Logger.Instance.Log(LogLevel.Info, _source, "queueu disposed");
            });
        }

        public void Enqueue(T rec)
        {
            try
            {
                if (!_started)
                {
                    return;
                }

                // Records beyond the limit are dropped rather than waited on, so callers never
                // block here.
                if (_queue.Count < Constants.BlockingQueueCountLimit)
                {
                    _queue.Add(rec);
                }
                else if (!_queueExceededLimit)
                {
                    _queueExceededLimit = true;
                    var errMessage = $"RecordQueue exceeded its limit of {Constants.BlockingQueueCountLimit} records";
                    ReporteringTelemetry.ReportException(_source,
                        new ArgumentOutOfRangeException(),
                        TelemetryStability.Exception,
                        errMessage);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.Error, _source, e.ToString());
            }
        }

        public bool isEmpty()
        {
            if (!_started)
            {
                return true;
            }

            return _queue.Count == 0;
        }

        private bool WaitForEndOperation(bool op, bool expectedRes)
        {
            // Sleeps one second before each of up to five checks and stops at the first check that
            // sees the expected state. It returns after about five seconds in any case, and the
            // callers ignore the result.
            int countDown = 5;

            while (countDown > 0)
            {
                countDown--;
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                if (_started == expectedRes)
                {
                    break;
                }
            }

            return _started;
        }
    }
}
