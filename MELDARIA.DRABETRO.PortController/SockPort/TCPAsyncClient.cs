using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;
using System.Runtime.Remoting.Messaging;
using System.Collections.Generic;


namespace MELDARIA.DRABETRO.PortController.SockPort
{
	/// <summary>
	/// TCP connection with a blocking receive thread and a queued send thread. Callbacks run on
	/// those threads, not on the stored dispatcher.
	/// </summary>
	public class TCPAsyncClient : IDisposable
	{
		// 수신 TIME OUT ( ms )
		private const int TCP_ReceiveTimeout		= 5000;

		private Socket						m_sock;
        private Dispatcher					m_dspCallback;

        private bool                        m_bDisposed;

		// 수신을 위한 버퍼
		private byte[]						m_aryRcvBuffer;
		/// <summary>
		/// Default receive size, used when BeginReceive is given a size of 0 or less.
		/// </summary>
		private Int32						m_sizeReceiveBuffer = 2048;

        // 송신을 위한 버퍼 및 쓰레드
        protected MessageQueue<Byte[]> m_sendQueue = new MessageQueue<Byte[]>();

		// 쓰레드 정의
		private List<ThreadController>		m_listThread = null;
		private const Int32 c_idThreadReceive	= 0;
		private const Int32 c_idThreadSend		= 1;
		private const Int32 c_idThreadMAX		= 2;

