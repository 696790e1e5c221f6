/*
 * Provides the shared machinery for remote communication units built on PortController: a FIFO
 * send queue, a one-second timeout tick, and event relays to the application. Each port callback
 * (status change, data received, server accept) first runs an overridable Process hook that maps
 * the port to a client id. The matching public event is then posted to the application dispatcher.
 * Sending happens in two steps: PostSendMessage copies and enqueues the bytes, and
 * ProcessSendMessage, reached through SendMessageChecked, sends one message per call and raises
 * itself again while the queue is non-empty. The IUnitRemote methods are defaults that derived
 * classes override.
 */
using System;
using System.Text;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Threading;

using MELDARIA.DRABETRO.PortController;

namespace BASE.UNUIT
{
	public class UnitRemoteBase : UnitBase, IUnitRemote
	{
        //Timer
        private const uint TIMEOUT_INTERVAL = 1000;     // 1초
        #region 있음
        public const int CLIENT_START_ID = 1;    // Pool ID 
        public const int CLIENT_ALL_ID   = 0;    // All Client ID(Broadcast용)
        /// <summary>
        /// Nothing in this class changes _status after the constructor sets it to closed, so a
        /// derived class must update it before IsConnected can report true.
        /// </summary>
        protected int _status;
        /// <summary>
        /// In this class this field only gates the GetTimeText methods, which return an empty
        /// string while it is null.
        /// </summary>
        protected PortController _portCurrentController;

        // For sending Message. Sending message Queue현재는 FIFO
        protected MessageQueue<byte[]> _queSendMessage;

        /// <summary>
        /// Ticks every TIMEOUT_INTERVAL milliseconds into OnTimeout; the constructor leaves it
        /// disabled, and the finalizer disposes it.
        /// </summary>
        protected Timer _timerTimeout = null;
        /// <summary>
        /// Counts ticks since construction and is not reset anywhere in this class, so the fifth
        /// tick passes 5 to ProcessTimeout.
        /// </summary>
        protected uint _counterTimer = 0;
        /// <summary>
        /// Carries the send-queue callbacks; when it is null, OnSendMessageChecked runs the
        /// handlers on the calling thread.
        /// </summary>
        protected Dispatcher _callbackDispatcher;
        protected string _namePortType = string.Empty;        

        public int Status
        {
            get { return _status; }
        }

        /// <summary>
        /// The idClient passed to these delegates is the id returned by the matching Process hook,
        /// or the id supplied with a server accept.
        /// </summary>
        public delegate void StateChangeHandler(int idClient, int status);
        public delegate void MessageReceiveHandler(int idClient, byte[] message);
        public delegate void SendMessageCheckHandler(PortController portController);
        public delegate void ServerAcceptHandler(int idClient);
        public delegate void CommMessageHandler(PortController.PortDirection comDirect, string textMessage);

        public string Name { get; set; }

        public event StateChangeHandler ConnectionStateChanged;          // 연결 완료 Event
        public event MessageReceiveHandler MessageReceived;              // Message 수신 완료 Event
        public event ServerAcceptHandler ServerAccepted;                 // Server Accept Event
        public event CommMessageHandler MonitorCommMessage;
        public event SendMessageCheckHandler SendMessageChecked;

        /// <summary>
        /// Assigning SendMessageChecked with = installs ProcessSendMessage as its first handler, so
        /// raising the event always sends queued data; subscribers added later with += run after
        /// it.
        /// </summary>
        public UnitRemoteBase()
        {
            _status = c_PortStatus_Close;

            _timerTimeout = new Timer();
            _timerTimeout.Interval = TIMEOUT_INTERVAL;
            _timerTimeout.Elapsed += new ElapsedEventHandler(OnTimeout);
            _counterTimer = 0;

            _queSendMessage = new MessageQueue<byte[]>();
            _namePortType = string.Empty;

            _callbackDispatcher = CreateUnitDispatcher(this);

            SendMessageChecked = new SendMessageCheckHandler(ProcessSendMessage);
        }

		/// <summary>
		/// Stops the timer and releases it during finalization, so OnTimeout is no longer raised
		/// for a collected unit.
		/// </summary>
		~UnitRemoteBase()
		{
            if(_timerTimeout != null)
            {
                _timerTimeout.Enabled = false;
                _timerTimeout.Dispose();
            }
        }

        

