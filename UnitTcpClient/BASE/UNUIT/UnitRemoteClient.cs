/*
 * Implements a TCP client unit that connects to one remote endpoint, with address and port read
 * from the panel's PanelStatus. Initialize loads the XML configuration, builds the panel and
 * subscribes OnConnectButton_Clicked. That handler switches between ConnectPort and ClosePort
 * according to the status shown in the panel. Connect builds a SocketPortConfig, replaces any
 * existing port controller through CreatePort and opens it. Port callbacks come back through
 * ProcessPortStatusChanged and ProcessPortDataReceived, which act only for the controller held in
 * _portInfo.
 */
using System;

using System.Windows.Controls;
using System.Windows.Threading;
using BASE.UNUIT.PANEL;
using BASE.UNUIT;
using System.Net;
using MELDARIA.DRABETRO.PortController;
using MELDARIA.DRABETRO.PortController.SockPort;
using MELDARIA.DRABETRO.PortController.Sample;

namespace BASE.UNUIT
{
    public class UnitRemoteClient : UnitRemoteBase
    {
        public delegate void OnCtrlActiveChangeHandler(UnitRemoteClient sender, bool active);

        private readonly string c_PortTypeName = "TCP Client";

        #region NAME OF PORT
        /// <summary>
        /// Holds the one port controller, its client ID and the target device; created once in the
        /// constructor and reused on each reconnect.
        /// </summary>
        protected ClientPortInfo _portInfo;
        #endregion

        protected PanelStatus _statusPanel;
        protected string _deviceName;

        /// <summary>
        /// Number of timer ticks counted while connected before the counter returns to zero.
        /// </summary>
        private const uint TIMEOUT_ACTIVE = 60;
        protected UInt32 _counterActiveTimer;

        #region [UNIT REMOTE CLIENT METHOD]
        public UnitRemoteClient() : base()
        {
            _portInfo = new ClientPortInfo(this);
            _statusPanel = null;
            _counterActiveTimer = 0;

            _namePortType = c_PortTypeName;
        }
        /// <summary>
        /// The finalizer closes the port controller if it is still open when the object is
        /// collected.
        /// </summary>
        ~UnitRemoteClient()
        {
            PortController portController = _portInfo.portController;
            if (portController != null)
            {
                if (portController.IsOpen())
                {
                    portController.ClosePort();
                }
            }
        }
        /// <summary>
        /// Returns _portInfo's client ID when the callback comes from this unit's controller,
        /// otherwise ID_DEFAULT. An exception, such as one from a null _statusPanel, also yields
        /// ID_DEFAULT.
        /// </summary>
        protected override int ProcessPortStatusChanged(PortController portController,
                                                        int status)
        {
            int clientID = (int)PortController.PortControllerId.ID_DEFAULT;
            try
            {
                if (portController == _portInfo.portController)
                {
                    clientID = _portInfo.ClientID;
                    // Only connect and close statuses are stored in _status, but every status from
                    // this controller is passed to the panel.
                    if(status == c_PortStatus_Connect)
                    {
                        _status = status;
                    }
                    else if(status == c_PortStatus_Close)
                    {
                        _status = status;
                    }
                    _statusPanel.SetUnitStatus(status);
                }
            }
            catch (Exception)
            {
                clientID = (int)PortController.PortControllerId.ID_DEFAULT;
            }

            return (clientID);
        }

        protected override int ProcessPortDataReceived(PortController portController,
                                             byte[] message)
        {
            int clientID = (int)PortController.PortControllerId.ID_DEFAULT;
            try
            {
                if (portController == _portInfo.portController)
                {
                    clientID = _portInfo.ClientID;
                    // Message handling runs only for data from this unit's own controller.
                    ProcessReceivedMessage(message);
                }
            }
            catch (Exception)
            {
                clientID = (int)PortController.PortControllerId.ID_DEFAULT;
            }

            return (clientID);
        }

        /// <summary>
        /// Counts only while the default ID reports connected. With TIMEOUT_ACTIVE at 60, the 60th
        /// tick sets the counter back to 0.
        /// </summary>
        protected override void ProcessTimeout(UInt32 counterTimer)
        {
            if (this.IsConnected((int)PortController.PortControllerId.ID_DEFAULT))
            {
                _counterActiveTimer++;
                if (_counterActiveTimer >= TIMEOUT_ACTIVE)
                {
                    _counterActiveTimer = 0; // reset
                }
            }
        }
        #endregion
        #region [INTERACTION EVENT HANDLER]
        /// <summary>
        /// Switches the connection: if the panel shows the closed status, a click connects; any
        /// other status makes the click close.
        /// </summary>
        protected void OnConnectButton_Clicked()
        {
            if(IsClosing)
            {
                ConnectPort();
                return;
            }

            ClosePort();
        }
        
        public bool IsClosing
        {
            get
            {
                bool closing = false;
                // Reads _statusPanel directly, so this throws if Initialize has not succeeded.
                if(_statusPanel.GetUnitStatus() == c_PortStatus_Close)
                {
                    closing = true;
                }
                return (closing);
            }
        }