        public TCPAsyncClient(Action<TCPAsyncClient> dlgProcessClose)
        {
            CreateThread();
            try
            {
                this.m_dspCallback = Dispatcher.CurrentDispatcher;
                this.ProcessClose = dlgProcessClose;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
		public TCPAsyncClient(Dispatcher dspCallback, Socket sock, Action<TCPAsyncClient> dlgProcessClose)
		{
			CreateThread();
			try
			{
				this.m_dspCallback	= dspCallback;
				this.m_sock			= sock;
				this.ProcessClose	= dlgProcessClose;
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		~TCPAsyncClient()
		{
			Dispose();
			DisposeThread();
		}

		#region IDisposable Members
        
        /// <summary>
        /// Closes only if a socket is still held, and releases the worker threads. The finalizer
        /// is suppressed once disposal has run.
        /// </summary>
        public void Dispose()
		{
			if (!this.m_bDisposed)
			{
                this.m_bDisposed = true;
                if (this.m_sock != null)
                    this.Close();
                DisposeThread();
				GC.SuppressFinalize(this);
			}
		}
		#endregion
        #region property

        /// <summary>
        /// 연결 여부 상태 점검
        /// </summary>
        public Boolean Connected
        {
            get 
            {
                return m_sock != null ? m_sock.Connected : false; 
            }
        }

        /// <summary>
        /// 연결이 성공/실패 했을때 발생되는 함수
        /// </summary>
        public Action<TCPAsyncClient, Boolean> ProcessConnect {get; private set;}

        /// <summary>
        /// 수신 완료후 발생되는 함수
        /// </summary>
        public Action<TCPAsyncClient, Byte[]> ProcessReceive{get; private set;}

        /// <summary>
        /// 송신이 완료되었을때 발생되는 함수
        /// </summary>
        public Action<TCPAsyncClient> ProcessSend{get; private set;}

        /// <summary>
        /// Socket이 Close 되었을때 발생되는 함수
        /// </summary>
        public Action<TCPAsyncClient> ProcessClose {get; private set;}
        
        #endregion property
        #region Connect Socket
        /// <summary>
        /// Connect 시도 완료(성공/실패) 및 Receive 시도
        /// </summary>
        /// <param name="ar"></param>
        protected void OnConnect(IAsyncResult ar)
        {
            Socket _sock = null;
            Boolean bConnected = false;
            try
            {
                _sock = ar.AsyncState as Socket;

                // 접속에 성공하였다(?)
                // SOCKET 이 CONNECT 되었다고 해서 정상적인 연결이라고는 볼 수 없다.(잘못되어있는 IP 일수 있음)
				//     데이타를 전송해 통신을 하다가 실패시 DISCONNECT 되었는지를 체크하여 최종 결정해야 한다.
                if (_sock.Connected)
                {
					// 접속이 성공하였으므로 DONE을 호출해 준다.
                    _sock.EndConnect(ar);
                    bConnected = true;
                }
            }
            catch (Exception)
			{
			}
			finally 
			{
                // 접속이 실패하였다(?)
                if (bConnected == false)
                {
                    // On failure, the member socket is closed and cleared only if it is still the
                    // one that was connecting. A newer socket from a later BeginConnect is left
                    // alone.
                    if (m_sock == _sock)
                    {
                        this.m_sock.Close();
                        this.m_sock = null;
                    }
                    else
                    {
                        if (_sock != null)
                        {
                            _sock.Close();                            
                        }
                    }
                }

                // Called on both success and failure, with bConnected set to tell them apart.
                if (this.ProcessConnect != null)
                    this.ProcessConnect(this, bConnected);
			}
		}
        #endregion
        #region Receive
        /// <summary>
        /// 데이터가 정상적으로 수신될때 발생되는 함수
        /// </summary>
        /// <param name="ar"></param>
        private void OnReceive(IAsyncResult ar)
		{
			try
			{
				SockState state = ar.AsyncState as SockState;
                Socket s = state.GetSocket();
                if (s.Connected == false)
                {
                    this.Close();
                }
                else
                {
                    int recBytes = s.EndReceive(ar);
                    if (recBytes > 0)
                    {
                        //Protocol 이 Datagram 으로 구현되어 있는 상황에서 간혹 DatGram 간섭이 발생해서
                        //Excessive Length 가 발생함.
                        //이 경우 Data-Loss 가 발생하게 되므로 이를 허용함.
                        //예: Turn on, Turn off Message 가 Combine 되서 들어오는 경우...
                        byte[] arrRev;

                        arrRev = new byte[recBytes];
                        Array.Copy(state.GetBuffer(), 0, arrRev, 0, recBytes);
                            
                        // The next receive is posted before the handler runs, so a slow handler
                        // does not stall the socket.
                        s.BeginReceive(state.GetBuffer(), 0, state.GetBufferSize(),
                            SocketFlags.None, new AsyncCallback(OnReceive), state);

                        if (this.ProcessReceive != null)
                            this.ProcessReceive(this, arrRev);
                    }
                    else
                    {
                        if (m_sock == s)
                        {
                            this.Close();
                        }
                        else
                        {
                            s.Close();
                        }
                    }
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
			    this.Close();
			}
			catch (Exception)
			{
				this.Close();
			}
		}
        #endregion
        #region Send
        private void OnSend(IAsyncResult ar)
        {
            try
            {
                Socket s = ar.AsyncState as Socket;
			    s.EndSend(ar);

				if(this.ProcessSend != null)
					this.ProcessSend(this);

                // More queued packets wake the send thread again, so each completed send pulls the
                // next one.
                if (m_sendQueue.Count > 0)
                {
                    SetThreadEvent(c_idThreadSend);
                }
            }
            catch(System.Net.Sockets.SocketException)
            {
			}
			catch(Exception)
			{
            }
        }
        #endregion

        #region Disconnect
        /// <summary>
        /// 소켓을 Close 시킨다.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.m_sock != null)
                {
                    Socket s = this.m_sock;
                    // The field is cleared first, so a reentrant Close or one of the worker
                    // threads sees null and stops. ProcessClose then runs only once per socket.
                    this.m_sock = null;
                    if (s.Connected)
                    {
                        // A peer that reset the connection makes Shutdown throw; the socket is
                        // still closed and the close reported below.
                        try
                        {
                            s.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                    s.Close();
                    s.Dispose();
					// Also clears queued outgoing packets that were not yet sent.
					EndThread();

                    if (this.ProcessClose != null)
                        this.ProcessClose(this);
                }
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// Half-closes the send side only. The receive thread then sees the peer's close and runs
        /// Close.
        /// </summary>
        public void Disconnect()
        {
            if (this.m_sock != null)
            {
                if (this.m_sock.Connected)
                {
                    this.m_sock.Shutdown(SocketShutdown.Send);
                }
                else
                {
                    this.Close();
                }
            }
        }
        #endregion
        #region Public Method
        /// <summary>
        /// 비동기식 접속 시도
        /// </summary>
        /// <param name="sHostAddress">HostName</param>
        /// <param name="nPortNo">Port 번호</param>
        /// <param name="dlgProcessConnect">연결 완료 후 발생되는 함수</param>
        /// <returns>결과</returns>
        public IAsyncResult BeginConnect(string sHostAddress, int nPortNo,
            Action<TCPAsyncClient, Boolean> dlgProcessConnect)
        {
            // Reconnecting closes the old socket first, which fires ProcessClose for it.
            if(this.m_sock != null)
                this.Close();

            this.ProcessConnect = dlgProcessConnect;
            this.m_sock = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            
            return this.m_sock.BeginConnect(sHostAddress, nPortNo, new AsyncCallback(this.OnConnect), this.m_sock);
        }
        /// <summary>
        /// 비동기식 접속 시도
        /// </summary>
        /// <param name="ipEndPoint">드라이버 정보 </param>
        /// <param name="dlgProcessConnect">연결 완료 후 발생되는 함수</param>
        /// <returns>결과</returns>
		public IAsyncResult BeginConnect(IPEndPoint ipEndPoint, IPEndPoint localIpEndPoint, Action<TCPAsyncClient, Boolean> dlgProcessConnect)
		{
			if(this.m_sock != null)
				this.Close();

			this.ProcessConnect = dlgProcessConnect;
			this.m_sock = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binding the local endpoint before the connect fixes the source address or port.
            if (localIpEndPoint != null)
            {
                this.m_sock.Bind(localIpEndPoint);
            }

			return this.m_sock.BeginConnect(ipEndPoint, new AsyncCallback(this.OnConnect), this.m_sock);
		}
		public IAsyncResult BeginConnect(IPEndPoint ipEndPoint, Action<TCPAsyncClient, Boolean> dlgProcessConnect)
		{
			return this.BeginConnect(ipEndPoint, null, dlgProcessConnect);
		}
		/// <summary>
		/// 비동기식 데이터 수신 대기 시도
		/// </summary>
		/// <param name="nReceiveBufferSize">수신 받을 버퍼 사이즈</param>
		/// <param name="dlgProcessReceive">서버로 부터 데이터 수신 후 발생되는 함수</param>
		/// <returns>결과</returns>
		public IAsyncResult BeginReceive(int nReceiveBufferSize, Action<TCPAsyncClient, Byte[]> dlgProcessReceive)
		{
			this.ProcessReceive = dlgProcessReceive;
			return BeginSyncReceive(nReceiveBufferSize);
		}

		/// <summary>
		/// The receive timeout is 5000 ms, so the blocking Receive wakes up regularly. A timeout
		/// just loops again and is not treated as an error.
		/// </summary>
		protected AsyncResult BeginSyncReceive(int sizeReceiveBuffer)
		{
			if(sizeReceiveBuffer > 0)
				m_sizeReceiveBuffer = sizeReceiveBuffer;

			m_aryRcvBuffer = new byte[m_sizeReceiveBuffer];
			m_sock.ReceiveTimeout = TCP_ReceiveTimeout;
			StartThread(c_idThreadReceive);
			return null;
		}
		internal ThreadController.THREAD_PROCESS_RESULT ThreadReceiveProcess(Int32 idThread)
		{
			ThreadController.THREAD_PROCESS_RESULT eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;
			try
			{
				Int32 nRecBytes = 0;
                if(m_sock == null)
                {
                    eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
                }
                else
                {
					SocketError err = SocketError.Success;
				    // The overload with an out error code returns socket errors instead of
				    // throwing, so only other failures reach the catch.
				    nRecBytes = m_sock.Receive(m_aryRcvBuffer, 0, m_sizeReceiveBuffer, SocketFlags.None, out err);

					if(err == SocketError.TimedOut)							// TIME OUT인 경우
					{
						return eResult;
					}
					if(err != SocketError.Success)							// 통신 실패시 쓰레드 종료 및 대기
					{
						Close();											// Socket Port를 Close시킴
						eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
					}


                    // After a non-timeout error nRecBytes is 0, so Close runs a second time. That
                    // is harmless, because m_sock is already null.
                    if (nRecBytes > 0)
                    {
                        //Protocol 이 Datagram 으로 구현되어 있는 상황에서 간혹 DatGram 간섭이 발생해서
                        //Excessive Length 가 발생함.
                        //이 경우 Data-Loss 가 발생하게 되므로 이를 허용함.
                        //예: Turn on, Turn off Message 가 Combine 되서 들어오는 경우...
                        byte[] arrRev;

                        // The data is copied out of the shared buffer, because the next Receive
                        // overwrites it.
                        arrRev = new byte[nRecBytes];
                        Array.Copy(m_aryRcvBuffer, 0, arrRev, 0, nRecBytes);

                        if (this.ProcessReceive != null)
                        {
                            this.ProcessReceive(this, arrRev);
							eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;
                        }
                    }
                    else
                    {
                        // Zero bytes with Success means the peer closed the connection gracefully.
                        Close();										// Socket Port를 Close시킴
						eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
                    }
                }
            }
			catch (Exception)
			{
				eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
            }
			return eResult;
		}
        #endregion

        #region Send Packet
        /// <summary>
        /// 비동기식 데이터 송신 시도
        /// </summary>
        /// <param name="buffer">송신할 데이터</param>
        /// <param name="dlgProcessSend">송신 완료 후 발생되는 함수</param>
        /// <returns>결과</returns>
        public IAsyncResult BeginSend(Byte[] buffer, Action<TCPAsyncClient> dlgProcessSend)
        {
            this.ProcessSend = dlgProcessSend;
            
            if (this.m_sock != null)
            {
                // Packets are queued only while a socket exists. Otherwise the buffer is silently
                // dropped.
                this.m_sendQueue.Add(buffer);

                StartThread(c_idThreadSend);
                SetThreadEvent(c_idThreadSend);
            }
            return null;
        }

        private ThreadController.THREAD_PROCESS_RESULT ThreadSendProcess(Int32 idThread)
		{
			ThreadController.THREAD_PROCESS_RESULT eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;
			try
			{
                if (m_sock == null)
                {
                    eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
                }
                else
                {
                    // One packet is sent per wakeup. The rest are sent through OnSend signalling
                    // the thread again.
                    var pPacket = m_sendQueue.Get();

                    if (this.m_sock != null && pPacket != null)
                    {
                        this.m_sock.BeginSend(pPacket, 0, pPacket.Length, SocketFlags.None,
                            new AsyncCallback(this.OnSend), this.m_sock);
                        eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;
                    }
                }
            }
			catch (Exception)
			{
				eResult = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
            }
			return eResult;
		}
        #endregion
        #region Thread
        /// <summary>
        /// Thread indexes must match c_idThreadReceive and c_idThreadSend, because the threads are
        /// looked up by list position.
        /// </summary>
        private bool CreateThread()
		{
            m_listThread = new List<ThreadController>();
            m_listThread.Add(new ThreadController(c_idThreadReceive, ThreadReceiveProcess, System.Threading.ThreadPriority.AboveNormal, false));
            m_listThread.Add(new ThreadController(c_idThreadSend, ThreadSendProcess, System.Threading.ThreadPriority.AboveNormal, true));
            return true;
        }
		private bool DisposeThread()
		{
			Boolean	bRet = false;
			foreach(var pThread in m_listThread)
			{
				if(pThread.DisposeThread())
					bRet = true;
			}
			return bRet;
		}
		private bool StartThread(Int32 idThread)
		{
			Boolean	bRet = false;
			if(idThread < 0 || idThread >= m_listThread.Count)
				return bRet;

			var pThread = m_listThread[idThread];
			if(pThread != null)
			{
				if(pThread.StartThread())
					bRet = true;
			}
			return bRet;
		}
		private bool EndThread()
		{
			Boolean	bRet = false;
			m_sendQueue.Clear();
			foreach(var pThread in m_listThread)
			{
				if(pThread.EndThread())
					bRet = true;
			}
			return bRet;
		}
		private bool EndThread(Int32 idThread)
		{
			Boolean	bRet = false;
			if(idThread < 0 || idThread >= m_listThread.Count)
				return bRet;
			
			var pThread = m_listThread[idThread];
			if(pThread != null) 
			{
				if(idThread == c_idThreadSend)
				{
					m_sendQueue.Clear();
				}

				if(pThread.EndThread())
					bRet = true;
			}
			return bRet;
		}
		private bool SetThreadEvent(Int32 idThread)
		{
			Boolean	bRet = false;
			if(idThread < 0 || idThread >= m_listThread.Count)
				return bRet;

			var pThread = m_listThread[idThread];
			if(pThread != null) 
			{
				if(pThread.SetEvent())
					bRet = true;
			}
			return bRet;
		}
		#endregion //End region Thread
		#region KEEP ALIVE
		public bool SetKeepAlive(int KeepAliveOn, int KeepAliveStartTime, int KeepAliveInterval)
		{
			Boolean	bRet = false;
			try
			{
				if(m_sock != null)
				{
					m_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

					List<byte> inArr = new List<byte>();
					inArr.AddRange(System.BitConverter.GetBytes(KeepAliveOn));
					inArr.AddRange(System.BitConverter.GetBytes(KeepAliveStartTime));
					inArr.AddRange(System.BitConverter.GetBytes(KeepAliveInterval));
					// Three 4-byte little-endian ints make a 12-byte keep-alive structure, for
					// example on=1, start 5000 ms, interval 1000 ms.
					m_sock.IOControl(IOControlCode.KeepAliveValues, inArr.ToArray(), null);
					bRet = true;
				}
			}
			catch(Exception)
			{
				bRet = false;
			}
			return bRet;
		}
		#endregion
		#region Property Setting
		public bool AttachProcessClose(Action<TCPAsyncClient> dlgProcessClose)
		{
			Boolean	bRet = false;
			try
			{
				this.ProcessClose = dlgProcessClose;
				bRet = true;
			}
			catch(Exception)
			{
				bRet = false;
			}
			return bRet;
		}
		//Sock Port Client Config 시 IPEndPoint 확인 수단으로 사용
		public IPEndPoint GetClientEndPoint
		{
			// Throws once the socket is closed, because m_sock is then null.
			get{	return m_sock.RemoteEndPoint as IPEndPoint;		}
		}
		public IPEndPoint GetLocalEndPoint
		{
			get{	return m_sock.LocalEndPoint as IPEndPoint;		}
		}
		#endregion
	}
}
