using System;
using System.Threading;

namespace DradeTia
{
	/// <summary>
	/// Signature for work that runs on a schedule; takes no arguments and returns nothing.
	/// </summary>
	public delegate void PeriodicTaskHandler();

	/// <summary>
	/// Runs a handler every Interval milliseconds, the first time one Interval after creation.
	/// The next run is scheduled only when the handler has returned, so runs never overlap.
	/// </summary>
	public class PeriodicTask
	{
		private readonly string _name;
		private readonly PeriodicTaskHandler _handler;
		private readonly object _lock = new object();
		private Timer _timer;
		private double _interval;

		public PeriodicTask(string name, PeriodicTaskHandler handler, double intervalMs)
		{
			_name = name;
			_handler = handler;
			_interval = intervalMs;
			_timer = new Timer(Run, null, (long)intervalMs, Timeout.Infinite);
		}

		/// <summary>
		/// The time between runs; a new value takes effect from the next scheduling.
		/// </summary>
		public double Interval
		{
			get { lock (_lock) return _interval; }
			set { lock (_lock) _interval = value; }
		}

		public void Stop()
		{
			lock (_lock)
			{
				_timer?.Dispose();
				_timer = null;
			}
		}

		private void Run(object state)
		{
			try
			{
				_handler();
			}
			catch (Exception e)
			{
				Logger.Error(string.Format("Periodic task {0} failed", _name), e);
			}
			lock (_lock)
			{
				_timer?.Change((long)_interval, Timeout.Infinite);
			}
		}
	}
}
