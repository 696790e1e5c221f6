/*
 * Wraps a UdpClient that receives datagrams asynchronously and sends them through a queue drained
 * by a worker thread. BeginReceive and BeginReceiveMulticast close any earlier socket and make a
 * new one. They start a receive chain in OnReceive, which re-arms itself after each datagram and
 * hands a copy to ProcessReceive. BeginSend queues a message and wakes the send thread.
 * ThreadSendProcess starts one asynchronous send, and its completion in OnSend wakes the thread
 * again while messages remain. Close leaves any multicast group, drops the socket, ends the
 * thread, empties the queue and then calls ProcessClose; Dispose does this once and releases the
 * thread.
 */
using System;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Threading;
    using System.Collections.Generic;

    /// <summary>
    /// UDP通信制御クラス
    /// </summary>
    public class UDPClient : IDisposable
    {
        /// <summary>
        /// (通信用)Socket
        /// </summary>
        private UdpClient m_sock;

        /// <summary>
        /// 受信用IPアドレス＆ポートリスト
        /// </summary>
        private IPEndPoint m_ipRcvEndPoint;
        /// <summary>
        /// Set only by BeginReceiveMulticast; it tells Close to leave the group at
        /// m_ipRcvEndPoint's address.
        /// </summary>
        private bool m_isMulticast;

        /// <summary>
        /// コールバック先dispatcher
        /// </summary>
        private Dispatcher m_dspCallback;

        /// <summary>
        /// ユーザ制御用
        /// </summary>
        private bool m_bDisposed;

        /// <summary>
        /// Filled by BeginSend, drained one message per run by ThreadSendProcess, and emptied
        /// whenever the threads are ended.
        /// </summary>
        protected MessageQueue<UdpSendMessage> m_sendQueue;

        /// <summary>
        /// Indexed by thread ID, so an ID is also its position in this list.
        /// </summary>
        private List<ThreadController> m_listThread;
        private const int c_idThreadSend = 0;	/// スレッドID-送信
        private const int c_idThreadMAX = 1;		/// スレッドMAX

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UDPClient(Action<UDPClient> dlgProcessClose)
        {
            m_bDisposed = false;
            m_isMulticast = false;    
            m_sendQueue = new MessageQueue<UdpSendMessage>();

            // The thread list exists from construction on, so Dispose and the finalizer can always
            // walk it.
            CreateThread();

            try
            {
                // This is the dispatcher of the thread that builds the object.
                m_dspCallback = Dispatcher.CurrentDispatcher;
                this.ProcessClose = dlgProcessClose;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// With a socket passed in, BeginSend can queue messages at once; a later BeginReceive
        /// closes this socket and makes its own.
        /// </summary>
        public UDPClient(Dispatcher dspCallback, UdpClient sock, Action<UDPClient> dlgProcessClose)
        {
            m_bDisposed = false;
            m_isMulticast = false;
            m_sendQueue = new MessageQueue<UdpSendMessage>();

            CreateThread();
            try
            {
                m_dspCallback = dspCallback;
                m_sock = sock;
                this.ProcessClose = dlgProcessClose;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// デコンストラクタ
        /// </summary>
        ~UDPClient()
        {
            // This runs only when Dispose was never called, because Dispose suppresses
            // finalization.
            this.Dispose();
            this.DisposeThread();
        }

        /// <summary>
        /// ユーザ用の終了処理
        /// </summary>
        public void Dispose()
        {
            if (!this.m_bDisposed)
            {
                // The flag is set first, so later calls to Dispose do nothing.
                this.m_bDisposed = true;
                if (this.m_sock != null)
                {
                    this.Close();
                }
                // The worker is released here too, since the finalizer is suppressed.
                this.DisposeThread();
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// 受信時処理
        /// </summary>
        public Action<UDPClient, byte[]> ProcessReceive { get; private set; }

        /// <summary>
        /// 送信時処理
        /// </summary>
        public Action<UDPClient> ProcessSend { get; private set; }

        /// <summary>
        /// 通信切断処理
        /// </summary>
        public Action<UDPClient> ProcessClose { get; private set; }

        /// <summary>
        /// 非同期通信：受信完了イベントハンドラ
        /// </summary>
        private void OnReceive(IAsyncResult ar)
        {
            try
            {
                // The state is the socket the receive was started on, which may already have been
                // replaced by a newer BeginReceive.
                var sender = (UdpClient)ar.AsyncState;
                IPEndPoint remoteEP = null;
                var buff = sender.EndReceive(ar, ref remoteEP);

                if (buff.Length > 0)
                {
                    // ProcessReceive gets its own array holding just this datagram's bytes.
                    var tBuff = new byte[buff.Length];
                    Array.Copy(buff, 0, tBuff, 0, buff.Length);

                    /* 次のスレッド受信処理を起動 */
                    sender.BeginReceive(OnReceive, sender);

                    // The next receive is already armed, so ProcessReceive may be entered again on
                    // another pool thread before this call returns.
                    if (ProcessReceive != null)
                    {
                        /* 受信データ処理を呼び出す */
                        ProcessReceive(this, tBuff);
                    }

                }
                else
                {
                    // An empty datagram is valid data, not a disconnect: keep receiving.
                    sender.BeginReceive(OnReceive, sender);
                }
            }
            catch (SocketException e)
            {
                // Any socket error ends receiving for good; no further BeginReceive is issued.
                // Only the current socket goes through Close; a stale one is already closed.
                if (this.m_sock == ar.AsyncState)
                {
                    this.Close();
                }

                switch (e.SocketErrorCode)
                {
                    default:
                        break;
                }
            }
            catch (ObjectDisposedException)
            {
                /* ソケットクローズ 処理無し */
                if (this.m_sock == ar.AsyncState)
                {
                    // This arises when the socket was closed with a receive pending; Close has
                    // already cleared m_sock by then, so Close is not entered again.
                    this.Close();
                }
            }
        }

        /// <summary>
        /// 非同期通信：送信完了イベントハンドラ
        /// </summary>
        private void OnSend(IAsyncResult ar)
        {
            try
            {
                var sender = (UdpClient)ar.AsyncState;
                sender.EndSend(ar);

                /* 送信データ処理を呼び出す */
                if (this.ProcessSend != null)
                {
                    this.ProcessSend(this);
                }

                // Each run of the send thread sends one message, so every completed send wakes the
                // thread again while the queue still holds messages.
                if (this.m_sendQueue.Count > 0)
                {
                    this.SetThreadEvent(c_idThreadSend);
                }
            }
            catch (SocketException e)
            {
                switch (e.SocketErrorCode)
                {
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        // スレッド処理
        /// <summary>
        /// 通信スレッド処理-受信
        /// </summary>
        internal ThreadController.THREAD_PROCESS_RESULT ThreadReceiveProcess(int idThread)
        {
            // A blocking receive loop step: Receive stores the sender in m_ipRcvEndPoint, a null
            // or empty result closes the client, and any exception returns TPR_BREAK.
            ThreadController.THREAD_PROCESS_RESULT ret = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;

            try
            {
                /* 受信エラー判定＆コネクション切断判定 */
                if (m_sock == null)
                {
                    ret = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
                }
                else
                {
                    var readBytes = m_sock.Receive(ref this.m_ipRcvEndPoint);

                    if (readBytes == null || readBytes.Length == 0)
                    {	/// 切断
                        this.Close();
                        ret = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
                    }
                    else
                    {
                        if (this.ProcessReceive != null)
                        {
                            this.ProcessReceive(this, readBytes);

                            // When no receive handler is set, the data is dropped and the result
                            // stays TPR_WAIT_NEXT from its initial value.
                            ret = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
            }

            return ret;
        }

        /// <summary>
        /// 通信スレッド処理-送信
        /// </summary>
        private ThreadController.THREAD_PROCESS_RESULT ThreadSendProcess(int idThread)
        {
            ThreadController.THREAD_PROCESS_RESULT ret = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;

            try
            {
                /* 受信エラー判定＆コネクション切断判定 */
                if (m_sock == null)
                {
                    ret = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
                }
                else
                {
                    // A null or invalid message sends nothing, and the thread waits for its next
                    // event.
                    var message = m_sendQueue.Get();
                    if (m_sock != null && message != null && message.IsValid())
                    {
                        // The socket is passed as state so OnSend ends the send on the socket that
                        // started it, even if m_sock has changed since.
                        m_sock.BeginSend(message.Message, message.Message.Length, message.EndPoint, OnSend, m_sock);

                        ret = ThreadController.THREAD_PROCESS_RESULT.TPR_WAIT_NEXT;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while taking or sending a message returns TPR_BREAK.
                ret = ThreadController.THREAD_PROCESS_RESULT.TPR_BREAK;
            }
            return ret;
        }

        /// <summary>
        /// スレッド生成処理
        /// </summary>
        private bool CreateThread()
        {

            // The send thread is the only entry, at index c_idThreadSend.
            this.m_listThread = new List< ThreadController >();

            // Only the send thread exists, so c_idThreadSend is the only valid ID for StartThread,
            // EndThread and SetThreadEvent.
            this.m_listThread.Add(new ThreadController(c_idThreadSend, this.ThreadSendProcess, System.Threading.ThreadPriority.AboveNormal, true));

            return true;
        }

        /// <summary>
        /// スレッド解放処理
        /// </summary>
        private bool DisposeThread()
        {
            // Returns true if at least one thread reported that it was disposed.
            bool ret = false;
            foreach (var item in this.m_listThread)
            {
                if (item.DisposeThread())
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// スレッド開始処理
        /// </summary>
        private bool StartThread(int idThread)
        {
            bool ret = false;
            // With one thread, only ID 0 passes; for example ID 1 returns false at once.
            if (idThread < 0 || idThread >= this.m_listThread.Count)
            {
                return ret;
            }

            var item = this.m_listThread[idThread];

            if (item != null)
            {
                if (item.StartThread())
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// スレッド終了処理
        /// </summary>
        private bool EndThread()
        {
            bool ret = false;

            // The queue is emptied before the threads stop, so unsent messages are dropped.
            this.m_sendQueue.Clear();

            foreach (var item in this.m_listThread)
            {
                if (item.EndThread())
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// スレッド終了処理
        /// </summary>
        private bool EndThread(int idThread)
        {
            bool ret = false;
            if (idThread < 0 || idThread >= this.m_listThread.Count)
            {
                return ret;
            }

            var item = this.m_listThread[idThread];

            if (item != null)
            {
                /* ID クリア */
                if (idThread == c_idThreadSend)
                {
                    // Only the send thread has a queue to clear.
                    this.m_sendQueue.Clear();
                }

                if (item.EndThread())
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// スレッドイベント起動処理
        /// </summary>
        private bool SetThreadEvent(int idThread)
        {
            bool ret = false;
            if (idThread < 0 || idThread >= this.m_listThread.Count)
            {
                return ret;
            }

            var item = this.m_listThread[idThread];

            if (item != null)
            {
                if (item.SetEvent())
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// ユーザクローズ
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.m_sock != null)
                {
                    // m_sock is cleared before the socket is closed. A pending OnReceive then sees
                    // a different socket and does not call Close again, and a second Close finds
                    // null and does nothing.
                    var temp = this.m_sock;
                    if (m_isMulticast)
                    {
                        // The group address is read from m_ipRcvEndPoint, so leaving the group
                        // must come before that field is cleared.
                        temp.DropMulticastGroup(m_ipRcvEndPoint.Address);
                    }

                    this.m_ipRcvEndPoint = null;
                    this.m_sock = null;

                    temp.Close();

                    /* スレッド終了処理 */
                    this.EndThread();

                    // ProcessClose runs after the thread has ended; any exception it throws is
                    // caught and ignored by the catch below.
                    if (this.ProcessClose != null)
                    {
                        /* 切断を通知する */
                        this.ProcessClose(this);
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// ユーザ開始 
        /// </summary>
        public IAsyncResult BeginReceive(int nPortNo, Action<UDPClient, byte[]> dlgProcessReceive)
        {
            // Restarting goes through Close, so ProcessClose fires and queued sends are dropped
            // before the new socket is bound.
            if (this.m_sock != null)
            {
                this.Close();
            }

            this.m_ipRcvEndPoint = new IPEndPoint(IPAddress.Any, nPortNo);
            m_isMulticast = false;

            // This binds to the given port on all local addresses; a bind failure throws straight
            // to the caller.
            this.m_sock = new UdpClient(this.m_ipRcvEndPoint);

            this.ProcessReceive = dlgProcessReceive;

            /* 非同期開始 */
            return this.m_sock.BeginReceive(OnReceive, this.m_sock);
        }

        /// <summary>
        /// マルチキャスト処理開始 
        /// </summary>
        public IAsyncResult BeginReceiveMulticast(IPEndPoint MulticastPoint, Action<UDPClient, byte[]> dlgProcessReceive)
        {
            if (this.m_sock != null)
            {
                this.Close();
            }

            this.m_ipRcvEndPoint = MulticastPoint;

            m_isMulticast = true;

            // Binds to the group's port on all addresses of its family, then joins the group
            // address.
            this.m_sock = new UdpClient(this.m_ipRcvEndPoint.Port, this.m_ipRcvEndPoint.AddressFamily);

            this.m_sock.JoinMulticastGroup(MulticastPoint.Address);

            this.ProcessReceive = dlgProcessReceive;

            /* 非同期開始 */
            return this.m_sock.BeginReceive(OnReceive, this.m_sock);
        }

        /// <summary>
        /// ユーザ送信開始
        /// </summary>
        public IAsyncResult BeginSend(byte[] buffer, IPEndPoint ipSendEndPoint, Action<UDPClient> dlgProcessSend)
        {
            // The send handler is replaced on every call, so the latest delegate is called for
            // every completion that follows.
            this.ProcessSend = dlgProcessSend;

            // Without a socket the buffer is neither queued nor reported.
            if (m_sock != null)
            {
                this.m_sendQueue.Add(new UdpSendMessage(buffer, ipSendEndPoint));

                this.StartThread(c_idThreadSend);

                this.SetThreadEvent(c_idThreadSend);
            }

            // Always returns null; completion is reported only through ProcessSend.
            return null;
        }

    }
}
