using System;

namespace MELDARIA.DRABETRO.PortController.SciPort
{
    /// <summary>
    /// SCIポートビルダクラス
    /// </summary>
    public class SciPortBuilder
    {
        /// <summary>
        /// Set together by CreatePort and all reset to null if any step fails.
        /// </summary>
        protected SciPortDriver		_portDriver;
        protected PortController	_portController;
        protected PortProtocol		_portProtocol;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SciPortBuilder()
        {	/// メンバ変数の初期化
            _portDriver			= null;
            _portController		= null;
            _portProtocol		= null;
        }

        /// <summary>
        /// 内部ポートクラスを生成する
        /// </summary>
        /// <param name="portConfig"> 通信ポート設定情報 </param>
        /// <param name="portController"> 通信ポート同期クラス ポートクラスへの参照引数 </param>
        /// <param name="portProtocol"> 通信プロトコルクラス </param>
        /// <return> false=失敗,true=成功 </return>
        public bool CreatePort( SciPortConfig portConfig, PortController portController, PortProtocol portProtocol)
        {
            // A null protocol is accepted; only the config and controller are required.
            bool ret = false;

            // ★パラメータ確認
            if( portConfig == null || portController == null)
            {
                return ret;
            }

            try
            {
                // 内部ポートクラスの生成
                _portDriver = new SciPortDriver();

                // 内部ポート設定
                // A config the driver refuses fails the build like any other step.
                if( !_portDriver.SetPortConfig( portConfig))
                {
                    throw new ArgumentException( "portConfig");
                }

                // ポートへの参照を保存
                _portController		= portController;
                _portProtocol		= portProtocol;

                // 通信ポート同期クラスにポートクラスへの参照を通知する
                _portController.AttachDriver( _portDriver);
                // The driver must be attached before the protocol; the controller receives both
                // references here.
                _portController.AttachProtocol( _portProtocol);

                // return code
                ret = true;
            }
            catch( Exception )
            {	// 内部エラーの発生
                // On failure the builder keeps no partial references, so a later AttachProcess
                // does nothing.
                _portDriver	= null;
                _portController	= null;
                _portProtocol	= null;

                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 通信ポート同期クラスクラスを生成する
        /// </summary>
        /// <param name="portConfig"> 通信ポート設定情報 </param>
        /// <return> PortControllerクラスへの参照,null=エラー </return>
        public PortController CreatePort( SciPortConfig portConfig)
        {
            PortController ret = null;

            // ★パラメータ確認
            if( portConfig == null)
            {
                return ret;
            }

            try
            {
                // 通信ポート同期クラスクラスの生成
                ret = new PortController();

                // 通信ドライバ、通信プロトコルが割り当てられていない状態です
                if( !CreatePort( portConfig, ret, null))
                {
                    // If wiring fails the new controller is discarded and the caller only sees
                    // null.
                    ret = null;
                }
            }
            catch( Exception )
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// 外部処理を組み込む
        /// </summary>
        /// <param name="dlgProcessReceive"> 組み込む受信処理 </param>
        /// <param name="dlgProcessChangeStatus"> 組み込むステータス変化処理 </param>
        /// <return> false=失敗,true=成功 </return>
        public bool AttachProcess( Action<PortController, byte[]> dlgProcessReceive, Action<PortController, int> dlgProcessChangeStatus)
        { 
            bool ret = false;

            if( _portController != null)
            {
                _portController.AttachProcessReceive( dlgProcessReceive);
                _portController.AttachProcessChangeStatus( dlgProcessChangeStatus);

                // return code
                ret = true;
            }
            return ret;
        }

    }
}