        /// <summary>
        /// The hook chooses the client id first, then ConnectionStateChanged is queued
        /// asynchronously on the application dispatcher; if the hook throws, the exception is
        /// swallowed and no event is raised.
        /// </summary>
        protected void OnPortStatusChanged(PortController portController, int status)
        {
            try
            {
                int id = ProcessPortStatusChanged(portController, status);
                if (ConnectionStateChanged != null)
                {
                    _appDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, ConnectionStateChanged, id, status);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Hook that returns the client id for a status change; without an override every change is
        /// reported under the default id.
        /// </summary>
        protected virtual int ProcessPortStatusChanged(PortController portController, int status)
        {             
            // Derived Class에서 Override
            return (int)PortController.PortControllerId.ID_DEFAULT;
        }

        /// <summary>
        /// Follows the same pattern for incoming bytes; MessageReceived handlers later receive the
        /// same array reference that was passed in here.
        /// </summary>
        protected void OnPortDataReceived(PortController portController, byte[] message)
        {
            try
            {
                int id = ProcessPortDataReceived(portController, message);
                if (MessageReceived != null)
                {
                    _appDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, MessageReceived, id, message);
                }
            }
            catch (Exception)
            {
            }
        }

        protected virtual int ProcessPortDataReceived(PortController portController, byte[] message)
        {
            // Derived Class에서 Override
            return (int)PortController.PortControllerId.ID_DEFAULT;
        }

        /// <summary>
        /// Unlike the other relays, the client id comes from the caller rather than from the hook,
        /// and this method is public.
        /// </summary>
        public void OnPortServerAccepted(PortController portServer, PortController portClient, int idClient)
        {
            try
            {
                ProcessPortServerAccepted(portServer, portClient, idClient);
                if (ServerAccepted != null)
                {
                    _appDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, ServerAccepted, idClient);
                }
            }
            catch (Exception)
            {
            }
        }

        protected virtual void ProcessPortServerAccepted(PortController portServer, PortController portClient, int idClient)
        {
            // Common에서 Derived Class에 알림
        }

        /// <summary>
        /// Sends at most one queued message per call. With three messages queued, the first call
        /// sends one and raises SendMessageChecked again, which sends the second, and so on until
        /// the count reaches zero. If the port is null or closed, the whole queue is discarded
        /// instead. Each sent message is also reported to MonitorCommMessage decoded as ASCII, so
        /// bytes above 127 appear as '?'.
        /// </summary>
        protected void ProcessSendMessage(PortController portController)
        {
            try
            {
                if (portController != null && portController.IsOpen())
                {
                    byte[] message = _queSendMessage.Get(); // Sending message queue에서 꺼냄.
                    if (message != null)
                    {
                        portController.SendData(message);
                        OnMonitorComMessage(PortController.PortDirection.PORT_DIRECT_SEND, ASCIIEncoding.ASCII.GetString(message));
                        if (_queSendMessage.Count > 0)
                        {
                            OnSendMessageChecked(portController);
                        }
                    }
                }
                else
                {
                    ClearSendMessage();
                }
            }
            catch (Exception)
            {
            }

            return;
        }

