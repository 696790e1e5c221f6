/*
 * Drives one socket port through the shared PortDriver callbacks, choosing at OpenPort between a
 * TCP listener, a TCP client, a UDP receiver and a multicast receiver from the stored
 * SocketPortConfig. The handlers below are passed to TCPServer, TCPAsyncClient and UDPClient as
 * callbacks; they update _tcpClient, _udpClient and _IsOpen and forward data and status through
 * ProcessReceive and ProcessChangeStatus. A server driver builds one child driver per accepted
 * connection, which shares the server's callbacks and routes that connection's received data.
 * SetPortConfig, ChangePortNumber and ChangeEndPoint only succeed while the port is closed, so
 * they must come before OpenPort.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
	public class SocketPortDriver : PortDriver
	{
		protected const int c_nReceiveBufferSize		= 2048;
		protected TCPServer			_tcpServer			= null;
		protected TCPAsyncClient	_tcpClient			= null;
		protected UDPClient			_udpClient			= null;
		/// <summary>
		/// Holds the port type and endpoints; it is replaced or edited only while the port is
		/// closed.
		/// </summary>
		protected SocketPortConfig	_PortConfig			= null;
		//-------------------------------------------------------
		public SocketPortDriver()
		{
			_tcpServer		= null;
			_tcpClient		= null;
			_udpClient		= null;
			_PortConfig		= new SocketPortConfig();
			ReceiveBufferSize = c_nReceiveBufferSize;
		}
		/// <summary>
		/// Builds a driver that is already open for one accepted connection, copying the server's
		/// receive, status and accept callbacks so the owner sees child traffic through the same
		/// handlers. idClient is not stored.
		/// </summary>
		protected SocketPortDriver(SocketPortDriver server, TCPAsyncClient pClient, int idClient)
		{
			_tcpServer		= null;
			_tcpClient		= pClient;
			_udpClient		= null;
			_PortConfig		= new SocketPortConfig();
            // Reads the accepted socket's RemoteEndPoint, so the child config records the peer
            // address.
            _PortConfig.ClientEndPoint = pClient.GetClientEndPoint;
			ReceiveBufferSize = c_nReceiveBufferSize;

			_ProcessReceive			= server._ProcessReceive;
			_ProcessChangeStatus	= server._ProcessChangeStatus;
			_ProcessServerAccept	= server._ProcessServerAccept;

			_IsOpen	= true;
		}
		/// <summary>
		/// Each close is wrapped on its own, so a failing close does not keep the other handles
		/// from being released.
		/// </summary>
		~SocketPortDriver()
		{
			if(_tcpServer != null)
			{
				try
				{
					_tcpServer.Close();
				}
				catch(Exception) {}
				_tcpServer = null;
			}
			if(_tcpClient != null)
			{
				try
				{
					_tcpClient.Close();
					_tcpClient.Dispose();
				}
				catch(Exception) {}
				_tcpClient = null;
			}
			if(_udpClient != null)
			{
				try
				{
					_udpClient.Close();
					_udpClient.Dispose();
				}
				catch(Exception) {}
				_udpClient = null;
			}
		}
		//-------------------------------------------------------
		#region TCP Socket
		private void OnTcpClose(TCPAsyncClient pClient)
		{
			if(pClient != null)
			{
				// _tcpClient can already be null here, for example after ClosePort.
				if(pClient.Equals(_tcpClient))
				{
					_tcpClient = null;
				}
			}

			// Close is reported for any client passed in, whether or not it was the current one.
			ProcessChangeStatus(PortStatusCode.c_PortStatus_Close);
			_IsOpen = false;
		}
		private void OnTcpAccept(TCPAsyncClient pClient)
		{
			if(pClient != null)
			{
				Int32 idClient = GetClientID(pClient);
				// A negative id rejects the connection, so no child driver is made and no receive
				// starts. GetClientID gives 0 when no id function is set or it throws, which
				// passes this check.
				if(idClient >= 0)
				{
					SocketPortDriver portClient = new SocketPortDriver(this, pClient, idClient);

					// The server keeps only the first accepted client as its own _tcpClient, until
					// that client closes. Later clients are reachable only through their child
					// drivers.
					if(_tcpClient == null)
					{
						_tcpClient = pClient;
					}

					// Replaces the close handler that TCPServer attached. It clears the server's
					// _tcpClient only when this is that first client, then lets the child report
					// Close through the shared callbacks.
					pClient.AttachProcessClose(c =>
					{
						if(c == _tcpClient)
						{
							_tcpClient = null;
						}
						portClient.OnTcpClose(c);
					});
					// The child's OnTcpReceive passes data on because the child's _tcpClient is
					// this connection and the child is open.
					pClient.BeginReceive(ReceiveBufferSize, portClient.OnTcpReceive);
					ProcessServerAccept(portClient, idClient);

					_IsOpen = true;
				}
			}
		}
		/// <summary>
		/// A null client or a failed connect reports Close. On success, receive starts before
		/// Connect is reported.
		/// </summary>
		private void OnTcpConnect(TCPAsyncClient pClient, bool bSuccess)
		{
			if(pClient != null)
			{
				if(bSuccess)
				{
					_tcpClient = pClient; 
					_tcpClient.BeginReceive(ReceiveBufferSize, OnTcpReceive);

					ProcessChangeStatus(PortStatusCode.c_PortStatus_Connect);
					_IsOpen = true;
					return;
				}
			}
			ProcessChangeStatus(PortStatusCode.c_PortStatus_Close);
			_IsOpen = false;
		}
		private void OnTcpReceive(TCPAsyncClient pClient, byte[] aryData)
		{
			try 
			{
				// Data from a client that is no longer current, or data that arrives after close,
				// is dropped. Exceptions from ProcessReceive are swallowed so they do not reach
				// TCPAsyncClient's receive loop.
				if(pClient == _tcpClient && _IsOpen)
				{
					ProcessReceive(aryData);
				}
			}
			catch(Exception) 
			{
			}
		}
		private void OnTcpSend(TCPAsyncClient pClient)
		{
		}
		#endregion

		#region UDP Socket
		private void OnUdpClose(UDPClient pClient)
		{
			_udpClient = null;

			ProcessChangeStatus(PortStatusCode.c_PortStatus_Close);
			_IsOpen = false;
		}
		private void OnUdpReceive(UDPClient pClient, byte[] aryData)
		{
			try 
			{
				if(pClient == _udpClient && _IsOpen)
				{
					ProcessReceive(aryData);
				}
			}
			catch(Exception) 
			{
			}
		}
		private void OnUdpSend(UDPClient pClient)
		{
		}
		#endregion

		//-------------------------------------------------------
		#region Port Control
		protected Int32 GetClientID(TCPAsyncClient pClient)
		{
			Int32 idClient = 0;
			try 
			{
				if(_FuncGetNewClientID != null)
				{
					idClient = _FuncGetNewClientID(pClient);
				}

			}
			catch(Exception) 
			{
				idClient = 0;
			}
			return idClient;
		}

		public override Boolean IsOwnClient(TCPAsyncClient pClient)
		{
			Boolean bRet = false;

			if(_tcpClient != null)
			{
				if(_tcpClient.Equals(pClient))
				{
					bRet = true;
				}
			}
			return bRet;	
		}
		
		public override Boolean IsServer()
		{
			return _PortConfig.IsServer();
		}
		public override Boolean OpenPort()
		{
			Boolean	bRet = false;
			// Opening a port that is already open returns false and changes nothing.
			if(IsOpen()) return false;
			try
			{
				int portStatus = PortStatusCode.c_PortStatus_Close;
				switch(_PortConfig.PortType)
				{
					case SocketPortConfig.SocketPortType.SocketPort_TcpServer :
						// Accepted sockets first get OnTcpClose as their close handler;
						// OnTcpAccept then replaces it for each client.
						_tcpServer = new TCPServer(OnTcpClose);
						_tcpServer.BeginAccept(_PortConfig.ServerPortNumber, OnTcpAccept);

						// A listening server reports Wait. Only a finished client connect reports
						// Connect.
						portStatus = PortStatusCode.c_PortStatus_Wait;
						bRet = true;
						break;
					case SocketPortConfig.SocketPortType.SocketPort_TcpClient :
						_tcpClient = new TCPAsyncClient(OnTcpClose);
						// This reports Wait, not Connect, before the connect starts, so the Connect or
						// Close that OnTcpConnect reports once the connect ends always comes last.
						_IsOpen	= true;
						ProcessChangeStatus(PortStatusCode.c_PortStatus_Wait);
						_tcpClient.BeginConnect(_PortConfig.ClientEndPoint, 
												_PortConfig.LocalEndPoint, 
												OnTcpConnect);
						bRet = true;
						// Returns early because _IsOpen and the status were already set above. If
						// BeginConnect throws, bRet is still false, so the finally block resets
						// the handles and reports Close.
						return bRet;
					case SocketPortConfig.SocketPortType.SocketPort_UDP:
						_udpClient = new UDPClient(OnUdpClose);
						_udpClient.BeginReceive(_PortConfig.ServerPortNumber, OnUdpReceive);
						// UDP and multicast have no connect step, so they report Connect at once.
						portStatus = PortStatusCode.c_PortStatus_Connect;
						bRet = true;

						break;
					case SocketPortConfig.SocketPortType.SocketPort_MULTICAST:
						_udpClient = new UDPClient(OnUdpClose);
						_udpClient.BeginReceiveMulticast(_PortConfig.ClientEndPoint, OnUdpReceive);
						portStatus = PortStatusCode.c_PortStatus_Connect;
						bRet = true;
						break;
				}

				if (bRet)
				{
					_IsOpen	= true;
					ProcessChangeStatus(portStatus);
				}
			}
			catch(Exception) 
			{
			}
			finally
			{
				// A port type that matches no case also lands here and reports Close.
				if(!bRet)	// Exception 조치
				{
					_tcpServer = null;
					_tcpClient = null;
					_udpClient = null;
					_IsOpen = false;
					ProcessChangeStatus(PortStatusCode.c_PortStatus_Close);
				}
			}
			return bRet;
		}
		public override Boolean ClosePort()
		{
			Boolean bRet = false;
			if(!IsOpen()) return false;
			try
			{
				// Close is reported before the sockets close. For a TCP client,
				// TCPAsyncClient.Close then calls OnTcpClose while _tcpClient is still set, which
				// reports Close again.
				ProcessChangeStatus(PortStatusCode.c_PortStatus_Close);
				if(_PortConfig.PortType != SocketPortConfig.SocketPortType.SocketPort_UDP &&
					_PortConfig.PortType != SocketPortConfig.SocketPortType.SocketPort_MULTICAST)
				{
					if(_tcpServer != null)
					{
						_tcpServer.Close();
						_tcpServer = null;
					}
					if(_tcpClient != null)
					{
						_tcpClient.Close();
						_tcpClient = null;
					}
				}
				else
				{
					if(_udpClient != null)
					{
						_udpClient.Close();
						_udpClient = null;
					}
				}

				bRet = true;
			}
			catch(Exception) 
			{
				bRet = false;
			}
			finally
			{
				// Every handle and the open flag are cleared even if a close threw, so OpenPort
				// can run again.
				_tcpServer = null;
				_tcpClient = null;
				_udpClient = null;
				_IsOpen		= false;
			}
			return bRet;
		}
		//-------------------------------------------------------
		public override Boolean SendData(Byte bData)
		{
			if(!IsOpen()) return false;
			Byte[] arySend = new Byte[2];
			arySend.Initialize();
			arySend.SetValue(bData, 0);
			try 
			{

				if(_PortConfig.PortType != SocketPortConfig.SocketPortType.SocketPort_UDP &&
					_PortConfig.PortType != SocketPortConfig.SocketPortType.SocketPort_MULTICAST)
				{
					if(_tcpClient != null)
						_tcpClient.BeginSend(arySend, OnTcpSend);

					_udpClient = null;
				}
				else
				{
					if(_udpClient != null)
						_udpClient.BeginSend(arySend, _PortConfig.ClientEndPoint, OnUdpSend);

					_tcpClient = null;
				}
			}
			catch(Exception) 
			{
				return false;
			}
			return true;
		}
		public override Boolean	SendMessage(Byte[] tMessage)
		{
			// A null or empty message is rejected before the open check.
			if(tMessage == null || tMessage.Length <= 0) return false;
			if(!IsOpen())		   return false;

			try 
			{
				// TCP types send on _tcpClient, which for a server is only the first accepted
				// client. TCPAsyncClient queues the buffer, so true means it was queued, not
				// delivered.
				if(_PortConfig.PortType != SocketPortConfig.SocketPortType.SocketPort_UDP &&
					_PortConfig.PortType != SocketPortConfig.SocketPortType.SocketPort_MULTICAST)
				{
					if(_tcpClient != null)
						_tcpClient.BeginSend(tMessage, OnTcpSend);

					_udpClient = null;
				}
				else
				{
					if(_udpClient != null)
						_udpClient.BeginSend(tMessage, _PortConfig.ClientEndPoint,OnUdpSend);

					_tcpClient = null;
				}
			}
			catch(Exception) 
			{
				return false;
			}
			return true;
		}

		public override Boolean SetPortConfig(PortConfig portConfig)
		{
			Boolean bRet = false;
			try 
			{
				// A config of another type makes config null, so IsEnable throws; the catch turns
				// that into false.
				SocketPortConfig config = portConfig as SocketPortConfig;
				if(IsOpen())					return bRet;
				if(config.IsEnable())
				{
					_PortConfig = config;
					bRet = true;
				}
			}
			catch(Exception) 
			{
				bRet = false;
			}
			return bRet;
		}

		public override Boolean ChangePortNumber(Int32 portNumber)
		{
			Boolean bRet = false;
			try 
			{
				if(IsOpen())					return bRet;
				if(_PortConfig.IsEnable())
				{
					_PortConfig.ServerPortNumber = portNumber;
					// Both the listen port and the remote port are set, so the number applies to
					// whichever type opens next. For example, 5000 sets ServerPortNumber to 5000
					// and ClientEndPoint to the same address at port 5000.
					_PortConfig.ClientEndPoint.Port = portNumber;
					bRet = true;
				}
			}
			catch(Exception) 
			{
				bRet = false;
			}
			return bRet;
		}
		public override Boolean ChangeEndPoint(IPEndPoint endPoint)
		{
			Boolean bRet = false;
			try 
			{
				if(IsOpen())					return bRet;
				if(_PortConfig.IsEnable())
				{
					// The stored endpoint is used as the TCP connect target, the multicast group
					// and the UDP send target.
					_PortConfig.ClientEndPoint = endPoint;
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
	}
}
