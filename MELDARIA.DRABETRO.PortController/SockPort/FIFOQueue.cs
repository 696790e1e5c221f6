/*
 * Keeps a fixed-size byte ring buffer behind a ReaderWriterLock, so threads that read and write
 * see consistent positions. Write appends up to the free space and drops the rest. Read removes up
 * to the stored count. Both copy in two segments when the data crosses the end of the array. Read
 * and write positions wrap to 0 at the array end, and a separate count tells a full buffer from an
 * empty one when the positions meet. Attach and Clear reset positions and count.
 */
using System;
using System.Threading;

namespace MELDARIA.DRABETRO.PortController.SockPort
{
    public class FIFOQueue
    {
        //! コンストラクタ
        public FIFOQueue(int nBufferSize)
        {
            m_aryBuffer = new byte[nBufferSize];
            // The lock has to exist before Attach runs, because Attach takes it.
            m_rwl = new ReaderWriterLock();

            Attach(m_aryBuffer);
        }
        public FIFOQueue(byte[] aryBuffer)
        {
            m_rwl = new ReaderWriterLock();

            // Stores the caller's array itself, not a copy, so bytes written to the queue land in
            // that array.
            Attach(aryBuffer);
        }

        //! 内部ポインター制御
        public void Attach(byte[] aryBuffer)
        {
            try
            {
                m_rwl.AcquireWriterLock(Timeout.Infinite);

                m_aryBuffer = aryBuffer;
                // Any data left in the previous buffer is discarded, because positions and count
                // restart at 0.
                m_nReadPos = 0;
                m_nWritePos = 0;
                m_nDataCount = 0;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        //! 格納サイズ取得 

        /// <summary>
        /// 蓄積している情報量を取得。
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            int result = 0;

            try
            {
                // A reader lock is enough here, since the count is read but not changed.
                m_rwl.AcquireReaderLock(Timeout.Infinite);

                result = m_nDataCount;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }

            return result;
        }
        /// <summary>
        /// 1バイトリード処理。
        /// </summary>
        /// <returns></returns>
        public byte ReadByte()
        {
            try
            {
                // Reading moves the read position and count, so it takes the writer lock.
                m_rwl.AcquireWriterLock(Timeout.Infinite);

                if (m_aryBuffer == null)
                {
                    return 0;
                }

                // Takes the byte at the read position, then wraps to 0 at the array end. With an
                // 8-byte buffer and read position 7, the next read position is 0.
                byte bResult = m_aryBuffer[m_nReadPos++];

                if (m_nReadPos >= m_aryBuffer.Length)
                {
                    m_nReadPos = 0;
                }
                m_nDataCount--;

                return bResult;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }
        public byte[] Read(int nLength)
        {
            try
            {
                m_rwl.AcquireWriterLock(Timeout.Infinite);

                if (m_aryBuffer == null)
                {
                    return null;
                }

                // Asking for more than is stored returns only what is stored. The result can be
                // shorter than nLength, and it is empty when the queue is empty.
                if (nLength > m_nDataCount)
                {
                    nLength = m_nDataCount;
                }

                byte[] aryResult = new byte[nLength];

                // Example: 8-byte buffer, read position 6, 5 bytes stored, Read(4). The first copy
                // takes indexes 6 and 7, the position wraps to 0, and the second copy takes
                // indexes 0 and 1. That leaves read position 2 and count 1.
                int nPreCopy = nLength;
                if ((m_nReadPos + nPreCopy) > m_aryBuffer.Length)
                {
                    nPreCopy = m_aryBuffer.Length - m_nReadPos;
                }
                Array.Copy(m_aryBuffer, m_nReadPos, aryResult, 0, nPreCopy);
                m_nDataCount -= nPreCopy;
                m_nReadPos += nPreCopy;

                if (m_nReadPos >= m_aryBuffer.Length)
                {
                    m_nReadPos = 0;
                }

                // Runs only when the data wrapped; the second segment then always starts at index
                // 0.
                if ((nLength - nPreCopy) > 0)
                {
                    Array.Copy(m_aryBuffer, m_nReadPos, aryResult, nPreCopy, (nLength - nPreCopy));
                    m_nDataCount -= (nLength - nPreCopy);
                    m_nReadPos += (nLength - nPreCopy);
                }

                return aryResult;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        //! 格納処理 
        public void Write(byte[] aryData)
        {
            try
            {
                m_rwl.AcquireWriterLock(Timeout.Infinite);

                if (m_aryBuffer == null)
                {
                    return;
                }

                int nLengthCopy = aryData.Length;
                // Bytes beyond the free space are dropped without error, and the caller is not
                // told how many were stored.
                if (nLengthCopy > (m_aryBuffer.Length - m_nDataCount))
                {
                    nLengthCopy = (m_aryBuffer.Length - m_nDataCount);
                }

                // Example: 8-byte buffer, write position 6, 3 bytes stored, writing 6 bytes. Free
                // space is 5, so one byte is dropped. Two bytes go to indexes 6 and 7, the
                // position wraps, and three go to 0 to 2. That gives write position 3 and count 8.
                int nPreCopy = nLengthCopy;
                if ((m_nWritePos + nLengthCopy) > m_aryBuffer.Length)
                {
                    nPreCopy = m_aryBuffer.Length - m_nWritePos;
                }
                Array.Copy(aryData, 0, m_aryBuffer, m_nWritePos, nPreCopy);
                m_nDataCount += nPreCopy;
                m_nWritePos += nPreCopy;

                if (m_nWritePos >= m_aryBuffer.Length)
                {
                    m_nWritePos = 0;
                }

                if ((nLengthCopy - nPreCopy) > 0)
                {
                    Array.Copy(aryData, nPreCopy, m_aryBuffer, m_nWritePos, (nLengthCopy - nPreCopy));

                    m_nDataCount += (nLengthCopy - nPreCopy);
                    m_nWritePos += (nLengthCopy - nPreCopy);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        /// <summary>
        /// リセット処理。
        /// </summary>
        public void Clear()
        {
            try
            {
                m_rwl.AcquireWriterLock(Timeout.Infinite);

                // Only positions and count are reset. Old bytes stay in the array until later
                // writes overwrite them.
                m_nReadPos = 0;
                m_nWritePos = 0;
                m_nDataCount = 0;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                m_rwl.ReleaseLock();
            }
        }

        //! 内部メンバー
        private byte[] m_aryBuffer;
        private int m_nReadPos;
        private int m_nWritePos;
        /// <summary>
        /// Needed because the read and write positions are equal both when the buffer is empty and
        /// when it is full.
        /// </summary>
        private int m_nDataCount;
        /// <summary>
        /// One lock per queue. ReleaseLock in each finally frees whichever lock that method took.
        /// </summary>
        private ReaderWriterLock m_rwl;
    }
}
