using System;

namespace MELDARIA.DRABETRO.PortController.MeldariaTimer
{
    using System.Timers;

    /// <summary>
    /// ポートタイマリストクラス
    /// </summary>
    public class PortTimerList
    {
        /// <summary>
        /// Entries are value types, so every change is written back into the list by index.
        /// </summary>
        protected System.Collections.Generic.List<PortTimerInfo> _TimerList;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PortTimerList()
        {
            _TimerList = new System.Collections.Generic.List<PortTimerInfo>();

            // タイマリストを初期化する
            _TimerList.Clear();
        }

        /// <summary>
        /// タイマID指定にてタイマリストのインデクスを求める
        /// </summary>
        /// <param name="nTimerID"> タイマのID </param>
        /// <return> -1=エラー,0以上=有効 </return>
        protected int GetTimerIndex(int nTimerID)
        {
            // IDs are matched in list order; the first entry with the ID wins.
            int ret = -1;

            var idx = 0;
            foreach (var item in _TimerList)
            {
                if (item._TimerID == nTimerID)
                {
                    ret = idx;
                    break;
                }
                idx++;
            }
            return ret;
        }

        /// <summary>
        /// 登録済みの内部タイマを返す
        /// <param name="nIndex"> タイマのリスト番号 </param>
        /// <return> タイマへの参照 </return>
        /// </summary>
        protected System.Timers.Timer GetTimerObj(int nIndex)
        {
            System.Timers.Timer retTimer = null;

            try
            {
                retTimer = _TimerList[nIndex]._Timer;
            }
            catch (Exception)
            {
                retTimer = null;
            }

            return retTimer;
        }

        /// <summary>
        /// 登録済みのタイマIDを返す
        /// <param name="nIndex"> タイマのリスト番号 </param>
        /// <return> タイマID </return>
        /// </summary>
        protected int GetTimerID(int nIndex)
        {
            int ret = -1;

            try
            {
                ret = _TimerList[nIndex]._TimerID;
            }
            catch (Exception)
            {
                ret = -1;
            }
            return ret;
        }

