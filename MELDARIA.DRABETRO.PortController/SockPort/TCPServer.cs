using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Windows.Threading;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
    /// <summary>
    /// Listening socket. Each accepted connection becomes a TCPAsyncClient and is handed to the
    /// accept handler registered for its local port.
    /// </summary>
    public class TCPServer
    {
        private Socket                      _server;
        private Action<TCPAsyncClient>      m_dlgClientClosed;
        private Dispatcher                  m_dspCallback;
        
        private Dictionary<Int32, Action<TCPAsyncClient>> m_dicProcessAccept = new Dictionary<int,Action<TCPAsyncClient>>();

        /// <param name="dlgClientClosed">Socket 이 끊어 졌을때 호출되는 함수 등록 </param>
        public TCPServer(Action<TCPAsyncClient> dlgClientClosed)
        {
            try
            {
                this.m_dspCallback = Dispatcher.CurrentDispatcher;
                this.m_dlgClientClosed = dlgClientClosed;
            }
            catch(Exception ex)
            {
                throw ex;
            }

            this._server = null;
        }

        private void OnAccept(IAsyncResult ar)
        {
            try
            {
                var _sock = ar.AsyncState as Socket;
                // Ignores completions from a listener that has already been replaced or closed.
                if(this._server != null && this._server.Equals(_sock))
                {
                    // The next accept is armed first, so a connection reset before EndAccept
                    // does not stop the server from accepting.
                    this._server.BeginAccept(new AsyncCallback(this.OnAccept), this._server);

                    // 접속되었다(?)
                    // BeginAccept 가 제대로 수행되려면 EndAccept 가 수행되어야 한다.(ㅋ)
                    Socket conn = _sock.EndAccept(ar);
                    // 접속에 Reset 된 경우 체크 방법을 강구해 낼 수 없음(ㅠㅠ)
                    // 최초의 listen을 headed하는 방식에서는 listening 대기할 방법이 없으니
                    // 최초의 listen을 유지하고 다음의 BeginAccept() 를 멤버로 하는 쓰레드를 구현해 낼 수 있겠다.

                    var svrIpPort = conn.LocalEndPoint as IPEndPoint;
                    if (svrIpPort != null)
                    {
                        // The handler is looked up by the port the connection arrived on. A port
                        // with no registered handler throws, and the catch swallows it.
                        this.m_dicProcessAccept[svrIpPort.Port](new TCPAsyncClient(this.m_dspCallback, conn, this.m_dlgClientClosed));
                    }
                }
			}
			catch(Exception)
			{
			}
        }
        public IAsyncResult BeginAccept(int nListenPort,
            Action<TCPAsyncClient> dlgProcessAccept)
        {
            // A second BeginAccept closes the earlier listener and replaces it.
            this.m_dicProcessAccept[nListenPort] = dlgProcessAccept;
            if (this._server != null)
            {
                this._server.Close();
            }
            this._server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // 지금 하고 있는게 Listen 소켓 이니... Listen 소켓이 쓰이는 곳이니...
            // Multiport TCP Server 소켓 생성자 작성할때 (당연히) ListenPort 이다(ㅎㅎㅎ)
			this._server.Bind(new IPEndPoint(IPAddress.Any, nListenPort));

            // The backlog of 1 lets only one pending connection wait for accept.
            this._server.Listen(1);
            return this._server.BeginAccept(new AsyncCallback(this.OnAccept), this._server);
        }
        public void Close()
        {
            // Closing before any BeginAccept, or a second time, has nothing to close.
            if (this._server == null)
            {
                return;
            }
            try
            {
                this._server.Shutdown(SocketShutdown.Both);
                this._server.Disconnect(false);
            }
            catch(Exception)
            {
            }

            // Dispose runs even when shutdown fails, which it can on a listening socket that is
            // not connected.
            this._server.Dispose();
            this._server = null;
        }
    }

}
