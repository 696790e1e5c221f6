/*
 * Keeps a set of numbered timers and reports each expiry, with the timer's ID, through the
 * ProcessOnTimer callback on the thread that created the object. SetTimer creates a timer on first
 * use, applies the repeat flag and starts it. On expiry, OnTimer passes the ID to the captured
 * dispatcher. There, ProcessTimeout stops a one-shot timer before calling the callback, or stops
 * the timer when no callback is set.
 */
using System;
using System.Windows;
using System.Timers;
using System.Windows.Threading;
using MELDARIA.DRABETRO.PortController.MeldariaTimer;

namespace SendMessageTool.Event
{
    public class EventTimer
    {
        #region propaty
        // const
        protected const int c_DefaultTimeout = 100;

        // member
        protected PortTimerList _TimerList;
        protected Dispatcher _dspCallback;

        public Action<int> ProcessOnTimer;

        #endregion // propaty

        #region Methods
        public EventTimer()
        {
            _TimerList = new PortTimerList();

            ProcessOnTimer = null;
            // Captures the dispatcher of the constructing thread, so the object has to be created
            // on the UI thread for callbacks to run there.
            _dspCallback = Dispatcher.CurrentDispatcher;
        }

        protected void OnTimer(Object stateInfo, ElapsedEventArgs eEventArges)
        {
            Action<int> timerProcess = new Action<int>(ProcessTimeout);
            int nTimeoutID = _TimerList.GetTimerID((Timer)stateInfo);
            // The timer's Elapsed event fires on a thread-pool thread, so BeginInvoke queues
            // ProcessTimeout asynchronously onto the captured dispatcher.
            _dspCallback.BeginInvoke(DispatcherPriority.Normal, timerProcess, nTimeoutID);
        }

        protected bool InitTimer(int nTimerID)
        {
            bool isResult = false;

            Timer timeout = _TimerList.GetTimer(nTimerID);
            if (timeout == null)
            {
                isResult = _TimerList.CreateTimer(nTimerID, OnTimer);
            }
            else
            {
                // An existing timer is stopped and reused rather than created again.
                timeout.Stop();
                isResult = true;
            }

            return isResult;
        }

        protected void ProcessTimeout(int nTimerID)
        {
            if (ProcessOnTimer != null)
            {
                if (!_TimerList.IsRepeat(nTimerID))
                {
                    ResetTimer(nTimerID);
                }
                ProcessOnTimer(nTimerID);
            }
            else
            {
                ResetTimer(nTimerID);
            }
        }
        #endregion Methods

        #region PulicMethods
        public bool SetTimer(int nTimerID, int nTimerCnt, bool bRestart, bool bRepeat)
        {
            // A count of 0 or less becomes 100.
            if (nTimerCnt <= 0)
            {
                nTimerCnt = c_DefaultTimeout;
            }

            bool isStarted = _TimerList.IsStart(nTimerID);
            // Startしているときにリスタートさせないならそのまま抜ける
            if (!bRestart)
            {
                if (isStarted)
                {
                    return false;
                }
            }

            // タイマーの有効チェック
            if (!_TimerList.IsValid(nTimerID))
            {
                // The result of InitTimer is not checked; the result of StartTimer decides the
                // return value.
                this.InitTimer(nTimerID);
            }

            // リピート設定
            _TimerList.SetRepeat(nTimerID, bRepeat);

            return _TimerList.StartTimer(nTimerID, nTimerCnt);
        }

        /// <summary>
        /// This overload repeats by default. The two-argument overload below restarts a running
        /// timer but fires only once.
        /// </summary>
        public bool SetTimer(int nTimerID, int nTimerCnt, bool bRestart)
        {
            return SetTimer(nTimerID, nTimerCnt, bRestart, true);
        }
        public bool SetTimer(int nTimerID, int nTimerCnt)
        {
            return SetTimer(nTimerID, nTimerCnt, true, false);
        }
        public bool ResetTimer(int nTimerID)
        {
            if (!_TimerList.IsStart(nTimerID))
            {
                return false;
            }

            return _TimerList.StopTimer(nTimerID);
        }

        public bool ResetAllTimer()
        {
            return _TimerList.StopAllTimer();
        }
        #endregion // PublicMethods
    }
}
