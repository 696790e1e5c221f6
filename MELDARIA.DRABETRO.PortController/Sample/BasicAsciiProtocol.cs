/*
 * Wraps messages as hexadecimal text: each payload byte goes out as two uppercase hex characters
 * between STX and ETX, followed by an XOR check byte, while framing states, handshaking and
 * retries are inherited from BasicProtocol. On the way out, MakeSendData expands the bytes through
 * usMakeAscii and ucBinToAscii and computes the check with GetBccData. On the way in, received
 * payloads stay queued as hex text until GetReceiveMessage decodes the oldest one through
 * nMakeBinary, ucAsciiToBin and ucAsciiToBin_4Bit. The check covers the hex characters and ETX,
 * which are the same bytes the inherited receive state machine XORs, so both sides compute the
 * same value.
 */
using System;
using System.Data;

namespace MELDARIA.DRABETRO.PortController.Sample
{
    public class BasicAsciiProtocol : BasicProtocol
    {
        public BasicAsciiProtocol(BasicProtocolMode eMode)
            : base(eMode)
        {
        }

        protected override byte[] MakeSendData(byte[] tSndMessage)
        {
            // Two hex characters a byte, plus STX, ETX and BCC.
            _tSendData = new byte[tSndMessage.Length * 2 + 3];
            int nIdx = 0;

            _tSendData[nIdx++] = c_ASCII_STX;
            // usMakeAscii returns the number of characters written (two per byte), so nIdx lands
            // just after the hex text; for {0x1A} it writes '1' and 'A' at indexes 1 and 2 and
            // returns 2.
            nIdx += usMakeAscii(tSndMessage, _tSendData, nIdx);
            _tSendData[nIdx++] = c_ASCII_ETX;
            // XOR from index 1 up to but not including nIdx: the hex characters and ETX, with STX
            // left out. For {0x1A} that is 0x31 ^ 0x41 ^ ETX, which is 0x70 ^ ETX.
            Byte ucBcc = GetBccData(_tSendData, 1, nIdx);
            _tSendData[nIdx++] = ucBcc;
            // The buffer was sized exactly, so this only trims it if usMakeAscii wrote fewer
            // characters than expected.
            Array.Resize(ref _tSendData, nIdx);
            return _tSendData;
        }

        protected override byte[] GetReceiveMessage()
        {
            if (_lstRcvMessage.Count == 0)
            {
                return null;
            }

            // Takes the oldest payload. The count check above keeps GetRcvMsgQue from indexing an
            // empty list.
            byte[] tRcvAscii = GetRcvMsgQue(10);

            byte[] tRcvMessage = new byte[c_MessageBuffMax];
            // Each pair of hex characters becomes one byte. Decoding stops at the first invalid
            // character or at a trailing odd character, and the returned count trims the result,
            // so "1A2" yields the single byte 0x1A.
            int nLength = nMakeBinary(tRcvAscii, tRcvAscii.Length, tRcvMessage);
            Array.Resize(ref tRcvMessage, nLength);
            return tRcvMessage;
        }


