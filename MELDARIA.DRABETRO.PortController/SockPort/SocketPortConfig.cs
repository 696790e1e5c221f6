using System.Net;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
    /// <summary>
    /// Socket Port 設定情報クラス
    /// </summary>
    public class SocketPortConfig : PortConfig
    {
        // 定数定義
        protected const int c_WellknownPortNo = 1023;
        /// <summary>
        /// Ports up to 1023 are the well-known range, so a server must use 1024 to 65535 while a
        /// client may target any port from 1 to 65535.
        /// </summary>
        protected const int c_MaxPortNo = 65535;
        protected const int c_DefaultPortNo = 51001;
        protected const string c_strDefaultTargetIP = "127.0.0.1";
        protected IPEndPoint _tClientEndPoint;
        protected IPEndPoint _tLocalEndPoint;
        protected int _nServerPortNumber;

        protected SocketPortType _PortType;

        public SocketPortConfig()
        {
            // A new config is a TCP client, so IsEnable checks the client endpoint's port until
            // PortType is changed.
            _PortType = SocketPortType.SocketPort_TcpClient;
            _strPortTitle = "TCPクライアント";

            IPAddress targetIP = IPAddress.Parse(c_strDefaultTargetIP);
            _tClientEndPoint = new IPEndPoint(targetIP, c_DefaultPortNo);
            // No local endpoint is set by default, and IsEnable never looks at this field.
            _tLocalEndPoint = null;
            _nServerPortNumber = c_DefaultPortNo;
        }

        public SocketPortType PortType
        {
            get { return _PortType; }
            set { _PortType = value; }
        }

        public IPEndPoint ClientEndPoint
        {
            get { return _tClientEndPoint; }
            set
            {
                // 設定がClientの場合で、ポートナンバーが設定されていない場合は安全策でデフォルトポートを設定しておく。
                //  Note:  [入力値の例]
                //  <Text>      127.0.0.1:51001
                //  <Text>      127.0.0.1
                if (value.Port <= 0)
                {
                    value.Port = c_DefaultPortNo;
                }

                // 通常設定
                _tClientEndPoint = value;
            }
        }

        public IPEndPoint LocalEndPoint
        {
            get { return _tLocalEndPoint; }
            set
            {
                _tLocalEndPoint = value;
            }
        }

        public int ServerPortNumber
        {
            get { return _nServerPortNumber; }
            set
            {
                if (value <= 0)
                {
                    // Zero or negative values become 51001; values above 65535 are stored and
                    // later rejected by IsEnable.
                    value = c_DefaultPortNo;
                }
                _nServerPortNumber = value;
            }
        }

        //! 基本設定の正常確認メソッド(Override)
        public override bool IsEnable()
        {
            bool bResult = false;

            switch (_PortType)
            {
                case SocketPortType.SocketPort_TcpServer:
                    {
                        // Example: 1023 fails, 1024 and 51001 pass, and 70000 fails.
                        int nPortNo = _nServerPortNumber;
                        if ((nPortNo > c_WellknownPortNo) && (nPortNo <= c_MaxPortNo))
                        {
                            bResult = true;
                        }
                    }
                    break;
                case SocketPortType.SocketPort_TcpClient:
                    {
                        // A client port of 0 fails here, but any port from 1 upward passes,
                        // including the well-known range.
                        int nPortNo = _tClientEndPoint.Port;
                        if ((nPortNo > 0) && (nPortNo <= c_MaxPortNo))
                        {
                            bResult = true;
                        }
                    }
                    break;
                // UDP, multicast and any other type fall through here and always pass.
                case SocketPortType.SocketPort_MULTICAST:
                default:
                    bResult = true;
                    break;
            }

            return bResult;
        }

        public override bool IsServer()
        {
            bool bResult = false;

            // Only TcpServer counts as a server, so UDP and multicast types report false.
            if (_PortType == SocketPortType.SocketPort_TcpServer)
            {
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// SocketPort形式定義列挙体
        /// </summary>
        public enum SocketPortType
        {
            /// <summary>
            /// Members take the values 0 to 3 in declared order, so a zero value means TcpServer.
            /// The constructor sets TcpClient explicitly.
            /// </summary>
            SocketPort_TcpServer,
            SocketPort_TcpClient,
            SocketPort_UDP,
            SocketPort_MULTICAST,
        }
    }
}
