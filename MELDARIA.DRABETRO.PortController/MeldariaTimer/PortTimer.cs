/*
 * Runs numbered timers for a protocol object and reports each timeout back to it by ID. SetTimer
 * has PortTimerList create the System.Timers.Timer for an unknown ID, sets its repeat flag and
 * starts it. When a timer elapses, OnTimer maps the timer object back to its ID. It then either
 * posts ProcessTimeout to the dispatcher captured at construction or runs it on the timer's own
 * thread, as EnableDispatcher says. ProcessTimeout stops a one-shot timer before calling the
 * attached protocol's OnTimer.
 */
using System;

namespace MELDARIA.DRABETRO.PortController.MeldariaTimer
{
    using System.Timers;
    using System.Windows.Threading;

    public class PortTimer : IPortTimer
    {
        protected const int c_DefaultTimeout = 100;	/// 制御情報省略時のタイムアウト時間
        protected IPortProtocol _portProtocol;	/// 通信プロトコルのクラスへの参照
        protected PortTimerList _TimerList;		/// タイマーリスト

        protected Dispatcher _dspCallback;		/// コールバック先のdispatcher

        public bool EnableDispatcher;			/// dispatcher利用制御

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PortTimer()
        {
            _portProtocol = null;
            _TimerList = new PortTimerList();
            // This is the dispatcher of the thread that builds the object, so queued timeouts run
            // on that thread.
            _dspCallback = Dispatcher.CurrentDispatcher;
            this.EnableDispatcher = true;
        }

        /// <summary>
        /// タイマーの処理メソッド
        /// <param name="stateInfo">監視対象の内部タイマへの参照</param>
        /// </summary>
        protected void OnTimer(Object stateInfo , ElapsedEventArgs eEventArges)
        {
            var dlgProcessTimeout = new Action<int>(ProcessTimeout);
            // An unregistered timer yields -1, and that -1 is still passed to ProcessTimeout and
            // on to the protocol.
            var idTimer = _TimerList.GetTimerID((Timer)stateInfo);

            if (this.EnableDispatcher)
            {
                /* dispatcherが有効のみ使用する */
                _dspCallback.BeginInvoke(DispatcherPriority.Normal,
                                                        dlgProcessTimeout,
                                                        idTimer);
            }
            else
            {
                // With the dispatcher off, the timeout and the protocol callback run on the
                // timer's pool thread.
                this.ProcessTimeout(idTimer);
            }
        }

        /// <summary>
        /// タイマ設定処理
        /// <param name="nTimerID"> 設定対象のタイマID </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        protected bool InitTimer(int nTimerID)
        {
            bool ret = false;

            var timer = _TimerList.GetTimer(nTimerID);

            if (timer == null)
            {
                /* タイマーリストに追加 */
                ret = _TimerList.CreateTimer(nTimerID, this.OnTimer);
            }
            else
            {
                /* 生成済みの場合は見つかったことにして構わない */
                timer.Stop();
                // An already created timer is stopped and reported as success, so InitTimer
                // succeeds for both new and known IDs.
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// タイムアウト時の処理メソッド
        /// </summary>
        /// <param name="nTimerID">タイマID</param>
        protected void ProcessTimeout(int nTimerID)
        {
            // Stopping first clears the start flag, so the protocol's OnTimer can call SetTimer
            // with bRestart false for the same ID without being refused.
            if (!_TimerList.IsRepeat(nTimerID))
            {
                /* リピートOFFならタイマ終了する */
                ResetTimer(nTimerID);
            }

            if (_portProtocol != null)
            {
                /* 通信プロトコルに制御を返す */
                _portProtocol.OnTimer(nTimerID);
            }
        }

        public bool AttachProtocol(IPortProtocol portProtocol)
        {
            bool ret = false;	// return code

            if (portProtocol != null)
            {
                _portProtocol = portProtocol;
                ret = true;
            }
            return ret;
        }

        public bool SetTimer(int nTimerID, int nTimerCnt, bool bRestart, bool bRepeat)
        {
            /* パラメータチェック */
            if (nTimerCnt <= 0)
            {
                // For example, SetTimer(1, 0, false, true) runs timer 1 every 100 ms.
                nTimerCnt = c_DefaultTimeout;
            }

            /* 既にタイマが起動中 */
            bool isStart = _TimerList.IsStart(nTimerID); 
            // With bRestart false a running timer is left alone and false is returned; with true
            // it is started again with the new interval.
            if (bRestart == false)
            {
                if ( isStart )
                {
                    return false;
                }
            }

            /* 未生成の場合は生成しておく */
            if ( !_TimerList.IsValid(nTimerID) )
            {
                // A failed creation is not checked here; SetRepeat and StartTimer then find no
                // entry, and StartTimer's false is what the caller gets.
                this.InitTimer(nTimerID);
            }

            /* repeat有無を変更する */
            _TimerList.SetRepeat(nTimerID, bRepeat);

            return _TimerList.StartTimer(nTimerID, nTimerCnt);
        }

        public bool SetTimer(int nTimerID, int nTimerCnt, bool bRestart)
        {
            // This overload always makes the timer repeat.
            return SetTimer(nTimerID, nTimerCnt, bRestart, true);
        }

        /// <summary>
        /// Returns false when the ID is unknown or its timer isn't running.
        /// </summary>
        public bool ResetTimer(int nTimerID)
        {
            /* 起動中でない → 失敗 */
            if (!_TimerList.IsStart(nTimerID))
            {
                return false;
            }

            return _TimerList.StopTimer(nTimerID);
        }
    }
}