        /// <summary>
        /// Accepts 0-9, A-F and a-f by range checks on the byte value; every other byte, control
        /// codes included, is rejected.
        /// </summary>
        protected bool bIsAscii(byte ucAsciiData)
        {
            if (ucAsciiData < (byte)'0')
            {
                return false;
            }
            if (ucAsciiData > (byte)'9')
            {
                if (ucAsciiData < (byte)'A')
                {
                    return false;
                }
                if (ucAsciiData > (byte)'F')
                {
                    if (ucAsciiData < (byte)'a')
                    {
                        return false;
                    }
                    if (ucAsciiData > (byte)'f')
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the nibble value 0-15 ('7' gives 7, 'b' gives 11), or 0xFF for a non-hex byte,
        /// so callers can treat any result above 0x0F as an error.
        /// </summary>
        protected byte ucAsciiToBin_4Bit(byte ucAsciiData)
        {
            const byte ucErrorData = 0xff;
            Byte ucHi;

            if (!bIsAscii(ucAsciiData))
            {
                return ucErrorData;
            }

            if ((ucAsciiData >= (byte)'0') && (ucAsciiData <= (byte)'9'))
            {
                ucHi = (byte)(ucAsciiData - (byte)'0');
            }
            else if ((ucAsciiData >= (byte)'A') && (ucAsciiData <= (byte)'F'))
            {
                ucHi = (byte)(ucAsciiData - (byte)'A' + 10);
            }
            else if ((ucAsciiData >= (byte)'a') && (ucAsciiData <= (byte)'f'))
            {
                ucHi = (byte)(ucAsciiData - (byte)'a' + 10);
            }
            else
            {
                ucHi = ucErrorData;
            }
            return ucHi;
        }


        /// <summary>
        /// The first character becomes the upper nibble: '3','c' gives 0x30 | 0x0C = 0x3C. An
        /// invalid character throws DataException, which nMakeBinary catches to end decoding.
        /// </summary>
        protected byte ucAsciiToBin(byte ucAsciiHigh, byte ucAsciiLow)
        {
            byte ucHi = ucAsciiToBin_4Bit(ucAsciiHigh);
            if (ucHi > 0x0F)
            {
                throw new DataException();
            }
            byte ucData;
            ucData = (byte)(ucHi << 4);

            ucHi = ucAsciiToBin_4Bit(ucAsciiLow);
            if (ucHi > 0x0F)
            {
                throw new DataException();
            }
            ucData |= ucHi;

            return ucData;
        }




        /// <summary>
        /// Writes two characters at nIndex and nIndex+1 and returns 2. Each pass takes the top
        /// nibble, then shifts the byte left four bits, staying within a byte, so the low nibble
        /// moves up: 0x3C gives '3', then 0xC0 gives 12 and so 'C'. Only uppercase letters are
        /// produced.
        /// </summary>
        protected byte ucBinToAscii(byte ucBinary, byte[] tAsciiData, int nIndex)
        {
            Byte ucData;
            int i;
            const int c_Mask = 0x00f0;

            Byte ucCode = 0;

            for (i = 0; i < 2; i++)
            {
                ucData = (byte)(ucBinary & c_Mask);
                ucData >>= 4;

                if (ucData <= 9)
                {
                    ucCode = (byte)(ucData + '0');
                }
                else
                {
                    ucData -= 10;
                    ucCode = (byte)(ucData + 'A');
                }

                tAsciiData[nIndex++] = ucCode;
                ucBinary <<= 4;
            }

            return (byte)i;
        }



        /// <summary>
        /// Decodes the same way as ucAsciiToBin but reports a bad character by returning 0xFFFF
        /// instead of throwing. A valid pair always fits in 0x00-0xFF.
        /// </summary>
        protected UInt16 usGetBinaryFromAscii(byte ucAsciiHigh, byte ucAsciiLow)
        {
            const UInt16 c_Error = 0xffff;
            Byte ucHi;
            UInt16 usData = 0;

            ucHi = ucAsciiToBin_4Bit(ucAsciiHigh);
            if (ucHi > 0x0F)
            {
                return c_Error;
            }
            usData = (UInt16)(ucHi << 4);

            ucHi = ucAsciiToBin_4Bit(ucAsciiLow);
            if (ucHi > 0x0F)
            {
                return c_Error;
            }
            usData |= ucHi;

            return usData;
        }




        /// <summary>
        /// Null arrays or a size of zero or less return 0.
        /// </summary>
        protected int nMakeBinary(byte[] tAsciiData, int nAsciiSize, byte[] tBinary)
        {
            const byte C_ASCIITOBINARY_DATA_MAX = 2;    //  0xff FF(BIIS)
            byte ucAsciiLength;
            int nStatus = 0;

            if (tAsciiData == null)
            {
                return nStatus;
            }
            if (nAsciiSize <= 0)
            {
                return nStatus;
            }
            if (tBinary == null)
            {
                return nStatus;
            }

            ucAsciiLength = C_ASCIITOBINARY_DATA_MAX;

            int nAsciiIdx = 0;
            int nBinaryIdx = 0;
            try
            {
                // Reads two characters per pass while the consumed count is below nAsciiSize. An
                // invalid character, an odd final character or a full tBinary throws out of the
                // loop, and the catch leaves nBinaryIdx at the number of bytes already decoded.
                for (nStatus = 0; nStatus < nAsciiSize; nStatus += ucAsciiLength)
                {
                    byte ucHi = tAsciiData[nAsciiIdx++];
                    byte ucLo = tAsciiData[nAsciiIdx++];
                    tBinary[nBinaryIdx++] = ucAsciiToBin(ucHi, ucLo);
                }
            }
            catch (System.Exception)
            {
                //Do nothing;
            }

            return nBinaryIdx;
        }

        /// <summary>
        /// Returns the number of characters written, which is twice the byte count, or 0 for null
        /// arrays. If tAsciiData is too short, the exception ends the loop and the count reached so
        /// far is returned.
        /// </summary>
        protected UInt16 usMakeAscii(byte[] tBinary, byte[] tAsciiData, int nAsciiIndex)
        {
            byte ucAsciiLength;
            UInt16 nStatus = 0;

            if (tBinary == null)
            {
                return nStatus;
            }
            if (tAsciiData == null)
            {
                return nStatus;
            }

            try
            {
                foreach (byte ucData in tBinary)
                {
                    ucAsciiLength = ucBinToAscii(ucData, tAsciiData, nAsciiIndex);
                    if (ucAsciiLength == 0)
                    {
                        nStatus = 0;
                        break;
                    }

                    nAsciiIndex += ucAsciiLength;
                    nStatus += ucAsciiLength;
                }
            }
            catch (System.Exception)
            {
                nAsciiIndex = 0;
            }

            return nStatus;
        }



        /// <summary>
        /// XOR of the bytes from nStartIndex inclusive to nEndIndex exclusive; an empty range gives
        /// 0.
        /// </summary>
        protected byte GetBccData(byte[] tMessage, int nStartIndex, int nEndIndex)
        {
            Byte ucBCC = 0x00;
            for (int i = nStartIndex; i < nEndIndex; i++)
            {
                ucBCC ^= tMessage[i];
            }

            return ucBCC;
        }
    }
}