        /// <summary>
        /// 登録済みのタイマ起動状態を返す
        /// <param name="nIndex"> タイマのリスト番号 </param>
        /// <return> 起動中ならTrue </return>
        /// </summary>
        protected bool GetTimerStart(int nIndex)
        {
            bool ret = false;

            try
            {
                ret = _TimerList[nIndex]._bStart;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// 登録済みのタイマ自動リピート状態を返す
        /// <param name="nIndex"> タイマのリスト番号 </param>
        /// <return> Trueならリピート有効 </return>
        /// </summary>
        protected bool GetTimerRepeat(int nIndex)
        {
            bool ret = false;

            try
            {
                ret = _TimerList[nIndex]._bRepeat;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// タイマ情報クラスをタイマーリストに追加する
        /// <param name="timerInfo"> タイマ情報クラス </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        protected bool AddTimer(PortTimerInfo timerInfo)
        {
            _TimerList.Add(timerInfo);
            return true;
        }

        /// <summary>
        /// タイマーの状態を初期化する
        /// <param name="timerInfo"> 解放するタイマへの参照 </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        protected bool ClearTimer(PortTimerInfo timerInfo)
        {
            bool ret = false;	/* return code */
            try
            {
                // Timers are stopped only if the stored flag says they are running.
                if (timerInfo._Timer != null)
                {
                    /* タイマが起動中なら停止する */
                    if (timerInfo._bStart)
                    {
                        timerInfo._Timer.Stop();
                    }
                    /* タイマを破棄する */
                    timerInfo._Timer.Dispose();
                }
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// タイマーリスト情報を更新する
        /// <param name="nIndex"> 更新先の検索インデクス </param>
        /// <param name="timerInfo"> タイマへの参照 </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        protected bool UpdateTimer(int nIndex, PortTimerInfo timerInfo)
        {
            bool ret = false;	/* return code */
            try
            {
                // Same timer means only flags changed; a different timer makes the old one get
                // disposed before replacement.
                if ( _TimerList[nIndex]._Timer != timerInfo._Timer)
                {
                    /* タイマの解放処理 */
                    this.ClearTimer(_TimerList[nIndex]);
                }

                /// タイマ情報を更新
                _TimerList[nIndex] = timerInfo;
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// タイマーリスト情報を解放する
        /// <param name="timerInfo"> 検索するタイマへの参照 </param>
        /// <return> Falseは失敗, Trueは成功 </return>
        /// </summary>
        protected bool DeleteTimer(PortTimerInfo timerInfo)
        {
            /* return code */
            bool ret = false;

            try
            {
                this.ClearTimer(timerInfo);
                // Remove compares struct values, so it succeeds only if the flags still match the
                // stored entry.
                ret = _TimerList.Remove(timerInfo);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// タイマーリスト情報を解放する
        /// <param name="nTimerID"> 検索するタイマのID </param>
        /// <return> Falseは失敗, Trueは成功 </return>
        /// </summary>
        protected bool DeleteTimer(int nTimerID)
        {
            bool ret = false;
            int nIndex = GetTimerIndex(nTimerID);

            if (nIndex >= 0)
            {
                var timerInfo = _TimerList[nIndex];
                ret = DeleteTimer(timerInfo);
            }

            return ret;
        }

        /// <summary>
        /// 起動状態を返す
        /// <param name="nTimerID"> 検索するタイマのID </param>
        /// <return> Falseは停止中, Trueが起動中 </return>
        /// </summary>
        public bool IsStart(int nTimerID)
        {
            bool ret = false;

            int nIndex = GetTimerIndex(nTimerID);

            if (nIndex >= 0)
            {
                ret = GetTimerStart(nIndex);
            }
            return ret;
        }

        /// <summary>
        /// 登録状態を返す
        /// <param name="nTimerID"> 検索するタイマのID </param>
        /// <return> Falseは未登録, Trueが登録済み </return>
        /// </summary>
        public bool IsValid(int nTimerID)
        {
            bool ret = false;

            if (GetTimerIndex(nTimerID) >= 0)
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// リピート状態を返す
        /// <param name="nTimerID"> 検索するタイマのID </param>
        /// <returns> Falseはリピート無効, Trueはリピート有効 </returns>
        /// </summary>
        public bool IsRepeat(int nTimerID)
        {
            bool ret = false;

            int nIndex = GetTimerIndex(nTimerID);

            if (nIndex >= 0)
            {
                ret = GetTimerRepeat(nIndex);
            }

            return ret;
        }

        /// <summary>
        /// タイマを生成する
        /// <param name="nTimerID"> 生成するタイマのID </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        public bool CreateTimer(int nTimerID, Action<Object,ElapsedEventArgs> OnTimer)
        {
            bool ret = false;	// return code
            int nIndex = GetTimerIndex(nTimerID);

            // An ID already present is not recreated, and the new handler is not attached.
            if (nIndex >= 0)
            {
                /* 登録済み */
                if (_TimerList[nIndex]._Timer != null)
                {
                    ret = true;
                }
            }
            else
            {
                /* 構造体の初期化 */
                var wsTimerInfo = new PortTimerInfo();
                {
                    wsTimerInfo._TimerID = nTimerID;
                    // AutoReset follows the repeat flag, set by SetRepeat before each start.
                    wsTimerInfo._Timer = new System.Timers.Timer();

                    /* 処理起動デレゲートを指定する */
                    wsTimerInfo._Timer.Elapsed += new ElapsedEventHandler(OnTimer);
                }

                /* タイマの登録 */
                ret = AddTimer(wsTimerInfo);
            }

            return ret;
        }

        /// <summary>
        /// タイマID取得 
        /// </summary>
        /// <param name="timer">検索するタイマ</param>
        /// <return>タイマID(見つからない場合は-1)</return>
        public int GetTimerID( System.Timers.Timer timer)
        {
            var ret = -1;
            // Indexed, not enumerated: this runs on a pool thread while the owner may write
            // entries back.
            for (var i = 0; i < _TimerList.Count; i++)
            {
                var item = _TimerList[i];
                // Compares by reference; a timer that was not in the list gives -1.
                if (item._Timer.Equals(timer))
                {
                    ret = item._TimerID;
                    break;
                }
            }
            return ret;
        }

        public int GetTimerID( PortTimerInfo timer)
        {
            var ret = -1;
            foreach (var item in this._TimerList)
            {
                if (item._TimerID == timer._TimerID)
                {
                    ret = item._TimerID;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// 登録済みのタイマを返す
        /// <param name="nTimerID"> 取得するタイマのID </param>
        /// <return> タイマへの参照 </return>
        /// </summary>
        public System.Timers.Timer GetTimer(int nTimerID)
        {
            System.Timers.Timer ret = null;	// return structure
            int nIndex = GetTimerIndex(nTimerID);

            if (nIndex >= 0)
            {
                /* 登録済み */
                ret = GetTimerObj(nIndex);
            }

            return ret;
        }

        /// <summary>
        /// タイマのリピート状態を設定する
        /// <param name="nTimerID"> 起動するタイマのID </param>
        /// <param name="bRepeat"> Trueはリピート有効, Falseはリピート無効 </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        public bool SetRepeat(int nTimerID, bool bRepeat)
        {
            bool ret = false;	// return code
            int nIndex = GetTimerIndex(nTimerID);

            if (nIndex >= 0)
            {
                /* 登録済み */
                PortTimerInfo wsPortTimerInfo = _TimerList[nIndex];
                // A copy of the struct is changed, so it must be written back with UpdateTimer.
                wsPortTimerInfo._bRepeat = bRepeat;
                // A one-shot timer stops by itself, so a busy thread never gets a second timeout.
                wsPortTimerInfo._Timer.AutoReset = bRepeat;
                UpdateTimer(nIndex, wsPortTimerInfo);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// タイマを起動する
        /// <param name="nTimerID"> 起動するタイマのID </param>
        /// <param name="nTimerCnt"> 監視時間(ms) </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        public bool StartTimer(int nTimerID, int nTimerCnt)
        {
            bool ret = false;	// return code
            int nIndex = GetTimerIndex(nTimerID);

            if (nIndex >= 0)
            {
                /* 登録済み */
                var wsTimerInfo = _TimerList[nIndex];
                var wsTimer = wsTimerInfo._Timer;

                /* タイマを起動 */
                wsTimer.Interval = nTimerCnt;
                wsTimer.Start();
                // The flag is set after Start, so a very short interval can fire before the flag
                // is written back.
                wsTimerInfo._bStart = true;
                UpdateTimer(nIndex, wsTimerInfo);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// タイマを停止する
        /// <param name="nTimerID"> 停止するタイマのID </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        public bool StopTimer( int nTimerID)
        {
            bool ret = false;	// return code
            int nIndex = GetTimerIndex( nTimerID);

            if (nIndex >= 0)
            {
                /* 登録済み */
                PortTimerInfo wsTimerInfo = this._TimerList[nIndex];

                /* タイマを停止 */
                wsTimerInfo._Timer.Stop();
                wsTimerInfo._bStart = false;
                UpdateTimer(nIndex, wsTimerInfo);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// すべてのタイマを停止する
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        public bool StopAllTimer()
        {
            bool ret = false;	// return code

            /* すべてのタイマを停止する */
            for (var i = 0; i < this._TimerList.Count; i++)
            {
                /* タイマを停止 */
                PortTimerInfo wsTimerInfo = this._TimerList[i];
                wsTimerInfo._Timer.Stop();
                wsTimerInfo._bStart = false;
                UpdateTimer(i, wsTimerInfo);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// タイマを削除する
        /// <param name="nTimerID"> 削除するタイマのID </param>
        /// <return> false=失敗,true=成功 </return>
        /// </summary>
        public bool RemoveTimer(int nTimerID)
        {
            return DeleteTimer(nTimerID);
        }


        /// <summary>
        /// A struct, so reading an entry gives a copy and changes need UpdateTimer to take effect.
        /// </summary>
        public struct PortTimerInfo
        {
            public System.Timers.Timer _Timer;
            public int _TimerID;
            public bool _bStart;
            public bool _bRepeat;
        }
    }
}
