/*
 * Pairs a socket with a receive buffer of fixed size, allocated once in the constructor and handed
 * out by reference through GetBuffer.
 */
using System.Net.Sockets;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
    /// <summary>
    /// Socket 状態管理クラス
    /// </summary>
    public class SockState
    {
        protected Socket m_sock;
        protected byte[] m_aryBuffer;

        public SockState(Socket sock, int nBufferSize)
        {
            m_sock = sock;
            // A negative nBufferSize makes this allocation throw. Zero gives an empty buffer, and
            // GetBufferSize then returns 0.
            m_aryBuffer = new byte[nBufferSize];
        }

        /// <summary>
        /// ソケット状態取得
        /// </summary>
        /// <returns></returns>
        public Socket GetSocket()
        {
            return m_sock;
        }

        /// <summary>
        /// ドライバ受信バッファ取出し
        /// </summary>
        /// <returns></returns>
        public byte[] GetBuffer()
        {
            return m_aryBuffer;
        }

        /// <summary>
        /// ドライバ受信バッファ数取得
        /// </summary
        /// <returns></returns>
        public int GetBufferSize()
        {
            return m_aryBuffer.Length;
        }

    }
}
