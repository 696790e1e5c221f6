/*
 * Connects an IPortDriver and an optional PortProtocol to application callbacks. Driver events
 * arrive in the On* handlers: received bytes pass through the protocol when one is attached,
 * otherwise straight to the receive callback, and protocol answers go back out through the driver.
 * When the driver is a server, each accepted connection gets its own child PortController, stored
 * in a table keyed by client ID. Each child shares the server's callbacks and dispatcher and
 * relays its Connect and Close up to the server. Callbacks are queued with BeginInvoke on a
 * dispatcher when _EnableDispatcher is true, and run on the calling thread otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;

namespace MELDARIA.DRABETRO.PortController
{
    public class PortController
    {
        /// <summary>
        /// Chooses the tag GetHeaderText appends after the time, Rcv: or Snd:. PORT_DIRECT_MAX, or
        /// any other value, yields an empty header, and the GetTime*Text helpers then return an
        /// empty string without the message.
        /// </summary>
        public enum PortDirection
        {
            PORT_DIRECT_RECEIVE,
            PORT_DIRECT_SEND,
            PORT_DIRECT_MAX
        }

        /// <summary>
        /// ClientID of a PortController that has not been given one yet.
        /// </summary>
        public enum PortControllerId
        {
            /// <summary>
            /// Set as ClientID by the public constructor. OnChangeClientStatus replaces it with 0
            /// on the first Connect of a controller that still holds it.
            /// </summary>
            ID_DEFAULT = -1
        }
        
        #region Member Variable

        /// <summary>
        /// Next candidate ID for GetNewClientID, which reads it and then advances it; it only
        /// matters on a server controller.
        /// </summary>
        protected UInt16 _idClientMax;

        #endregion
        
        #region Protected Properties

        /// <summary>
        /// Set only through AttachDriver. The pass-through methods such as OpenPort and SetControl
        /// return false while it is null.
        /// </summary>
        protected IPortDriver _portDriver;
        /// <summary>
        /// When non-null, inbound bytes go through its OnReceive and SendData goes through its
        /// SetSendMessage, instead of straight to the receive callback and the driver.
        /// </summary>
        protected PortProtocol _portProtocol;

        /// <summary>
        /// Last status taken from the driver. Handlers compare against it so a repeated status
        /// raises no callback, and OnChangeProtocolStatus reuses its high byte.
        /// </summary>
        protected Int32 _portDriverStatus;
        /// <summary>
        /// Accepted clients keyed by client ID. It is filled only on a server controller, and each
        /// child starts with its own empty table.
        /// </summary>
        protected ConcurrentDictionary<Int32, PortController> _listClientPort;
        /// <summary>
        /// Last protocol status, kept so that only changes are reported.
        /// </summary>
        protected Int32 _portProtocolStatus;

        /// <summary>
        /// Dispatcher that callbacks are queued on while _EnableDispatcher is true. Children copy
        /// it from the server at accept time.
        /// </summary>
        protected Dispatcher _dspCallback;
        /// <summary>
        /// Set only by SetDispatcher(null). It owns the background dispatcher whose Exit event
        /// ExitDispatcher forwards.
        /// </summary>
        protected PortDispatcher _portDispatcher;
        /// <summary>
        /// Server controller that accepted this one. It is null on a top-level controller, where
        /// status is not relayed anywhere.
        /// </summary>
        protected PortController _serverPort;

        #endregion
        /// <summary>
        /// Write-only and forwarded to the driver, so a value set before AttachDriver is dropped.
        /// </summary>
        public Int32 ReceiveBufferSize
        {
            set
            {
                if (_portDriver != null)
                {
                    this._portDriver.SetReceiveBufferSize(value);
                }
            }
        }


        #region Callback Function

        /// <summary>
        /// Application callbacks, each invoked only through its Process* method so the dispatcher
        /// choice applies. A null field means the event is dropped.
        /// </summary>
        protected Action<PortController, Byte[]> _ProcessReceive;
        protected Action<PortController, Int32,Byte[]> _ProcessReceiveCmd;
        protected Action<PortController, Int32> _ProcessChangeStatus;
        protected Action<PortController, PortController, Int32> _ProcessServerAccept;
        /// <summary>
        /// Called by the child constructor once for every accepted connection, so each client gets
        /// its own protocol object and protocol state.
        /// </summary>
        protected Func<PortProtocol> _CreateClientProtocol;

        #endregion

        /// <summary>
        /// True queues callbacks on _dspCallback with BeginInvoke and returns at once. False runs
        /// them on whichever thread raised the driver or protocol event.
        /// </summary>
        public Boolean _EnableDispatcher;

        #region Client Info

        /// <summary>
        /// Accepted clients receive the ID the server driver asked for. A top-level controller
        /// keeps ID_DEFAULT until its first Connect sets 0.
        /// </summary>
        public Int32 ClientID { get; protected set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Top-level controller with no driver, protocol or callbacks. It captures the dispatcher
        /// of the constructing thread, so construct it on the UI thread for callbacks to arrive
        /// there, or call SetDispatcher.
        /// </summary>
        public PortController()
        {
            this._idClientMax = 0;
            ClientID = (Int32)PortControllerId.ID_DEFAULT;
            _portDriver = null;
            _portProtocol = null;
            _ProcessReceive = null;
            _ProcessReceiveCmd = null;
            _ProcessChangeStatus = null;
            _ProcessServerAccept = null;
            _CreateClientProtocol = null;
            _portDriverStatus = 0;
            _listClientPort = new ConcurrentDictionary<Int32, PortController>();
            _portProtocolStatus = 0;
            _dspCallback = Dispatcher.CurrentDispatcher;
            _EnableDispatcher = true;
            _portDispatcher = null;
            _serverPort = null;
        }

        /// <summary>
        /// Builds the controller for one accepted connection. The server's callback delegates,
        /// dispatcher flag and dispatcher are copied now, so Attach* calls made on the server later
        /// reach only clients accepted afterwards. _ProcessServerAccept and _CreateClientProtocol
        /// stay null, so a child never reports accepts.
        /// </summary>
        protected PortController(PortController serverPort, IPortDriver clientDriver, Int32 idClient)
        {
            this._idClientMax = 0;
            ClientID = idClient;
            // AttachDriver points the client driver's events at this child rather than at the
            // server, so each connection is handled by its own controller.
            this.AttachDriver(clientDriver);
            if (serverPort._CreateClientProtocol != null)
            {
                PortProtocol portClientProtocol = serverPort._CreateClientProtocol();
                this.AttachProtocol(portClientProtocol);
            }
            else
            {
                this._portProtocol = null;
            }
            _ProcessReceive = serverPort._ProcessReceive;
            _ProcessReceiveCmd = serverPort._ProcessReceiveCmd;
            _ProcessChangeStatus = serverPort._ProcessChangeStatus;
            _ProcessServerAccept = null;
            _CreateClientProtocol = null;
            _portDriverStatus = 0;
            _listClientPort = new ConcurrentDictionary<Int32, PortController>();
            _portProtocolStatus = 0;

            _dspCallback = serverPort._dspCallback;
            _EnableDispatcher = serverPort._EnableDispatcher;
            _portDispatcher = serverPort._portDispatcher;
            _serverPort = serverPort;
        }
        #endregion
        
        #region Event Process

        /// <summary>
        /// Ignores events from any driver other than the attached one. With a protocol attached,
        /// the bytes go to the protocol, which reports whole messages back through
        /// OnReceiveMessage. Without one they go straight to the receive callback. Exceptions stop
        /// here and do not reach the driver's calling code.
        /// </summary>
        public virtual void OnReceive(IPortDriver portDriver, byte[] tRcvData)
        {
            if (!this._portDriver.Equals(portDriver))
            {
                return;
            }
            try
            {
                if (this._portProtocol != null)
                {
                    this._portProtocol.OnReceive(tRcvData);
                }
                else
                {
                    this.ProcessReceiveMessage(tRcvData);
                }
            }
            catch (Exception e)
            {
            }
            return;
        }

        /// <summary>
        /// Routes by the reporting driver's IsServer, not by whether this controller has clients.
        /// </summary>
        public virtual void OnChangeDriverStatus(IPortDriver portDriver, Int32 nStatus)
        {
            if (portDriver.IsServer())
            {
                this.OnChangeServerStatus(portDriver, nStatus);
            }
            else
            {
                this.OnChangeClientStatus(portDriver, nStatus);
            }
        }

        /// <summary>
        /// Status of the listening side. Only Close, Wait and Connect are taken; any other code is
        /// replaced by the current status, so it changes nothing and raises no callback. The driver
        /// argument is not used, which is why clients can pass null.
        /// </summary>
        private void OnChangeServerStatus(IPortDriver portDriver, Int32 nStatus)
        {
            try
            {
                switch (nStatus)
                {
                    // When a server closes, all of its clients are closed first.
                    case PortStatusCode.c_PortStatus_Close:
                        this.CloseClient();
                        break;
                    case PortStatusCode.c_PortStatus_Wait:
                        break;
                    case PortStatusCode.c_PortStatus_Connect:
                        break;
                    default:
                        nStatus = this._portDriverStatus;
                        break;
                }
                // Reports only changes, so several clients connecting in turn give the server one
                // Connect callback, not one per client.
                if (this._portDriverStatus != nStatus)
                {
                    this._portDriverStatus = nStatus;
                    this.ProcessChangeStatus(nStatus);
                }
            }
            catch (Exception e)
            {
            }
            return;
        }

        private void OnChangeClientStatus(IPortDriver portDriver, Int32 nStatus)
        {
            try
            {
                // Every status code is accepted here, but only a change is stored and reported.
                if (this._portDriverStatus != nStatus)
                {
                    this._portDriverStatus = nStatus;
                    if (nStatus == PortStatusCode.c_PortStatus_Connect)
                    {
                        // Accepted clients already carry a server-given ID, so only a standalone
                        // controller is moved from ID_DEFAULT to 0.
                        if (ClientID == (Int32)PortControllerId.ID_DEFAULT)
                        {
                            ClientID = 0;
                        }
                    }
                    this.ProcessChangeStatus(nStatus);
                    // A server's client passes its state up to the server. Closing removes
                    // the client, and when it was the last one the server reports Wait.
                    // Connecting makes the server report Connect. A null driver is passed because
                    // the server handler does not use it.
                    if (this._serverPort != null)
                    {
                        nStatus = -1;
                        if (this._portDriverStatus == PortStatusCode.c_PortStatus_Close)
                        {
                            // Removal comes before the count check so the count no longer includes
                            // this client. With one client left, its Close drops the count to 0
                            // and the server reports Wait.
                            this._serverPort.RemoveClient(this);
                            if (this._serverPort.GetClientCount() <= 0)
                            {
                                nStatus = PortStatusCode.c_PortStatus_Wait;
                            }
                        }
                        else if (this._portDriverStatus == PortStatusCode.c_PortStatus_Connect)
                        {
                            nStatus = PortStatusCode.c_PortStatus_Connect;
                        }
                        if (nStatus != -1)
                        {
                            this._serverPort.OnChangeServerStatus(null, nStatus);
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return;
        }
        
        /// <summary>
        /// The client is registered before the application is notified, and only then marked
        /// Connect. With the dispatcher enabled, both callbacks are queued in that order at the
        /// same priority.
        /// </summary>
        public virtual void OnServerAccept(IPortDriver clientDriver, Int32 idClient)
        {
            try
            {
                PortController clientPort = new PortController(this, clientDriver, idClient);
                if (clientPort != null)
                {
                    clientPort._serverPort = this;
                    this.AddClient(clientPort, idClient);
                    this.ProcessServerAccept(clientPort, idClient);
                    // Routed by clientDriver.IsServer(). For a client driver this reaches
                    // OnChangeClientStatus, which reports Connect for the child and then relays
                    // Connect to the server.
                    clientPort.OnChangeDriverStatus(clientDriver, PortStatusCode.c_PortStatus_Connect);
                }
            }
            catch (Exception e)
            {
            }
        }
        
        /// <summary>
        /// Only answers from this controller's own protocol are accepted, compared by reference.
        /// The answer goes to ProcessSendData and so skips the protocol, reaching the driver or, on
        /// a server, every client.
        /// </summary>
        public virtual void OnSendAnswer(IPortProtocol portProtocol, byte[] tAnsData)
        {
            if (portProtocol != this._portProtocol)
            {
                return;
            }
            try
            {
                this.ProcessSendData(tAnsData);
            }
            catch (Exception e)
            {
            }
            return;
        }

        /// <summary>
        /// A whole message decoded by the protocol, passed on to the receive callback.
        /// </summary>
        public virtual void OnReceiveMessage(IPortProtocol portProtocol, byte[] tRcvMessage)
        {
            if (!this._portProtocol.Equals(portProtocol))
            {
                return;
            }
            try
            {
                this.ProcessReceiveMessage(tRcvMessage);
            }
            catch (Exception e)
            {
            }
            return;
        }

        /// <summary>
        /// Same as OnReceiveMessage, but it carries a command ID and goes to the command callback.
        /// </summary>
        public virtual void OnReceiveCmdMessage(IPortProtocol portProtocol, Int32 nCommandID,byte[] tRcvMessage)
        {
            if (!this._portProtocol.Equals(portProtocol))
            {
                return;
            }
            try
            {
                this.ProcessReceiveCmdMessage(nCommandID,tRcvMessage);
            }
            catch (Exception e)
            {
            }
            return;
        }

        /// <summary>
        /// Reports a combined code: the driver status's high byte with the protocol status ORed in.
        /// With driver status 0x0312 and protocol status 0x05, the callback gets (0x0312 &amp;
        /// 0xff00) | 0x05 = 0x0305. Only a change in protocol status triggers it.
        /// </summary>
        public virtual void OnChangeProtocolStatus(IPortProtocol portProtocol, Int32 nStatus)
        {
            if (!this._portProtocol.Equals(portProtocol))
            {
                return;
            }
            try
            {
                if (this._portProtocolStatus != nStatus)
                {
                    this._portProtocolStatus = nStatus;
                    Int32 nEventStatus = (this._portDriverStatus & 0xff00);
                    nEventStatus |= this._portProtocolStatus;
                    this.ProcessChangeStatus(nEventStatus);
                }
            }
            catch (Exception e)
            {
            }
            return;
        }
        #endregion
        
        #region Process Function

        /// <summary>
        /// Null or empty data sends nothing and returns false. A server driver broadcasts through
        /// SendClientData to every client. Any other driver sends directly, and its result is
        /// returned.
        /// </summary>
        protected Boolean ProcessSendData(byte[] tSndData)
        {
            Boolean bRst = false;
            try
            {
                if (tSndData != null
                    && tSndData.Length != 0)
                {
                    if (this._portDriver != null)
                    {
                        if (this._portDriver.IsServer())
                        {
                            bRst = this.SendClientData(tSndData);
                        }
                        else
                        {
                            bRst = this._portDriver.SendMessage(tSndData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return bRst;
        }

        /// <summary>
        /// Local time with milliseconds in brackets and a trailing space, for example
        /// (14:05:09.123) followed by a space.
        /// </summary>
        protected static string GetTimeHeaderText()
        {
            return DateTime.Now.ToString("(HH:mm:ss.fff) ");
        }

        /// <summary>
        /// Appends the direction tag to the time, giving for example (14:05:09.123) Rcv: . An
        /// unknown direction returns an empty string, time included.
        /// </summary>
        protected static string GetHeaderText(PortDirection eDirection)
        {
            string strHeaderText = GetTimeHeaderText();
            switch (eDirection)
            {
                case PortDirection.PORT_DIRECT_RECEIVE: strHeaderText += "Rcv: "; break;
                case PortDirection.PORT_DIRECT_SEND: strHeaderText += "Snd: "; break;
                default: strHeaderText = ""; break;
            }
            return strHeaderText;
        }
        #endregion

        #region Client Functions

        /// <summary>
        /// Called back by the driver through AttachGetNewClientID. Hands out increasing IDs,
        /// skipping any that IsContainClientID reports as taken.
        /// </summary>
        internal Int32 GetNewClientID(MELDARIA.DRABETRO.PortController.SockPort.TCPAsyncClient pClient)
        {
            Int32 idClient = -1;
            Boolean bExit = false;
            while (!bExit)
            {
                // Post-increment returns the current value and then advances it. With _idClientMax
                // 3 and ID 3 in the table, the first pass yields 3, which is rejected, and the
                // second returns 4, leaving _idClientMax at 5.
                idClient = this._idClientMax++;
                if (this._portDriverStatus >= Int32.MaxValue)
                {
                    this._idClientMax = 0;
                }
                if (!this.IsContainClientID(idClient, pClient))
                {
                    bExit = true;
                }
            }
            return idClient;
        }

        /// <summary>
        /// Used by a closing child to decide whether the server should fall back to Wait.
        /// </summary>
        internal Int32 GetClientCount()
        {
            return this._listClientPort.Count;
        }

        /// <summary>
        /// True when idClient is a key in the client table, found by walking the entries.
        /// </summary>
        protected Boolean IsContainClientID(Int32 idClient)
        {
            Boolean bRst = false;
            if (this._listClientPort.Count > 0)
            {
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        if (item.Key == idClient)
                        {
                            bRst = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return bRst;
        }

        /// <summary>
        /// Compares stored controllers with Equals. AddClient uses it to refuse one controller
        /// under a second ID.
        /// </summary>
        protected Boolean IsContainClient(PortController portClient)
        {
            Boolean bRst = false;
            if (this._listClientPort.Count > 0)
            {
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        if (item.Value.Equals(portClient))
                        {
                            bRst = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return bRst;
        }

        /// <summary>
        /// True when idClient is already a key, or when any stored client's driver reports owning
        /// pClient. An exception from one entry's driver is caught and the scan goes on with the
        /// next entry.
        /// </summary>
        protected Boolean IsContainClientID(Int32 idClient, MELDARIA.DRABETRO.PortController.SockPort.TCPAsyncClient pClient)
        {
            Boolean bRst = false;
            if (this._listClientPort.Count > 0)
            {
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        if (item.Key == idClient)
                        {
                            bRst = true;
                            break;
                        }
                        else if (item.Value._portDriver.IsOwnClient(pClient))
                        {
                            bRst = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return bRst;
        }

        /// <summary>
        /// Only closes each client's driver. Removal from the table happens later, when each client
        /// reports Close.
        /// </summary>
        protected Boolean CloseClient()
        {
            Boolean bRst = false;
            if (this._listClientPort.Count > 0)
            {
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        item.Value.ClosePort();
                    }
                    catch (Exception e)
                    {
                    }
                }
                // True whenever there were clients to close, whatever each ClosePort returned;
                // false for an empty table.
                bRst = true;
            }
            return bRst;
        }
        
        /// <summary>
        /// Fails when the controller is already stored or the ID is taken, since TryAdd refuses a
        /// duplicate key. OnServerAccept ignores the result and still notifies the application.
        /// </summary>
        protected Boolean AddClient(PortController portClient, Int32 idClient)
        {
            Boolean bRst = false;
            if (!this.IsContainClient(portClient))
            {
                if (this._listClientPort.TryAdd(idClient, portClient))
                {
                    bRst = true;
                }
            }
            return bRst;
        }

        /// <summary>
        /// Finds the key whose value equals portClient, then removes that key. Returns the removed
        /// ID, or -1 when the client was not found. Only IDs of 0 and above pass the check, so an
        /// entry with a negative ID is never removed.
        /// </summary>
        protected Int32 RemoveClient(PortController portClient)
        {
            Int32 idRemoveClient = -1;
            if (this._listClientPort.Count > 0)
            {
                PortController tempPort;
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        tempPort = item.Value;
                        if (tempPort.Equals(portClient))
                        {
                            idRemoveClient = item.Key;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }

                if (idRemoveClient >= 0)
                {
                    this._listClientPort.TryRemove(idRemoveClient, out tempPort);
                }
            }
            return idRemoveClient;
        }

        /// <summary>
        /// Sends through each client's SendData, so a client with its own protocol wraps the data
        /// in that protocol. Returns true when at least one client existed, even if every send
        /// failed.
        /// </summary>
        protected Boolean SendClientData(byte[] tSndData)
        {
            Boolean bRst = false;
            if (tSndData == null
                || tSndData.Length == 0)
            {
                return bRst;
            }
            if (this._listClientPort.Count > 0)
            {
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        item.Value.SendData(tSndData);
                    }
                    catch (Exception e)
                    {
                    }
                }
                bRst = true;
            }
            return bRst;
        }
        
        /// <summary>
        /// Returns the client registered under idClient, or null when none is.
        /// </summary>
        public PortController GetClient(Int32 idClient)
        {
            PortController portClient = null;
            if (this._listClientPort.Count > 0)
            {
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        if (item.Key == idClient)
                        {
                            portClient = item.Value;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        portClient = null;
                    }
                }
            }
            return portClient;
        }

        /// <summary>
        /// A copy of the current clients: later accepts and closes do not change the returned list,
        /// and null entries are skipped.
        /// </summary>
        public List<PortController> GetClientList()
        {
            List<PortController> listClientPort = new List<PortController>();
            if (this._listClientPort.Count > 0)
            {
                PortController portClient = null;
                foreach (KeyValuePair<int, PortController> item in this._listClientPort)
                {
                    try
                    {
                        portClient = item.Value;
                        if (portClient != null)
                        {
                            listClientPort.Add(portClient);
                        }
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            return listClientPort;
        }
        #endregion

        #region Callback Functions

        /// <summary>
        /// Null or empty messages are dropped. The result is true when a receive callback is
        /// registered, meaning it was queued or ran, not that it finished. A queued call gets the
        /// same array reference later on the dispatcher thread.
        /// </summary>
        protected Boolean ProcessReceiveMessage(byte[] tMessage)
        {
            Boolean bRst = false;
            if (tMessage != null
                && tMessage.Length != 0)
            {
                if (this._ProcessReceive != null)
                {
                    if (this._EnableDispatcher)
                    {
                        this._dspCallback.BeginInvoke(DispatcherPriority.Normal, this._ProcessReceive,
                            this, tMessage);
                    }
                    else
                    {
                        this._ProcessReceive(this, tMessage);
                    }
                    bRst = true;
                }
            }
            return bRst;
        }

        /// <summary>
        /// Same as ProcessReceiveMessage, for the command callback with its command ID.
        /// </summary>
        protected Boolean ProcessReceiveCmdMessage(Int32 nCommandID, byte[] tMessage)
        {
            Boolean bRst = false;
            if (tMessage != null
                && tMessage.Length != 0)
            {
                if (this._ProcessReceiveCmd != null)
                {
                    if (this._EnableDispatcher)
                    {
                        this._dspCallback.BeginInvoke(DispatcherPriority.Normal, this._ProcessReceiveCmd,
                            this,nCommandID, tMessage);
                    }
                    else
                    {
                        this._ProcessReceiveCmd(this,nCommandID, tMessage);
                    }
                    bRst = true;
                }
            }
            return bRst;
        }

        /// <summary>
        /// Status codes are passed on as given, without the empty check the message paths use.
        /// Queued calls share Normal priority, so the dispatcher runs them in the order they were
        /// posted.
        /// </summary>
        protected Boolean ProcessChangeStatus(Int32 nStatus)
        {
            Boolean bRst = false;
            if (this._ProcessChangeStatus != null)
            {
                if (this._EnableDispatcher)
                {
                    this._dspCallback.BeginInvoke(DispatcherPriority.Normal, this._ProcessChangeStatus,
                        this, nStatus);
                }
                else
                {
                    this._ProcessChangeStatus(this, nStatus);
                }
                bRst = true;
            }
            return bRst;
        }

        /// <summary>
        /// Tells the application about a new client. Like the other Process* methods, it queues the
        /// call or runs it directly depending on _EnableDispatcher.
        /// </summary>
        protected Boolean ProcessServerAccept(PortController clientPort, Int32 idClient)
        {
            Boolean bRst = false;
            if (this._ProcessServerAccept != null)
            {
                if (this._EnableDispatcher)
                {
                    this._dspCallback.BeginInvoke(DispatcherPriority.Normal, this._ProcessServerAccept,
                        this, clientPort, idClient);
                }
                else
                {
                    this._ProcessServerAccept(this, clientPort, idClient);
                }
                bRst = true;
            }
            return bRst;
        }
        #endregion

        #region Public Functions
        
        //! Config Function
        public bool AttachDriver(IPortDriver portDriver)
        {
            bool bRst = false;
            if (portDriver == null)
            {
                return bRst;
            }
            try
            {
                // The field is set before the handlers are registered, so OnReceive's check
                // against _portDriver matches from the first event. GetNewClientID is handed over
                // so the driver asks this controller for the IDs of new connections. An exception
                // leaves _portDriver null.
                this._portDriver = portDriver;
                portDriver.AttachProcessReceive(this.OnReceive);
                portDriver.AttachProcessChangeStatus(this.OnChangeDriverStatus);
                portDriver.AttachProcessServerAccept(this.OnServerAccept);
                portDriver.AttachGetNewClientID(this.GetNewClientID);
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._portDriver = null;
                }
            }
            return bRst;
        }

        public bool AttachProtocol(PortProtocol portProtocol)
        {
            bool bRst = false;
            if (portProtocol == null)
            {
                return bRst;
            }
            try
            {
                // Registers answer, message and status handlers on the protocol. If registration
                // throws, _portProtocol is cleared, so receive and send fall back to the
                // no-protocol path.
                this._portProtocol = portProtocol;
                portProtocol.AttachProcessSendAnswer(this.OnSendAnswer);
                portProtocol.AttachProcessReceiveMessage(this.OnReceiveMessage);
                portProtocol.AttachProcessChangeStatus(this.OnChangeProtocolStatus);
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._portProtocol = null;
                }
            }
            return bRst;
        }

        /// <summary>
        /// The callback setters accept null, which turns that event off. On a server they affect
        /// only clients accepted after the call, because children copy the delegates when they are
        /// created.
        /// </summary>
        public bool AttachProcessReceive(Action<PortController, Byte[]> dlgProcessReceive)
        {
            bool bRst = false;
            try
            {
                this._ProcessReceive = dlgProcessReceive;
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._ProcessReceive = null;
                }
            }
            return bRst;
        }

        public bool AttachProcessReceiveCmd(Action<PortController,Int32, Byte[]> dlgProcessReceiveCmd)
        {
            bool bRst = false;
            try
            {
                this._ProcessReceiveCmd = dlgProcessReceiveCmd;
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._ProcessReceiveCmd = null;
                }
            }
            return bRst;
        }

        public bool AttachProcessChangeStatus(Action<PortController, Int32> dlgProcessChangeStatus)
        {
            bool bRst = false;
            try
            {
                this._ProcessChangeStatus = dlgProcessChangeStatus;
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._ProcessChangeStatus = null;
                }
            }
            return bRst;
        }

        /// <summary>
        /// Only a top-level controller uses this; children always have it cleared.
        /// </summary>
        public bool AttachProcessServerAccept(Action<PortController, PortController, Int32> dlgProcessServerAccept)
        {
            bool bRst = false;
            try
            {
                this._ProcessServerAccept = dlgProcessServerAccept;
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._ProcessServerAccept = null;
                }
            }
            return bRst;
        }

        /// <summary>
        /// Needed for accepted clients to have a protocol. Without it each child runs with none and
        /// passes raw bytes to the receive callback.
        /// </summary>
        public bool AttachCreateClientProtocol(Func<PortProtocol> dlgCreateClientProtocol)
        {
            bool bRst = false;
            try
            {
                this._CreateClientProtocol = dlgCreateClientProtocol;
                bRst = true;
            }
            catch (Exception e) { }
            finally
            {
                if (!bRst)
                {
                    this._CreateClientProtocol = null;
                }
            }
            return bRst;
        }

        #region Send
        /// <summary>
        /// With a protocol, data goes to its SetSendMessage and comes back framed through
        /// OnSendAnswer before reaching the driver. Without one it goes straight to
        /// ProcessSendData, where null or empty data returns false.
        /// </summary>
        public Boolean SendData(byte[] tSndData)
        {
            Boolean bRst = false;
            try
            {
                if (this._portProtocol == null)
                {
                    bRst = this.ProcessSendData(tSndData);
                }
                else
                {
                    bRst = this._portProtocol.SetSendMessage(tSndData);
                }
            }
            catch (Exception e)
            {
                bRst = false;
            }
            return bRst;
        }
        #endregion

        //! Controller Functions
        public bool OpenPort()
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                // On success, ClosePort is hooked to the ShutdownFinished event of the calling
                // thread's dispatcher, so the port closes when that dispatcher shuts down. Each
                // successful call adds one more handler.
                bRst = this._portDriver.OpenPort();
                if (bRst)
                {
                    //종료 될 때 닫아주기 (Closing -> Shutdown)
                    Dispatcher.CurrentDispatcher.ShutdownFinished += (sender, e) =>
                    {
                        ClosePort();
                    };
                }
            }
            return bRst;
        }

        /// <summary>
        /// The status change that follows arrives later through OnChangeDriverStatus. On a server,
        /// that Close in turn closes every client.
        /// </summary>
        public bool ClosePort()
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                bRst = this._portDriver.ClosePort();
            }
            return bRst;
        }

        /// <summary>
        /// Forwarded unchanged to the driver; false without a driver.
        /// </summary>
        public bool SetControl(Int32 nEventCode, Int32 bStatus)
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                bRst = this._portDriver.SetControl(nEventCode, bStatus);
            }
            return bRst;
        }

        #region IsOpen
        public bool IsOpen()
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                bRst = _portDriver.IsOpen();
            }
            return bRst;
        }

        #endregion

        #region ChangeConfig
        /// <summary>
        /// Config and port-address changes are forwarded to the driver and return false when none
        /// is attached.
        /// </summary>
        public Boolean SetPortConfig(PortConfig portConfig)
        {
            bool bRst = false;
            if (_portDriver!= null)
            {
                bRst = _portDriver.SetPortConfig(portConfig);
            }
            return bRst;
        }

        public bool ChangePortNumber(Int32 portNumber)
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                bRst = _portDriver.ChangePortNumber(portNumber);
            }
            return bRst;
        }

        public bool ChangeEndPoint(IPEndPoint endPoint)
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                bRst = _portDriver.ChangeEndPoint(endPoint);
            }
            return bRst;
        }

        public bool ChangePortName(string portName)
        {
            bool bRst = false;
            if (this._portDriver != null)
            {
                bRst = _portDriver.ChangePortName(portName);
            }
            return bRst;
        }
        #endregion

        //! Static Functions
        public static string GetTimeText(PortDirection eDirection, byte[] tMessage)
        {
            // Bytes are decoded as ASCII, so each byte above 0x7F shows as a question mark. An
            // unknown direction returns an empty string.
            string strResult = GetHeaderText(eDirection);
            if (strResult.Length != 0)
            {
                strResult += System.Text.Encoding.ASCII.GetString(tMessage) + "\r\n";
            }
            return strResult;
        }

        /// <summary>
        /// Same layout with a ready-made string, ending in CR LF.
        /// </summary>
        public static string GetTimeText(PortDirection eDirection, string strMessage)
        {
            string strResult = GetHeaderText(eDirection);
            if (strResult.Length != 0)
            {
                strResult += strMessage + "\r\n";
            }
            return strResult;
        }

        /// <summary>
        /// Shows bytes as hyphen-separated hex pairs: {0x01, 0xAB} becomes 01-AB.
        /// </summary>
        public static string GetTimeBinaryText(PortDirection eDirection, byte[] tMessage)
        {
            string strResult = GetHeaderText(eDirection);
            if (strResult.Length != 0)
            {
                strResult += BitConverter.ToString(tMessage) + "\r\n";
            }
            return strResult;
        }

        /// <summary>
        /// Feeds bytes in along the same path as OnReceive but without the driver check, so data
        /// can be injected without a driver.
        /// </summary>
        public void OnReceiveTestData(byte[] tRcvData)
        {
            try
            {
                if (this._portProtocol != null)
                {
                    this._portProtocol.OnReceive(tRcvData);
                }
                else
                {
                    this.ProcessReceiveMessage(tRcvData);
                }
            }
            catch (Exception e)
            {
            }
            return;
        }

        /// <summary>
        /// A given dispatcher is used directly. Null starts a new background STA thread through
        /// PortDispatcher and uses its dispatcher, read once here because each read of
        /// BackgroundDispatcher starts another thread. Call this before clients are accepted, since
        /// children copy the dispatcher at accept time.
        /// </summary>
        public void SetDispatcher(Dispatcher appDispatcher)
        {
            if (appDispatcher != null)
            {
                this._dspCallback = appDispatcher;
                this._portDispatcher = null;
            }
            else
            {
                this._portDispatcher = new PortDispatcher();
                this._dspCallback = this._portDispatcher.BackgroundDispatcher;
            }
        }

        public Dispatcher GetDispatcher()
        {
            return this._dspCallback;
        }

        /// <summary>
        /// Forwards to the background dispatcher's Exit only when one exists, so a handler added
        /// before SetDispatcher(null) is dropped.
        /// </summary>
        public event DispatcherEventHandler ExitDispatcher
        {
            add { if (this._portDispatcher != null) { this._portDispatcher.Exit += value; }; }
            remove { if (this._portDispatcher != null) { this._portDispatcher.Exit -= value; }; }
        }
        #endregion
    }
}
