/*
 * Holds the shared base of the port layer. A driver base stores handlers and forwards driver
 * events to them. A status table packs serial line flags into bit masks. A protocol base sits
 * between received bytes and the message, send and status handlers. Derived drivers override the
 * open, close, send and configuration methods and report events through the protected Process
 * methods. Derived protocols override ProcessReceiveData, ProcessPortStatusChange and
 * ProcessTimeout, which the public OnReceive, OnPortStatusChange and OnTimer call while turning
 * exceptions into false. A handler that is not attached makes the matching Process call do
 * nothing.
 */
using System;
using System.Windows.Threading;
using System.Windows;
using System.Net;
using MELDARIA.DRABETRO.PortController.SciPort;
using MELDARIA.DRABETRO.PortController.SockPort;

namespace MELDARIA.DRABETRO.PortController
{
    /// <summary>
    /// PortController用Driver共通部モジュール
    /// </summary>
    public class PortDriver : IPortDriver
    {
        /// <summary>
        /// Starts false, and nothing in this class changes it, so any other value comes from a
        /// derived driver.
        /// </summary>
        protected bool _IsOpen;
        /// <summary>
        /// The dispatcher of the thread that constructed the driver, captured once in the
        /// constructor.
        /// </summary>
        protected Dispatcher _dspCallback;
        /// <summary>
        /// Handlers stored by the Attach methods. Each stays null until attached, and the Process
        /// methods skip a null handler.
        /// </summary>
        protected Action<IPortDriver, byte[]> _ProcessReceive;
        protected Action<IPortDriver, int> _ProcessChangeStatus;

        protected Action<IPortDriver, int> _ProcessServerAccept;
        /// <summary>
        /// Unlike the other handlers, this one is not set in the constructor, so it starts at the
        /// field default of null.
        /// </summary>
        protected Func<TCPAsyncClient, int> _FuncGetNewClientID;

        //! 外部公開プロパティ・インターフェース
        public bool isOpen
        {
            // Same value as IsOpen(); both read _IsOpen.
            get { return _IsOpen; }
        }


        /// <summary>
        /// 受信バッファサイズ
        /// </summary>
        public int ReceiveBufferSize;

        #region Constractor

        public PortDriver()
        {
            _IsOpen = false;
            _ProcessReceive = null;
            _ProcessChangeStatus = null;
            _ProcessServerAccept = null;
            // Dispatcher.CurrentDispatcher returns the calling thread's dispatcher and creates one
            // if that thread has none, so this ties the driver to the thread that builds it.
            _dspCallback = Dispatcher.CurrentDispatcher;
            // Stays -1 until SetReceiveBufferSize stores a value.
            ReceiveBufferSize = -1;
        }

        #endregion

        //! Portからのイベントプロセスハンドラ
        //
        /// <summary>
        /// データ受信プロセス
        /// </summary>
        /// <param name="tRcvData"></param>
        protected void ProcessReceive(byte[] tRcvData)
        {
            // Any exception thrown by the attached handler is swallowed here, so it never reaches
            // the derived driver that reported the data.
            try
            {  
                if (_ProcessReceive!=null)
                {
                    // 受信データ処理発行
                    _ProcessReceive(this, tRcvData);
                }
            }
            catch (Exception)
            {
                // 何もしない
            }
        }

        /// <summary>
        /// Port状態検知プロセス
        /// </summary>
        /// <param name="nStatus"></param>
        protected void ProcessChangeStatus(int nStatus)
        {
            // Handler exceptions are swallowed here as well, and nStatus is passed on unchanged.
            try
            {
                if (_ProcessChangeStatus != null)
                {
                    // 受信データ処理発行
                    _ProcessChangeStatus(this, nStatus);
                }
            }
            catch (Exception)
            {
                // 何もしない
            }
        }

