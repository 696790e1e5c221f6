/*
 * Assembles a socket port by creating a SocketPortDriver, applying the socket configuration to it,
 * then attaching that driver and a protocol to a PortController. The three-argument CreatePort
 * fills the builder's fields on success and clears them on failure. The one-argument form creates
 * the controller itself and returns it, or null. AttachProcess works only after a successful
 * build, because it needs the stored controller.
 */
using System;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
    /// <summary>
    /// SocketPort構築クラス
    /// </summary>
    public class SocketPortBuilder
    {
        /// <summary>
        /// クラスインスタンス操作変数
        /// </summary>
        protected SocketPortDriver _portDriver;
        /// <summary>
        /// Hold the controller and protocol given to the last CreatePort call, or null after a
        /// failure.
        /// </summary>
        protected PortController _portController;
        protected PortProtocol _portProtocol;

        public SocketPortBuilder()
        {
            _portDriver = null;
            _portController = null;
            _portProtocol = null;
        }

        /// <summary>
        /// 1セッション生成ルーチン(Stream型デバイスに対するプロトコル版)
        /// </summary>
        /// <param name="portConfig"></param>
        /// <param name="portController"></param>
        /// <param name="portProtocol"></param>
        /// <returns></returns>
        public bool CreatePort(SocketPortConfig portConfig, PortController portController, PortProtocol portProtocol)
        {
            bool bResult = false;

            // A missing config or controller fails before any driver is created and leaves the
            // fields unchanged.
            if ((portConfig == null) || (portController == null))
            {
                // 必要なインスタンスが供給されていない
                return bResult;
            }
            try
            {
                // PortDriverインスタンスのSocket型Port版を生成
                _portDriver = new SocketPortDriver();
                // The config is applied before attaching, so the controller only ever sees a
                // configured driver; a config the driver refuses fails the build.
                if (!_portDriver.SetPortConfig(portConfig))
                {
                    throw new ArgumentException("portConfig");
                }

                // PortControllerインスタンスは情報の引数参照
                _portController = portController;
                // 同様にProtocolインスタンスも情報の引数参照
                _portProtocol = portProtocol;

                // PortControllerにPortDriverインスタンスの情報をアタッチ
                _portController.AttachDriver(_portDriver);

                // PortControllerにProtocolインスタンスの情報をアタッチ
                _portController.AttachProtocol(_portProtocol);

                // 結果正常終了
                bResult = true;
            }
            catch (Exception)
            {
                // 各インスタンスの破棄
                _portDriver = null;
                // Every exception clears all three fields, so a later AttachProcess returns false.
                _portController = null;
                _portProtocol = null;

                // 結果異常終了
                bResult = false;
            }

            return bResult;

        }

        /// <summary>
        /// SocketPort構築 ルーチンの参照渡し版
        /// </summary>
        /// <param name="portConfig"> 基本Port定義情報 </param>
        public PortController CreatePort(SocketPortConfig portConfig)
        {
            PortController portController = null;
            PortProtocol portProtocol = null;

            if (portConfig == null)
            {
                // 必要なインスタンスが供給されていない
                return portController;
            }
            try
            {
                // PortControllerインスタンスを生成
                portController = new PortController();

                // Delegates to the three-argument form with the new controller. If that fails, the
                // controller is dropped and null is returned.
                if (CreatePort(portConfig, portController, portProtocol) == false)
                {
                    // 結果異常終了
                    portController = null;
                    portProtocol = null;
                }
               }
            catch (Exception)
            {
                // 各インスタンスの破棄
                portController = null;
                portProtocol = null;
            }

            return portController;
        }

        public bool AttachProcess(Action<PortController, byte[]> dlgProcessReceive, Action<PortController, int> dlgProcessChangeStatus)
        {
            bool bResult = false;

            // A builder that has not completed CreatePort has no controller, so nothing is
            // attached and the result is false.
            if (_portController != null)
            {
                _portController.AttachProcessReceive(dlgProcessReceive);
                _portController.AttachProcessChangeStatus(dlgProcessChangeStatus);

                // 結果正常終了
                bResult = true;
            }

            return bResult;
        }

    }
}
