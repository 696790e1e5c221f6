using System;

namespace MELDARIA.DRABETRO.PortController.SciPort
{
    using System.Collections.Generic;
    using System.Linq;
    using System.IO.Ports;

    /// <summary>
    /// SCIポート通信ドライバクラス
    /// </summary>
    public class SciPortDriver  : PortDriver
    {

        protected SerialPort		_serialPort;	/// 通信ポート
        protected SciPortConfig _PortConfig;	/// 通信ポート設定情報

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SciPortDriver()
        {
            _serialPort = null;
            _PortConfig = new SciPortConfig();
        }

        /// <summary>
        /// デコンストラクタ
        /// </summary>
        ~SciPortDriver()
        {
            // Disposes the port when the driver is collected without ClosePort having been called.
            if (_serialPort != null)
            {
                _serialPort.Close();
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        /// <summary>
        /// 受信時のイベントハンドラ
        /// <param name="sender"> イベントソースへの参照 </param>
        /// <param name="e"> イベントパラメータ </param>
        /// </summary>
        private void OnReceive(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var sp = (SerialPort)sender;

                // Reads only what is buffered now; one message can arrive split over several
                // events, and nBytes can be zero.
                int nBytes = sp.BytesToRead;
                byte[] byBuff = new byte[nBytes];
                sp.Read(byBuff, 0, nBytes);

                // Runs on the serial port's event thread, not the thread that opened the port.
                ProcessReceive(byBuff);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// ステータス変化時のイベントハンドラ
        /// <param name="sender"> イベントソースへの参照 </param>
        /// <param name="e"> イベントパラメータ </param>
        /// </summary>
        private void OnChangeStatus(object sender, SerialPinChangedEventArgs e)
        {
            try
            {
                SerialPort sp = (SerialPort)sender;

                // Takes a snapshot of every line signal, not only the pin that changed.
                int nStatusChanged = PortStatusCode.GetPortStatusCode(new SciPortCtrlStatus(sp));

                ProcessChangeStatus(nStatusChanged);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// システムに存在するポート名称一覧取得する 
        /// </summary>
        /// <param name="strPortNameList"> ポート名称一覧 </param>
        /// <return> false=失敗,true=成功 </return>
        public static bool GetSystemPortList( List< string > strPortNameList )
        {
            bool ret = false;	/// return

            // The caller's list is always cleared, so it is empty when false is returned.
            strPortNameList.Clear();

            string[] portNames = SerialPort.GetPortNames();

            foreach (var item in portNames)
            {
                strPortNameList.Add(item);
                ret = true;
            }

            // Sorting is ordinal by culture text, so COM10 comes before COM2.
            if (ret && strPortNameList.Count() >= 2)
            {
                var strComparer = System.StringComparer.InvariantCulture;
                strPortNameList.Sort(strComparer);
            }

            return ret;
        }

        /// <summary>
        /// サーバ通信かどうかを返す
        /// <return> SCIサーバの場合 true 、SCIクライアントの場合 false </return>
        /// </summary>
        public override bool IsServer()
        {
            return _PortConfig.IsServer();
        }

        /// <summary>
        /// ポートを開く
        /// </summary>
        /// <return> false=失敗,true=成功 </return>
        public override bool OpenPort()
        {
            bool ret = false;

            // 既にポートが開いている場合
            if (IsOpen())
            {
                // Opening twice fails instead of reopening, so the config in use cannot change
                // under an open port.
                return false;
            }

            try
            {
                /// インスタンスを生成し、接続を開く
                _serialPort = new SerialPort(
                        _PortConfig.PortName,
                        _PortConfig.BodeRate,
                        (Parity)_PortConfig.Parity,
                        _PortConfig.BitLength,
                        (StopBits)_PortConfig.StopBit);

                _serialPort.DataReceived += new SerialDataReceivedEventHandler(OnReceive);
                _serialPort.PinChanged += new SerialPinChangedEventHandler(OnChangeStatus);

                _serialPort.Open();
                // DTR and RTS are raised only when a status listener is attached.
                if (this._ProcessChangeStatus != null)
                {
                    _serialPort.DtrEnable = true;
                    _serialPort.RtsEnable = true;
                }

                _IsOpen = true;

                // Connect reports the port as open; ClosePort reports Close.
                ProcessChangeStatus(PortStatusCode.c_PortStatus_Connect);

                ret = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                if (!ret)
                {
                    // A port that failed to open is disposed, which also closes it if it opened.
                    _serialPort?.Dispose();
                    _serialPort = null;
                    _IsOpen = false;
                }

            }
            return ret;
        }

        /// <summary>
        /// ポートを閉じる
        /// </summary>
        /// <return> false=失敗,true=成功 </return>
        public override bool ClosePort()
        {
            bool ret = false;	// return code

            // 既にポートが閉じている場合
            if (!IsOpen())
            {
                return false;
            }

            try
            {
                // 通信ステータスリスナを起動して通信回線断を通知する
                ProcessChangeStatus(PortStatusCode.c_PortStatus_Close);

                _serialPort.Close();
                _serialPort.Dispose();

                ret = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // 通信ポートハンドルを無効にする
                _serialPort = null;
                _IsOpen = false;
            }
            return ret;
        }

        /// <summary>
        /// 送信処理（１バイト送信）
        /// </summary>
        /// <param name="bData"> 送信する1バイトのデータ </param>
        /// <return> false=失敗,true=成功 </return>
        public override bool SendData( byte bData)
        {
            // ポートを開いてない場合
            if( !IsOpen())
            {
                return false;
            }

            /// ローカル変数
            var sendData = new byte[2];
            sendData.Initialize();
            sendData.SetValue( bData, 0);

            try
            {
                // Only the first byte is written; the second array element is unused.
                _serialPort.Write( sendData, 0, 1);
            }
            catch( Exception )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 送信処理（メッセージ送信）
        /// </summary>
        /// <param name="tMessage"> 送信するオペレータメッセージ </param>
        /// <return> false=失敗,true=成功 </return>
        public override bool SendMessage(byte[] tMessage)
        {
            /* ポート有効でない?　メッセージ無し? */
            if (tMessage == null || tMessage.LongLength <= 0)
            {
                return false;
            }

            // ポートを開いてない場合
            if (!IsOpen())
            {
                return false;
            }

            try
            {
                // Convert.ToInt32 throws for arrays over int range, which returns false.
                _serialPort.Write(tMessage, 0, Convert.ToInt32(tMessage.LongLength));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// 通信制御設定処理
        /// </summary>
        /// <param name="nEventCode"> 制御設定コード </param>
        /// <param name="bStatus"> 制御設定状態 </param>
        /// <return> false=失敗,true=成功 </return>
        public override bool SetControl(int nEventCode, int bStatus)
        {
            bool ret = false;	// return

            // ポートを開いてない場合
            if (!IsOpen())
            {
                return false;
            }

            try
            {
                // The break, DTR and RTS bits select the line; any other code returns false
                // without touching the port.
                switch (nEventCode)
                {
                    case PortStatusCode.c_PortStatus_SciBreakBit:	// ブレーク状態
                        _serialPort.BreakState = bStatus != 0;
                        ret = true;

                        break;
                    case PortStatusCode.c_PortStatus_SciDtrCtrlBit:	// DTR(端末レディ)信号 信号線制御方を有効にする true=有効,false=無効
                        _serialPort.DtrEnable = (bStatus != 0);
                        ret = true;

                        break;
                    case PortStatusCode.c_PortStatus_SciRtsCtrlBit:	// RTS(送信要求)信号 信号線制御方を有効にする true=有効,false=無効
                        _serialPort.RtsEnable = (bStatus != 0);
                        ret = true;

                        break;
                    default:
                        ret = false;
                        break;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return ret;
        }

        /// <summary>
        /// 通信ポート設定処理
        /// <param name="portConfig">通信ポート設定情報(型はPortConfigクラスを継承したクラス型のはず)</param>
        /// </summary>
        public override bool SetPortConfig(PortConfig portConfig)
        {
            bool ret = false;

            try
            {
                // A config of another type becomes null and the IsEnable call throws, which is
                // caught and returns false.
                SciPortConfig wsPortConfig = portConfig as SciPortConfig;
                if (IsOpen())
                {
                    /* ポートオープン中は設定変更できない。 */

                    return ret;
                }

                if (wsPortConfig.IsEnable())
                {
                    _PortConfig = wsPortConfig;
                    ret = true;
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// ポート名称の変更処理
        /// <param name="portName">ポート名称</param>
        /// </summary>
        public override bool ChangePortName(string portName)
        {
            bool ret = false;

            try
            {
                if (IsOpen())
                {
                    /* ポートオープン中は設定変更できない。 */

                    return ret;
                }

                // An empty or null name is refused; the rest of the current config must be valid.
                if (!string.IsNullOrEmpty(portName) && _PortConfig.IsEnable())
                {
                    _PortConfig.PortName = portName;
                    ret = true;
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
    }
}