        public bool ConnectPort()
        {
            bool result = false;
            try
            {
                string targetAddr = _statusPanel.TargetAddr;
                int targetPort = Int32.Parse(_statusPanel.TargetPort);

                IPAddress remoteIpAddr;
                if(IPAddress.TryParse(targetAddr, out remoteIpAddr))
                {
                    TargetDevice targetDevice = new TargetDevice(targetAddr, targetPort, _statusPanel.PortType);
                    result = this.Connect(targetDevice);
                }
            }
            catch(Exception)
            {
                result = false;
            }

            return (result);
        }
        public bool ClosePort()
        {
            return (this.Disconnect());
        }
        #endregion
        #region [COMMUNICATION EVENT HANDLER]
        /// <summary>
        /// Returns true for a non-null, non-empty message and false otherwise.
        /// </summary>
        protected bool ProcessReceivedMessage(byte[] message)
        {
            bool result = false;

            try
            {
                if (message != null)
                {
                    if (message.Length > 0)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return (result);
        }
        #endregion
        #region ESTABLISISH IN INITIALIZE RELATED FUNCTION
        /// <summary>
        /// Any failure, including a null result from ReadFile, yields null.
        /// </summary>
        protected UnitClientConfigData LoadConfig(string pathFileName)
        {
            UnitClientConfigData dataConfig = null;
            try
            {
                UnitRemoteClientConfigLoader loader = new UnitRemoteClientConfigLoader();
                dataConfig = loader.ReadFile(pathFileName);
            }
            catch (Exception)
            {
                dataConfig = null;
            }

            return (dataConfig);
        }
        protected bool CreatePort(SocketPortConfig portConfig, Dispatcher appDispatcher)
        {
            bool result = false;
            try
            {
                // Any existing controller is closed before a new one replaces it, so the unit
                // holds at most one port.
                if (_portInfo.portController != null)
                {
                    this.ClosePort(_portInfo);
                }

                TcpClientPortBuilder portBuilder = new TcpClientPortBuilder();
                _portInfo.portController = portBuilder.CreatePort(portConfig);
                if (_portInfo.portController != null)
                {
                    // The dispatcher is set before the controller receives _callbackDispatcher.
                    // Callbacks are attached so that status and data events reach this unit.
                    SetAppDispatcher(appDispatcher);
                    portBuilder.AttachProcess(this.OnPortDataReceived, this.OnPortStatusChanged);
                    _portInfo.portController.SetDispatcher(_callbackDispatcher);
                    _portCurrentController = _portInfo.portController; /* <- reference */
                    result = true;
                }

            }
            catch(Exception)
            {
                result = false;
            }

            return (result);
        }
        /// <summary>
        /// If LoadConfig returns null, PanelBuilder.Initialize also returns null, and this method
        /// reports false.
        /// </summary>
        public override bool Initialize(string pathFileName,
                                             Grid gridController)
        {
            bool result = false;

            try
            {
                UnitClientConfigData dataConfig = LoadConfig(pathFileName);
                
                PanelBuilder builder = new PanelBuilder();
                PanelStatus status = builder.Initialize(gridController, dataConfig, _namePortType);
                if (status != null)
                {
                    builder.AttachHandler(this.OnConnectButton_Clicked);
                    _statusPanel = status;
                    result = true;
                }
            }
            catch(Exception)
            {
                result = false;
            }

            return (result);
        }
        #endregion
        #region CONTROL PORT
        /// <summary>
        /// Connect Remote device. This function will not wait responce of server
        /// </summary>
        /// <param name="device">Connect remote device information</param>
        public override bool Connect(TargetDevice device)
        {
            bool result = false;
            try
            {
                SocketPortConfig portConfig = new SocketPortConfig();
                portConfig.PortTitle = device.Name;
                portConfig.PortType = SocketPortConfig.SocketPortType.SocketPort_TcpClient;
                portConfig.ClientEndPoint.Address = IPAddress.Parse(device.Address);
                portConfig.ClientEndPoint.Port = device.PortNo;

                _deviceName = device.Name;
                // Dispatcher.CurrentDispatcher ties port callbacks to the thread that calls
                // Connect.
                if(this.CreatePort(portConfig, Dispatcher.CurrentDispatcher))
                {
                    _portInfo.device = device;
                    this.ClearSendMessage();
                    // The device is recorded and the send queue cleared only after CreatePort
                    // succeeds; only then is the port opened.
                    result = this.OpenPort(_portInfo);
                }
            }
            catch(Exception)
            {
                result = false;
            }

            return (result);
        }
        public override bool Disconnect()
        {
            bool result = false;

            try
            {
                // Resets the active-tick counter and clears the stored device before closing the
                // port. Any exception gives false.
                _counterActiveTimer = 0;
                _portInfo.device.Clear();
                this.ClearSendMessage();
                result = this.ClosePort(_portInfo);
            }
            catch(Exception)
            {
                result = false;
            }

            return (result);
        }
        #endregion

        #region CONTROL COMMUNICATION
        public override bool SendMessage(int idClient, byte[] message)
        {
            bool result = false;
            // Null or empty messages return false before anything is posted; other messages are
            // posted through _portInfo.
            if (message == null)
            {
                return (result);
            }
            else if (message.Length <= 0)
            {
                return (result);
            }

            try
            {
                if (_portInfo != null)
                {
                    result = this.PostSendMessage(_portInfo, message);
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return (result);
        }
        #endregion

        public override string GetPortTypeName()
        {
            return (_namePortType);
        }
    }
}