        /// <summary>
        /// Accept検知プロセス
        /// </summary>
        /// <param name="clientDriver"> 同一スレッドで動く別Driverオブジェクトの参照 </param>
        /// <param name="idClient"></param>
        protected void ProcessServerAccept(PortDriver clientDriver, int idClient)
        {
            try
            {
                // The sender handed to the handler is clientDriver, not this driver, so the
                // handler sees the accepted client's driver together with its ID.
                if (_ProcessServerAccept != null)
                {
                    //! 受信データ処理発行
                    _ProcessServerAccept(clientDriver, idClient);
                }
            }
            catch (Exception)
            {
                // 何もしない
            }
        }

        //! 仮想メソッド
        //
        /// <summary>
        /// Port Open処理
        /// </summary>
        /// <returns>false:失敗</returns>
        public virtual bool OpenPort()
        {
            // The base versions only throw, so a concrete driver has to override every operation
            // it supports; calling one that is not overridden raises NotImplementedException.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Port Close処理
        /// </summary>
        /// <returns>false:失敗</returns>
        public virtual bool ClosePort()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// データ送信処理
        /// </summary>
        /// <returns>false:失敗</returns>
        public virtual bool SendData(byte bData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// メッセージ(配列)送信処理
        /// </summary>
        /// <returns>false:失敗</returns>
        public virtual bool SendMessage(byte[] tMessage)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 制御処理
        /// </summary>
        /// <returns>false:失敗</returns>
        public virtual bool SetControl(int nEventCode, int bStatus)
        {
            throw new NotImplementedException();
        }

        //! 外部公開メソッド
        //
        /// <summary>
        /// イベント処理ハンドラ登録
        /// </summary>
        /// <param name="dlgProcessReceive"></param>
        /// <returns></returns>
        public bool AttachProcessReceive(Action<IPortDriver, byte[]> dlgProcessReceive)
        {
            // Replaces any handler attached earlier. Passing null detaches it, because
            // ProcessReceive checks for null before invoking.
            bool bResult = false;
            try
            {
                _ProcessReceive = dlgProcessReceive;
                bResult = true;
            }
            catch (Exception)
            {
                //なにもしない
            }
            finally
            {
                if (bResult == false)
                {
                    _ProcessReceive = null;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Same replace-or-detach rule as AttachProcessReceive, here for status changes.
        /// </summary>
        public bool AttachProcessChangeStatus(Action<IPortDriver, int> dlgProcessChangeStatus)
        {
            bool bResult = false;
            try
            {
                _ProcessChangeStatus = dlgProcessChangeStatus;
                bResult = true;
            }
            catch (Exception)
            {
                //なにもしない
            }
            finally
            {
                if (bResult == false)
                {
                    _ProcessChangeStatus = null;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Same rule; ProcessServerAccept later calls the stored handler with the client driver as
        /// sender.
        /// </summary>
        public bool AttachProcessServerAccept(Action<IPortDriver, int> dlgProcessServerAccept)
        {
            bool bResult = false;
            try
            {
                _ProcessServerAccept = dlgProcessServerAccept;
                bResult = true;
            }
            catch (Exception)
            {
                //なにもしない
            }
            finally
            {
                if (bResult == false)
                {
                    _ProcessServerAccept = null;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Stores the client-ID function; passing null clears it.
        /// </summary>
        public bool AttachGetNewClientID(Func<TCPAsyncClient, int> funcGetNewClientID)
        {
            bool bResult = false;
            try
            {
                _FuncGetNewClientID = funcGetNewClientID;
                bResult = true;
            }
            catch (Exception)
            {
                //なにもしない
            }
            finally
            {
                if (bResult == false)
                {
                    _FuncGetNewClientID = null;
                }
            }
            return bResult;
        }


        //! (public) リソース操作メソッド
        //
        /// <summary>
        /// ドライバのポートOpen状態確認処理
        /// </summary>
        /// <returns>true If Port is Open</returns>
        public bool IsOpen()
        {
            return _IsOpen;
        }

        /// <summary>
        /// ドライバがサーバモードか否か
        /// </summary>
        /// <returns></returns>
        public virtual bool IsServer()
        {
            // Returns false unless a derived driver overrides it.
            return false;
        }

        /// <summary>
        /// ドライバがクライアントを所有しているか判定
        /// </summary>
        /// <param name="pClient"></param>
        /// <returns></returns>
        public virtual bool IsOwnClient(TCPAsyncClient pClient)
        {
            // The base driver owns no client, so this returns false for any argument, null
            // included.
            return false;
        }

        /// <summary>
        /// PortConfig定義領域参照インスタンスの操作メソッド
        /// </summary>
        /// <param name="portConfig"></param>
        /// <returns></returns>
        public virtual bool SetPortConfig(PortConfig portConfig)
        {
            // Throws unless overridden, like the other configuration changes below.
            // SocketPortBuilder treats a false result from an override as a failed build.
            throw new NotImplementedException();
        }

        public virtual bool ChangePortNumber(int portNumber)
        {
            throw new NotImplementedException();
        }

        public virtual bool ChangeEndPoint(IPEndPoint endPoint)
        {
            throw new NotImplementedException();
        }

        public virtual bool ChangePortName(string portName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 受信バッファサイズ
        /// </summary>
        /// <param name="rcvBufferSize"></param>
        /// <returns></returns>
        public virtual void SetReceiveBufferSize(int rcvBufferSize)
        {
            // Only records the size, and this class never reads it itself, so it has an effect
            // only where a derived driver reads ReceiveBufferSize.
            ReceiveBufferSize = rcvBufferSize;
        }
    }

    /// <summary>
    /// The flag bits start at 0x100, so they never overlap the state values 0 to 3.
    /// </summary>
    public class PortStatusCode
    {
        #region プロトコル共通制御用定義エリア
        #region VirtualPort現在状態コード定義
        public const int c_PortStatus_Close = 0;
        public const int c_PortStatus_Wait = 1;
        public const int c_PortStatus_Connect = 2;
        public const int c_PortStatus_Received = 3;
        public const int c_PortStatus_SciBreakBit = 0x00000100;
        public const int c_PortStatus_SciCDHoldBit = 0x00000200;
        public const int c_PortStatus_SciCtsHoldBit = 0x00000400;
        public const int c_PortStatus_SciDsrHoldBit = 0x00000800;
        public const int c_PortStatus_SciDtrCtrlBit = 0x00001000;
        public const int c_PortStatus_SciRtsCtrlBit = 0x00002000;
        #endregion
        #endregion
        /// <summary>
        /// Set to Close in the constructor; nothing else in this class reads or changes it.
        /// </summary>
        protected int _nStatus;
        public PortStatusCode()
        {
            _nStatus = c_PortStatus_Close;
        }

        /// <summary>
        /// PortSciStatusテーブル→ProtocolPortStatusへのコード変換
        /// </summary>
        /// <param name="portSciStatus"></param>
        /// <returns></returns>
        public static int GetPortStatusCode(SciPortCtrlStatus portSciStatus)
        {
            // Builds the mask by OR-ing one bit for each true flag. For example, BreakState and
            // RtsEnable true with the rest false give 0x0100 | 0x2000 = 0x2100, and all flags
            // false give 0. The port state values are not part of the result.
            int nPortSciStatus = 0;

            if (portSciStatus.BreakState)
            {
                nPortSciStatus |= c_PortStatus_SciBreakBit;
            }
            if (portSciStatus.CDHolding)
            {
                nPortSciStatus |= c_PortStatus_SciCDHoldBit;
            }
            if (portSciStatus.CtsHolding)
            {
                nPortSciStatus |= c_PortStatus_SciCtsHoldBit;
            }
            if (portSciStatus.DsrHolding)
            {
                nPortSciStatus |= c_PortStatus_SciDsrHoldBit;
            }
            if (portSciStatus.DtrEnable)
            {
                nPortSciStatus |= c_PortStatus_SciDtrCtrlBit;
            }
            if (portSciStatus.RtsEnable)
            {
                nPortSciStatus |= c_PortStatus_SciRtsCtrlBit;
            }
            return nPortSciStatus;
        }
    }

    /// <summary>
    /// PortController Protocol用共通部モジュール
    /// </summary>
    public class PortProtocol : IPortProtocol
    {
        #region 制御コード定義テーブル
        /// <summary>
        /// Standard ASCII control-character values, available to derived protocols and callers as
        /// constants.
        /// </summary>
        public const byte c_ASCII_SOH = 0x01;
        public const byte c_ASCII_STX = 0x02;
        public const byte c_ASCII_ETX = 0x03;
        public const byte c_ASCII_EOT = 0x04;
        public const byte c_ASCII_ENQ = 0x05;
        public const byte c_ASCII_DLE = 0x10;
        public const byte c_ASCII_ACK = 0x06;
        public const byte c_ASCII_NAK = 0x15;
        public const byte c_ASCII_CR = 0x0D;
        public const byte c_ASCII_LF = 0x0A;
        public const byte c_ASCII_BS = 0x08;
        public const byte c_ASCII_ESC = 0x1B;
        public const byte c_ASCII_SPC = 0x20;
        #endregion

        /// <summary>
        /// Portタイマークラスインスタンス
        /// </summary>
        private MeldariaTimer.PortTimer _PortTimer;


        #region Private Field
        //! Portイベント処理部通知用デリゲートメソッド引渡し用
        //
        private int _ProtocolChangeStatus;
        /// <summary>
        /// Handlers stored by the Attach methods: outgoing data, a finished message, a message with
        /// a command ID, and a status change. Each is skipped while it is null.
        /// </summary>
        private Action<IPortProtocol, byte[]> _ProcessSendAnswer;
        private Action<IPortProtocol, byte[]> _ProcessReceiveMessage;
        private Action<IPortProtocol, int, byte[]> _ProcessReceiveCmdMessage;
        private Action<IPortProtocol, int> _ProcessChangeStatus;
        #endregion

        #region Constractor
        /// <summary>
        /// The timer is created and given this protocol before any SetTimer call can reach it. The
        /// remembered status starts at Close, so a first ProcessChangeStatus(Close) counts as no
        /// change.
        /// </summary>
        public PortProtocol()
        {
            _ProcessSendAnswer = null;
            _ProcessReceiveMessage = null;
            _ProcessReceiveCmdMessage = null;
            _ProcessChangeStatus = null;

            //Portタイマークラスインスタンス生成
            _PortTimer = new MeldariaTimer.PortTimer();
            // 自Protocolインスタンスのアタッチ設定
            _PortTimer.AttachProtocol(this);

            // 接続状態の初期化
            _ProtocolChangeStatus = PortStatusCode.c_PortStatus_Close;
        }
        #endregion


        /// <summary>
        /// PortController.Driver から呼び出されるデータ受信時の処理
        /// (継承派生Protocol のためのベース関数)
        /// </summary>
        /// <param name="tRcvData"></param>
        /// <returns></returns>
        protected virtual bool ProcessReceiveData(byte[] tRcvData)
        {
            // By default each received chunk is handed on as one complete message. A derived
            // protocol can override this to do its own parsing first.
            return ProcessReceiveMessage(tRcvData);
        }


        /// <summary>
        /// PortController.Driver から呼び出されるポート状態変化時の処理
        /// (継承派生Protocol のためのベース関数)
        /// </summary>
        /// <param name="nStatus"></param>
        /// <returns></returns>
        protected virtual bool ProcessPortStatusChange(int nStatus)
        {
            // Status changes are ignored by default, so OnPortStatusChange reports false.
            return false;
        }

        /// <summary>
        /// ドライバ側から呼び出されるTimeoutで継承派生プロトコルでオーバーライドする事を想定しているSOFT TimeOut 処理
        /// (継承派生Protocol のためのベース関数)
        /// </summary>
        /// <param name="nStatus"></param>
        /// <returns></returns>
        protected virtual bool ProcessTimeout(int nTimerID)
        {
            // Timer expiry is ignored by default, so OnTimer reports false unless a derived
            // protocol overrides this.
            return false;
        }

       /// <summary>
       /// ドライバ側から呼び出される送信要求メソッド
       /// </summary>
        /// <param name="tMessage"></param>
        /// <returns></returns>
        public virtual bool SetSendMessage(byte[] tMessage)
        {
            // Returns false for null or empty input, or when ProcessSendAnswer fails. It is
            // virtual, so a derived protocol can change what gets sent.
            bool bResult = false;

            if ((tMessage != null) && (tMessage.Length > 0))
            {
                bResult = ProcessSendAnswer(tMessage);
            }

            return bResult;
        }

        /// <summary>
        /// 任意データ送信ディスパッチ要求呼出し
        /// </summary>
        /// <param name="tAnsData"></param>
        /// <returns></returns>
        protected bool ProcessSendAnswer(byte[] tAnsData)
        {
            // True only when the data is non-empty, a handler is attached and that handler returns
            // without throwing.
            bool bResult = false;

            if ((tAnsData != null) && (tAnsData.Length > 0))
            {

                try
                {
                    if (_ProcessSendAnswer != null)
                    {
                        // 送信データ処理発行
                        _ProcessSendAnswer(this, tAnsData);
                        bResult = true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return bResult;
        }

        /// <summary>
        /// メッセージ単独受信ディスパッチ要求呼出し
        /// </summary>
        /// <param name="tMessage"></param>
        /// <returns></returns>
        protected bool ProcessReceiveMessage(byte[] tMessage)
        {
            // Same rule as ProcessSendAnswer: a null or empty message, a missing handler or a
            // throwing handler all give false.
            bool bResult = false;

            if ((tMessage != null) && (tMessage.Length > 0))
            {
                try
                {
                    if (_ProcessReceiveMessage != null)
                    {

                        // 受信完了データ処理発行
                        _ProcessReceiveMessage(this, tMessage);
                        bResult = true;
                    }
                }
                catch (Exception)
                {
                    // 何もしない
                }
            }

            return bResult;
        }

        /// <summary>
        /// メッセージ+コマンドID通知型の受信ディスパッチ要求呼出し
        /// </summary>
        /// <param name="tMessage"></param>
        /// <returns></returns>
        protected bool ProcessReceiveCmdMessage(int nCommandID, byte[] tMessage)
        {
            // nCommandID is passed on without any check; only the message has to be non-empty.
            bool bResult = false;

            if ((tMessage != null) && (tMessage.Length > 0))
            {
                try
                {
                    if (_ProcessReceiveCmdMessage != null)
                    {
                        // 受信完了データ処理発行
                        _ProcessReceiveCmdMessage(this, nCommandID, tMessage);
                        bResult = true;
                    }
                }
                catch (Exception)
                {
                    // 何もしない
                }
            }

            return bResult;
        }

        /// <summary>
        /// PortOpen状態変更通知呼出し
        /// </summary>
        /// <param name="nStatus"></param>
        /// <returns></returns>
        protected bool ProcessChangeStatus(int nStatus)
        {
            bool bResult = false;

            // Duplicate statuses are filtered. If Connect is reported twice, the second call
            // returns true at once and the handler is not called again.
            if (_ProtocolChangeStatus == nStatus)
            {
                return (true);
            }
            // The new status is recorded before the handler runs. It stays recorded even when no
            // handler is attached (result false) or the handler throws.
            _ProtocolChangeStatus = nStatus;


            try
            {
                if (_ProcessChangeStatus != null)
                {
                    // PortOpen状態変化処理デリゲートコールバック
                    _ProcessChangeStatus(this, nStatus);
                    bResult = true;
                }
            }
            catch (Exception)
            {
            }
            return bResult;
        }

        #region 処理イベントハンドラ登録
        /// <summary>
        /// Each Attach replaces the earlier handler and always returns true. Null detaches, since
        /// the dispatch methods check for null.
        /// </summary>
        public bool AttachProcessSendAnswer(Action<IPortProtocol, byte[]> dlgProcessSendAnswer)
        {
            _ProcessSendAnswer = dlgProcessSendAnswer;
            return true;
        }

        public bool AttachProcessReceiveMessage(Action<IPortProtocol, byte[]> dlgProcessReceiveMessage)
        {
            _ProcessReceiveMessage = dlgProcessReceiveMessage;
            return true;
        }

        public bool AttachProcessReceiveCmdMessage(Action<IPortProtocol, int, byte[]> dlgProcessReceiveCmdMessage)
        {
            _ProcessReceiveCmdMessage = dlgProcessReceiveCmdMessage;
            return true;
        }

        public bool AttachProcessChangeStatus(Action<IPortProtocol, int> dlgProcessChangeStatus)
        {
            _ProcessChangeStatus = dlgProcessChangeStatus;
            return true;
        }
        #endregion

        /// <summary>
        /// PortからのReceive発生がトリガーのプロセス
        /// (継承派生クラスからは ProcessReceiveData()オーバーライドで対処)
        /// </summary>
        /// <param name="tRcvData"></param>
        /// <returns></returns>
        public bool OnReceive(byte[] tRcvData)
        {
            // Exceptions from an override are caught here, so a caller of OnReceive only ever gets
            // true or false.
            bool bResult = false;

            try
            {
                bResult = ProcessReceiveData(tRcvData);
            }
            catch (Exception)
            {
            }


            return bResult;
        }

        /// <summary>
        /// Portの状態変化が発生することがトリガーのプロセス
        /// (継承派生クラスからは ProcessPortStatusChange()オーバーライドで対処)
        /// </summary>
        /// <param name="nStatus"></param>
        /// <returns></returns>
        public bool OnPortStatusChange(int nStatus)
        {
            bool bResult = false;

            try
            {
                // Same wrapping as OnReceive, for ProcessPortStatusChange.
                bResult = ProcessPortStatusChange(nStatus);
            }
            catch (Exception)
            {
            }

            return bResult;
        }

        /// <summary>
        /// ドライバ側のSOFT TimeOut Parserから呼び出される処理
        /// </summary>
        /// <param name="nStatus"></param>
        /// <returns></returns>
        public bool OnTimer(int nTimerID)
        {
            bool bResult = false;

            try
            {
                // Same wrapping as OnReceive, for ProcessTimeout.
                bResult = ProcessTimeout(nTimerID);
            }
            catch (Exception)
            {
            }

            return bResult;
        }


        /************************** タイマーパーサーへの操作メソッド *********************/
        #region タイマー制御ラッパー

        /// <summary>
        /// TimeOut割り込みタイマー設定ラッパーメソッド
        /// <para>  Timerが満了するごとにオーバーライド関数はOnTimer()</para>
        /// <para>  を装備するオーバーライド関数 ProcessTimeout()を呼び出す。</para>
        /// </summary>
        /// <param name="nTimerID">タイマーを区別するID割付け番号</param>
        /// <param name="nTimerCnt">タイマー東念(ms)</param>
        /// <returns></returns>
        public bool SetTimer(int nTimerID, int nTimerCnt)
        {
            // Forwards to the port timer created in the constructor and returns that timer's own
            // result.
            return _PortTimer.SetTimer(nTimerID, nTimerCnt, true);
        }

        /// <summary>
        /// TimeOut割り込みタイマー動作停止ラッパーメソッド
        /// </summary>
        /// <param name="nTimerID">中止するタイマーID番号</param>
        /// <returns></returns>
        public bool ResetTimer(int nTimerID)
        {
            // Stops the timer with this ID through the same port timer.
            return _PortTimer.ResetTimer(nTimerID);
        }

        #endregion
    }
}