        /// <summary>
        /// Posts a traffic line to subscribers on the application dispatcher; with no subscriber
        /// nothing happens.
        /// </summary>
        internal void OnMonitorComMessage(PortController.PortDirection comDirect, String textMessage)
        {
            try
            {
                if (MonitorCommMessage != null)
                {
                    _appDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, MonitorCommMessage, comDirect, textMessage);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so ProcessTimeout overrides
        /// must marshal any UI work themselves.
        /// </summary>
        protected void OnTimeout(object sender, ElapsedEventArgs e)
        {
            _counterTimer++;    // Timer 1초에 1식 증가 

            ProcessTimeout(_counterTimer);
            
            return;
        }

        protected virtual void ProcessTimeout(uint counterTimer)
        {
			// Derived Class에서구현 해서 사용한다.			
        }

        /// <summary>
        /// Opens the port only when a controller exists and is not yet open. An already-open port,
        /// a null info or controller, and an exception all give false, so false does not always
        /// mean the port is closed.
        /// </summary>
        protected bool OpenPort(ClientPortInfo portInfo)
        {
            bool	bResult = false;

            if(portInfo == null)
            {
                return bResult;
            }

            try
            {
                if (portInfo.portController != null)
                {
                    if (!portInfo.portController.IsOpen())
                    {
                        bResult = portInfo.portController.OpenPort();
                    }
                }
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Reports the closed status through OnPortStatusChanged only when the port was open, which
        /// lets the derived hook see it. The controller reference is cleared even for a port that
        /// was already closed, so OpenPort fails on this ClientPortInfo afterwards. The result is
        /// true only if a close actually succeeded.
        /// </summary>
        protected bool ClosePort(ClientPortInfo portInfo)
        {
            bool	bResult = false;

            if (portInfo == null)
            {
                return bResult;
            }

            try
            {
                if (portInfo.portController != null)
                {
                    if (portInfo.portController.IsOpen())
                    {                        
                        bResult = portInfo.portController.ClosePort();
                        OnPortStatusChanged(portInfo.portController, c_PortStatus_Close);
                    }
                    portInfo.portController = null;
                }
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// The asynchronous path through the unit dispatcher lets ProcessSendMessage raise itself
        /// again without nesting. Without a dispatcher the handlers run synchronously, and each
        /// remaining queued message adds one nested call.
        /// </summary>
        protected void OnSendMessageChecked(PortController portController)
        {
            try
            {
                if (SendMessageChecked != null)
                {
                    if (_callbackDispatcher != null)
                    {
                        _callbackDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, SendMessageChecked, portController);
                    }
                    else
                    {
                        SendMessageChecked(portController); // now Caller has dispatcher, background thread
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Queues a copy of the message only while the port is open, so the caller may reuse its
        /// buffer immediately, and then triggers sending. A true result means the message was
        /// queued, not that it was sent; a null info or message, a closed port, or any exception
        /// gives false.
        /// </summary>
        protected bool PostSendMessage(ClientPortInfo portInfo, byte[] message)
        {
            bool bResult = false;

            if(portInfo == null)
            {
                return bResult;
            }

            if (message == null)
                return bResult;

            try
            {
                if (message.Length >=0 && portInfo.portController.IsOpen())
                {
                    // Sending Message Queue에 넣고 Message Event를 발생시킴.
                    byte[] messageCopy = new byte[message.Length];
                    Array.Copy(message, messageCopy, message.Length);
                    _queSendMessage.Add(messageCopy);
                    
                    OnSendMessageChecked(portInfo.portController);               
                              
                    bResult = true;
                }
            }
            catch (Exception)
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Returns true only if something was discarded; an empty queue gives false.
        /// </summary>
        protected bool ClearSendMessage()
        {
            if(_queSendMessage.Count <= 0)
            {
                return false;
            }

            _queSendMessage.Clear();

            return true;
        }
        #endregion 있음
        #region IUnitRemote Members
        
		/// <summary>
		/// The IUnitRemote defaults below all report failure until a derived unit overrides them.
		/// </summary>
		public virtual bool Initialize(string pathFileName, System.Windows.Controls.Grid gridController)
		{
			return (false);
		}
		

		public virtual bool Connect(TargetDevice device)
		{
			return	(false);
		}

		public virtual bool Disconnect()
		{
			return	(false);
		}

		public virtual bool SendMessage(int idClient, byte[] message)
		{
			return	(false);
		}

        /// <summary>
        /// Delegates to the static PortController.GetTimeText, but only when a current controller
        /// is set; otherwise, or if that call throws, the result is empty.
        /// </summary>
        public string GetTimeText(PortController.PortDirection eDirection, byte[] message)
        {
            string sTime = string.Empty;

            try
            {
                if (_portCurrentController != null)
                {
                    sTime = PortController.GetTimeText(eDirection, message);
                }
            }
            catch (Exception)
            {
                sTime = string.Empty;
            }

            return sTime;
        }

        /// <summary>
        /// Same rules as the byte overload, for text messages.
        /// </summary>
        public string GetTimeText(PortController.PortDirection eDirection, string message)
        {
            string sTime = string.Empty;

            try
            {
                if (_portCurrentController != null)
                {
                    sTime = PortController.GetTimeText(eDirection, message);
                }
            }
            catch (Exception)
            {
                sTime = string.Empty;
            }

            return sTime;
        }

        /// <summary>
        /// Checks only the unit-wide _status and ignores idClient, so a multi-client unit needs an
        /// override to answer per client.
        /// </summary>
        public virtual bool IsConnected(int idClient = (int)PortController.PortControllerId.ID_DEFAULT)
		{
            bool isConnected = false;
            if (_status == c_PortStatus_Connect)
            {
                isConnected = true;
            }

			return isConnected; 
		}

        public virtual bool IsServerPort()
        {
            return false;   // Default (Client)
        }

        public virtual int GetStatus()
        {             
            return _status;
        }

		/// <summary>
		/// Returns whatever name a derived class stored; the constructor leaves it empty.
		/// </summary>
		public virtual string GetPortTypeName()
		{
			return	(_namePortType);
		}
        #endregion IUnitRemote Members
    }
}
