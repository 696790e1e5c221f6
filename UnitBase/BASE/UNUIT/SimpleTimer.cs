using System;

using System.Timers;
using System.Windows.Threading;

namespace BASE.UNUIT
{
	/// <summary>
	/// SimpleTimer class
	/// </summary>
	internal class SimpleTimer
	{
		/// <summary>
		/// EventTimeout handler
		/// </summary>
		/// <param name="idTimer">timer id</param>
		public delegate void OnTimerHandler( int idTimer );

		/// <summary>
		/// Used when SetTimer gets an interval of 0 or less.
		/// </summary>
		protected const int c_DefaultTimeout = 100;         //default timeout(ms)


		protected int _idTimer;                             //Timer ID
		protected System.Timers.Timer _Timer;               //Timer

		protected Dispatcher _dspCallback;                  //callback Dispatcher

		/// <summary>
		/// true=attach dispatcher and invoke callback function when detect timeout
		/// </summary>
		public bool EnableDispatcher;

		///<value>EventOnTimeout</value>
		public event OnTimerHandler EventOnTimeout;

		/// <summary>
		/// SimpleTimer constructor
		/// </summary>
		public SimpleTimer()
		{
			_idTimer = -1;
			_Timer = null;
			EventOnTimeout = null;
			// Captures the constructing thread's dispatcher, so timeouts run on that thread unless
			// AttachDispatcher is called.
			_dspCallback = Dispatcher.CurrentDispatcher;
			EnableDispatcher = true;
		}

		/// <summary>
		/// Occurs when timer timeout
		/// </summary>
		/// <param name="stateInfo">not use</param>
		/// <param name="eEventArges">not use</param>
		protected void OnTimer( Object stateInfo, ElapsedEventArgs eEventArges )
		{
			// A tick of a timer that was reset or replaced before the tick is handled is dropped.
			Action<int> cb = new Action<int>( idTimer => { if ( stateInfo == _Timer ) ProcessTimeout( idTimer ); } );
			if ( EnableDispatcher )
			{
				// Elapsed fires on a pool thread. Posting it to the dispatcher keeps timeout
				// handling on the owner's thread. The id passed is the one current when the timer
				// fired.
				_dspCallback.BeginInvoke( DispatcherPriority.Normal, cb, _idTimer );
			}
			else
			{
				cb( _idTimer );
			}
		}

		/// <summary>
		/// init timer
		/// </summary>
		/// <param name="nTimerID">init timer id</param>
		/// <returns>true</returns>
		protected bool InitTimer( int nTimerID )
		{
			// A new timer replaces the old one. The old timer is stopped, and a tick of it already
			// in flight is dropped by OnTimer.
			if ( _Timer != null )
			{
				_Timer.Stop();
				_Timer = null;
			}

			_idTimer = nTimerID;
			_Timer = new System.Timers.Timer();
			// One tick a timer: ProcessTimeout ends it on the first timeout.
			_Timer.AutoReset = false;
			_Timer.Elapsed += new ElapsedEventHandler( OnTimer );

			return true;
		}

		/// <summary>
		/// start timer
		/// </summary>
		/// <param name="nTimerCnt">start counter</param>
		/// <returns>true=timer was started</returns>
		protected bool StartTimer( int nTimerCnt )
		{
			//check to call
			if ( _Timer == null )
			{
				return false;
			}

			//start timer
			_Timer.Interval = nTimerCnt;
			_Timer.Start();
			return true;
		}

		/// <summary>
		/// stop timer
		/// </summary>
		/// <returns>stoped timer id</returns>
		protected int StopTimer()
		{
			// Returns -1 when there is no timer or it is not running, so a timer that already
			// fired reports -1.
			int nStoppedID = -1;
			if ( _Timer == null )
			{
				return nStoppedID;
			}

			//stop timer
			if ( _Timer.Enabled == true )
			{
				//stop timer
				_Timer.Stop();

				//set timer id
				nStoppedID = _idTimer;
			}
			// Dropped, so a tick already posted for it does not raise the timeout.
			_Timer = null;

			return nStoppedID;
		}

		/// <summary>
		/// treat timeout
		/// </summary>
		/// <param name="nTimerID">timeout id</param>
		protected void ProcessTimeout( int nTimerID )
		{
			//Stop counting
			if ( _Timer != null )
			{
				// Acts as a one-shot: the timer is disposed on the first timeout.
				_Timer.Stop();
				_Timer.Dispose();
				_Timer = null;
			}

			//tell the timeout
			if ( EventOnTimeout != null )
			{
				EventOnTimeout( nTimerID );
			}
		}

		/// <summary>
		/// set asynchronous dispatcher
		/// </summary>
		/// <param name="dspCallback">attach dispatcher when timeout</param>
		/// <returns>true=attached</returns>
		public bool AttachDispatcher( Dispatcher dspCallback )
		{
			bool result = false;
			try
			{
				if ( dspCallback != null )
				{
					_dspCallback = dspCallback;
					result = true;
				}
			}
			catch ( Exception )
			{
			}

			return result;
		}

		/// <summary>
		/// set timer
		/// </summary>
		/// <param name="nTimerID">timer id</param>
		/// <param name="nTimerCnt">timer counter</param>
		/// <returns>true=timer is stared</returns>
		public bool SetTimer( int nTimerID, int nTimerCnt )
		{
			bool result = false;

			try
			{
				if ( nTimerCnt <= 0 )
				{
					nTimerCnt = c_DefaultTimeout;
				}

				if ( InitTimer( nTimerID ) )
				{
					result = StartTimer( nTimerCnt );
				}
			}
			catch ( Exception )
			{
			}

			return result;
		}

		/// <summary>
		/// reset timer(stop timer)
		/// </summary>
		/// <returns>canceled timer id</returns>
		public int ResetTimer()
		{
			return StopTimer();
		}
	}
}
