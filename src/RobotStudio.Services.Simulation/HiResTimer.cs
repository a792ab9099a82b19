/*
 * Raises a Tick event at a fixed millisecond interval using the Windows multimedia timer (winmm),
 * for finer timing than ordinary timers. Start raises the system timer resolution and registers a
 * periodic callback, and Stop undoes both in reverse order. The callback runs on a winmm thread
 * and only posts RaiseTick to a SynchronizationContext, so Tick handlers run wherever that context
 * dispatches. Interval can only be changed while the timer is stopped.
 */
using ABB.Robotics.RobotStudio.Diagnostics;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace RobotStudio.Services.Simulation
{
	class HiResTimer
	{
		public event System.EventHandler Tick;

		/// <summary>
		/// Resolution is a tenth of the interval, raised to the device minimum; e.g. 50 gives 5,
		/// while 5 gives 0, which becomes wPeriodMin.
		/// </summary>
		public int Interval
		{
			get { return _interval; }
			set
			{
				if (_timerId!=0) throw new System.InvalidOperationException();
				_interval = value;
				_resolution = (int) (value*0.1);
				if (_resolution<_timeCaps.wPeriodMin) _resolution = (int) _timeCaps.wPeriodMin;
			}
		}

		public void Start()
		{
			if (_timerId!=0) return;
			// Storing the delegate in _handler keeps it referenced while native code calls it.
			timeBeginPeriod(_resolution);
			int userCtx = 0;
			_handler = TimerProc;
			_timerId = timeSetEvent(_interval, _resolution, _handler, ref userCtx, 1);
		}

		public void Stop()
		{
			if (_timerId==0) return;
			// Kills the event before ending the period, the reverse of Start.
			timeKillEvent(_timerId);
			_timerId = 0;
			timeEndPeriod(_resolution);
		}

		public void Reset()
		{
			if (Enabled) throw new System.InvalidOperationException();
		}

		public bool Enabled { get { return _timerId!=0; } }

		/// <summary>
		/// Queues one Tick through the same context without waiting for the timer.
		/// </summary>
		public void PostTick()
		{
			_syncCtx.Post(_callback,null);
		}

		#region Private

		static HiResTimer()
		{
			timeGetDevCaps(ref _timeCaps,8);
		}

		/// <summary>
		/// The context is static, so the first instance built on a thread with a current context
		/// sets it for every later instance.
		/// </summary>
		public HiResTimer()
		{
			if (_syncCtx==null)
				_syncCtx = SynchronizationContext.Current;
			_callback = RaiseTick;
		}

		void TimerProc(int id, int msg, ref int userCtx, int rsv1, int rsv2)
		{
			_syncCtx.Post(_callback, null);
		}

		void RaiseTick(object state)
		{
			// Handler exceptions are logged rather than thrown, so they never escape a posted
			// callback.
			try
			{
				if (Tick!=null)
					Tick(this, System.EventArgs.Empty);
			}
			catch (System.Exception ex)
			{
				ApplicationLogger.LogException(ex);
			}
		}

		[DllImport("winmm.dll")]
		static extern uint timeGetDevCaps(ref TimeCaps timeCaps, int sizeTimeCaps);

		[DllImport("winmm.dll")]
		public static extern uint timeBeginPeriod(int milliseconds);

		[DllImport("winmm.dll")]
		public static extern uint timeEndPeriod(int milliseconds);

		[DllImport("winmm.dll")]
		static extern uint timeSetEvent(int msDelay, int msResolution, TimerEventHandler handler, ref int userCtx, int eventType);

		[DllImport("winmm.dll")]
		static extern uint timeKillEvent(uint timerEventId);

		static TimeCaps _timeCaps;
		static SynchronizationContext _syncCtx;

		int _resolution;
		int _interval;
		uint _timerId;

		TimerEventHandler _handler;
		SendOrPostCallback _callback;

		#endregion
	}
}
