using System.Diagnostics;

namespace WeldeVel.StaticAnalysis.Helper
{
    /// <summary>
    /// watch helper for verify the time pass in code
    /// </summary>
    internal class WatchHelper
    {
         #region Private members

        private Stopwatch _watch;
        private int _timeOut;
        private int _lastMS;

        #endregion

        #region CTor

        
        public WatchHelper( int timeOutMS)
        {
            _lastMS = 0;
            _timeOut = timeOutMS;
            _watch = new Stopwatch();
        }

        #endregion

        /// <summary>
        /// get ellapsed time 
        /// </summary>
        /// <returns></returns>
        public int GetLastSavedTime()
        {
            // Returns the time since the previous call only on the first call; later calls
            // subtract the last returned delta rather than the last absolute time.
            _lastMS = (int)_watch.ElapsedMilliseconds - _lastMS ;
            return _lastMS ;
        }

        /// <summary>
        /// return the remaining time out (original timeout - miliseconds elapsed from the start)
        /// </summary>
        /// <returns></returns>
        public int GetRemainingTime()
        {
            // Destructive: each call subtracts the total elapsed time again, so repeated calls
            // shrink the value faster than real time.
            _timeOut -= (int)_watch.ElapsedMilliseconds;
            return _timeOut;
        }

        /// <summary>
        /// return the elapsed time
        /// </summary>
        /// <returns></returns>
        public int GetTotalTime()
        {
            return  (int)_watch.ElapsedMilliseconds;
        }   

        /// <summary>
        /// start counting
        /// </summary>
        public void Start()
        {
            _watch.Start();
        }

        /// <summary>
        /// stop the counter
        /// </summary>
        public void Stop()
        {
            _watch.Stop();
        }

        /// <summary>
        /// return is timout
        /// </summary>
        /// <returns></returns>
        public bool IsTimeOut()
        {
            // Compared against _timeOut, which GetRemainingTime reduces, so calling it changes
            // this result.
            return _watch.ElapsedMilliseconds > _timeOut;
        }
    }
}
